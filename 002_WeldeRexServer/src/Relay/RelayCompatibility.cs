/*
 * Compares relay contract versions as major.minor numbers, checks a relay's contract against a
 * floor, and builds the texts shown when a relay is too old or refuses the laptop. RelayTooOld
 * hands the floor check to ContractVersions, while Compare parses versions itself through Parts.
 */
using System.Globalization;
using WeldeRex.Contracts;

namespace WeldeRex.Server.Relay;

public static class RelayCompatibility
{
    public const int CloseIncompatible = 4002;

    public static int Compare(string a, string b)
    {
        var (am, an) = Parts(a);
        var (bm, bn) = Parts(b);
        // Majors decide first and minors only on a tie, so "1.10" against "1.9" gives (1,10)
        // against (1,9) and a positive result, unlike string order.
        return am != bm ? am.CompareTo(bm) : an.CompareTo(bn);
    }

    public static bool RelayTooOld(string relayContract)
        => RelayTooOld(relayContract, ContractVersions.RelayFloor);

    public static bool RelayTooOld(string relayContract, string floor)
        => !ContractVersions.Carries(relayContract, floor);

    public static string TooOld(string relayVersion, string relayContract)
        => $"relay too old for this laptop: laptop 1.19 needs a relay on contract {ContractVersions.RelayFloor} or later, "
           + $"relay {Or(relayVersion)} understands {Or(relayContract)} — update the relay (RELAY_INSTALL §11)";

    public static string NoHello(TimeSpan waited)
        => $"relay too old for this laptop: it sent no version within {waited.TotalSeconds:0.#} s (relay 0.3.0 or older), laptop 1.19 — "
           + "update the relay to 0.3.1 or later (RELAY_INSTALL §11)";

    public static string Refused(string? reason)
        => string.IsNullOrWhiteSpace(reason)
            ? "relay too old for this laptop (4002): laptop 1.19 — update the relay (RELAY_INSTALL §11)"
            : reason.Trim();

    private static string Or(string? v) => string.IsNullOrWhiteSpace(v) ? "?" : v;

    /// <summary>
    /// Blank input yields (0,0). NumberStyles.None rejects signs and spaces, so "-1" or an
    /// overflowing piece becomes 0. Pieces after the second are ignored, so "2.3.7" gives (2,3).
    /// </summary>
    private static (int maj, int min) Parts(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return (0, 0);
        }

        var split = v.Trim().Split('.');
        return (
            int.TryParse(split[0], NumberStyles.None, CultureInfo.InvariantCulture, out var maj) ? maj : 0,
            (split.Length > 1 && int.TryParse(split[1], NumberStyles.None, CultureInfo.InvariantCulture, out var min)) ? min : 0);
    }
}

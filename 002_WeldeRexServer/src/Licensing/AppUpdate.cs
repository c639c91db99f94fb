using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WeldeRex.Server.Licensing;

/// <summary>
/// An available application build, as the update check reported it.
///
/// Detection is network-free and never restarts anything on its own; this record just reports
/// what the offer said.
/// </summary>
public sealed partial record AppUpdate(string Version, string Url, bool AtStart)
{
    public static readonly TimeSpan StartWindow = TimeSpan.FromMinutes(10);

    /// <summary>Parse + accept the service's answer to the version check. Every rejection is a
    /// missing button (null), never an exception.</summary>
    public static AppUpdate? From(JsonObject? body, string running, bool atStart)
    {
        var version = (body?["latestVersion"] as JsonValue)?.TryGetValue(out string? v) == true
            ? v.Trim() : null;
        var url     = (body?["downloadUrl"] as JsonValue)?.TryGetValue(out string? u) == true
            ? u.Trim() : null;
        // The version must be plain dotted digits, 1 to 4 groups of up to 4 digits, so "2.0-beta"
        // is refused even though Parts would read it.
        if (version is null || url is null || !Plain().IsMatch(version) || !IsNewer(version, running))
            return null;
        // Anything but an absolute https URL is refused, so no plain http or relative download
        // link is offered.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var at) || at.Scheme != Uri.UriSchemeHttps)
            return null;                                                          // absolute https only
        return new(version, at.AbsoluteUri, atStart);
    }

    /// <summary>Dotted-decimal order, missing parts as zero.</summary>
    public static bool IsNewer(string candidate, string running) => Compare(candidate, running) > 0;

    public static int Compare(string a, string b)
    {
        var x = Parts(a);
        var y = Parts(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            // Missing parts count as zero, so "1.2" equals "1.2.0" and "1.10" is newer than "1.9".
            int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    /// <summary>
    /// Anything after the first '-', '+' or space is dropped, and a non-numeric or negative part
    /// reads as 0, so "1.x" compares as 1.0.
    /// </summary>
    private static long[] Parts(string v) => (v ?? "")
        .Trim().Split(['-', '+', ' '])[0]                                         // "1.1.3-beta" is 1.1.3
        .Split('.')
        .Select(p => long.TryParse(p, out var n) && n >= 0 ? n : 0L)
        .ToArray();

    [GeneratedRegex(@"^\d{1,4}(\.\d{1,4}){0,3}$")] private static partial Regex Plain();
}

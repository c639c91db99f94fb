/*
 * Turns a pipe-delimited text dump into lists of networks, firewall profiles and firewall rules.
 * Parse reads the dump line by line and chooses a case by the first field. It skips lines with an
 * unknown tag or too few fields. Trailing fields of profile and rule lines are joined again with
 * '|', so a value that contains a pipe stays whole. Parse always sets Ok to true.
 */
using System;
using System.Collections.Generic;

namespace WeldeRex.Server.Phones;

/// <summary>
/// Parsed result of the single pipe-delimited PowerShell dump. Network
/// entries without an address field carry a blank address string.
/// </summary>
public sealed record PhoneProbeResult
{
    /// <summary>
    /// Keyed by the integer index on "profile" lines; when an index repeats, the last line's values
    /// win.
    /// </summary>
    public IReadOnlyDictionary<int, (string Profile, string Name)> Networks { get; init; } =
        new Dictionary<int, (string, string)>();

    public IReadOnlyList<FirewallProfileInfo> Profiles { get; init; } = [];

    public IReadOnlyList<FirewallRuleInfo> Rules { get; init; } = [];

    public bool Ok { get; init; }

    public static PhoneProbeResult Parse(string output)
    {
        Dictionary<int, (string, string)> networks = [];
        List<FirewallProfileInfo> profiles = [];
        List<FirewallRuleInfo> rules = [];

        foreach (var raw in output.Split('\n'))
        {
            // Trimming '\r' lets CRLF output parse like LF output. fields[0] always exists because
            // Split returns at least one element, so a blank line simply matches no case.
            var fields = raw.TrimEnd('\r').Split('|');
            switch (fields[0])
            {
                case "profile" when fields.Length >= 3 && int.TryParse(fields[1], out var idx):
                    var iface = fields[2].Trim();
                    // For "profile|3|eth|a|b", idx is 3, iface is "eth" and address is "a|b".
                    var address = fields.Length > 3 ? string.Join('|', fields[3..]).Trim() : "";
                    networks[idx] = (iface, address);
                    break;

                case "fw" when fields.Length >= 4:
                    // Only a case-insensitive "True" or "Allow" counts; any other text reads as
                    // false.
                    profiles.Add(new FirewallProfileInfo(
                        fields[1].Trim(),
                        fields[2].Trim().Equals("True", StringComparison.OrdinalIgnoreCase),
                        fields[3].Trim().Equals("Allow", StringComparison.OrdinalIgnoreCase)));
                    break;

                case "rule" when fields.Length >= 3:
                    rules.Add(new FirewallRuleInfo(
                        fields[1].Trim().Equals("Block", StringComparison.OrdinalIgnoreCase),
                        fields[2].Trim(),
                        fields.Length > 3 ? string.Join('|', fields[3..]).Trim() : ""));
                    break;

                // Like "rule", with a port field ahead of the name
                case "rulep" when fields.Length >= 4:
                    rules.Add(new FirewallRuleInfo(
                        fields[1].Trim().Equals("Block", StringComparison.OrdinalIgnoreCase),
                        fields[2].Trim(),
                        fields.Length > 4 ? string.Join('|', fields[4..]).Trim() : "",
                        fields[3].Trim() is { Length: > 0 } p ? p : null));
                    break;
            }
        }

        return new PhoneProbeResult { Networks = networks, Profiles = profiles, Rules = rules, Ok = true };
    }
}

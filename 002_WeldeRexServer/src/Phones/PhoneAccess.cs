namespace WeldeRex.Server.Phones;

/// <summary>
/// Whether a phone on the chosen network can reach this laptop, from what the probe found: the
/// network's category, the firewall profiles and the rules naming this program.
/// </summary>
public static class PhoneAccess
{
    /// <summary>
    /// "ok", "public" (a Public network the firewall closes), "rule_missing" (no rule lets this program
    /// in), "blocked" (a rule blocks it), or "unknown" when the network's category is not known.
    /// </summary>
    public static string Evaluate(bool up, string? profile, IReadOnlyList<FirewallProfileInfo> profiles,
        IReadOnlyList<FirewallRuleInfo> rules, int? port = null)
    {
        if (!up) return "no_network";
        if (string.IsNullOrEmpty(profile)) return "unknown";
        // Windows calls a domain network's category DomainAuthenticated and its firewall profile Domain.
        var name = profile.StartsWith("Domain", StringComparison.OrdinalIgnoreCase) ? "Domain" : profile;
        var firewall = profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (firewall is null) return "unknown";
        if (!firewall.Enabled) return "ok";
        var applying = rules.Where(r => Covers(r.Profiles, name) && OnPort(r.Ports, port)).ToList();
        if (applying.Any(r => r.Block)) return "blocked";
        if (applying.Any(r => !r.Block) || firewall.InboundAllowed) return "ok";
        return string.Equals(name, "Public", StringComparison.OrdinalIgnoreCase) ? "public" : "rule_missing";
    }

    /// <summary>What the banner says for a state; <paramref name="network"/> names the network where known.</summary>
    public static string Words(string state, string? network)
    {
        var on = string.IsNullOrEmpty(network) ? "this network" : network;
        return state switch
        {
            "ok" => $"Phones on {on} can reach this laptop.",
            "public" => $"Windows treats {on} as a public network and its firewall keeps phones out.",
            "rule_missing" => "The Windows firewall has no rule letting phones reach this program.",
            "blocked" => "A Windows firewall rule blocks phones from reaching this program.",
            "no_network" => "This laptop is not on a network phones can join.",
            "checking" => "Checking whether phones can reach this laptop…",
            _ => "Could not tell whether phones can reach this laptop.",
        };
    }

    private static bool Covers(string profiles, string name)
        => profiles.Contains("Any", StringComparison.OrdinalIgnoreCase)
           || profiles.Split(',', StringSplitOptions.TrimEntries).Contains(name, StringComparer.OrdinalIgnoreCase);

    private static bool OnPort(string? ports, int? port)
    {
        if (ports is null || port is null || ports.Equals("Any", StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var part in ports.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var range = part.Split('-');
            if (range.Length == 2 && int.TryParse(range[0], out var lo) && int.TryParse(range[1], out var hi))
            {
                if (port >= lo && port <= hi) return true;
            }
            else if (int.TryParse(part, out var one) && one == port) return true;
        }
        return false;
    }
}

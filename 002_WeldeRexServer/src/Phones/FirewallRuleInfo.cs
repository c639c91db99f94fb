namespace WeldeRex.Server.Phones;

/// <summary>
/// A Windows Firewall rule as reported by the probe script: whether it
/// blocks, the profiles it applies to, its name and, when known, its ports.
/// </summary>
public sealed record FirewallRuleInfo(bool Block, string Profiles, string Name, string? Ports = null)
{
}

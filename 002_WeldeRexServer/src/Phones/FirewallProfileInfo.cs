namespace WeldeRex.Server.Phones;

/// <summary>
/// A Windows Firewall profile (Domain, Private or Public) as reported by the probe script: whether the
/// firewall is on for it, and whether it lets unlisted inbound connections in.
/// </summary>
public sealed record FirewallProfileInfo(string Name, bool Enabled, bool InboundAllowed);

using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace WeldeRex.Lan;

/// <summary>
/// A live IPv4-ranked network adapter.
/// </summary>
/// <param name="Name">Adapter name (e.g. "Ethernet", "Wi-Fi").</param>
/// <param name="Description">Adapter description/driver string.</param>
/// <param name="Type">NetworkInterfaceType of the adapter.</param>
/// <param name="Addresses">All unicast addresses on this adapter.</param>
/// <param name="HasIPv4Gateway">True if this adapter has an IPv4 gateway other than 0.0.0.0.</param>
/// <param name="Index">IPv4 interface index.</param>
public sealed record LanAdapter(
    string Name, string Description, NetworkInterfaceType Type,
    IReadOnlyList<IPAddress> Addresses, bool HasIPv4Gateway, int Index = 0);

/// <summary>A ranked LAN candidate address (IPv4 single host).</summary>
/// <param name="Address">The IPv4 address.</param>
/// <param name="Adapter">Adapter name.</param>
/// <param name="Description">Adapter description/driver string.</param>
/// <param name="Type">NetworkInterfaceType of the adapter.</param>
/// <param name="HasGateway">True if this adapter has an IPv4 gateway other than 0.0.0.0.</param>
/// <param name="Index">IPv4 interface index.</param>
public sealed record LanCandidate(
    IPAddress Address, string Adapter, string Description,
    NetworkInterfaceType Type, bool HasGateway, int Index);

/// <summary>
/// Pure adapter-ranking logic for LAN IP picking (Tailscale, virtual switches, etc.).
/// Read adapters; rank by gateway -> type -> adapter order; filter virtual/tunnel/loopback.
/// </summary>
public static class LanRanking
{
    // Virtual / tunnel adapter names and descriptions to filter out
    private static readonly Regex VirtualNames = new(
        @"\b(vethernet|hyper-v|wsl|virtualbox|vbox|vmware|vmnet\d*|tailscale|vpn|tap|wireguard|wintun|zerotier|docker|npcap)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Is this adapter a virtual/tunnel one we want to ignore?</summary>
    /// <param name="name">Adapter name.</param>
    /// <param name="description">Adapter description/driver string.</param>
    /// <returns>True if the adapter looks virtual/tunnel/VPN (vEthernet, Hyper-V, WSL, VirtualBox, VMware, Tailscale, VPN adapters, etc.).</returns>
    public static bool IsVirtual(string? name, string? description) =>
        VirtualNames.IsMatch(name ?? "") || VirtualNames.IsMatch(description ?? "");

    /// <summary>Is this an IPv4 private (RFC1918) address?</summary>
    /// <param name="a">The address to test.</param>
    /// <returns>True for 10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16.</returns>
    public static bool IsPrivate(IPAddress a)
    {
        // IPv6 addresses are never treated as private here, so Rank yields IPv4 only.
        if (a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
        var b = a.GetAddressBytes();
        // 10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168);
    }

    /// <summary>Rank every usable IPv4 address by adapter preference.</summary>
    /// <param name="adapters">The adapters to evaluate (e.g. from <see cref="ReadAdapters"/>).</param>
    /// <returns>Candidates sorted: adapters with gateway first, then physical types, then adapter order, deduplicated by address; loopback/tunnel/virtual excluded.</returns>
    public static IReadOnlyList<LanCandidate> Rank(IEnumerable<LanAdapter> adapters)
    {
        return adapters
            .Select((a, order) => (a, order))
            .Where(x => x.a.Type != NetworkInterfaceType.Loopback
                     && x.a.Type != NetworkInterfaceType.Tunnel
                     && !IsVirtual(x.a.Name, x.a.Description))
            .SelectMany(x => x.a.Addresses.Where(IsPrivate), (x, ip) => (x.a, x.order, ip))
            .OrderBy(x => x.a.HasIPv4Gateway ? 0 : 1)
            .ThenBy(x => x.a.Type is NetworkInterfaceType.Ethernet
                               or NetworkInterfaceType.Wireless80211
                               or NetworkInterfaceType.GigabitEthernet ? 0 : 1)
            .ThenBy(x => x.order)
            .DistinctBy(x => x.ip)
            .Select(x => new LanCandidate(x.ip, x.a.Name, x.a.Description,
                                          x.a.Type, x.a.HasIPv4Gateway, x.a.Index))
            .ToList();
    }

    /// <summary>Pick the LAN address: operator override first (if present), else top ranked, else null.</summary>
    /// <param name="ranked">Output of <see cref="Rank"/> (best first).</param>
    /// <param name="pickedAddress">Optional address (string) of the chosen candidate.</param>
    /// <param name="pickedAdapter">Optional adapter name of the chosen candidate.</param>
    /// <returns>The picked candidate; the operator's pick when it still matches a ranked candidate, else top ranked, else <c>null</c>.</returns>
    public static LanCandidate? Choose(IReadOnlyList<LanCandidate> ranked,
                                       string? pickedAddress, string? pickedAdapter)
    {
        if (ranked.Count == 0) return null;
        if (!string.IsNullOrWhiteSpace(pickedAddress))
        {
            // The saved address is compared against the textual form of each address after
            // trimming spaces.
            LanCandidate? match = ranked.FirstOrDefault(c => c.Address.ToString() == pickedAddress.Trim());
            if (match is not null) return match;
        }
        // If the saved address is gone, for example after a DHCP change, the adapter name is tried
        // next, case-insensitively.
        if (!string.IsNullOrWhiteSpace(pickedAdapter))
        {
            LanCandidate? match = ranked.FirstOrDefault(c => string.Equals(c.Adapter, pickedAdapter, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }
        // With no usable override the first entry, which is the best ranked, is used.
        return ranked[0];
    }

    /// <summary>Read all live NICs for ranking.</summary>
    /// <returns>Every NIC that is up; empty if NetworkInterface enumeration fails.</returns>
    public static IReadOnlyList<LanAdapter> ReadAdapters()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Select(Read)
                .ToList();
        }
        catch (NetworkInformationException)
        {
            return Array.Empty<LanAdapter>();
        }

        static LanAdapter Read(NetworkInterface n)
        {
            IPInterfaceProperties props = n.GetIPProperties();
            bool gateway = props.GatewayAddresses.Any(
                g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                     && !g.Address.Equals(IPAddress.Any));
            int index = 0;
            // Some adapters have no IPv4 properties or throw on reading them; the index then stays
            // 0.
            try { index = props.GetIPv4Properties()?.Index ?? 0; } catch (NetworkInformationException) { }
            return new LanAdapter(
                n.Name, n.Description, n.NetworkInterfaceType,
                props.UnicastAddresses.Select(a => a.Address).ToArray(),
                gateway, index);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace WeldeRex.Lan;

// Ranking adapters for the LAN address the dashboard announces. Virtual switches
// and VPN adapters are left out, because the dashboard would otherwise cite an
// address nothing useful can reach.
//
// The only input is what the adapter itself reports, so any gateway qualifies.
public static class LanRanking
{
    // Virtual and tunnel adapters.
    static readonly Regex Virtual = new(
        @"\b(vethernet|hyper-v|wsl|virtualbox|vbox|vmware|vmnet\d*|tailscale|vpn|tap|wireguard|wintun|zerotier|docker|npcap)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsVirtual(string name, string description) =>
        Virtual.IsMatch(name ?? "") || Virtual.IsMatch(description ?? "");

    public static bool IsPrivate(IPAddress a)
    {
        // IPv6 addresses never qualify, including unique-local and link-local ones.
        if (a.AddressFamily != AddressFamily.InterNetwork)
            return false;
        byte[] b = a.GetAddressBytes();
        if (b[0] == 10)
            return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            return true;
        return b[0] == 192 && b[1] == 168;
    }

    // Private IPv4 addresses on real adapters only. An adapter holding a gateway
    // comes first, then a wired or wireless one, then the input order.
    public static IReadOnlyList<LanCandidate> Rank(IEnumerable<LanAdapter> adapters)
    {
        // Each address keeps the position of its adapter in the input, so ties after the gateway
        // and type keys fall back to the order the system listed adapters in.
        var indexed = adapters
            .Select((a, order) => (a, order))
            .Where(x => x.a.Type != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                     && x.a.Type != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel
                     && !IsVirtual(x.a.Name, x.a.Description))
            .SelectMany(x => x.a.Addresses.Where(IsPrivate)
                                 .Select(ip => (x.a, x.order, ip)));

        IEnumerable<(LanAdapter a, int order, IPAddress ip)> ordered = indexed
            .OrderBy(x => x.a.HasIPv4Gateway ? 0 : 1)
            .ThenBy(x => x.a.Type is NetworkInterfaceType.Ethernet
                         or NetworkInterfaceType.Wireless80211
                         or NetworkInterfaceType.GigabitEthernet ? 0 : 1)   // wired or wireless first
            .ThenBy(x => x.order);

        // One address seen on two adapters is kept once, at its best-ranked position, because the
        // ordering runs before the duplicate check.
        return ordered.DistinctBy(x => x.ip.ToString())
            .Select(x => new LanCandidate(x.ip, x.a.Name, x.a.Description,
                                          x.a.Type, x.a.HasIPv4Gateway, x.a.Index))
            .ToList();
    }

    // Selecting a known address wins, then the adapter name, then the top of the
    // ranking.
    public static LanCandidate? Choose(IReadOnlyList<LanCandidate> ranked,
                                       string pickedAddress, string pickedAdapter)
    {
        if (ranked.Count == 0)
            return null;
        if (!string.IsNullOrWhiteSpace(pickedAddress))
        {
            // Only the typed address is trimmed, and matching is by exact string, so an IPv4
            // address written with leading zeros does not match.
            LanCandidate? c = ranked.FirstOrDefault(
                c => c.Address.ToString() == pickedAddress.Trim());
            if (c is not null)
                return c;
        }
        if (!string.IsNullOrWhiteSpace(pickedAdapter))
        {
            LanCandidate? c = ranked.FirstOrDefault(
                c => string.Equals(c.Adapter, pickedAdapter, StringComparison.OrdinalIgnoreCase));
            if (c is not null)
                return c;
        }
        // An address or adapter that is no longer present falls through to the top of the ranking
        // instead of returning nothing.
        return ranked[0];
    }

    // Up adapters only, read off the system.
    public static IReadOnlyList<LanAdapter> ReadAdapters()
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .Select(n =>
                {
                    var props = n.GetIPProperties();
                    bool gw = props.GatewayAddresses.Any(g =>
                        g.Address.AddressFamily == AddressFamily.InterNetwork
                        && !g.Address.Equals(IPAddress.Any));
                    int index = 0;
                    // The interface index stays 0 when the adapter has no IPv4 properties or
                    // reading them throws.
                    try { index = props.GetIPv4Properties()?.Index ?? 0; }
                    catch (System.Net.NetworkInformation.NetworkInformationException) { }
                    return new LanAdapter(n.Name, n.Description, n.NetworkInterfaceType,
                        props.UnicastAddresses.Select(a => a.Address).ToArray(), gw, index);
                })
                .ToList();
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            // If the adapter list itself cannot be read, the result is empty, and Rank then yields
            // nothing and Choose returns null.
            return System.Array.Empty<LanAdapter>();
        }
    }
}

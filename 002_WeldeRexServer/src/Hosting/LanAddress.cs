using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WeldeRex.Server.Hosting;

public static class LanAddress
{
    /// <summary>
    /// The machine's address on the local network — a private IPv4 address, never loopback,
    /// a tunnel, a link-local (169.254.x.x) fallback, or a routed/public one. Null when there
    /// isn't one (no usable interface) — the caller falls back to localhost. Enumerated rather
    /// than resolved via the hostname so a multi-homed machine still yields the LAN address.
    /// </summary>
    public static IPAddress? Find()
    {
        try
        {
            // Only interfaces reporting Up count; a disconnected adapter's stale address is never
            // offered.
            var candidates = from n in NetworkInterface.GetAllNetworkInterfaces()
                             where n.OperationalStatus == OperationalStatus.Up
                             select (n.NetworkInterfaceType,
                                     n.GetIPProperties().UnicastAddresses
                                         .Select(a => a.Address).ToArray());
            return Pick(candidates);
        }
        catch (NetworkInformationException)
        {
            // Only NetworkInformationException is caught; other failures propagate to the caller.
            return null; // enumeration failed (rare, odd sandboxes) — fall back to localhost
        }
    }

    /// <summary>The testable selection rule: a private IPv4 address on any adapter that is not
    /// loopback or a tunnel, Ethernet and Wi-Fi adapters first.</summary>
    public static IPAddress? Pick(
        IEnumerable<(NetworkInterfaceType Type, IPAddress[] Addresses)> interfaces) =>
        interfaces
            .Where(i => i.Type != NetworkInterfaceType.Loopback
                        && i.Type != NetworkInterfaceType.Tunnel)
            .SelectMany(i => i.Addresses.Select(a => (i.Type, Addr: a)))
            .Where(c => c.Addr.AddressFamily == AddressFamily.InterNetwork && IsPrivate(c.Addr))
            .OrderBy(c => c.Type is NetworkInterfaceType.Ethernet
                             or NetworkInterfaceType.Wireless80211 ? 0 : 1)
            .Select(c => c.Addr)
            .FirstOrDefault();

    /// <summary>RFC 1918 private ranges only: 10/8, 172.16/12, 192.168/16 — excludes link-local and public.</summary>
    public static bool IsPrivate(IPAddress a)
    {
        byte[] b = a.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }
}

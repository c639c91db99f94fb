using System.Net;
using System.Net.NetworkInformation;

namespace WeldeRex.Lan;

/// <summary>
/// One IP address, tagged with the adapter it came from.
/// </summary>
public sealed record LanCandidate(
    IPAddress Address,
    string Adapter,
    string Description,
    NetworkInterfaceType Type,
    bool HasGateway,
    int Index);

using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace WeldeRex.Lan;

/// <summary>
/// Adapter-level network info.
/// </summary>
public sealed record LanAdapter(
    string Name,
    string Description,
    NetworkInterfaceType Type,
    IReadOnlyList<System.Net.IPAddress> Addresses,
    bool HasIPv4Gateway,
    int Index = 0);

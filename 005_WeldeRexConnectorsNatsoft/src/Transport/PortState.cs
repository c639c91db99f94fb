/*
 * Lists the connection states a transport port can be in.
 */
using System.Buffers;
using System.Net.Sockets;

namespace WeldeRex.Connectors.Natsoft.Transport;

public enum PortState
{
    Idle,
    Connecting,
    Connected,
    Disconnected,
    Stopped
}

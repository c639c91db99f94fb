using System.Net.Sockets;
using System.Threading.Channels;
using WeldeRex.Connectors.Natsoft.Protocol;
using WeldeRex.Contracts.V1.Common;

namespace WeldeRex.Connectors.Natsoft.Feed;

public enum NatsoftResendReason
{
    /// <summary>
    /// As value zero, this is also what an unset reason holds.
    /// </summary>
    PacketChain,
    SequenceGap
}

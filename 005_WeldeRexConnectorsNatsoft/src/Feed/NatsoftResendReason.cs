/*
 * Names the two causes a resend can be attributed to.
 */
using System.Net.Sockets;
using System.Threading.Channels;

namespace WeldeRex.Connectors.Natsoft.Feed;

public enum NatsoftResendReason
{
    PacketChain,
    SequenceGap
}

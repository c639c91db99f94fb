using WeldeRex.Connectors.Natsoft.Framing;

namespace WeldeRex.Connectors.Natsoft.Feed;

/// <summary>
/// A loss the hardware should be asked to make up, and why.
/// </summary>
public sealed record NatsoftResendRequest
{
    public NatsoftResendReason Reason { get; init; }

    public string Detail { get; init; } = "";

    public DateTime ReceivedUtc { get; init; }

    /// <summary>The chain break behind the request, when there is one.</summary>
    public PacketChainBreak? ChainBreak { get; init; }

    /// <summary>
    /// Any reason other than PacketChain reports as a sequence gap.
    /// </summary>
    public string ReasonCode => Reason == NatsoftResendReason.PacketChain
        ? "packet_chain"
        : "sequence_gap";

    public string ReasonText => Reason == NatsoftResendReason.PacketChain
        ? "packet-ID chain broken"
        : "Natsoft Seq jump";
}

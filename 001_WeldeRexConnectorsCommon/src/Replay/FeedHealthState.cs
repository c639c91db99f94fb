using WeldeRex.Connectors.Common.Feed;

namespace WeldeRex.Connectors.Common.Replay;

/// <summary>
/// Counter + timeline state for feed status and the Details page.
/// No vendor fields and no vendor sequence numbers.
///
/// <see cref="Gaps"/> is the full gap timeline, not a count; any bound
/// on its length is applied by whoever builds it.
/// <see cref="LastResendReconnect"/> is the most recent resend-requested
/// reconnect, if any.
/// </summary>
public sealed record FeedHealthState
{
    public long Records { get; init; }
    public long Bytes { get; init; }
    public long SeqGaps { get; init; }
    public long Reconnects { get; init; }
    public DateTime? LastRecordUtc { get; init; }
    /// <summary>
    /// Defaults to -1, so the property starts negative until the builder assigns a value; zero is a
    /// separate value from this default.
    /// </summary>
    public int OpenDisconnect { get; init; } = -1;
    /// <summary>
    /// Defaults to an empty array, never null, so an empty timeline means no gaps were recorded.
    /// </summary>
    public IReadOnlyList<FeedGapEntry> Gaps { get; init; } = Array.Empty<FeedGapEntry>();
    public long PacketChainBreaks { get; init; }
    public long ResendReconnects { get; init; }
    /// <summary>
    /// Null when no resend-requested reconnect has happened.
    /// </summary>
    public FeedResendEntry? LastResendReconnect { get; init; }
}

namespace WeldeRex.Connectors.Common.Replay;

/// <summary>
/// Whole-decode counters snapshot: parser and feed-health state plus
/// record-error, framer and chain counters, in one immutable value.
/// Counters left unset stay zero.
/// </summary>
public sealed record FeedState
{
    /// <summary>
    /// Both parts are required, so a snapshot cannot be created without parser and health state.
    /// </summary>
    public required ParserState Parser { get; init; }
    public required FeedHealthState Health { get; init; }
    public long RecordErrors { get; init; }
    public long FramerRecords { get; init; }
    public long FramerResyncs { get; init; }
    /// <summary>
    /// Kept separate from Health.PacketChainBreaks; nothing here keeps the two equal.
    /// </summary>
    public long ChainBreaks { get; init; }
    public long ChainJoins { get; init; }
}

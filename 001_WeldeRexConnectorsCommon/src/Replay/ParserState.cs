namespace WeldeRex.Connectors.Common.Replay;

/// <summary>
/// Decoder counter snapshot: sequence position, resync status,
/// session key and record count. <see cref="LastNatsoftSeq"/> carries the
/// last vendor sequence number seen, when the decoder has one.
/// </summary>
public sealed record ParserState
{
    public long Seq { get; init; }
    /// <summary>
    /// Null means the decoder has no vendor sequence, which is distinct from a real value of zero.
    /// </summary>
    public long? LastNatsoftSeq { get; init; }
    public bool Resyncing { get; init; }
    public int ResyncRecords { get; init; }
    /// <summary>
    /// Empty until a session key is assigned; the property is never null, so readers need no null
    /// check.
    /// </summary>
    public string SessionKey { get; init; } = "";
    public long Records { get; init; }
}

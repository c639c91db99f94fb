namespace WeldeRex.Connectors.Common.Feed;

/// <summary>
/// One discontinuity in the receive path: its kind, when it happened,
/// how long it lasted (if known) and a note. Surfaced in Details as a
/// list; any cap on that list is enforced by the producer, not here.
/// </summary>
public sealed record FeedGapEntry
{
    /// <summary>
    /// Empty when unset, never null.
    /// </summary>
    public string Kind { get; init; } = "";
    public DateTime AtUtc { get; init; }
    /// <summary>
    /// Null when the length is unknown, which is distinct from a zero-length gap.
    /// </summary>
    public double? DurationS { get; init; }
    public string Note { get; init; } = "";
}

namespace WeldeRex.Connectors.Common.Feed;

/// <summary>
/// One proactive resend-requested reconnect: its reason, when it
/// happened, a note and the delay in seconds. Surfaced for Details.
/// </summary>
public sealed record FeedResendEntry
{
    /// <summary>
    /// Empty when unset, never null.
    /// </summary>
    public string Reason { get; init; } = "";
    public DateTime AtUtc { get; init; }
    public string Note { get; init; } = "";
    /// <summary>
    /// Not nullable, so an unset delay reads as zero seconds.
    /// </summary>
    public double DelayS { get; init; }
}

namespace WeldeRex.Server.Timing;

/// <summary>The newest .res frame observed once feed-resend support was enabled: Note is the
/// native-style reason label; DelayS follows the Res delay convention (ADVANCE=_60=0.001..6000).
/// </summary>
public sealed record FeedResendDiagnostics
{
    public string Reason { get; init; } = "";
    /// <summary>
    /// Arrival time of the frame, kept in UTC like LastRecordUtc on the feed block.
    /// </summary>
    public DateTime AtUtc { get; init; }
    public string Note { get; init; } = "";
    /// <summary>
    /// Seconds of advance time left, in the 0.001..6000 range.
    /// </summary>
    public double DelayS { get; init; }
}

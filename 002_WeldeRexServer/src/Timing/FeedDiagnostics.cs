namespace WeldeRex.Server.Timing;

/// <summary>
/// The recorder diagnostics block (/api/status recorder, /api/bridges diag, the meta link
/// overlay). Mode/State/Label name the feed; Records \ LastRecordUtc are its liveness signal;
/// Reconnects/PacketChainBreaks count transport incidents. ResendReconnects through ResendIgnored
/// are populated ONLY when the feed had .res support enabled at open: LastResend records the
/// newest .res frame (UTC arrival + the native-style reason note \ Delay S in 0.001..6000 = the
/// ADVANCE time-left, the Res delay convention), ResendIgnored counts serialized .res(ignored)
/// rows (client side).
/// A null LastRecordUtc means "no record has arrived yet".
/// </summary>
public sealed record FeedDiagnostics
{
    /// <summary>
    /// Defaults describe a feed that was never opened, so a status read before any feed attaches
    /// still serializes a complete block.
    /// </summary>
    public string Mode { get; init; } = "idle";
    public string State { get; init; } = "idle";
    public string Label { get; init; } = "";
    public long Records { get; init; }
    /// <summary>
    /// Stays null until the first record arrives, so a silent feed cannot be mistaken for one that
    /// was live at some instant.
    /// </summary>
    public DateTime? LastRecordUtc { get; init; }
    public long Reconnects { get; init; }
    public long PacketChainBreaks { get; init; }
    public long ResendReconnects { get; init; }
    public FeedResendDiagnostics? LastResend { get; init; }
    /// <summary>
    /// Null when resend is not paused; a non-null value is the text reported to the client.
    /// </summary>
    public string? ResendPaused { get; init; }
    public long ResendIgnored { get; init; }
}

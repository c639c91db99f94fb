namespace WeldeRex.Contracts.Events;

/// <summary>
/// The fully-computed crossing table for the current event. Emitted as a
/// snapshot: <see cref="Rows"/> always contains every race competitor's
/// current crossings. <see cref="Full"/> is true when the upstream LiveTable
/// announced this is the full set (proto: <c>FullTable</c>).
/// </summary>
public sealed record LoopCrossingsUpdated : TimingEvent
{
    public bool Full { get; init; }
    /// <summary>
    /// Required and defaulted to empty, so an empty table arrives as an empty list rather than
    /// null.
    /// </summary>
    public required IReadOnlyList<LoopCrossingRow> Rows { get; init; } = [];
}

public sealed record LoopCrossingRow
{
    public required string CompId { get; init; }
    public int? Line { get; init; }
    public int? Pos { get; init; }
    public string? PassType { get; init; }
    /// <summary>
    /// Each entry is nullable, so a loop the competitor has not yet crossed keeps its slot instead
    /// of shifting the later times.
    /// </summary>
    public required IReadOnlyList<double?> Tods { get; init; } = [];
    /// <summary>
    /// Each segment's moves and flag marks are independently nullable; absence means no data, not
    /// zero.
    /// </summary>
    public required IReadOnlyList<SegmentCrossing> Segments { get; init; } = [];
}

public sealed record SegmentCrossing
{
    public double? Time { get; init; }
    public int? FromPos { get; init; }
    public int? ToPos { get; init; }
    public int? Move { get; init; }
    public int? Yellow { get; init; }
    public int? Blue { get; init; }
}

/*
 * Immutable records that describe the indexing of a replay file: overall state and progress, a
 * time-of-day range, and lists of sessions, periods, pits and keyframes. Their defaults make an
 * unset view read as still indexing, with keyframe seeking and empty lists.
 */
namespace WeldeRex.Server.Timing;

public sealed record ReplayIndexView
{
    public string File { get; init; } = "";
    /// <summary>
    /// A view built without setting State reports "indexing".
    /// </summary>
    public string State { get; init; } = "indexing";
    public double Progress { get; init; }
    public string Note { get; init; } = "";
    public string SeekMethod { get; init; } = "keyframe";
    public int Records { get; init; }
    /// <summary>
    /// Both ends stay null until a time range is set.
    /// </summary>
    public double? TodStart { get; init; }
    public double? TodEnd { get; init; }
    public int KeyframeIntervalS { get; init; } = 30;
    /// <summary>
    /// The lists default to empty arrays rather than null, so readers can enumerate them without
    /// null checks.
    /// </summary>
    public IReadOnlyList<ReplayIndexSession> Sessions { get; init; } = Array.Empty<ReplayIndexSession>();
    public IReadOnlyList<ReplayIndexPeriod> Periods { get; init; } = Array.Empty<ReplayIndexPeriod>();
    public IReadOnlyList<ReplayIndexPit> Pits { get; init; } = Array.Empty<ReplayIndexPit>();
    public IReadOnlyList<ReplayIndexKeyframe> Keyframes { get; init; } = Array.Empty<ReplayIndexKeyframe>();
}
public sealed record ReplayIndexSession
{
    public string Key { get; init; } = "";
    public string Code { get; init; } = "";
    public string Description { get; init; } = "";
    public string Type { get; init; } = "";
    public int FirstRecord { get; init; }
    public int LastRecord { get; init; }
    public double? TodStart { get; init; }
    public double? TodEnd { get; init; }
    public double? GreenTod { get; init; }
    public double? ChequeredTod { get; init; }
    public double? EndedTod { get; init; }
    public int? ClockSeconds { get; init; }
}
public sealed record ReplayIndexPeriod
{
    public string Kind { get; init; } = "";
    public double StartTod { get; init; }
    /// <summary>
    /// A null EndTod lets a period have a start but no end.
    /// </summary>
    public double? EndTod { get; init; }
    public string Session { get; init; } = "";
}
public sealed record ReplayIndexPit
{
    public string Car { get; init; } = "";
    /// <summary>
    /// Either pit time may be null, so a pit record can carry only one of the two.
    /// </summary>
    public double? EntryTod { get; init; }
    public double? ExitTod { get; init; }
    public string Session { get; init; } = "";
}

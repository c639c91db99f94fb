using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.State;

// --- Nested objects below positions[] (braces are usually omitted when null) ---

/// <summary>driver — racer identity within a position row.</summary>
public sealed record DriverView
{
    /// <summary>Driver id.</summary>
    public required string Id { get; init; } = "";
    /// <summary>Racer full name; maps <c>name</c>.</summary>
    public required string Name { get; init; } = "";
    /// <summary>Short i+ initials; maps <c>abb</c>.</summary>
    public required string Abbrev { get; init; } = "";
    /// <summary>i+ racer catalogue id (e.g. <c>cod11</c>); maps <c>num</c>.</summary>
    public required string Code { get; init; } = "";
    /// <summary>Maps <c>state</c> (scoring flag).</summary>
    public string State { get; init; } = "";
}

/// <summary>timing telemetry — fastest lap in this chain (when <c>bestLap</c> is present).</summary>
public sealed record BestLap
{
    /// <summary>t — lap duration in seconds; maps <c>bestLap.time</c>.</summary>
    public double Time { get; init; }
    /// <summary>lap — lap number; maps <c>bestLap.lap</c>.</summary>
    public int Lap { get; init; }
}

/// <summary>timing telemetry — car ahead/behind on road in lane (groupType "road").</summary>
public sealed record RoadNeighbourView
{
    /// <summary>c — neighbour driver id (view layer only); maps <c>near1.c</c> / <c>far1.c</c>.</summary>
    public required string Car { get; init; } = "";
    /// <summary>s — gap in seconds (view layer only). Optional when not set.</summary>
    public double? GapS { get; init; }
    /// <summary>loop — loop id where gap was observed (optional view field).</summary>
    public string? Loop { get; set; }
}

/// <summary>timing telemetry — previous distance-scoring observation for this lap.</summary>
public sealed record LastSeenView
{
    /// <summary>tod — seconds since session base; maps <c>prev.tod</c>.</summary>
    public double Tod { get; init; }
    /// <summary>loop — loop id; maps <c>prev.loop</c>.</summary>
    public int LoopId { get; init; }
    /// <summary>pos — scoring travel position on circuit; maps <c>prev.pos</c>.</summary>
    public int Pos { get; init; }
}

/// <summary>timing telemetry — runner-up in the <b>same class</b> as leader (leading-lap style, UX.md).</summary>
public sealed record SecondBestView
{
    /// <summary>t — lap duration seconds; maps <c>bestLap2.time</c>.</summary>
    public double Time { get; init; }
    /// <summary>lap — maps <c>bestLap2.lap</c>.</summary>
    public int Lap { get; init; }
    /// <summary>r — grid/class race number when present.</summary>
    public string? GridRace { get; init; }
    /// <summary>p — grid position within race band when present.</summary>
    public int? GridPos { get; init; }
    /// <summary>Seconds behind class leader — "+m:ss" per UX.md.</summary>
    public double? GapToP1 { get; init; }
}

/// <summary>timing telemetry — finish/loop flag on <c>lapInfo</c> (typically optional for commentary).</summary>
public sealed record LapNote
{
    /// <summary>c — <c>winner_city</c>, <c>fl_lone</c>, <c>fl_tie</c>, <c>fl_win</c>, <c>fl_hint</c>, <c>A</c>, …</summary>
    public required string Kind { get; init; } = "";
    /// <summary>n — human-readable loop label (no WebSocket id); maps <c>lapInfo.name</c>.</summary>
    public string Text { get; init; } = "";
}

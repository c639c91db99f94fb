using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.State;

/// <summary>
/// A driver's run on its current tyre: everything the tower or the rig
/// carer shows about pace on one set. A contract: a rig integration reads
/// this from the mirrored state file instead of reimplementing stint
/// aggregation. Plain data, no timer references.
/// </summary>
public sealed record RunView
{
    /// <summary>Tyre age in laps: the age number each tower's tyre column shows.</summary>
    public int N { get; init; }
    /// <summary>First lap of the run.</summary>
    public int StartLap { get; init; }
    /// <summary>Last lap of the run, -1 while still open.</summary>
    public int EndLap { get; init; }
    /// <summary>Laps in the run the aggregates cover.</summary>
    public int LapCount { get; init; }
    /// <summary>Flying laps in the run (excludes safety car laps when present).</summary>
    public int Flying { get; init; }
    /// <summary>Best flying lap on this tyre, seconds; 0 with no flying laps.</summary>
    public double Best { get; init; }
    /// <summary>Lap number of the best lap; 0 with no flying laps.</summary>
    public int BestLap { get; init; }
    /// <summary>Mean lap time over the flying laps, seconds.</summary>
    public double Avg { get; init; }
    /// <summary>Sample standard deviation of the flying laps, seconds.</summary>
    public double Stdev { get; init; }
    /// <summary>Degradation: falloff sec/lap straight off this run's fitted slope.</summary>
    public double Deg { get; init; }
    /// <summary>Tyre compound code of the set, for the rig's tyre curve.</summary>
    public string Tyre { get; init; } = "";
    /// <summary>True while the run is the car's current set.</summary>
    public bool Open { get; init; }
    /// <summary>Safety car laps in the run.</summary>
    public int ScLaps { get; init; }
    /// <summary>
    /// Pit Lane Before: the pit entry lap's pit lane time creditable to the
    /// tyre this run opened with, seconds; null without the event.
    /// </summary>
    public double? PitLaneBefore { get; init; }
    /// <summary>Race position when the run opened; 0 when unknown.</summary>
    public int PosStart { get; init; }
    /// <summary>Race position when the run closed; 0 when unknown or still open.</summary>
    public int PosEnd { get; init; }
}

/// <summary>
/// One cut between timed laps: a safety car period or a breaking yellow,
/// with the lap distance it covered.
/// </summary>
public sealed record ExtraLapView
{
    /// <summary>"safety" or "yellow": which flag caused the cut.</summary>
    public string Kind { get; init; } = "";
    /// <summary>Lap number of the derived gap lap (not a timed lap).</summary>
    public int N { get; init; }
    /// <summary>Lap start time of the last lap before the cut, time-of-day seconds.</summary>
    public double TodStart { get; init; }
    /// <summary>Lap start time of the first lap of the next stint, time-of-day seconds.</summary>
    public double TodEnd { get; init; }
    /// <summary>TodEnd - TodStart, null while either end is unknown.</summary>
    public double? Time { get; init; }
    /// <summary>Track point of the last lap start, empty when unknown.</summary>
    public string From { get; init; } = "";
    /// <summary>Track point of the first lap of the next stint, empty when unknown.</summary>
    public string To { get; init; } = "";
    /// <summary>Distance covered between the two points, metres; null without a track distance.</summary>
    public double? Metres { get; init; }
    /// <summary>True when the distance fell back to the track median race lap.</summary>
    public bool MetresEstimated { get; init; }
}

/// <summary>
/// One pit lane crossing.
/// Seconds are null when the line was never crossed.
/// </summary>
public sealed record PitEventView
{
    /// <summary>Entry line to pit box, seconds; null when never crossed.</summary>
    public double? Entry { get; init; }
    /// <summary>Pit box to exit line minus the exit trap, seconds.</summary>
    public double? Main { get; init; }
    /// <summary>Exit trap speed, kph; null when not measured.</summary>
    public double? Exit { get; init; }
    /// <summary>Entry line to exit line, seconds.</summary>
    public double? LaneTime { get; init; }
    /// <summary>Lap the stop happened on.</summary>
    public int Lap { get; init; }
    /// <summary>Seconds elapsed since the crossing.</summary>
    public double Elapsed { get; init; }

    /// <summary>
    /// Times at the markers nearest the crossing: the last loop mark
    /// behind and the first marker ahead when loop data is available,
    /// or the track median race lap as a projection otherwise. Null
    /// when neither is known.
    /// </summary>
    public double? LoopBeforeTod { get; init; }
    /// <summary>
    /// Pairs with LoopBeforeTod, describing the same marker behind the crossing; read the two
    /// together rather than mixing one side's value with the other's.
    /// </summary>
    public double? LoopBeforeM { get; init; }
    /// <summary>
    /// Ahead-side counterpart of LoopBeforeTod. When the track median race lap stands in for loop
    /// data, this is a projection rather than a timed mark. Null follows the rule in the summary
    /// above.
    /// </summary>
    public double? LoopAfterTod { get; init; }
    /// <summary>
    /// Pairs with LoopAfterTod for the same marker ahead of the crossing, and is a projection under
    /// the same fallback.
    /// </summary>
    public double? LoopAfterM { get; init; }
}

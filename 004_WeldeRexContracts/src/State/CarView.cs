/*
 * Defines an immutable snapshot record for a single car whose properties can be set only through
 * object initializers or with-expressions, and which is serialized with System.Text.Json.
 * Non-nullable text and list properties start as empty values, so a freshly created instance holds
 * no null there, while nullable properties stay null until assigned. Most properties are written
 * to JSON even when null; the five at the end are marked to be left out when null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.State;

/// <summary>
/// As a record, two instances compare equal when every property is equal; for the list properties
/// that comparison uses the list reference, not the list contents.
/// </summary>
public sealed record CarView
{
    public string CompId { get; init; } = "";
    public string Number { get; init; } = "";
    public string Driver { get; init; } = "";
    public string Abbrev { get; init; } = "";
    /// <summary>
    /// Defaults to an empty collection, so callers can enumerate Drivers without a null check
    /// unless null is assigned explicitly.
    /// </summary>
    public IReadOnlyList<DriverView> Drivers { get; init; } = [];
    public string Class { get; init; } = "";
    public string ClassName { get; init; } = "";
    public int ClassPos { get; init; }
    public string Vehicle { get; init; } = "";
    public string Sponsor { get; init; } = "";
    public string Team { get; init; } = "";
    public bool InSession { get; init; }
    public int Pos { get; init; }
    public string PosStatus { get; init; } = "";
    public int LivePos { get; init; }
    public int Grid { get; init; }
    public int LapsDone { get; init; }
    public int PitStops { get; init; }
    public double? GapLead { get; init; }
    public int? GapLeadLaps { get; init; }
    public double? GapNext { get; init; }
    public int? GapNextLaps { get; init; }
    public double? LastTime { get; init; }
    public double FastTime { get; init; }
    public int FastLap { get; init; }
    /// <summary>
    /// Each instance gets its own new BestLap unless an initializer replaces it.
    /// </summary>
    public BestLap Best { get; init; } = new();
    public bool BestFeedReported { get; init; }
    public int? LapsNotCaptured { get; init; }
    public bool Partial { get; init; }
    /// <summary>
    /// Starts as three zero entries rather than empty, so indexes 0 to 2 can be read on a default
    /// instance; MicroBest below starts empty and gives no such guarantee.
    /// </summary>
    public IReadOnlyList<double> SectorBest { get; init; } = [0, 0, 0];
    public double Ideal { get; init; }
    public IReadOnlyList<double> MicroBest { get; init; } = [];
    public double? IdealMicro { get; init; }
    public string Tyre { get; init; } = "";
    public string Info { get; init; } = "";
    public bool InPit { get; init; }
    public double? PitEntryTod { get; init; }
    public double? LapFraction { get; init; }
    public bool LapFractionEstimated { get; init; }
    public double? PaceMps { get; init; }
    public int? PosChange { get; init; }
    public int SpeedTrapBest { get; init; }
    public double? OverdueS { get; init; }
    public bool Stopped { get; init; }
    public LastSeenView? LastSeen { get; init; }
    public bool Out { get; init; }
    public double? OutTod { get; init; }
    public double? TrapAvgKmh { get; init; }
    public int TrapAvgLaps { get; init; }
    public double? TrapBestKmh { get; init; }
    public SecondBestView? SecondBest { get; init; }
    public int? RunPos { get; init; }
    public double? RunGap { get; init; }
    public double? RunInt { get; init; }
    public int? RunGapLaps { get; init; }
    public int? RunIntLaps { get; init; }
    public string? RunTag { get; init; }
    public bool RunOfficial { get; init; }
    public int? RoadRank { get; init; }
    public RoadNeighbourView? RoadAhead { get; init; }
    public RoadNeighbourView? RoadBehind { get; init; }
    public RoadNeighbourView? RoadAheadOnTrack { get; init; }
    public RoadNeighbourView? RoadBehindOnTrack { get; init; }
    public double? PitLaneTotalS { get; init; }
    public int LapsDown { get; init; }
    /// <summary>
    /// Both the list and its entries are nullable, so the property can be null as a whole, or the
    /// list can hold null entries mixed with values.
    /// </summary>
    public IReadOnlyList<double?>? LastSectors { get; init; }
    public IReadOnlyList<double?>? LastMicro { get; init; }
    public ToGoView? ToGo { get; init; }
    public int? PointsMeeting { get; init; }
    public int? LivePointsMeeting { get; init; }
    public int KerbHops { get; init; }
    public int ShortCuts { get; init; }
    public int? KerbHopLimit { get; init; }
    public TrackLimitView? TrackLimitActive { get; init; }
    public IReadOnlyList<ExtraLapView> ExtraLaps { get; init; } = [];
    public IReadOnlyList<LapView>? Laps { get; init; }
    public IReadOnlyList<RunView>? Runs { get; init; }
    public IReadOnlyList<PitEventView>? PitEvents { get; init; }
    public CurrentLapView? Current { get; init; }
    /// <summary>
    /// WhenWritingNull drops the property name from the output entirely when the value is null,
    /// unlike the properties above, which serialize as an explicit null; on reading, an absent
    /// property leaves the value null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? RunsVersion { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? PitVersion { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? LapsFrom { get; init; }
    /// <summary>
    /// An empty list is still written here, because only null triggers the omission.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<LapView>? LapsAppend { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<LapView>? LapsChanged { get; init; }
}

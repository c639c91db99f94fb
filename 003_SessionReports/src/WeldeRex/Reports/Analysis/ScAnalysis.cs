/*
 * Holds three plain row types for a session analysis report: a per-car summary, a per-driver row,
 * and a ledger row between two laps. None of them has behavior. Each is filled through object
 * initializers. Most values are init-only and fixed at construction, while a smaller settable set
 * can be assigned afterward by the code that completes the row, such as Grid, StartGain, Points,
 * Fast25, Slow25 and the lane counts. String and collection properties default to empty rather
 * than null.
 */
using WeldeRex.Contracts;

namespace WeldeRex.Reports.Analysis;

/// <summary>
/// One car (entry) row of the session analysis.
/// </summary>
public sealed class CarSummary
{
    public string Number { get; init; } = "";
    public int Pos { get; init; }
    public string PosDisplay { get; init; } = "";
    public string Status { get; init; } = "";
    /// <summary>
    /// Unlike the surrounding identity fields, Grid is settable, so it can be filled or corrected
    /// after the row is created.
    /// </summary>
    public int Grid { get; set; }
    public int Laps { get; init; }
    public double RaceTime { get; init; }
    /// <summary>
    /// Nullable, so a car with no gap value can be told apart from a gap of zero.
    /// </summary>
    public double? Gap { get; init; }
    public int GapLaps { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers can enumerate Drivers without a null check unless null
    /// is assigned explicitly.
    /// </summary>
    public IReadOnlyList<DriverData> Drivers { get; init; } = [];
    public string Team { get; init; } = "";
    public string Vehicle { get; init; } = "";
    public int NGreen { get; init; }
    public double Pace { get; init; }
    public double? Sust { get; init; }
    public double? SustDelta { get; init; }
    public double? Top25 { get; init; }
    public double? Top25Delta { get; init; }
    public double Sd { get; init; }
    public double Best { get; init; }
    public int BestLapNo { get; init; }
    public int Stops { get; init; }
    public IReadOnlyList<ScStop> StopRows { get; init; } = [];
    public double? AvgCost { get; init; }
    public double? MeanCost { get; init; }
    public double? BestCost { get; init; }
    public double? TotalCost { get; init; }
    public IReadOnlyList<ScStint> Stints { get; init; } = [];
    public int? Lap1Pos { get; init; }
    /// <summary>
    /// StartGain and PosGain are settable and nullable, so they stay null until some later step
    /// assigns them.
    /// </summary>
    public int? StartGain { get; set; }
    public int? PosGain { get; set; }
    /// <summary>
    /// Both keys and values are integers. Each default dictionary is a fresh instance per row, so
    /// rows never share one unless assigned the same object.
    /// </summary>
    public IReadOnlyDictionary<int, int> LapsByDriver { get; init; }
        = new Dictionary<int, int>();
    public IReadOnlyList<TaggedLap> LapTimes { get; init; } = [];
    public IReadOnlyDictionary<int, int> PosTrace { get; init; }
        = new Dictionary<int, int>();
    public IReadOnlyDictionary<int, double> GapTrace { get; init; }
        = new Dictionary<int, double>();
    public int Traffic { get; init; }
    public int? Points { get; set; }
    public int? PointsMeeting { get; init; }
    public double? Fast25 { get; set; }
    public double? Slow25 { get; set; }
    public double? Spread { get; set; }
    public double? AvgDrop { get; set; }
    public double? AvgDeg { get; set; }
    public int LaneN { get; set; }
    public double LaneTotal { get; set; }
    public double LaneAvg { get; set; }
    public int LaneNEst { get; set; }
    public int LaneSc { get; set; }
}

/// <summary>
/// One driver row of the session analysis.
/// </summary>
public sealed class ScDriver
{
    public string Number { get; init; } = "";
    public int CarPos { get; init; }
    public int DriverIdx { get; init; }
    public string Name { get; init; } = "";
    public string Abbrev { get; init; } = "";
    /// <summary>
    /// Role is the only settable string on this type, so it can be assigned after the driver row is
    /// built.
    /// </summary>
    public string Role { get; set; } = "";
    public string Team { get; init; } = "";
    public int NGreen { get; init; }
    public int Laps { get; init; }
    public double? Sust { get; init; }
    public double? SustDelta { get; init; }
    public double? Top25 { get; init; }
    public double? Top25Delta { get; init; }
    public double Avg { get; init; }
    public double Best { get; init; }
    public double Sd { get; init; }
    public double? InLoss { get; init; }
    public double? OutLoss { get; init; }
    public int Traffic { get; init; }
    public bool Started { get; init; }
    public int? L1Gain { get; init; }
    /// <summary>
    /// Every property from here down is settable, so these can be filled in a later pass. The
    /// nullable ones stay null when unassigned.
    /// </summary>
    public double? Loss { get; set; }
    public double? Fast25 { get; set; }
    public double? Slow25 { get; set; }
    public int? L1Places { get; set; }
    public double? L1TimeVs { get; set; }
    public double? KpiIn { get; set; }
    public double? KpiEntry { get; set; }
    public double? KpiOut { get; set; }
    public int NIn { get; set; }
    public int NOut { get; set; }
}

/// <summary>
/// One row of the position-movement ledger between consecutive race laps — driver(s)
/// that pitted into the boundary, cars that gained, and cars that lost.
/// </summary>
public sealed class ScLedgerRow
{
    public int From { get; init; }
    public int To { get; init; }
    public int Laps { get; init; }
    public IReadOnlyList<string> Pitted { get; init; } = [];
    /// <summary>
    /// Each entry pairs a car number with an integer delta. Both lists default to empty, so a
    /// boundary with no movement still enumerates safely.
    /// </summary>
    public IReadOnlyList<(string Number, int Delta)> Gainers { get; init; } = [];
    public IReadOnlyList<(string Number, int Delta)> Losers { get; init; } = [];
}

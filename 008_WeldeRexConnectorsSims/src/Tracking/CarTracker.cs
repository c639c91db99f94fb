/*
 * Holds per-car timing state as two mutable classes: PendingLap is one pending lap record whose
 * timing fields are fixed at creation, and CarTracker is the state for one car slot, holding
 * counters, best lap, pit data, a SimCarState and at most one PendingLap.
 */
namespace WeldeRex.Connectors.Sims.Tracking;

internal sealed class PendingLap
{
    public double CrossTod { get; init; }
    public double CrossT { get; init; }
    public double OwnTime { get; init; }
    public double S1 { get; init; }
    public double S2 { get; init; }
    public double S3 { get; init; }
    public bool InPitLane { get; init; }
    public bool Invalid { get; init; }
    public double OfficialBefore { get; init; }
    /// <summary>
    /// Unlike the init-only fields above, these four stay settable after construction; LapNo stays
    /// null until something assigns it.
    /// </summary>
    public int? LapNo { get; set; }
    public bool Counted { get; set; }
    public bool OwnOnly { get; set; }
    public double Deadline { get; set; }
}

internal sealed class CarTracker
{
    /// <summary>
    /// CompId is the slot plus one, formatted with invariant culture, so slot 0 gives "1" whatever
    /// the locale; LastBoundary, LastLc, LastOfficial and LastInvalid start at -1, int.MinValue, -1
    /// and null instead of their defaults.
    /// </summary>
    public CarTracker(int slot) { Slot = slot; CompId = (slot + 1).ToString(System.Globalization.CultureInfo.InvariantCulture); LastBoundary = -1; LastLc = int.MinValue; LastOfficial = -1; LastInvalid = null; }
    public int Slot { get; }
    public string CompId { get; }
    public bool InWorld { get; set; }
    public double PrevPct { get; set; }
    public double PrevT { get; set; }
    public int LastBoundary { get; set; }
    public double LastBoundaryTod { get; set; }
    public double? LastLineTod { get; set; }
    public bool LineContinuous { get; set; }
    public double? Int1Tod { get; set; }
    public double? Int2Tod { get; set; }
    public int Count { get; set; }
    public int LastLc { get; set; }
    public double? LoneLcT { get; set; }
    public int LoneLc { get; set; }
    public bool LoneInGap { get; set; }
    public double LoneOfficialBefore { get; set; }
    public double LastOfficial { get; set; }
    public bool? LastInvalid { get; set; }
    public PendingLap? Pending { get; set; }
    public int LapsDone { get; set; }
    public double Best { get; set; }
    public int BestLap { get; set; }
    public bool OnPit { get; set; }
    public double? PitInTod { get; set; }
    public int PitStops { get; set; }
    public string SentKey { get; set; } = "";
    public string DriverId { get; set; } = "1";
    public WeldeRex.Connectors.Sims.Model.SimCarState State { get; set; }
}

/*
 * Holds one competitor's mutable live timing record: identity fields copied once from a
 * CompetitorInfo, then lap history, the lap in progress, pit stop tracking, position anchors, pace
 * estimate values, segment timings and kerb and short-cut counters. Apart from CompId, every
 * member is a settable property or a mutable collection, so callers update the record in place as
 * observations arrive. The constructor sizes MicroBest from the segment count. Driver lookups read
 * only the Drivers list.
 */
using System.Collections.Generic;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
namespace TimingModel;

// One competitor's live timing state, created on the first observation
// of its comp_id.
internal sealed class CompetitorState {
  /// <summary>
  /// Backs CompId and is assigned only in the constructor, so identity stays fixed while Number,
  /// Class and the other copied fields remain settable.
  /// </summary>
  private readonly string aio;                      // immutable identity
    /// <summary>
    /// Copies the info fields but not ClassName, which keeps its "" default. A negative nseg makes
    /// the array allocation throw, and zero gives an empty MicroBest.
    /// </summary>
    public CompetitorState(CompetitorInfo c, int nseg) {
        aio = c.CompId; Number = c.Number; Class = c.Class;
        Sponsor = c.Sponsor; Vehicle = c.Vehicle;
        Team = c.TeamName; Transmitter = c.Transmitter;
        // Elements start at 0.0, so nseg = 3 yields {0, 0, 0} until best values are written.
        MicroBest = new double[nseg];
    }
    public string CompId => aio;
    public string Number { get; set; }            // car number
    public string Class { get; set; }             // class abbreviation
    public string ClassName { get; set; } = "";   // class full name
    public string Sponsor { get; set; }
    public string Vehicle { get; set; }
    public string Team { get; set; }
    public string Transmitter { get; set; }       // transponder code
   /// <summary>
   /// The list is replaceable as a whole, and index 0 is what FirstDriverName and FirstDriverAbbrev
   /// read.
   /// </summary>
   public List<DriverView> Drivers { get; set; } = new();
    public DriverState Detail { get; } = new();
    public int Pos { get; set; }
    public string PosStatus { get; set; } = "";
  public int LivePos { get; set; }
    public double LivePosTod { get; set; }
    public int Line { get; set; }
    public List<CompetitorLap> Laps { get; } = new();
    public int LastLapNo { get; set; }
    public bool PendingOut { get; set; }
    /// <summary>
    /// Values are nullable, so a key mapped to null is distinct from a missing key.
    /// </summary>
    public Dictionary<int, double?> CurSegs { get; } = new();
    public Dictionary<int, double> CurCross { get; } = new();
    public double CurCrossEnd { get; set; }
    public Dictionary<int, double> CurLoopTod { get; } = new();
    public double CurLapStart { get; set; }
    public double? CurInt1Tod { get; set; }
    public double? CurInt2Tod { get; set; }
    public double? CurLineTod { get; set; }
    public double? LastPitExitTod { get; set; }
    public double? PassLoopTod { get; set; }
    public int PassLoopId { get; set; }
    public double? InLapUntil { get; set; }
    public Dictionary<int, (int Overall, int InClass)> CurPositions { get; } = new();
    public int LastLoop { get; set; }
    public double LastLoopTod { get; set; }
    public List<PitWindow> PitEvents { get; } = new();
    public List<FlagEvent> PreStart { get; } = new();
    public List<FlagEvent> AfterFlag { get; } = new();
    public PitWindow PitOpen { get; set; }        // the currently open stop
    public bool PitOpenFromSectors { get; set; }
    public bool PendingIn { get; set; }
    public bool PitFlagCleared { get; set; }
    public double? PitHold { get; set; }
    public bool PitHoldEstimated { get; set; }
    /// <summary>
    /// Starts at -1 rather than 0, so the default differs from loop index 0.
    /// </summary>
    public int AnchorLoop { get; set; } = -1;
    public double? AnchorTod { get; set; }
    public double? AnchorMetres { get; set; }
    public double? AnchorPace { get; set; }
    public int AnchorPos { get; set; }
    /// <summary>
    /// Defaults to 1, so multiplying a time by it changes nothing until a factor is set.
    /// </summary>
    public double PaceFactor { get; set; } = 1;
    public double? LeftGridTod { get; set; }
    public Dictionary<int, List<double>> LoopTods { get; } = new();
    public double? OutTod { get; set; }
    public bool OutInLane { get; set; }
    public bool? OutManual { get; set; }
    // Pace estimate state.
    public double PaceRatio { get; set; } = 1;
    public Dictionary<int, LapRecord> PaceOwn { get; } = new();
    public Dictionary<int, double> PaceGreen { get; } = new();
    /// <summary>
    /// Starts true, unlike the other pace flags, which default to false.
    /// </summary>
    public bool PaceOut { get; set; } = true;
    public bool PaceStanding { get; set; }
    /// <summary>
    /// Like PaceRatio and PaceFactor, this factor starts at the neutral value 1.
    /// </summary>
    public double PaceCorr { get; set; } = 1;
    public double PaceCorrTod { get; set; }
    public int PaceCorrClass { get; set; }
    public double PaceT0 { get; set; }
    public int PaceClass0 { get; set; }
    public int AnchorEpoch { get; set; }
    public double PaceAnchorTod { get; set; }
    public double PaceBaseTod { get; set; }
    public double PaceBaseShare { get; set; }
    public double PaceT { get; set; }
    public bool PaceNoBlock { get; set; }
    public Dictionary<int, double> SegTimes { get; } = new();
    public Dictionary<int, double> SegEntered { get; } = new();
    public double? ParkedTod { get; set; }
    public int ParkedHold { get; set; }
    public double? LoopSeenTod { get; set; }
    public int HoldOutlier { get; set; }
    /// <summary>
    /// Settable, so it can be replaced by an array whose length differs from the constructor's
    /// nseg.
    /// </summary>
    public double[] MicroBest { get; set; }
  public List<RunView> Runs { get; set; } = new();
    public double? FirstSeen { get; set; }
    public bool InSession { get; set; }
  public SegmentRun PendingMicro { get; set; }
    public string Category { get; set; } = "";
    // Kerb and short-cut category state; null = never counted by the feed.
    public int? KerbCount { get; set; }
    /// <summary>
    /// Starts at -1, matching AnchorLoop's default rather than 0.
    /// </summary>
    public int FeedLastLoop { get; set; } = -1;
    /// <summary>
    /// Nullable like KerbCount, so null, false and true are three separate states.
    /// </summary>
    public bool? KerbFlag { get; set; }
    public int? ShortCount { get; set; }
    public bool? ShortFlag { get; set; }
    public int KerbUncaptured { get; set; }
    public int ShortUncaptured { get; set; }
    public Dictionary<int, int> KerbByLoop { get; set; } = new ();
    public Dictionary<int, int> ShortByLoop { get; set; } = new ();
    public List<TimingRow> Limits { get; } = new ();
    public List<PassRecord> LimitHits { get; } = new ();
    public double? ClosedInt1Tod { get; set; }
    public double? ClosedInt2Tod { get; set; }
    // Race-control lap notes, held until the completed lap row exists.
    public List<WeldeRex.Contracts.State.LapNote> PendingRcNotes { get; } = new();
    public int? LapsNotCaptured { get; set; }
    public SeedTime Seed { get; set; }
    /// <summary>
    /// Returns "" instead of throwing when Drivers is empty.
    /// </summary>
    public string FirstDriverName => Drivers.Count > 0 ? Drivers[0].Name : "";
    public string FirstDriverAbbrev => Drivers.Count > 0 ? Drivers[0].Abbrev : "";
    /// <summary>
    /// Returns null for a null or empty id without searching. Otherwise List.Find returns the first
    /// driver whose Id equals l by ordinal string comparison, or null if none match. With duplicate
    /// ids, the earliest entry wins.
    /// </summary>
    public DriverView FindDriver(string l) {
    var id=l;
    return string.IsNullOrEmpty(id)? null : Drivers.Find(d=>d.Id==id);
}
}

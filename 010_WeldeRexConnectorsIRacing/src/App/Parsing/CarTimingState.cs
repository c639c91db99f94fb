/*
 * Holds the mutable timing record for one car, identified by its 0-based index: lap boundary
 * crossings, intermediate times, lap counts, best lap, pit state and flags; the constructor seeds
 * sentinel values so unset fields can be told apart from real ones.
 */
using System.Globalization;

namespace App.Parsing;

internal sealed class CarTimingState
{

    public CarTimingState(int idx)
    {
        Idx = idx;
        // CompId is the 1-based index as invariant-culture text, so idx 0 gives "1" under any
        // locale.
        CompId = (idx + 1).ToString(CultureInfo.InvariantCulture);
        LastBoundary = -1;     // -1 = uninitialized
        // int.MinValue marks that no lap count has been recorded, since any real count compares
        // greater.
        LastLc = int.MinValue;
        // -1.0 marks that no official time has been recorded yet.
        LastOfficial = -1.0;
        SentKey = "";
        DriverId = "1";
    }

    public int Idx { get; }          // 0-based car idx
    public string CompId { get; }

    public bool InWorld { get; set; }
    public double PrevPct { get; set; }
    public double PrevT { get; set; }

    // ---- lap/boundary state ----
    public int LastBoundary { get; set; } = -1; // -1 = uninitialized
    public double LastBoundaryTod { get; set; }
    /// <summary>
    /// Nullable time-of-day values stay null until observed, which keeps them distinct from a real
    /// reading of 0.
    /// </summary>
    public double? LastLineTod { get; set; }
    public bool LineContinuous { get; set; }
    public double? Int1Tod { get; set; }
    public double? Int2Tod { get; set; }

    // ---- standings ----
    public int Count { get; set; }
    public int LastLc { get; set; } = int.MinValue;
    public int IrLapsSeen { get; set; }
    public double? LoneLcT { get; set; }
    public int LoneLc { get; set; }
    public double LastOfficial { get; set; } = -1.0;
    public LapSplitState? Pending { get; set; }
    public int LapsDone { get; set; }
    public double Best { get; set; }
    public int BestLap { get; set; }
    public bool OnPit { get; set; }
    public double? PitInTod { get; set; }
    public int PitStops { get; set; }
    public uint CarFlags { get; set; }
    public string SentKey { get; set; } = "";
    public string DriverId { get; set; } = "1";
}

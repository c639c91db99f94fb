using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.State;

/// <summary>
/// One row of the Lap Times table.
/// </summary>
public sealed record LapView
{
    /// <summary>
    /// Lap, Pos and RaceTime are required, so a row can only be built with all three set.
    /// </summary>
    public required int Lap { get; init; }
    /// <summary>
    /// Nullable times and gaps let a missing value stay distinct from zero.
    /// </summary>
    public double? Time { get; init; }
    public bool Invalid { get; init; }
    public double? S1 { get; init; }
    public double? S2 { get; init; }
    public double? S3 { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so a lap with no micro-sector data serializes as
    /// an empty array.
    /// </summary>
    public IReadOnlyList<double?> Micro { get; init; } = [];
    public bool MicroComplete { get; init; }
    public double TodStart { get; init; }
    public double TodEnd { get; init; }
    public double Elapsed { get; init; }
    public bool InLap { get; init; }
    public bool OutLap { get; init; }
    public required int Pos { get; init; }
    public int PosDelta { get; init; }
    public double? GapLead { get; init; }
    public int? GapLeadLaps { get; init; }
    public double? GapNext { get; init; }
    public required double RaceTime { get; init; }
    public int SpeedTrap { get; init; }
    public double? TrapKmh { get; init; }
    /// <summary>
    /// Text members default to empty strings, so they are never null unless a caller sets null
    /// explicitly.
    /// </summary>
    public string Tyre { get; init; } = "";
    public string TyreType { get; init; } = "";
    public int PitStops { get; init; }
    public int LapsLastPit { get; init; }
    public string Info { get; init; } = "";
    public bool ShortCut { get; init; }
    public int ShortCuts { get; init; }
    public bool Sc { get; init; }
    public bool Red { get; init; }
    public bool Pb { get; init; }
    public bool Sb { get; init; }
    public IReadOnlyList<LapNote> Notes { get; init; } = [];
    public int Run { get; init; }
    public double? PitLaneTime { get; init; }

    /// <summary>
    /// Like other unset ints and bools, this stays zero or false when the object initializer omits
    /// it.
    /// </summary>
    public int GapMissed { get; init; }

    public string DriverId { get; init; } = "";
    public string Driver { get; init; } = "";

    public bool DriverInferred { get; init; }

    /// <summary>Corrections published behind this lap - zero for a settled one.</summary>
    public int Corrections { get; init; }

    public string InvalidBy { get; init; } = "";

    public IReadOnlyList<TrackLimitView> TrackLimits { get; init; } = [];

    public IReadOnlyList<int> StruckSectors { get; init; } = [];

    public bool TimeDerived { get; init; }

    /// <summary>The sectors (0, 1, 2) whose buckets are summed from derived time.</summary>
    public IReadOnlyList<int> SectorsDerived { get; init; } = [];
}

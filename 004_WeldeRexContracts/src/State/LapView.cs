/*
 * A sealed record holding one row of the lap times table, with lap timing, sectors, position,
 * gaps, tyres, pit stops and flags, where the core timing fields are set once at construction and
 * the rest can be filled in afterwards.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.State;

/// <summary>
/// One row of the Lap Times table.
/// </summary>
public sealed record LapView
{
    /// <summary>
    /// Lap is required, so every object initializer must supply it; all other members fall back to
    /// their defaults.
    /// </summary>
    public required int Lap { get; init; }
    /// <summary>
    /// Time and sector values are nullable and start as null, so a lap can be built without them.
    /// </summary>
    public double? Time { get; init; }
    public bool Invalid { get; init; }
    public double? S1 { get; init; }
    public double? S2 { get; init; }
    public double? S3 { get; init; }
    /// <summary>
    /// Micro starts as an empty list instead of null, and its entries are themselves nullable.
    /// </summary>
    public IReadOnlyList<double?> Micro { get; init; } = [];
    /// <summary>
    /// From here on the members are settable, unlike the init-only timing members above, so they
    /// can change after the row is created.
    /// </summary>
    public bool MicroComplete { get; set; }
    public double TodStart { get; set; }
    public double TodEnd { get; set; }
    public double Elapsed { get; set; }
    public bool InLap { get; set; }
    public bool OutLap { get; set; }
    public int Pos { get; set; }
    public int PosDelta { get; set; }
    public double? GapLead { get; set; }
    public int? GapLeadLaps { get; set; }
    public double? GapNext { get; set; }
    public double RaceTime { get; set; }
    public int SpeedTrap { get; set; }
    public double? TrapKmh { get; set; }
    /// <summary>
    /// String members default to an empty string rather than null.
    /// </summary>
    public string Tyre { get; set; } = "";
    public string TyreType { get; set; } = "";
    public int PitStops { get; set; }
    public int LapsLastPit { get; set; }
    public string Info { get; set; } = "";
    public bool ShortCut { get; set; }
    public int ShortCuts { get; set; }
    public bool Sc { get; set; }
    public bool Red { get; set; }
    public bool Pb { get; set; }
    public bool Sb { get; set; }
    public IReadOnlyList<LapNote> Notes { get; set; } = [];
    public int Run { get; set; }
    public double? PitLaneTime { get; set; }

    public int GapMissed { get; set; }

    public string DriverId { get; set; } = "";
    public string Driver { get; set; } = "";

    public bool DriverInferred { get; set; }

    /// <summary>Corrections published behind this lap - zero for a settled one.</summary>
    public int Corrections { get; set; }

    /// <summary>
    /// InvalidBy and the members below are init-only again, so they are fixed once the row is
    /// constructed.
    /// </summary>
    public string InvalidBy { get; init; } = "";

    public IReadOnlyList<TrackLimitView> TrackLimits { get; init; } = [];

    public IReadOnlyList<int> StruckSectors { get; init; } = [];

    public bool TimeDerived { get; init; }

    /// <summary>The sectors (0, 1, 2) whose buckets are summed from derived time.</summary>
    public IReadOnlyList<int> SectorsDerived { get; init; } = [];
}

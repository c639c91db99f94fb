/*
 * Holds the results of analysing one race session. Each SupportRace owns a list of RaceRow
 * finishing rows plus race-wide summary figures, and each RaceRow carries its competitor's
 * TaggedLap entries. Most properties are init-only and fixed when the object is created. A few,
 * such as Pos, Pace, Top25, Sd, the deltas, PosDisplay, Points and Classified, have setters, so
 * they can be filled in or changed after construction.
 */
using System;
using System.Collections.Generic;

namespace WeldeRex.Reports.Analysis;

/// <summary>One completed lap of a competitor.</summary>
public readonly record struct TaggedLap(int Lap, double Time, string Tag, int Pos, int Driver);

/// <summary>A finishing-order row within one session.</summary>
public sealed class RaceRow
{
    /// <summary>
    /// Settable, unlike Grid and Laps, so rows can be renumbered after creation.
    /// </summary>
    public int Pos { get; set; }
    public string Number { get; init; } = "";
    public string Driver { get; init; } = "";
    public string Short { get; init; } = "";
    public string Class { get; init; } = "";
    public int Grid { get; init; }
    public int Laps { get; init; }
    /// <summary>
    /// Nullable, so a row can have no time gap; GapLaps is a separate whole-lap count.
    /// </summary>
    public double? Gap { get; init; }
    public int GapLaps { get; init; }
    public double Best { get; init; }
    public int BestLapNo { get; init; }
    public double Pace { get; set; }
    public double Top25 { get; set; }
    public double Sd { get; set; }
    public int NGreen { get; set; }
    public int Lap1Pos { get; set; }
    public int? StartGain { get; set; }
    public int? PosGain { get; init; }
    public int Pits { get; init; }
    public string Status { get; init; } = "";
    public int? PointsMeeting { get; init; }
    /// <summary>
    /// Nullable with a setter, so it can stay unset when no pace comparison is computed.
    /// </summary>
    public double? PaceDelta { get; set; }
    public double? Top25Delta { get; set; }
    /// <summary>
    /// Defaults to an empty array, so readers can iterate without a null check.
    /// </summary>
    public IReadOnlyList<TaggedLap> LapTimes { get; init; } = Array.Empty<TaggedLap>();
    /// <summary>Position as rendered for display — distinct from Pos. Defaults to empty.</summary>
    public string PosDisplay { get; set; } = "";
    public int? Points { get; set; }
}

/// <summary>One race's analysis: classification rows plus race-level summary numbers.</summary>
public sealed class SupportRace
{
    public string Code { get; init; } = "";
    public string Label { get; init; } = "";
    public IReadOnlyList<RaceRow> Rows { get; init; } = Array.Empty<RaceRow>();

    // Race-level summaries.
    public string Winner { get; init; } = "";
    /// <summary>
    /// Nullable tuple, so callers must check HasValue before reading Number, Driver, Time or Lap.
    /// </summary>
    public (string Number, string Driver, double Time, int Lap)? Fastest { get; init; }
    public int Laps { get; init; }
    public int ScPeriods { get; init; }
    public bool RedFlag { get; init; }
    public double FieldMedian { get; init; }
    public int LeadChanges { get; init; }
    /// <summary>
    /// Each instance gets its own empty dictionary, exposed as read-only.
    /// </summary>
    public IReadOnlyDictionary<string, int> LapsLed { get; init; } = new Dictionary<string, int>();
    public string BiggestMover { get; init; } = "";
    public string MostConsistent { get; init; } = "";
    public string BestTop25 { get; init; } = "";
    public bool PaceAvailable { get; init; }
    public int GreenLapsField { get; init; }
    public string Note { get; init; } = "";
    /// <summary>
    /// The only race-level summary with a setter; the others are fixed at creation.
    /// </summary>
    public int Classified { get; set; }
}

/*
 * Keeps the most recent classification values for one driver by merging successive
 * ClassificationRow updates field by field. Apply first records every name the row lists in
 * Unknown, then passes each field through a private Apply overload. A non-null incoming value
 * replaces the stored one and removes that name from the unknown set. A null leaves the stored
 * value alone, unless the row names the field as unknown, in which case the stored value is
 * cleared to null. ContainsUnknown reports whether a field was last reported unknown and has not
 * received a value since.
 */
namespace TimingModel;

using WeldeRex.Contracts.Events;

internal sealed class DriverState
{
    /// <summary>
    /// Holds the names of fields reported unknown. Lookups are ordinal, so a name counts only if it
    /// matches the nameof string used in Apply exactly, case included.
    /// </summary>
    private readonly HashSet<string> unknownFields = new(StringComparer.Ordinal);

    public string? DriverId { get; private set; }
    public int? LastLap { get; private set; }
    public double? LastTime { get; private set; }
    public bool? LastInvalid { get; private set; }
    public double? LastTod { get; private set; }
    public double? LastSec1Time { get; private set; }
    public double? LastSec2Time { get; private set; }
    public double? LastSec3Time { get; private set; }
    public bool? LastPit { get; private set; }
    public double? RaceTime { get; private set; }
    public int? FastLap { get; private set; }
    public double? FastTime { get; private set; }
    public int? GapLeadLaps { get; private set; }
    public double? GapLeadTime { get; private set; }
    public int? GapNextLaps { get; private set; }
    public double? GapNextTime { get; private set; }
    public int? PitStops { get; private set; }
    public string? PitLaneFlag { get; private set; }
    public double? PitLaneIn { get; private set; }
    public int? LapsLastPit { get; private set; }
    public int? SpeedTrap { get; private set; }
    public bool? ShortCut { get; private set; }
    public int? ShortCutCount { get; private set; }
    public string? Info { get; private set; }
    public string? Tyre { get; private set; }
    public string? TyreType { get; private set; }
    public int? PointsMeeting { get; private set; }
    public int? LivePointsMeeting { get; private set; }

    public bool ContainsUnknown(string field) => unknownFields.Contains(field);

    public void Apply(ClassificationRow row)
    {
        // These names are added before the per-field calls run. So a row that both lists a field
        // as unknown and supplies a value for it ends with the value stored and the name removed
        // again.
        foreach (string field in row.Unknown)
        {
            unknownFields.Add(field);
        }

        DriverId = Apply(row.DriverId, DriverId, nameof(row.DriverId), row);
        // Example: with a stored LastLap of 12, a row with LastLap null and an empty Unknown keeps
        // 12. The same row with "LastLap" in Unknown sets it to null, and a row with LastLap 13
        // stores 13.
        LastLap = Apply(row.LastLap, LastLap, nameof(row.LastLap), row);
        LastTime = Apply(row.LastTime, LastTime, nameof(row.LastTime), row);
        LastInvalid = Apply(row.LastInvalid, LastInvalid, nameof(row.LastInvalid), row);
        LastTod = Apply(row.LastTod, LastTod, nameof(row.LastTod), row);
        LastSec1Time = Apply(row.LastSec1Time, LastSec1Time, nameof(row.LastSec1Time), row);
        LastSec2Time = Apply(row.LastSec2Time, LastSec2Time, nameof(row.LastSec2Time), row);
        LastSec3Time = Apply(row.LastSec3Time, LastSec3Time, nameof(row.LastSec3Time), row);
        LastPit = Apply(row.LastPit, LastPit, nameof(row.LastPit), row);
        RaceTime = Apply(row.RaceTime, RaceTime, nameof(row.RaceTime), row);
        FastLap = Apply(row.FastLap, FastLap, nameof(row.FastLap), row);
        FastTime = Apply(row.FastTime, FastTime, nameof(row.FastTime), row);
        GapLeadLaps = Apply(row.GapLeadLaps, GapLeadLaps, nameof(row.GapLeadLaps), row);
        GapLeadTime = Apply(row.GapLeadTime, GapLeadTime, nameof(row.GapLeadTime), row);
        GapNextLaps = Apply(row.GapNextLaps, GapNextLaps, nameof(row.GapNextLaps), row);
        GapNextTime = Apply(row.GapNextTime, GapNextTime, nameof(row.GapNextTime), row);
        PitStops = Apply(row.PitStops, PitStops, nameof(row.PitStops), row);
        PitLaneFlag = Apply(row.PitLaneFlag, PitLaneFlag, nameof(row.PitLaneFlag), row);
        PitLaneIn = Apply(row.PitLaneIn, PitLaneIn, nameof(row.PitLaneIn), row);
        LapsLastPit = Apply(row.LapsLastPit, LapsLastPit, nameof(row.LapsLastPit), row);
        SpeedTrap = Apply(row.SpeedTrap, SpeedTrap, nameof(row.SpeedTrap), row);
        ShortCut = Apply(row.ShortCut, ShortCut, nameof(row.ShortCut), row);
        ShortCutCount = Apply(row.ShortCutCount, ShortCutCount, nameof(row.ShortCutCount), row);
        Info = Apply(row.Info, Info, nameof(row.Info), row);
        Tyre = Apply(row.Tyre, Tyre, nameof(row.Tyre), row);
        TyreType = Apply(row.TyreType, TyreType, nameof(row.TyreType), row);
        PointsMeeting = Apply(row.PointsMeeting, PointsMeeting, nameof(row.PointsMeeting), row);
        LivePointsMeeting = Apply(row.LivePointsMeeting, LivePointsMeeting, nameof(row.LivePointsMeeting), row);
    }

    /// <summary>
    /// Value-type fields need this overload because their nullable form is Nullable&lt;T&gt;, which
    /// the string overload cannot accept. Both overloads apply the same three-way rule.
    /// </summary>
    private T? Apply<T>(T? value, T? current, string field, ClassificationRow row)
        where T : struct
    {
        if (value is not null)
        {
            unknownFields.Remove(field);
            return value;
        }

        // A field listed as unknown in this row overrides the stored value, while an unlisted null
        // means no update.
        return row.Unknown.Contains(field) ? null : current;
    }

    private string? Apply(string? value, string? current, string field, ClassificationRow row)
    {
        if (value is not null)
        {
            unknownFields.Remove(field);
            return value;
        }

        return row.Unknown.Contains(field) ? null : current;
    }
}

/*
 * Holds one completed lap for one car. Missing times are stored as 0, and Clean is worked out once
 * from the raw lap view while the session is built.
 */
namespace WeldeRex.Reports.Analysis;

/// <summary>
/// Ett varv för en deltagare.
/// </summary>
public sealed class LapData
{
    public int Lap { get; init; }

    /// <summary>
    /// Time and Driver can be set after construction. The other members are init-only.
    /// </summary>
    public double Time { get; set; }
    public double S1 { get; init; }
    public double S2 { get; init; }
    public double S3 { get; init; }
    public bool Invalid { get; init; }
    public bool PitIn { get; init; }
    public bool OutLap { get; init; }
    public int Pos { get; init; }
    public double Tod { get; init; }
    public double TodStart { get; init; }
    public double RaceTime { get; init; }

    /// <summary>1-baserat förarindex i deltagarens drivers-array.</summary>
    public int Driver { get; set; }

    public double PitLaneTime { get; init; }
    public IReadOnlyList<double?>? Micro { get; init; }
    public bool Sc { get; init; }
    public bool Red { get; init; }
    public double? TrapKmh { get; init; }
    public string Tyre { get; init; } = "";
    /// <summary>
    /// Sector numbers struck from or derived for this lap, merged without duplicates. For example,
    /// struck [2] and derived [2, 3] give [2, 3].
    /// </summary>
    public IReadOnlyList<int> NoBestSectors { get; init; } = Array.Empty<int>();
    public bool TimeDerived { get; init; }

    /// <summary>Sektortid k (0-baserat) − 0 om saknas.</summary>
    public double Sector(int k) => k switch
    {
        0 => S1,
        1 => S2,
        _ => S3,
    };

    /// <summary>
    /// Set from LapRules.IsClean on the source view, not from the flags on this object.
    /// </summary>
    public bool Clean { get; init; }
}

namespace WeldeRex.Engine;

/// <summary>
/// A to-go override command: the fields to set, and optionally a command to retract.
/// </summary>
public sealed record ToGoOverrideInput
{
    /// <summary>
    /// The target session key.
    /// </summary>
    public string SessionKey { get; init; } = "";

    /// <summary>
    /// The normalised car part name (<c>carN</c>).
    /// </summary>
    public string Car { get; init; } = "";

    /// <summary>
    /// The restamp time of day the operator entered.
    /// </summary>
    public double Tod { get; init; }

    /// <summary>
    /// The stream version the operator saw when composing.
    /// </summary>
    public long AfterEvent { get; init; }

    /// <summary>
    /// When true, retract the command at <see cref="AfterEvent"/> and ignore
    /// <see cref="Set"/>; otherwise set fields to the given overrides, where a
    /// null value writes an empty override (clear this field only).
    /// </summary>
    public bool Clear { get; init; }

    /// <summary>
    /// Field names to override values; null (absent) for a field leaves its
    /// Speedhive-derived value in force.
    /// </summary>
    public IReadOnlyDictionary<string, double?> Set { get; init; } =
        new Dictionary<string, double?>();
}

/// <summary>
/// To-go override preset fields and their valid ranges — normative in the engine design
/// (api, "Recompute caveats").
/// </summary>
public static class ToGoFields
{
    public const string LapS = "lap_s";
    public const string OutLapS = "out_lap_s";
    public const string PitLaneS = "pit_lane_s";
    public const string SigmaS = "sigma_s";
    public const string PaceMarginS = "pace_margin_s";

    /// <summary>
    /// Problem uses this list to recognise fields, so a field added to Range must also be added
    /// here or it is rejected as unknown.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        LapS, OutLapS, PitLaneS, SigmaS, PaceMarginS,
    ];

    /// <summary>
    /// The inclusive valid range for <paramref name="field"/> (range error otherwise, per
    /// api schema).
    /// </summary>
    public static (double Min, double Max) Range(string field) => field switch
    {
        LapS => (20, 900),
        OutLapS => (20, 1800),
        PitLaneS => (5, 900),
        SigmaS => (0.1, 60),
        PaceMarginS => (-30, 30),
        _ => (double.NaN, double.NaN),
    };

    /// <summary>
    /// Whether <paramref name="value"/> is a valid override for <paramref name="field"/>
    /// (null = clear is always valid).
    /// </summary>
    /// <returns>the rejection reason, or null when valid</returns>
    public static string? Problem(string field, double? value)
    {
        // An unknown field is rejected before Range is called, since Range returns NaN bounds for
        // it and every comparison against NaN is false.
        if (!All.Contains(field))
        {
            return "unknown field " + field;
        }

        // A null value always passes once the field is known, because it only clears that field's
        // override and has no range to check.
        if (value is not { } number)
        {
            return null;   // clear
        }

        var (min, max) = Range(field);
        // NaN and infinities fail IsFinite first, because NaN compares false with both bounds and
        // would otherwise pass. The bounds are inclusive, so 20 and 900 are accepted for lap_s.
        if (!double.IsFinite(number) || number < min || number > max)
        {
            return $"{field} must be between {min} and {max} s";
        }

        return null;
    }
}

namespace WeldeRex.Engine;

/// <summary>
/// One closed loop through a detection antenna — the public mirror of an internal
/// <c>detection_match</c> record. Only the fields analysis code reads are carried: the
/// MyLaps loop kind and number, the OTK₂ turn it coincides with (or null), the median
/// interval between the decoders that detected it, and the inferred chip-pass type when it
/// is known confirmed. Session-engine records only see these loops through a car's sorted
/// passings, so the instants themselves need no place here.
/// </summary>
public sealed record DetectionLoop
{
    /// <summary>
    /// The MyLaps loop kind the decoders reported (<c>Start</c>, <c>Checkpoint</c>,
    /// <c>Sprint</c> — a 20 m interval check-point, double detection below a pit's pit
    /// speed limit — or <c>Unknown</c> for a loop kind outside that vocabulary).
    /// </summary>
    public string Kind { get; init; } = "";

    /// <summary>
    /// The MyLaps loop number, when the event assigned one (null otherwise).
    /// </summary>
    public int? Id { get; init; }

    /// <summary>
    /// The OTK₂ turn this loop coincides with (e.g. <c>"T8"</c>), or null when no turn is
    /// within the matching tolerance — the loop precedes or follows every turn it might
    /// match.
    /// </summary>
    public string? Turn { get; init; }

    /// <summary>
    /// The loop's distance along the track, in metres — its <c>med_d</c> field — or null
    /// when the decoders did not overlap enough to agree on a loop.
    /// </summary>
    public double? D { get; init; }

    /// <summary>
    /// The chip-pass type inferred from the interval (<c>"5/3"</c> — a first pass, 5 chip
    /// units; <c>"4/2"</c>; or <c>"2/2"</c> — a re-crossing), or null when the inference was
    /// not conclusive.
    /// </summary>
    public string? PassType { get; init; }

    /// <summary>
    /// Whether <see cref="PassType"/> is confirmed — the field
    /// <c>pass_type_confirmed</c> reports (false when <see cref="PassType"/> is null).
    /// </summary>
    public bool PassTypeConfirmed { get; init; }
}

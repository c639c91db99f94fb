namespace WeldeRex.Tracks;

/// <summary>
/// How a feed's Track record was matched to a library file.
/// </summary>
/// <param name="File">The matched file; null when nothing matched.</param>
/// <param name="MatchedBy"><c>"code"</c>, <c>"alias"</c>, <c>"name"</c> or <c>"none"</c>.</param>
/// <param name="MatchedValue">The alias code or the name text the match rests on; null for a code match.</param>
/// <param name="Note">The rejections and doubts behind the choice, for the operator; null when there are none.</param>
/// <param name="Ambiguous">A name match with rivals just as plausible: nothing is saved until confirmed.</param>
/// <param name="CodeAdded">What the write-back saved of the feed's code, when it saved it.</param>
public sealed record TrackResolution(
    TrackFile? File,
    string MatchedBy,
    string? MatchedValue,
    string? Note,
    bool Ambiguous,
    string? CodeAdded)
{
    /// <summary>No file: the circle map.</summary>
    public static TrackResolution None { get; } = new(null, "none", null, null, false, null);
}

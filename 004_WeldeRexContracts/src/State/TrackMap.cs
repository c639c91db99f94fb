/*
 * Describes fixed track-map features as immutable init-only records: start/finish and pit lines,
 * labelled lines, corners and detection loops. Text properties default to empty strings and
 * coordinate pairs to empty arrays, so an unset record holds no null there.
 */
namespace WeldeRex.Contracts.State;

/// <summary>A start/finish or pit line: two endpoints in track metres, plus the painted
/// width. <c>Left</c>/<c>Right</c> are the two corners <c>[x, y]</c> — the line runs
/// between them across the track.</summary>
public sealed record TrackMapLine
{
    public string Name { get; init; } = "";
    public double D { get; init; }
    /// <summary>
    /// Left and Right start empty, so code expecting an [x, y] pair must check the length before
    /// indexing.
    /// </summary>
    public double[] Left { get; init; } = [];
    public double[] Right { get; init; } = [];
    /// <summary>
    /// Null means no width was given, which is distinct from a width of zero.
    /// </summary>
    public double? WidthM { get; init; }
    public string Source { get; init; } = "";
}

public sealed record TrackMapScLine
{
    public string Label { get; init; } = "";
    public string Name { get; init; } = "";
    public double D { get; init; }
    public double[] Left { get; init; } = [];
    public double[] Right { get; init; } = [];
    public double? WidthM { get; init; }
    public string Source { get; init; } = "";
}

public sealed record TrackMapCorner
{
    public string Name { get; init; } = "";
    public double? OutlineD { get; init; }
    public string? Note { get; init; }
    public int? Number { get; init; }
}

public sealed record TrackMapDetectionLoop
{
    public string Kind { get; init; } = "";
    public int? Id { get; init; }
    public string Turn { get; init; } = "";
    public string Description { get; init; } = "";
    public string Label { get; init; } = "";
    public double? D { get; init; }
    public double[] Left { get; init; } = [];
    public double[] Right { get; init; } = [];
    public string? PassType { get; init; }
    /// <summary>
    /// Defaults to false, so a PassType counts as unconfirmed unless this is set explicitly.
    /// </summary>
    public bool PassTypeConfirmed { get; init; }
    public string Source { get; init; } = "";
    public bool Estimated { get; init; }
}

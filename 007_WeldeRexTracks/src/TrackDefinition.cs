/*
 * Immutable records describe loops, lines, corners and named distances for System.Text.Json; only
 * the loop's pass type names its JSON key explicitly.
 */
using System.Text.Json.Serialization;

namespace WeldeRex.Tracks;

public sealed record FileLoop(
    int Id,
    string Type,
    [property: JsonPropertyName("pass_type")] int? PassType,
    string? Label,
    double? Distance,
    string? Note);

public sealed record FileLine(
    string? Name,
    double? Distance,
    GeoPoint Left,
    GeoPoint Right,
    double? Width,
    string? Source);

/// <summary>
/// Number defaults to null, so a corner can be constructed without it.
/// </summary>
public sealed record FileCorner(
    string Name,
    double? Distance,
    string? Note,
    int? Number = null);

public sealed record FileScLine(
    string Name,
    double Distance);

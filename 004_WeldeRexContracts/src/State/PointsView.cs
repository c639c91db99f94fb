using System;
using System.Collections.Generic;

namespace WeldeRex.Contracts.State;

/// <summary>
/// Card-shaped points read the renderer consumes directly. Server
/// composes and ships pre-decorated rows; the renderer is format-only.
/// </summary>
public sealed record PointsView
{
    /// <summary>
    /// "pending" until the data feed has populated; otherwise
    /// "emitted".
    /// </summary>
    public string       State       { get; init; } = "";
    /// <summary>
    /// Source and Session default to empty strings, not null, when the payload omits them.
    /// </summary>
    public string       Source      { get; init; } = "";
    public string       Session     { get; init; } = "";
    /// <summary>
    /// Defaults to null despite the non-null type; a payload without a series leaves this null and
    /// readers will fault on it.
    /// </summary>
    public PointsSeriesView Series { get; init; } = null!;
    /// <summary>
    /// Defaults to an empty list, so a pending card with no rows still enumerates safely.
    /// </summary>
    public IReadOnlyList<PointsDriverView> Drivers { get; init; } = Array.Empty<PointsDriverView>();
    public IReadOnlyList<PointsTeamView>   Teams   { get; init; } = Array.Empty<PointsTeamView>();
    /// <summary>
    /// True when the series segments by class (GTD). Renderer adds a
    /// class badge to driver rows only when this is set, so IndyCar
    /// stays unchanged.
    /// </summary>
    public bool PerClass { get; init; }
    /// <summary>
    /// Optional card footer line; free-form, may be absent.
    /// </summary>
    public string? TeamRule { get; init; }
}

public sealed record PointsSeriesView
{
    /// <summary>
    /// Code and Name default to empty strings when absent.
    /// </summary>
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
}

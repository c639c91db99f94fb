/*
 * Immutable records carrying track-limits state: TrackLimitsSessionView holds a list of pass
 * events, a list of configured loops, a string-to-integer map and display settings. Every property
 * is init-only, so a view is built once with an object initializer and can be changed only by
 * copying it with a with-expression.
 */
using System;
using System.Collections.Generic;

namespace WeldeRex.Contracts.State;

/// <summary>One track-limits pass event.</summary>
public sealed record TrackLimitView
{
    public string Car { get; init; } = "";

    public string Driver { get; init; } = "";

    public string Kind { get; init; } = "";

    public int Lap { get; init; }

    public double Tod { get; init; }

    public double Elapsed { get; init; }

    /// <summary>
    /// Nullable, so an event without a loop id stays null instead of defaulting to zero.
    /// </summary>
    public int? LoopId { get; init; }

    public string Turn { get; init; } = "";

    public string Label { get; init; } = "";

    /// <summary>
    /// Defaults to "unknown" rather than an empty string, unlike the other string properties.
    /// </summary>
    public string Located { get; init; } = "unknown";

    public bool Estimated { get; init; }

    public int? Sector { get; init; }

    public int Count { get; init; }

    public int? Limit { get; init; }

    public string PassType { get; init; } = "";

    public string WallUtc { get; init; } = "";
}

/// <summary>One configured loop with its current pass-type confirmation state.</summary>
public sealed record TrackLimitLoopView
{
    public string Kind { get; init; } = "";

    public int Id { get; init; }

    public string Description { get; init; } = "";

    public string Turn { get; init; } = "";

    public string PassType { get; init; } = "";

    public bool PassTypeConfirmed { get; init; }

    public double? D { get; init; }

    public int Seen { get; init; }
}

/// <summary>Session track-limits state.</summary>
public sealed record TrackLimitsSessionView
{
    /// <summary>
    /// Collections default to empty instances, so an initializer that omits them still yields
    /// non-null lists and an empty map.
    /// </summary>
    public IReadOnlyList<TrackLimitView> Events { get; init; } = Array.Empty<TrackLimitView>();

    public IReadOnlyList<TrackLimitLoopView> Loops { get; init; } = Array.Empty<TrackLimitLoopView>();

    public IReadOnlyDictionary<string, int> UnmatchedPassTypes { get; init; } =
        new Dictionary<string, int>();

    public string ShowCurbHops { get; init; } = "";

    public string ShowShortCut { get; init; } = "";

    /// <summary>
    /// Defaults to true whenever an initializer leaves it out.
    /// </summary>
    public bool KerbHopsInvalidate { get; init; } = true;
}

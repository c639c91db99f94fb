using WeldeRex.Contracts.State;

namespace WeldeRex.Engine;

/// <summary>
/// The settings a <see cref="TimingEngine"/> starts with; the engine's setters change them later.
/// </summary>
public sealed record EngineOptions
{
    /// <summary>The own team's name, shown with the team's cars.</summary>
    public string? TeamName { get; init; }

    /// <summary>The own team's car numbers.</summary>
    public IEnumerable<string>? TeamCars { get; init; }

    /// <summary>Narrows the team per session: the session's info and the roster in, the numbers
    /// to enforce out (empty = no team in that session).</summary>
    public Func<SessionInfo, IReadOnlyList<string>, IReadOnlyList<string>>? TeamScope { get; init; }

    /// <summary>Seconds overdue before a car counts as stopped.</summary>
    public double StoppedAfterS { get; init; } = 30;

    /// <summary>Category rule files (grids, plus-one laps, points).</summary>
    public IReadOnlyList<CategoryRule> Categories { get; init; } = [];

    /// <summary>Whether a kerb hop invalidates the lap.</summary>
    public bool KerbHopsInvalidate { get; init; } = true;

    /// <summary>Pit-lane speed limit override (km/h), null for the track's own.</summary>
    public double? PitSpeedKmh { get; init; }

    /// <summary>Pace (km/h) assumed where nothing better is known.</summary>
    public double PaceFallbackKmh { get; init; } = 150;
}

namespace WeldeRex.Contracts.State;

/// <summary>Static team metadata.</summary>
public sealed record TeamInfo
{
    public string Name { get; init; } = "";
    public IReadOnlyList<string> Cars { get; init; } = [];
    public string? Colour { get; init; }
    /// <summary>
    /// Null when no per-car colours are given, unlike the list properties.
    /// </summary>
    public IReadOnlyDictionary<string, string>? CarColours { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so readers can enumerate it without a null
    /// check; it is kept separate from Cars and nothing here ties the two together.
    /// </summary>
    public IReadOnlyList<string> AllCars { get; init; } = [];
}

/// <summary>The engine's own diagnostic counters — how the system reports on itself.</summary>
public sealed record EngineCounters
{
    public long Events { get; init; }
    public long Unrecognised { get; init; }
    public long FeedGaps { get; init; }
    public long Laps { get; init; }
    public long Corrections { get; init; }
}

/// <summary>A finished/current session in the replay history.</summary>
public sealed record SessionHistoryEntry
{
    public string Key { get; init; } = "";
    public string Code { get; init; } = "";
    public string Series { get; init; } = "";
    public string Description { get; init; } = "";
    public string Type { get; init; } = "";
    /// <summary>
    /// Stored as a double with no unit fixed here.
    /// </summary>
    public double Ended { get; init; }
}

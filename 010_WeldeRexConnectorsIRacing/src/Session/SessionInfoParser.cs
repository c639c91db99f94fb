/*
 * Immutable records describe a session and each car's result in it. A session maps its free-text
 * Type to one of three engine categories through case-insensitive substring checks.
 */
namespace WeldeRex.Connectors.IRacing.Session;

public sealed record SimResult
{
    public int    CarIdx        { get; init; }
    public int    Position      { get; init; }
    public int    LapsComplete  { get; init; }
    public int    FastestLap    { get; init; }
    public double FastestTime   { get; init; }
    public double LastTime      { get; init; }
    public int    Incidents     { get; init; }
    public int    ReasonOutId   { get; init; }
    public string ReasonOut     { get; init; } = "";
}

public sealed record SimSessionDef
{
    public int                   Num      { get; init; }
    public string                Type     { get; init; } = "";
    public string                Name     { get; init; } = "";
    public int?                  Laps     { get; init; }
    public double?               Seconds  { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers need no null check when no results were set.
    /// </summary>
    public IReadOnlyList<SimResult> Results { get; init; } = Array.Empty<SimResult>();

    public bool IsRace    => Type.Contains("Race",    StringComparison.OrdinalIgnoreCase);
    public bool IsQualify => Type.Contains("Qualify", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Race is tested before Qualify, so a Type containing both gives Race. Any other Type,
    /// including an empty one, falls to Practice; for example "Lone Qualify" gives Qualify.
    /// </summary>
    public string EngineType => IsRace    ? "Race"
                               : IsQualify ? "Qualify"
                               : "Practice";
}

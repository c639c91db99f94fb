namespace WeldeRex.Contracts.State;

/// <summary>One track-status change, with session timestamp and wall time.</summary>
public sealed record FlagEntry
{
    public double Tod { get; init; }
    public string Status { get; init; } = "";
    public string Sub { get; init; } = "";
    public double Elapsed { get; init; }
    /// <summary>
    /// Has no default, so it stays null when the record is built without setting it.
    /// </summary>
    public string WallUtc { get; init; }
}

/// <summary>
/// A closed or still-open period of one flag state. <see cref="End"/> is null while the period
/// is current.
/// </summary>
public sealed record FlagPeriod
{
    public double Start { get; init; }
    /// <summary>
    /// Null means the period is still open; once set, the period is closed.
    /// </summary>
    public double? End { get; init; }
    public double StartElapsed { get; init; }
    /// <summary>
    /// Null in the same case as End.
    /// </summary>
    public double? EndElapsed { get; init; }
}

namespace WeldeRex.Contracts.State;

/// <summary>One race-control message tagged with session timestamp and wall time.</summary>
public sealed record MessageEntry
{
    public double Tod { get; init; }
    public double Elapsed { get; init; }
    public string Text { get; init; } = "";
    /// <summary>
    /// Empty by default, for messages that name no car.
    /// </summary>
    public IReadOnlyList<string> Cars { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Has no default, so it stays null unless set.
    /// </summary>
    public string WallUtc { get; init; }
}

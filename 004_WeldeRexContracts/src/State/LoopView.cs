namespace WeldeRex.Contracts.State;

/// <summary>
/// Which competition loop is active. Reported in the engine <c>snapshot</c> so domain UI switches
/// tabs without tracking the loop locally.
/// </summary>
public sealed record LoopView
{
    public int Id { get; init; }
    /// <summary>
    /// Empty string when unset.
    /// </summary>
    public string Type { get; init; } = "";
    /// <summary>
    /// Integer with no documented range; zero is its default when unset.
    /// </summary>
    public int FromMain { get; init; }
    /// <summary>Whether the loop's dataset is live.</summary>
    public bool Live { get; init; }
}

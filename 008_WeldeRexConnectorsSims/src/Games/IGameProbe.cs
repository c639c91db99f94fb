namespace WeldeRex.Connectors.Sims.Games;

/// What is running right now.
public interface IGameProbe
{
    /// <summary>
    /// Null when none of the supported sims is detected as running.
    /// </summary>
    SimId? Running();
    bool IsRunning(SimId sim);
    string? GameFolder(SimId sim);
}

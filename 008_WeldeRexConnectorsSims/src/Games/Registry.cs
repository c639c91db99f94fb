namespace WeldeRex.Connectors.Sims.Games;

public enum SimReadiness
{
    /// We have not found an install on this machine.
    NotFound,
    /// Installed, but not configured for timing telemetry (rF2 shared memory defaults off).
    NeedsSetup,
    /// Telemetry will be mostly zeros outside your own car (Le Mans Ultimate since S7v6.1).
    OwnCarOnly,
    /// Full field data is available.
    Ready,
}

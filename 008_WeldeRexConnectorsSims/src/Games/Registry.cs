using Microsoft.Win32;
using WeldeRex.Connectors.IRacing.PluginLayout;
using WeldeRex.Connectors.Sims.Layouts;
using WeldeRex.Contracts.Sessions;

namespace WeldeRex.Connectors.Sims.Games;

/// <summary>
/// The set of supported simulators; the other interfaces and readiness values are keyed by these
/// members.
/// </summary>
public enum SimId
{
    IRacing,
    Acc,
    AssettoCorsa,
    RFactor2,
    LeMansUltimate,
}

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

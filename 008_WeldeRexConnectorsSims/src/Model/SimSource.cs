using System.Net.Sockets;
using WeldeRex.Connectors.Common.Capture;
using WeldeRex.Connectors.Common.Lifecycle;
using WeldeRex.Connectors.Common.Shell;
using WeldeRex.Connectors.Common.Transport;
using WeldeRex.Connectors.IRacing.Configuration;
using WeldeRex.Connectors.IRacing.Connector;
using WeldeRex.Connectors.IRacing.Models;
using WeldeRex.Connectors.IRacing.PluginLayout;
using WeldeRex.Connectors.IRacing.Sources.SharedMemory;
using WeldeRex.Connectors.Sims.Capture;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Layouts;
using WeldeRex.Connectors.Sims.Live;
using WeldeRex.Contracts.Classifications;
using WeldeRex.Contracts.Common;
using WeldeRex.Contracts.Sessions;
using WeldeRex.Contracts.Snapshots;
using WeldeRex.Contracts.Telemetry;
using WeldeRex.Contracts.Time;
using WeldeRex.Contracts.Timing;

namespace WeldeRex.Connectors.Sims.Model;

/// <summary>
/// Session phase shared across all games, in the order a session normally runs through.
/// </summary>
public enum SimPhase
{
    WaitStart,

    Formation,
    Green,

    FullCourseYellow,
    Red,

    Checkered,
    Ended,
}

/// <summary>
/// How a car's session ended; None while it is still running or has not started.
/// </summary>
public enum SimFinish
{
    None,

    Finished,
    Dnf,
    Disqualified,
}

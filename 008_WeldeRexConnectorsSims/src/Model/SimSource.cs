/*
 * Race-phase and finish-status enums; their values are implicit, counting from zero in declaration
 * order, so reordering members changes them.
 */
using System.Net.Sockets;
using WeldeRex.Connectors.Sims.Capture;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Layouts;
using WeldeRex.Connectors.Sims.Live;

namespace WeldeRex.Connectors.Sims.Model;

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

public enum SimFinish
{
    None,

    Finished,
    Dnf,
    Disqualified,
}

/*
 * Lists the states a replay can be in.
 */
using WeldeRex.Connectors.Natsoft.Feed;

namespace WeldeRex.Connectors.Natsoft.Replay;

public enum ReplayState
{
    Idle,
    Playing,
    Paused,
    Finished,
    Stopped
}

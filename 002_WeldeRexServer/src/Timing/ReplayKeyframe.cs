/*
 * Groups one Record's engine state, feed state, last track and a ReplayIndexKeyframe view; all six
 * members are required at construction, though Tod and LastTrack may be null.
 */
using WeldeRex.Connectors.Common.Replay;
using WeldeRex.Contracts.Events;
using WeldeRex.Engine;

namespace WeldeRex.Server.Timing;

public sealed class ReplayKeyframe
{
    public required int Record { get; init; }
    public required double? Tod { get; init; }
    public required EngineState Engine { get; init; }
    public required FeedState Feed { get; init; }
    public required TrackInfo? LastTrack { get; init; }
    public required ReplayIndexKeyframe View { get; init; }
}

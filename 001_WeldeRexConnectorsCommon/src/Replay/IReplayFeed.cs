using WeldeRex.Connectors.Common.Feed;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Common.Replay;

/// <summary>
/// The capability slice a generic replay runner needs to drive any
/// provider's record decoder + normalizer.
/// </summary>
public interface IReplayFeed
{
    /// <summary>
    /// The feed's shared <see cref="FeedHealth"/> accumulator; replay reads its
    /// `Snapshot().Records`. Read-only from the runner's perspective.
    /// </summary>
    FeedHealth Health { get; }

    /// <summary>
    /// Push one whole decoded record buffer: decode then normalize.
    /// `receivedUtc` mirrors the live arrival stamp.
    /// </summary>
    IReadOnlyList<TimingEvent> Push(ReadOnlySpan<byte> record, DateTime receivedUtc);

    /// <summary>
    /// Flush any end-of-connection boundary event, as the provider's live
    /// feed does on disconnect.
    /// </summary>
    IReadOnlyList<TimingEvent> EndConnection();

    /// <summary>
    /// `True` only when the decoder holds no partial frame: the last pushed
    /// record ended exactly on a frame boundary.
    /// </summary>
    bool AtRecordBoundary { get; }

    /// <summary>
    /// Capture the <em>feed's own</em> transport state for session save.
    /// Call only at a record boundary (between records): a mid-record capture
    /// is not replayable.
    /// </summary>
    FeedState CaptureState();

    /// <summary>
    /// Restore the feed's transport state. `lastRecordUtc` is an optional
    /// runtime freshness stamp for the state being restored.
    /// </summary>
    void RestoreState(FeedState state, DateTime? lastRecordUtc = null);
}

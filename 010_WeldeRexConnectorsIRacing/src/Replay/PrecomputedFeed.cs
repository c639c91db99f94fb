using System.Buffers.Binary;
using WeldeRex.Connectors.Common.Feed;
using WeldeRex.Connectors.Common.Replay;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.IRacing.Replay;

/// <summary>
/// A replay feed over events decoded up front: each record is a little-endian 4-byte batch index,
/// and pushing it hands back that batch as it was decoded.
/// </summary>
public sealed class PrecomputedFeed : IReplayFeed
{
    private readonly IReadOnlyList<IReadOnlyList<TimingEvent>> _batches;
    private long _records;

    public PrecomputedFeed(IReadOnlyList<IReadOnlyList<TimingEvent>> batches) => _batches = batches;

    public FeedHealth Health { get; } = new();

    public IReadOnlyList<TimingEvent> Push(ReadOnlySpan<byte> record, DateTime receivedUtc)
    {
        // A record too short for an index, or an index outside the batches, yields nothing.
        if (record.Length < sizeof(int)) return [];
        int index = BinaryPrimitives.ReadInt32LittleEndian(record);
        if (index < 0 || index >= _batches.Count) return [];
        _records++;
        Health.AddBytes(record.Length);
        Health.AddRecord(receivedUtc);
        IReadOnlyList<TimingEvent> events = _batches[index];
        Health.Observe(events);
        return events;
    }

    /// <summary>The end of the capture was decoded into the last batch, so nothing is left here.</summary>
    public IReadOnlyList<TimingEvent> EndConnection() => [];

    /// <summary>Every record is a whole batch, so the feed is always between records.</summary>
    public bool AtRecordBoundary => true;

    public FeedState CaptureState() => new()
    {
        Parser = new ParserState { Records = _records },
        Health = Health.CaptureState(),
    };

    public void RestoreState(FeedState state, DateTime? lastRecordUtc = null)
    {
        _records = state.Parser.Records;
        Health.RestoreState(state.Health, lastRecordUtc);
    }
}

using System.Buffers.Binary;
using WeldeRex.Connectors.Common.Replay;
using WeldeRex.Connectors.IRacing.Decoding;
using WeldeRex.Connectors.IRacing.Overlay;
using WeldeRex.Connectors.IRacing.Sdk;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.IRacing.Replay;

/// <summary>An <c>.ircap</c> capture prepared up front for playback: the decoded race-control
/// events in batches, each batch's last time of day, and the overlay timeline.</summary>
public sealed class IRacingReplayFile
{
    /// <summary>Minimum capture-time gap between two overlay timeline frames.</summary>
    public static readonly TimeSpan TimelineEvery = TimeSpan.FromMilliseconds(100);

    /// <summary>Loads <paramref name="path"/> fully and decodes every record.</summary>
    /// <exception cref="InvalidDataException">not a capture, or holding no records</exception>
    public static IRacingReplayFile Load(string path)
    {
        string label = System.IO.Path.GetFileName(path);
        IRacingDecoder decoder = new(TimingSource.IRacing);
        SimTelemetryReader overlay = new();
        SimTimeline timeline = new();
        var batches = new List<IReadOnlyList<TimingEvent>>();
        var tods = new List<double?>();
        long records = 0;
        // MinValue makes the first frame with a time of day always pass the gap test.
        DateTime nextTimeline = DateTime.MinValue;
        foreach (CaptureRecord record in CaptureReader.Read(path))
        {
            records++;
            // The records go through the decoder and the overlay reader in the order the live
            // link pushes them, so the replay gives what the live feed gave.
            IReadOnlyList<TimingEvent> events = decoder.Push(record, record.Utc);
            SimFrame? frame = overlay.Push(record, decoder.LastTod);
            if (frame is not null && decoder.LastTod is not null && record.Utc - nextTimeline >= TimelineEvery)
            {
                nextTimeline = record.Utc;
                timeline.Add(frame, overlay.Roster);
            }
            if (events.Count > 0)
            {
                batches.Add(events);
                tods.Add(decoder.LastTod ?? events[^1].Tod);
            }
        }
        if (records == 0)
            throw new InvalidDataException($"{label} has no records");

        // Flushes the laps the decoder still holds at the end of the capture, as one final batch.
        IReadOnlyList<TimingEvent> tail = decoder.EndConnection();
        if (tail.Count > 0)
        {
            batches.Add(tail);
            tods.Add(decoder.LastTod ?? tail[^1].Tod);
        }
        return new IRacingReplayFile(label, batches, tods, decoder.PlayerCarNumber, timeline);
    }

    private IRacingReplayFile(string label, List<IReadOnlyList<TimingEvent>> batches,
        List<double?> tods, string? playerCar, SimTimeline timeline)
    {
        Label = label;
        Batches = batches;
        Tods = tods;
        PlayerCarNumber = playerCar;
        Timeline = timeline;
        // One entry per batch, holding its index. Batch 1 becomes bytes 01 00 00 00.
        Records = [.. Enumerable.Range(0, batches.Count).Select(I32)];
    }

    /// <summary>Display name: the file's name.</summary>
    public string Label { get; }
    /// <summary>Decoded race-control events, one batch per record that produced any, plus the
    /// events left when the capture ended.</summary>
    public IReadOnlyList<IReadOnlyList<TimingEvent>> Batches { get; }
    /// <summary>Last time of day in each batch, parallel to <see cref="Batches"/>.</summary>
    public IReadOnlyList<double?> Tods { get; }
    /// <summary>Opaque little-endian 4-byte batch index per batch, for the <see cref="IReplayFeed"/> contract.</summary>
    public IReadOnlyList<ReadOnlyMemory<byte>> Records { get; }
    /// <summary>The player's car number as the decoder reports it.</summary>
    public string? PlayerCarNumber { get; }
    /// <summary>Overlay frames and rosters, sampled at most once per <see cref="TimelineEvery"/> of capture time.</summary>
    public SimTimeline Timeline { get; }

    /// <summary>A fresh feed playing every batch as it was captured.</summary>
    public IReplayFeed NewFeed() => new PrecomputedFeed(Batches);

    private static ReadOnlyMemory<byte> I32(int i)
    {
        byte[] bytes = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, i);
        return bytes;
    }
}

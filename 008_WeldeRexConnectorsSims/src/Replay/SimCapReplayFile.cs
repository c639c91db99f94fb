using System.Buffers.Binary;
using WeldeRex.Connectors.IRacing.Replay;
using WeldeRex.Connectors.Common.Replay;
using WeldeRex.Connectors.IRacing.Overlay;
using WeldeRex.Connectors.Sims.Capture;
using WeldeRex.Connectors.Sims.Decoding;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Model;
using WeldeRex.Connectors.Sims.Overlay;
using WeldeRex.Connectors.Sims.Readers;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Sims.Replay;

/// <summary>A <c>.simcap</c> capture prepared up front for playback: the sim it's from, the
/// decoded race-control events in batches, and each batch's last wall time of day.</summary>
public sealed class SimCapReplayFile
{
    /// <summary>Capture files from the simulators carry this extension.</summary>
    public const string Extension = ".simcap";

    /// <summary>Minimum capture-time gap between two overlay timeline frames.</summary>
    public static readonly TimeSpan TimelineEvery = TimeSpan.FromMilliseconds(100);

    /// <summary>Loads <paramref name="path"/> fully and decodes every record.</summary>
    /// <exception cref="InvalidDataException">unreadable, unknown sim, or holding no records</exception>
    public static SimCapReplayFile Load(string path)
    {
        // Everything is decoded inside Load, so the file can close when it returns.
        using var file = File.OpenRead(path);
        return Load(file, System.IO.Path.GetFileName(path), path);
    }

    /// <summary>
    /// Decodes <paramref name="file"/> the same way <see cref="Load(string)"/> decodes a file on
    /// disk; <paramref name="label"/> names the source in error messages (disk name, or a
    /// download name for a streamed capture).
    /// </summary>
    public static SimCapReplayFile Load(Stream file, string label, string? path = null)
    {
        SimCapStream reader = new();
        SimDecoder decoder = new(
            WeldeRex.Contracts.Events.TimingSource.SimCap);
        SimOverlayAdapter overlay = new();

        SimTimeline timeline = new();
        var batches = new List<IReadOnlyList<TimingEvent>>();
        var tods = new List<double?>();
        long records = 0;
        // MinValue makes the first snapshot with a time of day always pass the gap test.
        DateTime nextTimeline = DateTime.MinValue;
        foreach ((DateTime capturedAt, SimSnapshot? snapshot) in reader
            .Run(SimCapReader.Read(file, label)))
        {
            // Counted before the null check, so RawRecords includes snapshots that failed to
            // decode.
            records++;
            if (snapshot is null)
                continue; // an unreadable snapshot frame
            // Copied before every push so the decoder always uses the reader's current offset.
            decoder.UtcOffsetMinutes = reader.UtcOffsetMinutes;
            IReadOnlyList<TimingEvent> events = decoder.Push(snapshot);
            // Frames are sampled only once the decoder knows a time of day, and the gap is
            // measured from the last sampled frame rather than a fixed grid. Captures at 0, 60 and
            // 130 ms keep 0 and 130.
            if (decoder.LastTod is { } frameTod && capturedAt - nextTimeline >= TimelineEvery)
            {
                nextTimeline = capturedAt;
                (SimFrame frame, SimRoster roster) = overlay.Push(snapshot, frameTod);
                timeline.Add(frame, roster);
            }
            if (events.Count > 0)
            {
                batches.Add(events);
                // When the decoder has no time of day yet, the batch's last event supplies it,
                // keeping Tods parallel to Batches.
                tods.Add(decoder.LastTod ?? events[^1].Tod);
            }
        }
        // Sim is known only after reading, so this is checked after the loop. A capture of only
        // unreadable snapshots still passes once the sim is known.
        if (records == 0 || reader.Sim is not { } sim)
            throw new InvalidDataException($"{label} has no records");

        // Flushes events the decoder still holds at end of capture. They form one final batch.
        IReadOnlyList<TimingEvent>? tail = decoder.EndConnection();
        if (tail.Count > 0)
        {
            batches.Add(tail);
            tods.Add(decoder.LastTod ?? tail[^1].Tod);
        }
        return new SimCapReplayFile(label, path, sim, batches, tods, records,
            decoder.PlayerCarNumber, timeline);
    }

    private SimCapReplayFile(string label, string? path, SimId sim,
        List<IReadOnlyList<TimingEvent>> batches, List<double?> tods,
        long rawRecords, string playerCar, SimTimeline timeline)
    {
        Label = label;
        Path = path;
        Sim = sim;
        Batches = batches;
        Tods = tods;
        RawRecords = rawRecords;
        PlayerCarNumber = playerCar;
        Timeline = timeline;
        // One entry per batch, holding its index. Batch 1 becomes bytes 01 00 00 00.
        Records = [.. Enumerable.Range(0, batches.Count).Select(I32)];
    }

    /// <summary>Display name, like "20260722_140000_Sebring International.simcap".</summary>
    public string Label { get; }
    /// <summary>Full path when the capture was loaded from disk, else <see langword="null"/>.</summary>
    public string? Path { get; }
    public SimId Sim { get; }
    /// <summary>Decoded race-control events, one batch per decoded snapshot that produced any,
    /// plus the events left when the connection ended.</summary>
    public IReadOnlyList<IReadOnlyList<TimingEvent>> Batches { get; }
    /// <summary>Last wall time of day in each batch, parallel to <see cref="Batches"/>.</summary>
    public IReadOnlyList<double?> Tods { get; }
    /// <summary>Opaque little-endian 4-byte batch index per batch, for the
    /// <see cref="IReplayFeed"/> contract.</summary>
    public IReadOnlyList<ReadOnlyMemory<byte>> Records { get; }
    /// <summary>Snapshot records read, including any that failed to decode.</summary>
    public long RawRecords { get; }
    /// <summary>The player's car number as the decoder reports it.</summary>
    public string? PlayerCarNumber { get; }
    /// <summary>Overlay frames and rosters, sampled at most once per <see cref="TimelineEvery"/>
    /// of capture time.</summary>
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

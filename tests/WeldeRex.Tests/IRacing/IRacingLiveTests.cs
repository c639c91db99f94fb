/*
 * Runs the sim connector's live link against a recorded capture and checks the timing events it
 * emits: one full header, lap times per car, the finishing order, the fastest lap and a checkered
 * flag. It then checks that loading the capture, loading a recording made during the live run, and
 * playing the capture's records through a feed all give the same events once clock stamps are
 * removed.
 */
using WeldeRex.Connectors.IRacing.Live;
using WeldeRex.Connectors.IRacing.Replay;
using WeldeRex.Contracts.Events;
using WeldeRex.Stubs.IRacingSdk;

namespace WeldeRex.Tests.IRacing;

public sealed class IRacingLiveTests
{
    // tests/data/iracing/race.ircap: CaptureWriter output, a 3-lap race of three cars (#7, #12, #33) at 2 Hz.
    internal static readonly string Capture = Path.Combine(AppContext.BaseDirectory, "data", "iracing", "race.ircap");

    /// <summary>Runs the live link over the stand-in until the capture is spent, then stops it.</summary>
    internal static async Task<(List<TimingEvent> Events, string? Recorded)> RunLive(string? recordDir = null)
    {
        // The batch callback locks the list because batches may arrive on another thread than the
        // test's.
        var events = new List<TimingEvent>();
        string? closed = null;
        using var sim = new CaptureSdkSource(Capture);
        var live = new IRacingLive(sim, new IRacingLiveOptions { RecordDir = recordDir },
            batch => { lock (events) events.AddRange(batch); });
        // OnFileClosed reports the path of the recording the link wrote. It stays null when no
        // RecordDir is set.
        live.OnFileClosed = path => closed = path;
        live.Start();
        // The test waits up to 20 s for the capture to run out and fails if it doesn't.
        // DisposeAsync then stops the link before the events are read.
        Assert.True(sim.Drained.Wait(TimeSpan.FromSeconds(20)));
        await live.DisposeAsync();
        return (events, closed);
    }

    [Fact]
    public async Task LiveOverTheSimYieldsLapsAndPositions()
    {
        var (events, _) = await RunLive();

        // Exactly one full header must come out of the whole run.
        Assert.Single(events.OfType<SessionHeader>(), h => h.Kind == HeaderKind.Full);
        var rows = events.OfType<ClassificationUpdated>().SelectMany(c => c.Rows).ToList();
        // CompId is the car index plus one: 1 = #7, 2 = #12, 3 = #33.
        Assert.Equal([(1, 20.1), (2, 19.8), (3, 19.9)],
            rows.Where(r => r.CompId == "1" && r.LastLap != null).Select(r => (r.LastLap!.Value, r.LastTime!.Value)));
        // Car #33 (CompId 3) has lap times 21.2, 21.0 and 21.4 over its three laps.
        Assert.Equal([(1, 21.2), (2, 21.0), (3, 21.4)],
            rows.Where(r => r.CompId == "3" && r.LastLap != null).Select(r => (r.LastLap!.Value, r.LastTime!.Value)));
        // Each car's last reported position decides the order, which gives the finish order 1, 2,
        // 3.
        Assert.Equal(["1", "2", "3"],
            rows.Where(r => r.Pos != null).GroupBy(r => r.CompId).OrderBy(g => g.Last().Pos).Select(g => g.Key));
        // The last fastest-lap event holds 19.8, car #7's second lap.
        Assert.Equal(19.8, events.OfType<FastestUpdated>().Last().LapTime);
        Assert.Contains(events.OfType<FlagChanged>(), f => f.Status == "Checkered");
    }

    [Fact]
    public async Task ReplayGivesWhatTheLiveLinkGave()
    {
        // The recording goes into a temporary directory, which the finally block deletes even when
        // an assert fails.
        string dir = Directory.CreateTempSubdirectory("ircap").FullName;
        try
        {
            var (events, recorded) = await RunLive(dir);
            Assert.NotNull(recorded);

            var fromData = IRacingReplayFile.Load(Capture);
            var fromRecording = IRacingReplayFile.Load(recorded);
            // Shape drops the clock stamps, so live events and the loaded batches compare by
            // content only.
            Assert.Equal(Shape(events), Shape(fromData.Batches.SelectMany(b => b)));
            Assert.Equal(Shape(events), Shape(fromRecording.Batches.SelectMany(b => b)));
            Assert.Equal("7", fromData.PlayerCarNumber);
            // A 3-lap race sampled at 2 Hz gives well over 100 timeline samples.
            Assert.True(fromData.Timeline.Count > 100);

            // The server plays the file through its feed, one 4-byte batch index per record.
            var feed = fromData.NewFeed();
            // Each record pushed into the feed gives back its batch's events, and together they
            // must match the file's batches.
            var played = fromData.Records.SelectMany(r => feed.Push(r.Span, DateTime.UtcNow)).ToList();
            Assert.Equal(Shape(fromData.Batches.SelectMany(b => b)), Shape(played));
            // Feed health counts each pushed record once.
            Assert.Equal(fromData.Records.Count, feed.Health.Snapshot().Records);
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>The events without their clock stamps, which follow the wall clock of the run.</summary>
    private static List<string> Shape(IEnumerable<TimingEvent> events) => [.. events.Select(e => e switch
    {
        ClassificationUpdated c => "rows " + string.Join(";", c.Rows.Select(r => $"{r.CompId} {r.LastLap} {r.LastTime} {r.Pos} {r.FastTime}")),
        FlagChanged f => "flag " + f.Status,
        SessionHeader h => "header " + h.Kind + " " + h.Event.Code,
        FastestUpdated f => "fastest " + f.LapCompId + " " + f.LapTime,
        _ => e.GetType().Name,
    })];
}

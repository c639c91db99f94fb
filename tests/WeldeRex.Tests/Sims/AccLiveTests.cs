using WeldeRex.Connectors.IRacing.Live;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Live;
using WeldeRex.Connectors.Sims.Replay;
using WeldeRex.Contracts.Events;
using WeldeRex.Stubs.AccBroadcast;
using WeldeRex.Stubs.SimMemory;

namespace WeldeRex.Tests.Sims;

public sealed class AccLiveTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "welderex-acc-" + Guid.NewGuid().ToString("N"));

    public AccLiveTests() => Directory.CreateDirectory(root);

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task BroadcastFeedGivesCarsAndLapsLiveAndFromTheRecording()
    {
        // The stand-in runs its session twice as fast as the clock: a 30 s lap takes 15 s, and car #7
        // finishes its first lap after 0.75 s. Its updates (every 100 ms) are then 0.2 s of session
        // apart, well within the 1.5 s in which the decoder matches a lap count to a line crossing;
        // at 20 times a late update could miss it.
        using var acc = AccBroadcastPeer.Start(port: 0, speed: 2);
        var docs = Path.Combine(root, "Documents");
        new BroadcastingConfig(acc.Port, "asd", "").Save(BroadcastingConfig.PathIn(docs));
        var memory = AccMemory();

        var events = new List<TimingEvent>();
        string? recording = null;
        var live = new MultiSimLive(new AccRunning(), memory,
            new MultiSimLiveOptions { Documents = docs, RecordDir = Path.Combine(root, "rec"), Sleep = false },
            events.AddRange) { OnFileClosed = path => recording = path };

        var until = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < until && !HasTimedLap(events))
        {
            live.Tick();
            Thread.Sleep(20);
        }
        Assert.Equal(SimLinkState.Connected, live.State);
        Assert.Contains("3 cars", live.Broadcasting);
        await live.DisposeAsync();

        Assert.Contains(events.OfType<SessionHeader>(), h => h.Competitors.Select(c => c.Number).SequenceEqual(["7", "22", "63"]));
        Assert.True(HasTimedLap(events));
        // The capture it wrote replays into the same kind of events.
        var file = SimCapReplayFile.Load(Assert.IsType<string>(recording));
        Assert.Equal(SimId.Acc, file.Sim);
        Assert.True(HasTimedLap([.. file.Batches.SelectMany(b => b)]));
    }

    /// <summary>A lap of car #7 (comp 1) at the stand-in's 30 s.</summary>
    private static bool HasTimedLap(List<TimingEvent> events) =>
        events.OfType<ClassificationUpdated>().SelectMany(e => e.Rows).Any(r => r.CompId == "1" && r.LastLap > 0 && r.LastTime == 30.0);

    /// <summary>ACC's three pages are up and its graphics status says live (2).</summary>
    internal static MemoryRegions AccMemory()
    {
        var memory = new MemoryRegions();
        var graphics = new byte[1588];
        graphics[4] = 2;
        memory.Set(@"Local\acpmf_static", new byte[820]);
        memory.Set(@"Local\acpmf_physics", new byte[800]);
        memory.Set(@"Local\acpmf_graphics", graphics);
        return memory;
    }

    internal sealed class AccRunning : IGameProbe
    {
        public SimId? Running() => SimId.Acc;
        public bool IsRunning(SimId sim) => sim == SimId.Acc;
        public string? GameFolder(SimId sim) => null;
    }
}

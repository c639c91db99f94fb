/*
 * Checks the recorder and the replayer against each other. Record pushes bytes through a feed
 * built on a NatsoftRecorder, which writes the raw stream to one .nrs file per session.
 * NatsoftReplayer reads a file back, hands batches to a callback and pauses between records
 * through a delay function. The pacing test swaps that delay for a fake clock.
 */
using System.Text;
using WeldeRex.Connectors.Natsoft.Feed;
using WeldeRex.Connectors.Natsoft.Framing;
using WeldeRex.Connectors.Natsoft.Recording;
using WeldeRex.Connectors.Natsoft.Replay;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Tests.Natsoft;

public class RecordingReplayTests : NatsoftTestData
{
    /// <summary>Pushes the bytes through a recording feed in uneven chunks, as a socket delivers them.</summary>
    private static List<TimingEvent> Record(NatsoftRecorder recorder, byte[] bytes, int chunk = 1000)
    {
        NatsoftFeed feed = new(TimingSource.Natsoft, recorder);
        List<TimingEvent> events = [];
        // Each chunk is chunk bytes long except the last, which Math.Min trims. For example, 2500
        // bytes in chunks of 1000 go in as 1000, 1000 and 500, so frames get split across pushes.
        for (int at = 0; at < bytes.Length; at += chunk)
            events.AddRange(feed.Push(bytes.AsSpan(at, Math.Min(chunk, bytes.Length - at)), T0));
        return events;
    }

    [Fact]
    public async Task A_recording_written_by_the_recorder_replays_to_the_same_events()
    {
        string into = Dir();
        List<TimingEvent> live;
        // Disposing the recorder closes the file before it is replayed.
        using (NatsoftRecorder recorder = new(into, "natsoft_display_port", "127.0.0.1", 4444))
            live = Record(recorder, File.ReadAllBytes(Recording));

        List<TimingEvent> replayed = [];
        await using NatsoftReplayer replayer = new(Assert.Single(Directory.GetFiles(into, "*.nrs")), 0,
            batch => { lock (replayed) replayed.AddRange(batch); });
        replayer.Start();
        await replayer.Completion;

        Assert.Equal(ReplayState.Finished, replayer.State);
        // Unlike the Display-port test, this comparison also includes Seq, so replayed events must
        // be numbered as the live ones were.
        Assert.Equal(live.Select(e => $"{e.Seq} {Sig(e)}"), replayed.Select(e => $"{e.Seq} {Sig(e)}"));
    }

    [Fact]
    public void A_new_session_moves_the_recording_to_a_file_that_starts_with_its_header()
    {
        string into = Dir();
        byte[] first = File.ReadAllBytes(Recording);
        byte[] next = [.. NatsoftFramer.Frame("<New Seq=\"1\" TOD=\"3982661800\"><Event Code=\"R2\" Series=\"GTS\"/></New>"),
            .. NatsoftFramer.Frame("<Passing Seq=\"2\" TOD=\"3982661890\" ID=\"1\"/>")];
        List<string> closed = [];
        using (NatsoftRecorder recorder = new(into, "natsoft_display_port", "127.0.0.1", 4444, () => T0) { OnFileClosed = closed.Add })
            // One chunk carries the end of the first session and the whole second one.
            Record(recorder, [.. first, .. next], chunk: first.Length - 100);

        // Ordered by name, the R1 file comes first, as the asserts below expect.
        string[] files = Directory.GetFiles(into, "*.nrs").Order().ToArray();
        Assert.Equal(2, files.Length);
        Assert.EndsWith("_GTS_R1.nrs", files[0]);
        Assert.Equal(first, File.ReadAllBytes(files[0]));
        Assert.EndsWith("_GTS_R2.nrs", files[1]);
        Assert.Equal(next, File.ReadAllBytes(files[1]));
        // OnFileClosed reported each file once, including the one still open when the recorder was
        // disposed.
        Assert.Equal(files, closed.Order());
    }

    [Fact]
    public async Task Replay_waits_out_each_TOD_step_at_its_speed_with_long_gaps_cut_short()
    {
        TimeSpan clock = TimeSpan.Zero;
        List<TimeSpan> waits = [];
        // The delay callback adds each wait to a fake clock instead of sleeping, and PaceClock
        // reads that clock. The replay therefore runs at once while its waits are recorded.
        await using NatsoftReplayer replayer = new(Recording, 2, _ => { },
            (wait, _) => { waits.Add(wait); clock += wait; return Task.CompletedTask; })
        { PaceClock = () => clock };
        replayer.Start();
        await replayer.Completion;

        List<TimeSpan> expected = [];
        double? last = null;
        // The expected waits are each rise in TOD between consecutive records that carry a TOD,
        // capped at MaxGapSeconds and halved for speed 2. Records without a TOD are passed over,
        // and a TOD that does not rise adds no wait.
        for (int i = 0; i < replayer.TotalRecords; i++)
        {
            if (replayer.RecordTod(i) is not { } tod) continue;
            if (last is { } previous && tod > previous)
                expected.Add(TimeSpan.FromSeconds(Math.Min(tod - previous, NatsoftReplayer.MaxGapSeconds) / 2));
            last = tod;
        }
        // A 15 s wait means a 30 s step after the cap at speed 2, so a pause of that size is
        // covered.
        Assert.Contains(TimeSpan.FromSeconds(15), expected);
        Assert.Equal(expected, waits);
    }
}

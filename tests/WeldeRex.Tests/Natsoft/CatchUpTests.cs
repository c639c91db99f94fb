using WeldeRex.Connectors.Natsoft.CatchUp;
using WeldeRex.Connectors.Natsoft.Feed;
using WeldeRex.Connectors.Natsoft.Framing;
using WeldeRex.Connectors.Natsoft.Recording;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Tests.Natsoft;

public class CatchUpTests : NatsoftTestData
{
    [Fact]
    public async Task Joining_mid_session_catches_up_from_the_Display_recording_with_the_headers_event_code()
    {
        // The Display's recordings: this session's in a subfolder, and a newer one of another event.
        string displayDir = Dir("display");
        string match = Path.Combine(Dir("display/heats"), "session-a.nrs");
        File.Copy(Recording, match);
        File.SetLastWriteTimeUtc(match, T0);
        string other = Path.Combine(displayDir, "session-b.nrs");
        File.WriteAllBytes(other, NatsoftFramer.Frame("<New Seq=\"1\" TOD=\"3982658200\"><Event Code=\"Q1\" Series=\"GTS\"/></New>"));
        File.SetLastWriteTimeUtc(other, T0.AddHours(1));

        // Live, as the server joins it: the recording feed, and the catch-up keeping its copy beside the recording.
        List<ReadOnlyMemory<byte>> frames = NatsoftFramer.SplitFrames(File.ReadAllBytes(Recording)).ToList();
        using NatsoftRecorder recorder = new(Dir("recordings"), "natsoft_display_port", "127.0.0.1", 4444);
        NatsoftFeed feed = new(TimingSource.Natsoft, recorder);
        List<TimingEvent> delivered = [];
        await using LiveCatchUp catchUp = new(displayDir, batch => { lock (delivered) delivered.AddRange(batch); },
            null, CatchUpOptions.ForRecordingReplay, recorder.NewCatchUpSink());
        // The session header, then a race clock already running (Seq 510): the session is under way.
        catchUp.OnEvents(feed.Push(frames[0].Span, T0));
        catchUp.OnEvents(feed.Push(frames[10].Span, T0));
        await catchUp.Settled.WaitAsync(TimeSpan.FromSeconds(15));

        Assert.Equal(CatchUpStatus.DisplayRecording, catchUp.Status.Source);
        Assert.Equal(match, catchUp.Status.File);
        Assert.Equal(9, delivered.OfType<Passing>().Count());
        // The live header and clock are in the copy already.
        Assert.Equal(2, catchUp.SkippedLive);
        // The copy read from the Display's recording is kept as the recording's sidecar, with its note.
        Assert.Equal(File.ReadAllBytes(Recording), File.ReadAllBytes(CatchUpFiles.ExistingSidecarOf(recorder.CurrentPath!)!));
        Assert.True(File.Exists(CatchUpFiles.NoteOf(recorder.CurrentPath!)));
    }
}

/*
 * Drives the Natsoft Display-port path end to end and in pieces. In the first two tests a
 * DisplayStandIn serves a recording over TCP on its own port. DisplayPortClient reads it into a
 * NatsoftFeed and hands each event batch to a callback, which collects it under a lock because
 * batches arrive off the test thread. The last two tests push framed payloads straight into a
 * feed. They then read back its FeedGap events, its counters and the resend request it queues,
 * taken with TakeResendRequest.
 */
using NatsoftDisplay;
using WeldeRex.Connectors.Natsoft.Feed;
using WeldeRex.Connectors.Natsoft.Framing;
using WeldeRex.Connectors.Natsoft.Recording;
using WeldeRex.Connectors.Natsoft.Transport;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Tests.Natsoft;

public class DisplayPortTests : NatsoftTestData
{
    [Fact]
    public async Task Port_client_turns_the_Displays_stream_into_the_recordings_events_and_records_it()
    {
        string into = Dir("recordings");
        await using DisplayStandIn display = new(Recording, 0, speed: 0);
        List<TimingEvent> events = [];
        NatsoftRecorder recorder = new(into, "natsoft_display_port", "127.0.0.1", display.Port);
        NatsoftFeed feed = new(TimingSource.Natsoft, recorder);
        // The client is disposed at the end of this block, before the recorder is disposed below,
        // so the recording file is closed once the stream has stopped and only then read back.
        await using (DisplayPortClient client = new(new DisplayPortOptions { Host = "127.0.0.1", Port = display.Port }, feed,
            batch => { lock (events) events.AddRange(batch); }))
        {
            client.Start();
            // The arrival of a Heartbeat is taken as the point where the stream has been
            // delivered. The equality check below then needs every earlier event to be in the list
            // by that time.
            await WaitUntil(() => { lock (events) return events.Any(e => e is Heartbeat); });
        }
        recorder.Dispose();

        byte[] sent = File.ReadAllBytes(Recording);
        // Events are compared by Sig, so the live run and a one-pass read of the same bytes must
        // agree on each event's type, Natsoft Seq, TOD and session key, in the same order.
        Assert.Equal(EventsOf(sent).Select(Sig), events.Select(Sig));
        SessionHeader header = events.OfType<SessionHeader>().Single();
        Assert.Equal("R1", header.Event!.Code);
        Assert.Equal("2026-03-14", header.Meeting!.Date);
        Assert.Equal(["Anna Smith", "Ben Jones", "Cara Brown"], header.Competitors!.Select(c => c.Drivers[0].Name));
        Assert.Equal(["Green", "Yellow", "Green", "Checkered", "Ended"], events.OfType<FlagChanged>().Select(f => f.Status));
        Assert.Equal(9, events.OfType<Passing>().Count());
        Assert.All(events.OfType<ClassificationUpdated>().Last().Rows, r => Assert.Equal(3, r.LastLap));
        // The recording is the raw stream, named after its session.
        string file = Assert.Single(Directory.GetFiles(into, "*.nrs"));
        // The file name ends with the header's series and event code, GTS and R1.
        Assert.EndsWith("_GTS_R1.nrs", file);
        Assert.Equal(sent, File.ReadAllBytes(file));
    }

    [Fact]
    public async Task A_lost_packet_is_seen_as_a_gap_and_the_client_reconnects_for_a_resend()
    {
        // The recording less one frame mid-stream, as if a packet had been lost on the way.
        List<ReadOnlyMemory<byte>> frames = NatsoftFramer.SplitFrames(File.ReadAllBytes(Recording)).ToList();
        string lossy = Path.Combine(Dir(), "lossy.nrs");
        // Frame index 10 is the one with Seq 510, so the feed sees 509 followed by 511, which the
        // gap assertions below expect as 510 expected and 511 received.
        File.WriteAllBytes(lossy, frames.Where((_, i) => i != 10).SelectMany(f => f.ToArray()).ToArray());
        await using DisplayStandIn display = new(lossy, 0, speed: 0);
        List<TimingEvent> events = [];
        NatsoftFeed feed = new(TimingSource.Natsoft);
        // The short backoffs let the reconnect happen well inside the 15 second limit of
        // WaitUntil.
        DisplayPortOptions options = new()
        {
            Port = display.Port,
            MinBackoff = TimeSpan.FromMilliseconds(50),
            ResendBackoff = [TimeSpan.FromMilliseconds(50)],
        };
        await using DisplayPortClient client = new(options, feed, batch => { lock (events) events.AddRange(batch); });
        client.Start();

        await WaitUntil(() => client.ResendReconnects >= 1 && display.Connections >= 2);

        // The packet-ID chain break is the reason given for the reconnect here, although the Seq
        // gap is counted as well.
        Assert.Equal("packet_chain", client.LastResendReconnect!.ReasonCode);
        var health = feed.Health.Snapshot();
        Assert.True(health.PacketChainBreaks >= 1);
        Assert.True(health.SeqGaps >= 1);
        lock (events)
        {
            Assert.Contains(events, e => e is FeedGap { Kind: FeedGapKind.SequenceGap, ExpectedNatsoftSeq: 510, ReceivedNatsoftSeq: 511 });
            // Beside the sequence gap, the loss is also reported as the start of a black-out.
            Assert.Contains(events, e => e is FeedGap { Kind: FeedGapKind.BlackOutStarted });
        }
    }

    [Fact]
    public void A_Natsoft_Seq_jump_without_a_chain_asks_for_a_resend_and_counts_as_a_sequence_gap()
    {
        // Frames outside any packet-ID chain, so only the Seq numbers can show the loss.
        string[] payloads =
        [
            "<New Seq=\"1\" TOD=\"3982658400\"><Event Code=\"R1\" Series=\"GTS\"/></New>",
            "<Sectors Seq=\"2\" TOD=\"3982658401\" Type=\"full\"><Detail Comp=\"1\" Line=\"1\" Pos=\"1\"/></Sectors>",
            "<Passing Seq=\"3\" TOD=\"3982658490\" ID=\"1\"/>",
            "<Passing Seq=\"7\" TOD=\"3982658580\" ID=\"1\"/>",
        ];
        NatsoftFeed feed = new(TimingSource.Natsoft);
        // All four frames go in as one buffer, and the feed splits them itself.
        IReadOnlyList<TimingEvent> events = feed.Push(payloads.SelectMany(NatsoftFramer.Frame).ToArray(), T0);

        FeedGap gap = events.OfType<FeedGap>().Single();
        // After Seq 3 the feed expects 4 and receives 7, hence the pair (4, 7).
        Assert.Equal((FeedGapKind.SequenceGap, 4L, 7L), (gap.Kind, gap.ExpectedNatsoftSeq!.Value, gap.ReceivedNatsoftSeq!.Value));
        // These frames have no packet-ID chain, so the chain-break count stays at zero and the Seq
        // jump alone raises the resend.
        Assert.Equal(0, feed.ChainBreaks);
        Assert.Equal(NatsoftResendReason.SequenceGap, feed.TakeResendRequest()!.Reason);
        Assert.Equal(1, feed.Health.Snapshot().SeqGaps);
    }

    [Fact]
    public void Only_the_jump_after_the_connections_first_header_goes_without_a_resend()
    {
        // Joining mid-session: the header still carries the Seq it was first sent with, so the
        // live records that follow it jump; a later jump is a loss.
        string[] joining =
        [
            "<Change Seq=\"100\" TOD=\"3982658400\"><Event Code=\"R1\" Series=\"GTS\"/></Change>",
            "<Passing Seq=\"900\" TOD=\"3982658490\" ID=\"1\"/>",
            "<Passing Seq=\"901\" TOD=\"3982658491\" ID=\"2\"/>",
        ];
        NatsoftFeed feed = new(TimingSource.Natsoft);
        // Seq 100 followed by 900 still yields a SequenceGap event expecting 101. Because it comes
        // right after the connection's first header, no resend is queued.
        Assert.Contains(feed.Push(joining.SelectMany(NatsoftFramer.Frame).ToArray(), T0),
            e => e is FeedGap { Kind: FeedGapKind.SequenceGap, ExpectedNatsoftSeq: 101 });
        Assert.Null(feed.TakeResendRequest());

        // The step from 901 to 905 skips 902 to 904; coming after that first jump, it asks for a
        // resend.
        feed.Push(NatsoftFramer.Frame("<Passing Seq=\"905\" TOD=\"3982658580\" ID=\"1\"/>"), T0);
        Assert.Equal(NatsoftResendReason.SequenceGap, feed.TakeResendRequest()!.Reason);
    }
}

using System.Collections.Generic;
using FrameBuffering;
using WeldeRex.Connectors.Common.Feed;
using WeldeRex.Connectors.Common.Replay;
using WeldeRex.Connectors.Natsoft.Framing;
using WeldeRex.Connectors.Natsoft.Parsing;
using WeldeRex.Connectors.Natsoft.Recording;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Natsoft.Feed;

/// <summary>
/// The Natsoft service's whole ingestion pipeline — and Tools' Natsoft replay reuses it.
/// Feed raw chunks in, get timing events back. Feed :2001 and :2002 into separate
/// instances.
/// </summary>
public sealed partial class NatsoftFeed : IReplayFeed
{
    private readonly TimingSource _source;
    private readonly NatsoftRecordParser _parser;
    private readonly NatsoftRecorder? _recorder;
    private readonly FeedHealth _health;

    /// <summary>
    /// Fires after every chunk is recorded, with the exact chunk — the live service's
    /// hook for CatchUp's second tap, fed from the same single read of the socket.
    /// </summary>
    public Action<ReadOnlyMemory<byte>>? AfterRecorded { get; set; }

    /// <summary>
    /// Fires for each record the feed skips rather than fails on, with a describing
    /// line. Recording doesn't pause for a parser complaint, so the recording is the
    /// durable record of these; the all-time count stays on <see cref="RecordErrors"/>.
    /// Throws are swallowed — a logger must not be able to take the feed down.
    /// </summary>
    public Action<string, Exception>? OnRecordError { get; set; }

    public NatsoftFeed(
        TimingSource source,
        NatsoftRecorder? recorder = null,
        FeedHealth? health = null)
    {
        _source = source;
        _parser = new NatsoftRecordParser(source);
        _recorder = recorder;
        _health = health ?? new FeedHealth();
    }

    public TimingSource Source => _source;
    public NatsoftRecordParser Parser => _parser;
    public NatsoftRecorder? Recorder => _recorder;
    public FeedHealth Health => _health;

    /// <summary>Bytes held mid-record: an unfinished continuation block plus an unfinished frame.</summary>
    public int PendingBytes => _framer.Pending + _chunker.Pending.Length;

    /// <summary>Whole records the parser skipped rather than failed on, all-time.</summary>
    public long RecordErrors { get; private set; }

    /// <summary>Records through the packet-ID chain check, all-time. Reads the <c>!@#</c> headers a
    /// normal reassembled stream erases; meaningless on a synthetic packet-ID-1 stream.</summary>
    public long ChainPackets => _chainBase + _chunker.Chain.Packets;

    /// <summary>Mid-stream breaks found (a missed packet the file never contains), all-time.</summary>
    public long ChainBreaks { get; private set; }

    /// <summary>Block joins the chain check saw, all-time.</summary>
    public long ChainJoins => _chainJoinBase + _chunker.Chain.Joins;

    /// <summary>The most recent chain break, or null. Survives the end of a connection and
    /// clears only on a state restore.</summary>
    public PacketChainBreak? LastChainBreak { get; private set; }

    /// <summary>
    /// A debt the hardware has been asked to make up and hasn't — the service's
    /// <c>ChasingGap</c>, on an event instead of a bool per caller.
    /// </summary>
    public NatsoftResendRequest? ResendRequest { get; private set; }

    /// <summary>
    /// Takes the request, clearing it, so the caller pays the debt exactly once however
    /// many reads see it.
    /// </summary>
    public NatsoftResendRequest? TakeResendRequest()
    {
        NatsoftResendRequest? request = ResendRequest;
        ResendRequest = null;
        return request;
    }

    /// <summary>
    /// Timing events emitted since the last call, parsed from <paramref name="chunk"/>.
    /// Recording, when configured, happens first — the file stays the record even on a
    /// chunk the parser then skips or fails to read, and a <c>SessionHeader</c> in these
    /// events may rotate the live file before they're returned.
    /// </summary>
    public IReadOnlyList<TimingEvent> Push(ReadOnlySpan<byte> chunk, DateTime receivedUtc)
    {
        // An empty chunk returns before recording, so it never reaches the file, the health byte
        // count or the AfterRecorded tap.
        if (chunk.IsEmpty)
        {
            return [];
        }

        // Recording comes before framing, so the file keeps every byte even when the parser later
        // throws on this chunk.
        _recorder?.Append(chunk);
        _health.AddBytes(chunk.Length);
        // ToArray hands listeners a copy, because the span may point into a buffer the caller
        // reuses after Push returns.
        AfterRecorded?.Invoke(chunk.ToArray());

        _chunker.Write(chunk);

        List<TimingEvent>? events = null;
        while (_chunker.ReadRecord() is { } block)
        {
            // LastBreak belongs to the block just taken, so it is read before the framer runs; the
            // next ReadRecord overwrites it.
            PacketChainBreak? broken = _chunker.LastBreak;
            if (broken is not null)
            {
                ChainBreaks++;
                LastChainBreak = broken;
                _health.PacketChainBreak();

                // One request per debt — the first break found. A later break in the same
                // read is the same lost span seen again, and it is already held.
                ResendRequest ??= new NatsoftResendRequest
                {
                    Reason = NatsoftResendReason.PacketChain,
                    Detail = broken.Description,
                    ReceivedUtc = receivedUtc,
                    ChainBreak = broken,
                };
            }

            // A continuation block carries no header after the first, so one block may
            // frame to any number of records — or none if it joined a cut record.
            foreach (string record in _framer.Feed(block))
            {
                // Taken before parsing so a session change made by this record can be seen when
                // choosing whether to rotate the recording.
                string sessionBefore = _parser.SessionKey;
                _health.AddRecord(receivedUtc);

                IReadOnlyList<TimingEvent> parsed;
                try
                {
                    parsed = _parser.Parse(record, receivedUtc);
                }
                catch (Exception ex)
                {
                    // A receiver must outlive its bad inputs. Count it, and tell whoever
                    // is listening. `record` is the whole framed record.
                    RecordErrors++;
                    RecordError(record, ex);
                    // A skipped record adds no events and cannot promote a boundary or raise a
                    // sequence-gap request.
                    continue;
                }
                _health.Observe(parsed);

                // The sequence as it stood before this record.
                long? seq = _expected;
                // Set when this record starts the connection's sequence, so a restart in the same
                // record does not clear the value just taken.
                bool promoted = false;
                if (!_pendingBoundary)
                {
                    SessionHeader? sessionHeader = parsed.OfType<SessionHeader>().FirstOrDefault();
                    if (sessionHeader?.NatsoftSeq is { } first)
                    {
                        // Only the first header of a connection promotes.
                        _pendingBoundary = true;
                        _expected = first;
                        promoted = true;
                    }
                }

                // A restart drops the expected sequence, so the next header or gap is not measured
                // against numbering from before the restart.
                if (!promoted && parsed.Any(RestartPredicate))
                {
                    _expected = null;
                }

                // A sequence gap is the same loss as a missed packet. A gap only answers
                // when no request is held, and never overwrites one.
                if (ResendRequest is null)
                {
                    foreach (TimingEvent timingEvent in parsed)
                    {
                        if (timingEvent is not FeedGap stitch || stitch.Kind != FeedGapKind.SequenceGap)
                            continue;

                        // A gap whose expected number is exactly one past the sequence held before
                        // this record is skipped. For example, with a held sequence of 41, a gap
                        // expecting 42 raises no request.
                        if (seq is { } last && stitch.ExpectedNatsoftSeq == last + 1)
                            continue;

                        ResendRequest = new NatsoftResendRequest
                        {
                            Reason = NatsoftResendReason.SequenceGap,
                            Detail = stitch.Note ?? "Natsoft sequence jumped",
                            ReceivedUtc = receivedUtc,
                        };
                        // Only the first sequence gap in the record becomes the request.
                        break;
                    }
                }

                // The file gets the whole block plus whatever the buffer still holds past
                // it. Nothing is removed from `events`.
                if (_recorder is not null
                    && (_parser.SessionKey != sessionBefore || _recorder.WantsHeader)
                    && parsed.OfType<SessionHeader>().FirstOrDefault() is { } header)
                {
                    // Pending holds bytes after this block that are already buffered, so the
                    // rotated file starts with the header block and loses nothing that follows it.
                    ReadOnlySpan<byte> pending = _chunker.Pending;
                    byte[] written = new byte[block.Length + pending.Length];
                    block.CopyTo(written, 0);
                    pending.CopyTo(written.AsSpan(block.Length));
                    _recorder.OnSessionHeader(header, _parser.SessionKey, written);
                }

                // The list is allocated only when something was parsed, so a chunk with no events
                // returns the shared empty result.
                if (parsed.Count > 0)
                    (events ??= []).AddRange(parsed);
            }
        }

        return events ?? [];
    }

    /// <summary>
    /// A connection closed or reset. Whatever the parser was holding was waiting for
    /// continuation bytes that will never come, so it's released now. Recording stays
    /// on for a reconnect.
    /// </summary>
    public IReadOnlyList<TimingEvent> EndConnection()
    {
        // This must come before the flush. Reset clears the chain along with the bytes, so the
        // next connection's first block is not compared with this connection's last packet ID.
        _chunker.Reset();
        _framer = new NatsoftFramer();
        // Any unpaid debt belongs to the closed connection, and the reconnect gap covers that
        // span.
        ResendRequest = null;
        // The chain resets with _chunker: a second connection's first block does not
        // continue the last one's chain, and the sequence tracking starts over too.
        _pendingBoundary = false;
        _expected = null;

        IReadOnlyList<TimingEvent> events = _parser.Flush();
        // The hardware restarts numbering on a new connection, so the next session's
        // first header would otherwise read as a gap spanning the outage.
        _parser.ResetSequenceTracking();
        return events;
    }

    /// <summary>True when nothing is held mid-record: no unfinished block, no partial frame,
    /// and the parser has no open block. This is the only place a checkpoint may be taken.</summary>
    public bool AtRecordBoundary => PendingBytes == 0 && !_parser.BlockOpen;

    public FeedState CaptureState()
    {
        // A checkpoint taken mid-record would drop buffered bytes on restore, because neither the
        // buffer contents nor the framer contents are captured.
        if (!AtRecordBoundary)
            throw new InvalidOperationException("the feed is not at a record boundary");

        return new FeedState
        {
            Parser = _parser.CaptureState(),
            Health = _health.CaptureState(),
            RecordErrors = RecordErrors,
            FramerRecords = _framer.Records,
            FramerResyncs = _framer.Resyncs,
            ChainBreaks = ChainBreaks,
            ChainJoins = ChainJoins,
        };
    }

    public void RestoreState(FeedState state, DateTime? lastRecordUtc = null)
    {
        _chunker.Reset();
        _framer = new NatsoftFramer();
        _framer.SetCounters(state.FramerRecords, state.FramerResyncs);
        ChainBreaks = state.ChainBreaks;
        // The chunker was just reset, so its counts are the new baseline. Subtracting them keeps
        // ChainJoins equal to the saved total. For example, a saved 500 minus a fresh 0 gives a
        // base of 500.
        _chainJoinBase = state.ChainJoins - _chunker.Chain.Joins;
        // The packet base is taken from FramerRecords, not from a saved chain-packet count, so
        // after a restore ChainPackets resumes from the framer's record total.
        _chainBase = state.FramerRecords - _chunker.Chain.Packets;
        LastChainBreak = null;
        ResendRequest = null;
        _pendingBoundary = false;
        _expected = null;

        _parser.RestoreState(state.Parser);
        _health.RestoreState(state.Health, lastRecordUtc);
        RecordErrors = state.RecordErrors;
    }

    /// <summary>
    /// A record the parser gave up on. Used for tallies and replay-side diagnostics.
    /// </summary>
    /// <param name="record">The framed record. Truncated to 120 characters before it
    /// reaches the logger.</param>
    private void RecordError(string record, Exception error)
    {
        Action<string, Exception>? onRecordError = OnRecordError;
        if (onRecordError is null)
        {
            return;
        }

        // 120 characters plus an ellipsis keeps one bad long record from flooding the log line.
        string sample = record.Length > 120 ? record[..120] + "…" : record;
        try
        {
            onRecordError($"Natsoft record skipped ({RecordErrors} so far): {error.GetType().Name}: {error.Message} — {sample}", error);
        }
        catch
        {
            // A logger must not be able to take the feed down.
        }
    }

    /// <summary>
    /// Synthesise a gap event for a reconnect — call before replaying the post-outage
    /// bytes so the timeline shows where lap numbers can't be trusted.
    /// </summary>
    public FeedGap Gap(
        FeedGapKind kind,
        DateTime receivedUtc,
        string note,
        double? durationSeconds = null)
        => _parser.Stamp(new FeedGap
        {
            Kind = kind,
            DurationSeconds = durationSeconds,
            Note = note,
        }, receivedUtc);

    private readonly FrameBuffer _chunker = new();
    private NatsoftFramer _framer = new();

    // Whether this connection's first session header has been seen, and the sequence
    // number it started from. Both reset with the connection.
    private bool _pendingBoundary;
    private long? _expected;

    // Pre-restart totals the restored buffer has not seen, so the chain counters stay
    // all-time numbers across a restart.
    private long _chainJoinBase;
    private long _chainBase;
}

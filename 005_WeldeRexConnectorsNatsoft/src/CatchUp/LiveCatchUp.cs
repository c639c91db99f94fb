/*
 * Holds back a live timing feed until it can tell whether the feed joined a session at its start
 * or part-way through. At the start, the held events are released and the feed goes live. Part-way
 * through, a recording of the session is found and read, its events are delivered first, and then
 * the held live events follow, minus those the recording already covered. OnEvents moves events
 * through the CatchUpPhase values under one lock, while the recording is read on a pool task (or
 * on the caller's thread when Inline is set) that races a deadline. A failure before any recorded
 * event is delivered abandons the recording and asks for a leaderboard seed; Settled completes
 * once the join is resolved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WeldeRex.Connectors.Common;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Natsoft.CatchUp;

/// <summary>
/// Joins a live timing feed mid-session by catching up from the Natsoft Display recording</summary>
public sealed class LiveCatchUp : IAsyncDisposable
{
    /// <summary>
    /// Turns the first session header into a search result; it is called once per catch-up, from
    /// the reading task, with the deadline token.
    /// </summary>
    private readonly Func<SessionHeader, CancellationToken, RecordingSearch> find;
    /// <summary>
    /// Receives every delivered batch, always through DeliverLocked, which logs and swallows its
    /// exceptions.
    /// </summary>
    private readonly Action<IReadOnlyList<TimingEvent>> consumer;
    private readonly Action<string, Exception> log;
    private readonly CatchUpOptions options;
    private readonly ICatchUpSink sink;

    /// <summary>
    /// Searches a fixed directory with DisplayRecordingFinder; a null directory is passed on as an
    /// empty string.
    /// </summary>
    public LiveCatchUp(string recordingDir, Action<IReadOnlyList<TimingEvent>> consumer, Action<string, Exception> log = null, CatchUpOptions options = null, ICatchUpSink sink = null)
        : this((header, ct) => DisplayRecordingFinder.Find(recordingDir ?? "", header, ct), consumer, log, options, sink)
    { }

    /// <summary>
    /// Guards the phase, the held list, the counters and the sequence watermarks, which are shared
    /// by OnEvents, the timer callback, the reading task and disposal.
    /// </summary>
    private readonly object gate = new object();
    /// <summary>
    /// Cancelled only by DisposeAsync; its token stops the decision timer and the catch-up read.
    /// </summary>
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    private readonly JoinDetector detector = new JoinDetector();
    /// <summary>
    /// Events kept from the first header until the decision, or until the recording has been
    /// delivered; only HeldToFeedLocked empties it for delivery.
    /// </summary>
    private readonly List<TimingEvent> held = new List<TimingEvent>();
    /// <summary>
    /// Completion can happen inside gate (DecideLocked), so awaiters resume elsewhere instead of
    /// running inline under the lock.
    /// </summary>
    private readonly TaskCompletionSource settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

    private CatchUpStatus status = new CatchUpStatus { Note = "waiting for the session header" };

    private CatchUpPhase phase = CatchUpPhase.AwaitingHeader;
    private Task pump;
    /// <summary>
    /// Stays true until a live event numbered beyond the copy arrives; after that, unnumbered
    /// events are no longer skipped and stale numbers no longer count as mismatches.
    /// </summary>
    private bool readerSideCanUseAHeader = true;
    /// <summary>
    /// Once set, it is never cleared, and every later live event passes through de-duplication
    /// unchanged apart from the Seq shift.
    /// </summary>
    private bool natsoftDuplicationStopped;
    private int natsoftSeqMismatches;
    /// <summary>
    /// Highest sequence number delivered from the recording; live events at or below it count as
    /// duplicates.
    /// </summary>
    private long lastNatsoftSeq;
    private double lastTodSeconds;
    /// <summary>
    /// Highest engine Seq among recorded events, added to live Seq values so that live events sort
    /// after the copy.
    /// </summary>
    private long liveOffset;
    private long skippedLive;
    /// <summary>
    /// A non-zero count makes a later failure complete the catch-up with what was delivered, rather
    /// than abandon it.
    /// </summary>
    private long readerEvents;
    /// <summary>
    /// WholeFrameBytes of the last delivered read, reported as the size of the kept copy.
    /// </summary>
    private long sidecarBytes;
    /// <summary>
    /// Set to 1 by whichever of Keep or Discard runs first; the other then does nothing.
    /// </summary>
    private int finished;

    private DateTime firstHeaderUtc;
    private bool disposed;
    private Action statusChanged;
    private const string NoNatsoftDuplicationNote =
        "Natsoft Seq in the recording does not match live, so de-duplication stopped";


    /// <summary>
    /// Missing options fall back to defaults; with no sink, nothing is kept or discarded.
    /// </summary>
    public LiveCatchUp(
        Func<SessionHeader, CancellationToken, RecordingSearch> find,
        Action<IReadOnlyList<TimingEvent>> consumer,
        Action<string, Exception> log = null,
        CatchUpOptions options = null,
        ICatchUpSink sink = null)
    {
        this.find = find;
        this.consumer = consumer;
        this.log = log;
        this.options = options ?? new CatchUpOptions();
        this.sink = sink;
    }


    /// <summary>Catch up from a given copy of the recording</summary>
    public static LiveCatchUp ForRecordingReplay(
        string sidecarPath,
        Action<IReadOnlyList<TimingEvent>> consumer,
        Action<string, Exception> log = null,
        CatchUpOptions options = null)
        => new LiveCatchUp(
            (_, _) => File.Exists(sidecarPath)
                ? new RecordingSearch { File = sidecarPath, FilesExamined = 1 }
                : new RecordingSearch { Note = "catch-up copy " + Path.GetFileName(sidecarPath) + " not found" },
            consumer, log, options ?? CatchUpOptions.ForRecordingReplay);


    /// <summary>Raised when <see cref="Status"/> changes</summary>
    public event Action StatusChanged
    {
        // Lock-free subscribe: it combines with the current list and retries when another thread
        // swapped the delegate in between, so no concurrent subscriber is lost.
        add { var old = statusChanged; Action o; do { o = old; var c = (Action)Delegate.Combine(o, value); old = Interlocked.CompareExchange(ref statusChanged, c, o); } while (!ReferenceEquals(old, o)); }
        // Same retry loop for unsubscribe.
        remove { var old = statusChanged; Action o; do { o = old; var c = (Action)Delegate.Remove(o, value); old = Interlocked.CompareExchange(ref statusChanged, c, o); } while (!ReferenceEquals(old, o)); }
    }

    /// <summary>Whether the join is settled and what came from where</summary>
    public CatchUpStatus Status => Volatile.Read(ref status);

    /// <summary>Live events whose sequence is in the copy, dropped once instead of twice</summary>
    public long SkippedLive { get { lock (gate) return skippedLive; } }

    /// <summary>
    /// The highest Natsoft Seq delivered from the recording once the catch-up
    /// has completed, or null otherwise
    /// </summary>
    public long? LastFileSeq { get { lock (gate) return phase == CatchUpPhase.CatchingUp ? lastNatsoftSeq : null; } }

    /// <summary>Completes once the join is settled (catch-up copied and goes live, or abandoned at the header)</summary>
    public Task Settled => settled.Task;

    /// <summary>
    /// Feed connector output. Held while the catch-up determines which
    /// sessions the stream holds; once live the events pass straight through.
    /// After a catch-up, live events already delivered from the recording are
    /// dropped.
    /// </summary>
    public void OnEvents(IReadOnlyList<TimingEvent> events)
    {
        // The read starts only after gate is released, because StartReadOrFinish takes gate itself
        // and may run the whole catch-up inline.
        var decide = false;
        lock (gate)
        {
            if (disposed)
                return;

            // Events passed through in this batch, delivered together at the end in their original
            // order.
            List<TimingEvent> meanwhile = null;
            foreach (var e in events)
            {
                switch (phase)
                {
                    // Before any header, events pass through unheld; the first header starts the
                    // decision and arms the timer.
                    case CatchUpPhase.AwaitingHeader:
                        if (e is SessionHeader)
                        {
                            phase = CatchUpPhase.Deciding;
                            firstHeaderUtc = e.ReceivedUtc;
                            detector.Observe(e);
                            held.Add(e);
                            ArmDecisionTimer();
                        }
                        else
                        {
                            (meanwhile ??= new List<TimingEvent>()).Add(e);
                        }
                        break;

                    // The phase can change part-way through a batch, and the remaining events then
                    // follow the new phase's case. Pass-through events from earlier in the batch
                    // go out before the released backlog.
                    case CatchUpPhase.Deciding:
                        held.Add(e);
                        detector.Observe(e);
                        if (ShouldDecide(e))
                        {
                            if (meanwhile != null)
                            {
                                DeliverLocked(meanwhile); // events ahead of the header in this batch go out first
                                meanwhile = null;
                            }
                            decide |= DecideLocked();
                        }
                        break;

                    // Live events wait here while the recording is searched for and read.
                    case CatchUpPhase.Buffering:
                        held.Add(e); // live events wait until the copy is delivered
                        break;

                    // A null result means the recording already delivered this event.
                    case CatchUpPhase.CatchingUp:
                        var re = DeDuplicateNatsoft(e);
                        if (re != null)
                            (meanwhile ??= new List<TimingEvent>()).Add(re);
                        break;

                    default: // live: straight through
                        (meanwhile ??= new List<TimingEvent>()).Add(e);
                        break;
                }
            }

            if (meanwhile != null)
                DeliverLocked(meanwhile);
        }

        // Set only when DecideLocked found the session under way.
        if (decide)
            StartReadOrFinish();
    }

    /// <summary>
    /// The live source has nothing more to show — the stream ended unexpectedly
    /// (for example a gap in the archived feed), so a decision is made now
    /// rather than waiting out the timer
    /// </summary>
    public void EndOfInput()
    {
        // Has an effect only while deciding; in any other phase the input's end changes nothing.
        var decide = false;
        lock (gate)
            if (!disposed && phase == CatchUpPhase.Deciding)
                decide = DecideLocked();
        if (decide)
            StartReadOrFinish();
    }

    // — decision ——————————————————————————

    private bool ShouldDecide(TimingEvent e)
        => detector.UnderWay
           || detector.AtStartKnown
           || detector.EventsSinceHeader >= options.DecideAfterEvents
           || (options.TimedDecision && e.ReceivedUtc - firstHeaderUtc >= options.DecideAfter)
           || (e is FeedGap { Kind: FeedGapKind.NotLive });


    // True when the caller should run ReadAndDeliverCatchUp (started after the lock releases).
    private bool DecideLocked()
    {
        // Under way: events stay held and true tells the caller to start the read. Settled
        // completes later, when the reading task finishes.
        if (detector.UnderWay)
        {
            phase = CatchUpPhase.Buffering;
            PublishStatusLocked(new CatchUpStatus
            {
                Source = "display_recording",
                Note = "joined mid-session (" + detector.UnderWayReason + "): looking for the Natsoft Display recording",
            });
            return true;
        }

        // Joined at the start: the held backlog is released, the feed goes live and the join
        // settles with no catch-up.
        phase = CatchUpPhase.Live;
        var backlog = HeldToFeedLocked();
        if (backlog.Count > 0)
            DeliverLocked(backlog);
        PublishStatusLocked(new CatchUpStatus { Source = "none", Note = "joined at the session start" });
        settled.TrySetResult();
        return false;
    }

    private void ArmDecisionTimer()
    {
        // Without a timed decision, only events or EndOfInput can end the deciding phase.
        if (!options.TimedDecision)
            return;
        var token = stop.Token;
        // The continuation also runs when the delay is cancelled, so OnDecisionTimeout checks
        // IsCanceled first.
        _ = Task.Delay(options.DecideAfter, token).ContinueWith(
            OnDecisionTimeout, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private void OnDecisionTimeout(Task t)
    {
        if (t.IsCanceled)
            return;
        var decide = false;
        // A timeout after the decision was already made finds another phase and does nothing.
        lock (gate)
            if (!disposed && phase == CatchUpPhase.Deciding)
                decide = DecideLocked();
        if (decide)
            StartReadOrFinish();
    }

    // — catch-up ————————————————————————————

    private void StartReadOrFinish()
    {
        SessionHeader header;
        string reason;
        CancellationToken token;
        // Header, reason and token are captured under gate, so the read works from one consistent
        // snapshot.
        lock (gate)
        {
            if (disposed)
                return;
            header = detector.Header;
            reason = detector.UnderWayReason ?? "";
            token = stop.Token;
            if (!options.Inline)
            {
                // pump is kept so that DisposeAsync can wait for the read to end.
                pump = Task.Run(() => ReadAndDeliverCatchUp(header, reason, token));
                return;
            }
        }
        // inline: read on the caller's thread
        ReadAndDeliverCatchUp(header, reason, token).GetAwaiter().GetResult();
    }


    /// <summary>
    /// Shared between the reading task and the deadline path, so the abandon note can name the
    /// stage and file reached when time ran out.
    /// </summary>
    private sealed class CatchUpProgress
    {
        public string Stage { get => Volatile.Read(ref stage); set => Volatile.Write(ref stage, value); }
        public string File { get => Volatile.Read(ref file); set => Volatile.Write(ref file, value); }

        private string stage = "looking for the Natsoft Display recording";
        private string file;
    }

    // Deadline (the search, the open and the wait for the first samples) abandons the copy and
    // rides the leaderboard. On success the reader comes back open, with the first batch, so the
    // caller keeps delivering from it.
    private PreparedCatchUp ReadCatchUp(SessionHeader header, CatchUpProgress progress, CancellationToken token)
    {
        // The search may block; it receives the deadline token, but the caller also races it
        // against the deadline.
        var search = find(header, token);
        // No file found: the note and the unreadable file, if any, explain the fallback.
        if (search.File == null)
            return new PreparedCatchUp(null, null, null, 0, search.Note, search.UnreadableFile);

        var path = search.File;
        progress.File = path;
        progress.Stage = "opening " + Path.GetFileName(path);
        token.ThrowIfCancellationRequested();

        DisplayRecordingReader reader;
        try { reader = DisplayRecordingReader.Open(path, null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new PreparedCatchUp(null, null, null, 0, "could not read " + path + ": " + ex.Message, path);
        }

        // Any other failure disposes the reader and rethrows; the reader passes to the caller only
        // on the successful return.
        try
        {
            reader.Copy = sink;

            progress.Stage = "reading " + Path.GetFileName(path);
            List<TimingEvent> first;
            try { first = reader.ReadMore(token); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                reader.Dispose();
                return new PreparedCatchUp(null, null, null, 0, "could not read " + path + ": " + ex.Message, path);
            }
            token.ThrowIfCancellationRequested();
            // A recording without a single sequenced record cannot be lined up with the live feed,
            // so it is refused.
            if (reader.LastNatsoftSeq == null)
            {
                reader.Dispose();
                return new PreparedCatchUp(null, null, null, 0, "could not read " + path + ": no complete Natsoft records with a sequence number", path);
            }
            return new PreparedCatchUp(path, reader, first, reader.WholeFrameBytes, null, null);
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }


    private async Task ReadAndDeliverCatchUp(SessionHeader header, string reason, CancellationToken token)
    {
        // Linked to stop, so disposal cancels the read as well as the deadline does.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(options.Deadline);
        var deadlineToken = deadline.Token;
        // The moment the deadline expires; for example, a 30 s Deadline makes it now + 30 s.
        var startedAt = DateTime.UtcNow + options.Deadline;

        var progress = new CatchUpProgress();

        string activeFile = null;
        try
        {
            // the search and the open must yield to the deadline: a hung path can stall them
            // where the token is never seen
            Task<PreparedCatchUp> readTask = Task.Run(() => ReadCatchUp(header, progress, deadlineToken));
            // The never-ending delay ends only when the deadline token cancels, so this wait
            // returns when the read finishes or the deadline passes, whichever comes first.
            await Task.WhenAny(readTask, Task.Delay(Timeout.InfiniteTimeSpan, deadlineToken)).ConfigureAwait(false);
            // Not completed successfully: either still running, or faulted or cancelled. Disposal
            // throws here; a passed deadline abandons the catch-up; any other fault is rethrown by
            // the await below.
            if (!readTask.IsCompletedSuccessfully)
            {
                token.ThrowIfCancellationRequested();
                if (deadlineToken.IsCancellationRequested)
                {
                    // The read may still finish later, so its reader is closed whenever that
                    // happens.
                    DisposeReaderWhenDone(readTask);
                    Abandon("catch-up took too long (" + progress.Stage + ")", progress.File);
                    return;
                }
            }
            var prepared = await readTask.ConfigureAwait(false);
            if (prepared.Reader == null)
            {
                Abandon(prepared.FallbackNote ?? "catch-up failed", prepared.FallbackFile);
                return;
            }

            var path = prepared.File;
            var first = prepared.First;
            var firstBytes = prepared.FirstBytes;
            activeFile = path;
            // The reader stays open through the lag loop and Finish, and is disposed when the
            // method leaves.
            using var reader = prepared.Reader;

            PublishStatusLocked(new CatchUpStatus
            {
                Source = "display_recording",
                File = path,
                Records = reader.Records,
                Note = "catching up from " + Path.GetFileName(path),
            });

            // The first batch from ReadCatchUp goes out before any further reading.
            Deliver(first, firstBytes, token);

            // keep reading while the recording is behind the held feed, until the lag wait runs out
            string readProblem = null;
            // Example: with LagWait 10 s but only 4 s left before the deadline, the lag wait ends
            // at the deadline.
            var lagUntil = DateTime.UtcNow + options.LagWait;
            if (lagUntil > startedAt)
                lagUntil = startedAt; // the lag wait never runs past the deadline
            while (!token.IsCancellationRequested)
            {
                // Reading stops once the recording reaches the oldest held live number, or once
                // the lag wait runs out.
                if (!BehindTheFeed(reader.LastNatsoftSeq!.Value) || DateTime.UtcNow >= lagUntil)
                    break;

                await Task.Delay(options.LagPoll, token).ConfigureAwait(false);
                try
                {
                    var fresh = reader.ReadMore(token);
                    Deliver(fresh, reader.WholeFrameBytes, token);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    readProblem = ex.Message;
                    break;
                }
            }
            token.ThrowIfCancellationRequested();
            // The recording is reported as too slow only when the deadline passed, a lag wait was
            // allowed and it is still behind the feed.
            if (readProblem == null && DateTime.UtcNow >= startedAt && options.LagWait > TimeSpan.Zero
                && BehindTheFeed(reader.LastNatsoftSeq!.Value))
                readProblem = "catch-up took too long (waiting for the recording to reach the timing feed)";
            Finish(path, reader, reason, readProblem);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested || Volatile.Read(ref disposed))
        {
            Discard();
        }
        catch (Exception ex)
        {
            Error("catch-up from the Natsoft Display recording failed: " + ex.Message, ex);
            if (Volatile.Read(ref disposed))
            {
                Discard();
                return;
            }
            bool copied;
            // Whether any recorded events already reached the consumer decides between abandoning
            // and a partial completion.
            lock (gate) copied = readerEvents > 0;
            if (!copied)
                Abandon(activeFile == null
                    ? "catch-up failed: " + ex.Message
                    : "could not read " + activeFile + ": " + ex.Message, activeFile ?? progress.File);
            else
            {
                CatchUpCopy completed;
                lock (gate)
                    completed = Complete(activeFile, readerEvents, "catch-up stopped early: " + ex.Message);
                Keep(completed);
            }
        }
        finally
        {
            // Runs on every path, so Settled always completes after a catch-up attempt.
            settled.TrySetResult();
        }
    }

    // A read that finishes after the deadline still has its reader closed.
    private static void DisposeReaderWhenDone(Task<PreparedCatchUp> readTask)
        => readTask.ContinueWith(t =>
            {
                // Only a successful late read holds a reader that needs closing.
                if (t.IsCompletedSuccessfully)
                    t.Result.Reader?.Dispose();
            },
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    /// <summary>
    /// Delivers in chunks of BatchEvents, each under its own lock, so live events can arrive
    /// between chunks; while buffering, they are held. Example: 250 events with BatchEvents 100 go
    /// out as 100, 100 and 50.
    /// </summary>
    private void Deliver(List<TimingEvent> raw, long wholeBytes, CancellationToken token)
    {
        var index = 0;

        while (index < raw.Count)
        {
            token.ThrowIfCancellationRequested();
            var take = Math.Min(options.BatchEvents, raw.Count - index);
            var chunk = raw.GetRange(index, take);
            lock (gate)
            {
                // Disposal part-way through a delivery surfaces as a cancellation, which discards
                // the copy.
                if (disposed)
                    throw new OperationCanceledException(token);
                foreach (var e in chunk)
                {
                    // The watermarks only rise; events lacking a number or time leave them
                    // unchanged.
                    if (e.NatsoftSeq is { } s && s > lastNatsoftSeq)
                        lastNatsoftSeq = s;
                    if (e.Tod is { } tod && tod > lastTodSeconds)
                        lastTodSeconds = tod;
                    liveOffset = Math.Max(liveOffset, e.Seq);
                }
                readerEvents += chunk.Count;
                DeliverLocked(chunk);
            }
            index += options.BatchEvents;
        }

        // The byte count is recorded once the whole read has been delivered.
        lock (gate)
            sidecarBytes = wholeBytes;
    }

    private bool BehindTheFeed(long fileLastSeq)
    {
        lock (gate)
        {
            var held = SeqOfFirstHeldObservationAfter(fileLastSeq);
            // Example: copy ends at 120 and the smallest held number above it is 125, so 125 > 121
            // and the recording is behind. If it is 121, or no held event is newer, it is not
            // behind.
            return held != null && held.Value > fileLastSeq + 1;
        }
    }

    // Smallest Natsoft Seq among observations held beyond the copy; null if none newer.
    private long? SeqOfFirstHeldObservationAfter(long fileLastSeq)
    {
        long? smallest = null;
        foreach (var e in held)
            if (e.NatsoftSeq is { } s && s > fileLastSeq && (smallest is not { } cur || s < cur))
                smallest = s;
        return smallest;
    }

    // — finish ——————————————————————————————————————————

    private void Finish(string path, DisplayRecordingReader reader, string join, string readProblem)
    {
        CatchUpCopy completed;
        lock (gate)
        {
            if (disposed)
                return;

            // Live numbering is reported as resuming one past the copy's last number.
            var notes = new List<string>
            {
                $"caught up {reader.Records} records from {Path.GetFileName(path)} (joined mid-session: {join}); live from Seq {lastNatsoftSeq + 1}",
            };
            // Example: copy ends at 120 and the first newer held number is 125, so records 121–124
            // are reported as missing from both sources.
            if (SeqOfFirstHeldObservationAfter(lastNatsoftSeq) is { } first && first > lastNatsoftSeq + 1)
                notes.Add($"records {lastNatsoftSeq + 1}–{first - 1} were in neither the recording nor the timing feed");
            if (readProblem != null)
                notes.Add(readProblem.StartsWith("catch-up took too long", StringComparison.Ordinal)
                    ? readProblem : "reading stopped: " + readProblem);
            completed = Complete(path, reader.Records, string.Join("; ", notes));
        }
        Keep(completed); // outside the lock: the sink may touch the disk
    }

    // After the copy: drop the overlap both ends saw, then go live.
    // Caller holds gate. Publishes and delivers; the caller keeps the copy afterwards.
    private CatchUpCopy Complete(string file, long records, string note)
    {
        // The phase never leaves CatchingUp after this point, so every later live event also goes
        // through de-duplication and Seq shifting.
        phase = CatchUpPhase.CatchingUp;

        var backlog = HeldToFeedLocked();
        var deNatsofted = new List<TimingEvent>(backlog.Count);

        // Suppresses the status updates DeDuplicateNatsoft would make while the backlog is
        // filtered, because this method publishes one final status, with the stop note appended
        // below.
        natsoftDuplicationSuspect = true;
        try
        {
            foreach (var held in backlog)
            {
                var kept = DeDuplicateNatsoft(held);
                if (kept != null)
                    deNatsofted.Add(kept);
            }
        }
        finally
        {
            natsoftDuplicationSuspect = false;
        }
        if (deNatsofted.Count > 0)
            DeliverLocked(deNatsofted);

        if (natsoftDuplicationStopped)
            note += "; " + NoNatsoftDuplicationNote;

        PublishStatusLocked(new CatchUpStatus
        {
            Source = "display_recording",
            File = file,
            Records = records,
            Note = note,
        });

        // Also reports how many live events were dropped as duplicates up to now.
        Diag($"Natsoft Display catch-up: {note} (skipped {skippedLive} live events already in the recording)");

        return new CatchUpCopy
        {
            SourceFile = file,
            Bytes = sidecarBytes,
            LastNatsoftSeq = lastNatsoftSeq,
            Records = records,
            Note = note,
        };
    }

    // On a failure, give up the catch-up: the backlog goes live, the status asks for a
    // leaderboard seed, and the copy is discarded.
    private void Abandon(string note, string file)
    {
        // Disposal wins: an abandon after disposal changes nothing.
        lock (gate)
        {
            if (disposed)
                return;
            phase = CatchUpPhase.Live;
            var backlog = HeldToFeedLocked();
            if (backlog.Count > 0)
                DeliverLocked(backlog);
            PublishStatusLocked(new CatchUpStatus { Source = "leaderboard_seed", File = file, Records = 0, Note = note });
        }
        // The copy is discarded outside the lock, since the sink may touch the disk.
        Discard();

        Diag("Natsoft Display catch-up not possible, seeding from the leaderboard: " + note);
        settled.TrySetResult();
    }

    // One guard covers the keep and the discard together, so only one of them ever runs
    private void Keep(CatchUpCopy copy)
    {
        // With no sink, or a null copy, nothing is kept and finished stays unclaimed.
        if (sink == null || copy == null || Interlocked.Exchange(ref finished, 1) != 0)
            return;
        try { sink.Complete(copy); }
        catch (Exception ex) { Error("the catch-up copy could not be kept: " + ex.Message, ex); }
    }

    private void Discard()
    {
        // Runs at most once, and not at all after Keep succeeded in claiming finished.
        if (sink == null || Interlocked.Exchange(ref finished, 1) != 0)
            return;
        try { sink.Discard(); }
        catch (Exception ex) { Error("the catch-up copy could not be discarded: " + ex.Message, ex); }
    }

    private bool natsoftDuplicationSuspect;

    /// <summary>
    /// Caller holds gate; it reads and changes the de-duplication state and may publish a status.
    /// </summary>
    private TimingEvent DeDuplicateNatsoft(TimingEvent e)
    {
        // Drops live events the copy already delivered, by Natsoft Seq, until the feed passes
        // the copy's end; de-duplication stops on a new session or when the numbering no
        // longer matches.
        if (!natsoftDuplicationStopped)
        {
            // A header for a different session ends de-duplication for good, but the header itself
            // still goes through.
            if (e is SessionHeader header && IsNewerSession(header))
            {
                natsoftDuplicationStopped = true;
                var note = "new session " + header.Event?.Series + " "
                    + header.Event?.Code + " on the same connection (Seq " + e.NatsoftSeq + "): de-duplication against "
                    + detector.Header?.Event?.Code + " ended";
                Diag("Natsoft Display catch-up: " + note);
                if (!natsoftDuplicationSuspect)
                    PublishStatusLocked(Status with { Note = Status.Note + "; " + note });
                return ShiftedForCatchUp(e);
            }

            if (e.NatsoftSeq is { } seq)
            {
                // Example: with 60 for SeqMismatchTodSeconds and lastTodSeconds 3600, a
                // stale-numbered tick at 3700 counts as a mismatch; after SeqMismatchCount of
                // these, numbering is taken to have restarted. Headers, flags and race-control
                // messages never count.
                if (seq <= lastNatsoftSeq)
                {
                    // A record the copy already holds is dropped, unless ticks well past the
                    // copy's end keep arriving with older numbers: then the numbering has moved on.
                    if (readerSideCanUseAHeader && CarriesCatchUpOnlyTick(e)
                        && e.Tod is { } tod && tod > lastTodSeconds + options.SeqMismatchTodSeconds
                        && ++natsoftSeqMismatches >= options.SeqMismatchCount)
                    {
                        natsoftDuplicationStopped = true;
                        Diag("Natsoft Display catch-up: " + NoNatsoftDuplicationNote);
                        if (!natsoftDuplicationSuspect)
                            PublishStatusLocked(Status with { Note = Status.Note + "; " + NoNatsoftDuplicationNote });
                        return ShiftedForCatchUp(e);
                    }
                    skippedLive++;
                    return null;
                }
                // The first live number past the copy shows that live has overtaken it, so
                // unnumbered events from then on are new.
                readerSideCanUseAHeader = false;
            }
            else if (readerSideCanUseAHeader && IsSkippableWithoutSeq(e))
            {
                skippedLive++;
                return null; // a line without a sequence that the copy already carries
            }
        }

        return ShiftedForCatchUp(e);
    }

    private bool IsNewerSession(SessionHeader header)
    {
        // No known header, or an incoming header without an event, never counts as a new session;
        // a missing current code or series compares as empty.
        var current = detector.Header;
        if (current == null || header.Event is not { } ev)
            return false;
        return ev.Code != (current.Event?.Code ?? "") || ev.Series != (current.Event?.Series ?? "");
    }

    // Events without a Natsoft Seq that the copy already carries while it is still ahead of live.
    internal static bool IsSkippableWithoutSeq(TimingEvent e)
        => e is ClassificationUpdated or LoopCrossingsUpdated or FastestUpdated or FeedGap { Kind: FeedGapKind.Disconnected };

    /// <summary>
    /// Headers, flag changes and race-control messages can repeat older state, so they are not used
    /// as evidence of new numbering.
    /// </summary>
    private static bool CarriesCatchUpOnlyTick(TimingEvent e) =>
        e is not (SessionHeader or FlagChanged or RaceControlMessage);

    // Live events move up by the highest sequence the copy delivered, so they order after it.
    private TimingEvent ShiftedForCatchUp(TimingEvent e) => liveOffset != 0 ? e with { Seq = e.Seq + liveOffset } : e;

    private List<TimingEvent> HeldToFeedLocked()
    {
        // The held events are copied and then cleared, so each held event is released only once.
        var backlog = new List<TimingEvent>(held);
        held.Clear();
        return backlog;
    }

    private void DeliverLocked(IReadOnlyList<TimingEvent> events)
    {
        // A failing consumer is logged and the caller continues, so delivery order and the phase
        // are not disturbed.
        try { consumer(events); }
        catch (Exception ex) { Error("the engine consumer failed: " + ex.Message, ex); }
    }

    // Publishes the status and tells the listeners.
    private void PublishStatusLocked(CatchUpStatus next)
    {
        // Pairs with the Volatile.Read in Status; listeners run synchronously, often while gate is
        // held.
        Volatile.Write(ref status, next);
        try { statusChanged?.Invoke(); }
        catch (Exception ex) { Error("a catch-up status listener failed: " + ex.Message, ex); }
    }

    /// <summary>
    /// Logger exceptions are swallowed so that logging can never break delivery.
    /// </summary>
    private void Diag(string text) { try { log?.Invoke(text, null); } catch { } }
    private void Error(string text, Exception ex) { try { log?.Invoke(text, ex); } catch { } }

    // — disposal ————————————————————————————

    public async ValueTask DisposeAsync()
    {
        // Setting disposed under gate makes OnEvents, Deliver, Finish and Abandon stop at their
        // next check.
        lock (gate)
        {
            if (disposed)
                return;
            Volatile.Write(ref disposed, true);
            held.Clear();
        }
        // Cancelling stop ends the timer and the read; pump is awaited with its exceptions
        // ignored, so disposal does not throw.
        stop.Cancel();
        if (pump != null)
            try { await pump.ConfigureAwait(false); } catch { }

        // unless the copy was already kept or discarded
        Discard();

        // Completes Settled in case disposal came before any decision.
        stop.Dispose();
        settled.TrySetResult();
    }

    /// <summary>
    /// Phases advance in this order, except that Deciding may go straight to Live, and Buffering
    /// goes to Live on abandon or to CatchingUp on completion.
    /// </summary>
    private enum CatchUpPhase { AwaitingHeader, Deciding, Buffering, CatchingUp, Live }

    /// <summary>
    /// On success, Reader is open and owned by the receiver of this record.
    /// </summary>
    private sealed record PreparedCatchUp(
        string File,
        DisplayRecordingReader Reader,
        List<TimingEvent> First,
        long FirstBytes,
        string FallbackNote,
        string FallbackFile);   // File + Reader set only when ready; otherwise the note/file explain the fallback
}

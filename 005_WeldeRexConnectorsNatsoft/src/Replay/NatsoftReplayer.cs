/*
 * Replays a recorded timing file record by record. The records are split into frames and each
 * frame's time of day is sniffed once up front; a background loop then pushes frames one at a time
 * through a replay feed and hands any resulting timing events to the host callback. The public
 * controls (start, pause, resume, speed, rewind, seek, stop) only change state shared under one
 * lock and wake the loop. The loop takes pending seeks and rewinds at the top of each pass, waits
 * on a resume gate while paused, and paces records by the difference between successive times of
 * day. Failures in records, listeners and seeks are counted and logged; playback continues unless
 * a failed seek leaves no state to rebuild from.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using WeldeRex.Connectors.Common.Replay;
using WeldeRex.Connectors.Natsoft.Feed;
using WeldeRex.Connectors.Natsoft.Framing;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Natsoft.Replay;

public sealed partial class NatsoftReplayer : IAsyncDisposable
{
    public const double MaxGapSeconds = 30d;

    // The speeds the host offers; 0 is instant.
    public static readonly IReadOnlyList<double> Speeds = [1, 2, 5, 10, 30, 60, 0];

    public static readonly TimeSpan MaxCatchUp = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Frames in file order. A record's index here is the record number that seeks, positions,
    /// pause-after and the TOD lookups all use.
    /// </summary>
    private readonly IReadOnlyList<ReadOnlyMemory<byte>> _records;
    /// <summary>
    /// Parallel to _records, with one sniffed TOD or null per record.
    /// </summary>
    private readonly double?[] _tods;
    private readonly Func<IReplayFeed> _newFeed;
    private readonly Action<IReadOnlyList<Contracts.Events.TimingEvent>> _onEvents;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTime> _utcNow;
    private readonly Action<string, Exception>? _log;
    /// <summary>
    /// The TOD carried forward to each record. For example, TODs [null, 10, null, 12] become [null,
    /// 10, 10, 12]. TodAt reads this array.
    /// </summary>
    private readonly double?[] _todAhead;

    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _gate = new();
    /// <summary>
    /// The resume gate. A completed task lets the loop play, and Pause swaps in an uncompleted one.
    /// It starts open.
    /// </summary>
    private TaskCompletionSource _resume = NewGate(true);
    /// <summary>
    /// Cancelled by each control that changes pacing (pause, speed, rewind, seek) so that a pacing
    /// wait in progress is cut short.
    /// </summary>
    private CancellationTokenSource _paceWake = new();
    private readonly Stopwatch _paceWatch = Stopwatch.StartNew();

    private Task? _task;
    private double _speed;
    private ReplayState _state;
    private int _position;
    private int _faults;
    private bool _rewindRequested;
    /// <summary>
    /// True from the moment a loop task is started until it finishes or faults. It tells a finished
    /// _task apart from a running one.
    /// </summary>
    private bool _loopActive;
    /// <summary>
    /// At most one seek waits at a time; a newer request cancels and replaces the older one.
    /// </summary>
    private SeekRequest? _pendingSeek;
    /// <summary>
    /// Index of the record after which the loop pauses once. The value -1 makes Start begin paused
    /// before the first record.
    /// </summary>
    private int? _pauseAfter;
    private TimeSpan? _paceAnchor;
    private bool _paceChanged;
    private long _behindTicks;

    public Func<TimeSpan>? PaceClock { get; init; }

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic even though the value is written on another
    /// thread.
    /// </summary>
    public TimeSpan Behind => TimeSpan.FromTicks(Interlocked.Read(ref _behindTicks));

    /// <summary>
    /// Reads the whole file into memory and uses the bare file name as the label.
    /// </summary>
    public NatsoftReplayer(string path, double speed, Action<IReadOnlyList<Contracts.Events.TimingEvent>> onEvents,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Func<DateTime>? utcNow = null, Action<string, Exception>? log = null)
        : this(File.ReadAllBytes(path), Path.GetFileName(path), speed, onEvents, delay, utcNow, log)
    {
        // The file is read before the path is recorded: a failed read propagates
        // from the constructor and leaves nothing behind.
        FilePath = path;
    }

    public NatsoftReplayer(byte[] fileBytes, string label, double speed, Action<IReadOnlyList<Contracts.Events.TimingEvent>> onEvents,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Func<DateTime>? utcNow = null, Action<string, Exception>? log = null)
    {
        // Validation comes first, so an invalid speed throws before any field is set.
        ValidateSpeed(speed);
        Label = label;
        _speed = speed;
        _onEvents = onEvents;
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _log = log;

        // The feed is built last, so a construction failure leaves nothing to dispose.
        _records = NatsoftFramer.SplitFrames(fileBytes).ToList();
        // Sniffed once here so that pacing and the TOD lookups never parse a record again.
        _tods = _records.Select(f => SniffTod(f.Span)).ToArray();
        _newFeed = CreateFeed;
        _todAhead = new double?[_tods.Length];
        double? known = null;
        for (var i = 0; i < _tods.Length; i++) { known = _tods[i] ?? known; _todAhead[i] = known; }
        Feed = NewIndexFeed();
    }

    // A replayer over records split elsewhere, one TOD (or null) per record.
    public NatsoftReplayer(IReadOnlyList<ReadOnlyMemory<byte>> records, IReadOnlyList<double?> tods,
        Func<IReplayFeed> newFeed, string label, string? path, double speed,
        Action<IReadOnlyList<Contracts.Events.TimingEvent>> onEvents, Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateTime>? utcNow = null, Action<string, Exception>? log = null)
    {
        ValidateSpeed(speed);
        // Both arrays are indexed by the same record number, so their lengths must match.
        if (records.Count != tods.Count) throw new ArgumentException("one TOD (or null) per record", nameof(tods));
        Label = label;
        FilePath = path;
        _speed = speed;
        _onEvents = onEvents;
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _log = log;
        _records = records;
        _tods = tods.ToArray();
        _newFeed = newFeed;
        _todAhead = new double?[_tods.Length];
        double? known = null;
        for (var i = 0; i < _tods.Length; i++) { known = _tods[i] ?? known; _todAhead[i] = known; }
        Feed = NewIndexFeed();
    }

    public int Faults => Volatile.Read(ref _faults);

    // Raised on the player thread when a rewind restarts the pass on a fresh feed,
    // before any record of the new pass is played.
    public event Action? Restarting;

    // Raised after a state transition, on whichever thread changed the state;
    // a listener must marshal itself.
    public event Action? StateChanged;
    public string Label { get; }

    // Path of the source file; null when the replayer was built without one.
    public string? FilePath { get; }

    // The feed being played. A seek or rewind replaces it with a fresh instance.
    public IReplayFeed Feed { get; private set; }

    public IReplayFeed NewIndexFeed() => _newFeed();

    public int TotalRecords => _records.Count;
    public int RecordsDone => Volatile.Read(ref _position);  // written on the player thread, read by the host's poll
    /// <summary>
    /// An empty file reports full progress instead of dividing by zero.
    /// </summary>
    public double Progress => _records.Count == 0 ? 1 : (double)RecordsDone / _records.Count;

    public double Speed { get { lock (_gate) return _speed; } }

    public ReplayState State { get { lock (_gate) return _state; } }

    public static bool IsValidSpeed(double speed) => Speeds.Contains(speed);

    public void Start()
    {
        lock (_gate)
        {
            // A second Start is ignored once a loop task exists.
            if (_task != null) return;
            _state = ReplayState.Playing;
            // A pending pause-after of -1 is consumed here: the loop starts behind a closed gate
            // and plays nothing until Resume.
            if (_pauseAfter == -1)
            {
                _pauseAfter = null;
                _state = ReplayState.Paused;
                _resume = NewGate(false);
            }
            _loopActive = true;
            // The task is created under the lock, so every other control sees _task set together
            // with the new state.
            _task = Task.Run(() => RunAsync(_lifetime.Token));
        }
        // Raised outside the lock so the listener runs without holding the gate.
        RaiseStateChanged();
    }

    public void Pause()
    {
        lock (_gate)
        {
            // Only a playing replay pauses. The fresh closed gate stops the loop at its next pause
            // wait, and cancelling _paceWake interrupts a pacing wait in progress.
            if (_state != ReplayState.Playing) return;
            _state = ReplayState.Paused;
            _resume = NewGate(false);
            _paceWake.Cancel();
            _paceChanged = true;
        }
        RaiseStateChanged();
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (_state != ReplayState.Paused) return;
            _state = ReplayState.Playing;
            _paceChanged = true;
            // Completes the current gate instead of replacing it, which releases a loop blocked in
            // WaitWhilePausedAsync.
            _resume.TrySetResult();
        }
        RaiseStateChanged();
    }

    public void SetSpeed(double speed)
    {
        // Validated outside the lock. StateChanged is raised even when the speed is unchanged.
        ValidateSpeed(speed);
        lock (_gate)
        {
            _speed = speed;
            _paceWake.Cancel();
            _paceChanged = true;
        }
        RaiseStateChanged();
    }

    public void SeekToStart()
    {
        var started = false;
        lock (_gate)
        {
            _rewindRequested = true;
            _paceWake.Cancel();
            _paceChanged = true;
            // When paused, the old gate is released so a waiting loop can wake and take the
            // rewind. The new closed gate then holds the loop paused at record 0.
            if (_state == ReplayState.Paused)
            {
                _resume.TrySetResult();
                _resume = NewGate(false);
            }
            // After the loop has finished or faulted, a rewind starts a new loop task from record
            // 0. After StopAsync the lifetime token is cancelled, so nothing restarts.
            var ended = _task != null && !_loopActive && _state is ReplayState.Finished or ReplayState.Stopped;
            if (ended && !_lifetime.IsCancellationRequested)
            {
                _state = ReplayState.Playing;
                _loopActive = true;
                _task = Task.Run(() => RunAsync(_lifetime.Token));
                started = true;
            }
        }
        if (started) RaiseStateChanged();
    }

    public async Task StopAsync()
    {
        // Cancelling first lets the loop observe the token. The ObjectDisposedException arises
        // when Stop runs again after DisposeAsync has disposed the source.
        try { _lifetime.Cancel(); }
        catch (ObjectDisposedException) { }
        Task? task;
        lock (_gate)
        {
            _resume.TrySetResult();
            task = _task;
        }
        if (task != null)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log("replay of " + Label + ": the replay loop ended with a fault: " + ex.Message, ex);
            }
        }
        lock (_gate)
        {
            // A pass that played to the end stays Finished; any other ending becomes Stopped.
            if (_state != ReplayState.Finished) _state = ReplayState.Stopped;
        }
        // A seek queued but never taken is cancelled so its awaiter does not hang.
        CancelPendingSeek();
        RaiseStateChanged();
    }

    /// <summary>
    /// Before Start this is an already completed task.
    /// </summary>
    public Task Completion => _task ?? Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        // The loop is awaited before the token source it uses is disposed.
        await StopAsync().ConfigureAwait(false);
        _lifetime.Dispose();
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            // Any exception thrown while the token is cancelled counts as a normal stop. Any other
            // exception marks the replay Stopped and clears _loopActive, so SeekToStart or
            // SeekAsync can start a new loop.
            await ReplayLoopAsync(token).ConfigureAwait(false);
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Fault($"replay of {Label} stopped by a fault ({ex.GetType().Name}): {ex.Message}", ex);
            lock (_gate)
            {
                _loopActive = false;
                _state = ReplayState.Stopped;
            }
            CancelPendingSeek();
            RaiseStateChanged();
        }
        // A seek that arrived while the replay was stopping is cancelled.
        if (token.IsCancellationRequested) CancelPendingSeek();
    }

    private async Task ReplayLoopAsync(CancellationToken token)
    {
        // Each pass applies a seek first, then a rewind, then checks for the end, waits while
        // paused, rechecks for a seek or rewind, paces, and finally plays one record. A rewind
        // requested together with a seek is taken on the pass after the seek, so the rewind wins.
        var next = 0;
        double? lastTod = null;
        while (!token.IsCancellationRequested)
        {
            var seek = TakePendingSeek();
            if (seek != null)
            {
                next = ApplySeek(seek, next);
                // Pacing resumes from the restored position. For example, after a seek to record
                // 5, next is 6 and lastTod is TodAt(5).
                lastTod = TodAt(next - 1);
                continue;
            }
            if (TakeRewind())
            {
                next = 0;
                // With no previous TOD, the first timed record after a rewind plays without a
                // wait.
                lastTod = null;
                Volatile.Write(ref _position, 0);
                Feed = NextFeed();
                try
                {
                    Restarting?.Invoke();
                }
                catch (Exception ex)
                {
                    Fault($"replay of {Label}: a restart listener failed ({ex.GetType().Name}): {ex.Message}", ex);
                }
            }
            if (next >= _records.Count)
            {
                // TryFinish refuses if a rewind or seek arrived meanwhile; the loop then goes
                // round again to take it.
                if (TryFinish()) return;
                continue;
            }
            await WaitWhilePausedAsync(token).ConfigureAwait(false);
            if (token.IsCancellationRequested) return;
            // A rewind or seek requested during the pause is handled before any record plays.
            if (RewindPending() || SeekPending()) continue;
            // Records without a TOD, or whose TOD does not exceed the previous one, play at once.
            // When the pacing wait returns false, the record is not played and lastTod stays
            // unchanged, so the same gap is waited again on a later pass.
            if (_tods[next] is { } tod)
            {
                if (lastTod is { } previous && tod > previous
                    && !await PaceWaitAsync(tod - previous, token).ConfigureAwait(false))
                    continue;
                lastTod = tod;
            }
            PlayRecord(next);
            next++;
            // next - 1 is the index of the record just played.
            if (ConsumePauseAfter(next - 1)) Pause();
            // Instant or lagging play yields every 256th record so a seek can still land.
            if ((next & 255) == 0 && (Speed == 0 || Interlocked.Read(ref _behindTicks) > 0))
                await Task.Yield();
        }
    }

    private void PlayRecord(int index)
    {
        // done is the 1-based count of records played once this record completes.
        var record = _records[index];
        var done = index + 1;
        IReadOnlyList<TimingEvent> events = Array.Empty<TimingEvent>();
        try
        {
            // If a push fails, only this record's events are lost; the position still advances
            // past it.
            events = Feed.Push(record.Span, _utcNow());
        }
        catch (Exception ex)
        {
            Fault($"replay of {Label}: record {done} of {_records.Count} skipped ({ex.GetType().Name}): {ex.Message}", ex);
        }
        // On the last record, the feed's end-of-connection events are appended to the record's own
        // events.
        if (done == _records.Count)
        {
            try
            {
                var tail = Feed.EndConnection();
                if (tail.Count > 0)
                    events = new FrozenList<TimingEvent>(events.Concat(tail).ToArray());
            }
            catch (Exception ex)
            {
                Fault($"replay of {Label}: end of file flush failed ({ex.GetType().Name}): {ex.Message}", ex);
            }
        }
        // Published before the events are delivered, so a host reading RecordsDone inside the
        // callback sees this record counted.
        Volatile.Write(ref _position, done);
        if (events.Count > 0)
        {
            try
            {
                _onEvents(events);
            }
            catch (Exception ex)
            {
                Fault($"replay of {Label}: events of record {done} not applied ({ex.GetType().Name}): {ex.Message}", ex);
            }
        }
    }

    public Task<ReplaySeekOutcome> SeekAsync(int afterRecord, Func<ReplaySeekStep, ReplaySeekStart> prepare,
        Action<ReplaySeekOutcome>? completed = null, bool playIfEnded = false, Action<Exception>? failed = null)
    {
        // -1 means before any record, so nothing is replayed after the restore. The returned task
        // completes when the loop applies the seek; it is cancelled if a newer seek replaces this
        // one or the replayer stops.
        if (afterRecord < -1 || afterRecord >= _records.Count)
            throw new ArgumentOutOfRangeException(nameof(afterRecord), afterRecord, $"a record of this file is −1 … {_records.Count - 1}");
        var request = new SeekRequest(afterRecord, prepare, completed, failed);
        var started = false;
        lock (_gate)
        {
            // After StopAsync, the seek returns an already cancelled task.
            if (_lifetime.IsCancellationRequested)
                return Task.FromCanceled<ReplaySeekOutcome>(_lifetime.Token);
            _pendingSeek?.Done.TrySetCanceled();
            _pendingSeek = request;
            _paceWake.Cancel();
            _paceChanged = true;
            // Woken and then re-closed, so the seek lands while the replay stays paused at the
            // target.
            if (_state == ReplayState.Paused)
            {
                _resume.TrySetResult();
                _resume = NewGate(false);
            }
            else if (_task != null && !_loopActive && _state is ReplayState.Finished or ReplayState.Stopped)
            {
                // A new loop is started. playIfEnded decides whether it plays on after the seek or
                // waits paused at the target.
                _state = playIfEnded ? ReplayState.Playing : ReplayState.Paused;
                _resume = NewGate(playIfEnded);
                _loopActive = true;
                _task = Task.Run(() => RunAsync(_lifetime.Token));
                started = true;
            }
        }
        if (started) RaiseStateChanged();
        return request.Done.Task;
    }

    public void PauseAfter(int? record)
    {
        // Compared with the index of each played record and cleared once it matches. null clears a
        // pending pause.
        lock (_gate) _pauseAfter = record;
    }

    /// <summary>
    /// Exposes the record list itself, not a copy.
    /// </summary>
    public IReadOnlyList<ReadOnlyMemory<byte>> Frames => _records;

    // Each record's own sniffed TOD; null for a record without one.
    public double? RecordTod(int record) => record >= 0 && record < _tods.Length ? _tods[record] : null;

    // The most recent TOD at or before the record; null before the first one.
    public double? TodAt(int record) => record >= 0 && record < _todAhead.Length ? _todAhead[record] : null;

    // The last record still running at a time of day: the one just before the
    // next TOD-bearing record after the latest TOD at or below it.
    public int RecordForTod(double tod)
    {
        // Scans the whole array for the last TOD at or below the given time. For example, with
        // TODs [5, null, 8, null, null, 12] and a time of 9, at is 2, i2 skips forward to 5, and
        // the result is 4. A time of 20 gives 5, and a time of 4 gives -1.
        var at = -1;
        for (var i = 0; i < _tods.Length; i++) if (_tods[i] is { } t && t <= tod) at = i;
        if (at < 0) return -1;                // earlier than the file's clock
        var i2 = at + 1;
        while (i2 < _tods.Length && _tods[i2] == null) i2++;
        return i2 - 1;
    }

    private bool ConsumePauseAfter(int record)
    {
        lock (_gate)
        {
            // One-shot: the pause-after is cleared when it matches.
            if (_pauseAfter == record)
            {
                _pauseAfter = null;
                return true;
            }
            return false;
        }
    }

    private SeekRequest? TakePendingSeek()
    {
        lock (_gate)
        {
            var seek = _pendingSeek;
            _pendingSeek = null;
            return seek;
        }
    }

    private bool SeekPending()
    {
        lock (_gate) return _pendingSeek != null;
    }

    private int ApplySeek(SeekRequest seek, int next)
    {
        // On success the loop continues at target + 1.
        ReplaySeekOutcome outcome;
        try
        {
            outcome = Restore(seek.Prepare, new ReplaySeekStep(seek.Target, false));
        }
        catch (Exception ex)
        {
            Fault($"replay of {Label}: the seek to record {seek.Target} failed ({ex.GetType().Name}): {ex.Message}; recovering to record {next - 1} by a rebuild", ex);
            int? resumeAt = null;
            // Tries to rebuild to the record before the loop's position, falling back to -1. For
            // example, next = 10 tries 9 and then -1, while next = 0 tries only -1.
            var targets = next - 1 == -1 ? new[] { -1 } : new[] { next - 1, -1 };
            foreach (var target in targets)
            {
                try
                {
                    Restore(seek.Prepare, new ReplaySeekStep(target, true));
                    resumeAt = target + 1;
                    break;
                }
                catch (Exception rebuildEx)
                {
                    Fault($"replay of {Label}: the rebuild to record {target} after a failed seek failed ({rebuildEx.GetType().Name}): {rebuildEx.Message}", rebuildEx);
                }
            }
            try
            {
                seek.Failed?.Invoke(ex);
            }
            catch (Exception listenerEx)
            {
                Fault($"replay of {Label}: a seek listener failed ({listenerEx.GetType().Name}): {listenerEx.Message}", listenerEx);
            }
            // The seek's task carries the original failure even when a rebuild succeeds.
            seek.Done.TrySetException(ex);
            if (resumeAt == null)
                throw new InvalidOperationException("replay of " + Label + ": no exact state after a failed seek", ex);
            return resumeAt.Value;
        }
        try
        {
            seek.Completed?.Invoke(outcome);
        }
        catch (Exception listenerEx)
        {
            Fault($"replay of {Label}: a seek listener failed ({listenerEx.GetType().Name}): {listenerEx.Message}", listenerEx);
        }
        seek.Done.TrySetResult(outcome);
        return seek.Target + 1;
    }

    private ReplaySeekOutcome Restore(Func<ReplaySeekStep, ReplaySeekStart> prepare, ReplaySeekStep step)
    {
        // The host chooses the starting record and may supply saved feed state. The start must lie
        // between -1 and the target, and a rebuild must begin at -1 with no state.
        var start = prepare(step);
        if (start.FromRecord < -1 || start.FromRecord > step.Target
            || step.Rebuild && (start.FromRecord != -1 || start.Feed != null))
            throw new InvalidOperationException($"the host restored record {start.FromRecord} for a {(step.Rebuild ? "rebuild" : "seek")} to {step.Target}");
        // A fresh feed, restored from the host's state when one is given, then replays records
        // FromRecord + 1 through the target with events delivered. For example, target 100 from 90
        // plays records 91 to 100, which is 10 records.
        Feed = NextFeed();
        if (start.Feed is { } state) Feed.RestoreState(state, start.LastRecordUtc);
        Volatile.Write(ref _position, start.FromRecord + 1);
        for (var i = start.FromRecord + 1; i <= step.Target; i++) PlayRecord(i);
        Volatile.Write(ref _position, step.Target + 1);
        return new ReplaySeekOutcome(step.Target, start.FromRecord, step.Target - start.FromRecord);
    }

    private void CancelPendingSeek()
    {
        SeekRequest? seek;
        lock (_gate)
        {
            seek = _pendingSeek;
            _pendingSeek = null;
        }
        seek?.Done.TrySetCanceled();
    }

    private IReplayFeed NextFeed() => _newFeed();

    private void Fault(string message, Exception ex)
    {
        // Counted before logging, so Faults rises even without a logger.
        Interlocked.Increment(ref _faults);
        Log(message, ex);
    }

    private void Log(string message, Exception ex)
    {
        // Exceptions from the logger are swallowed so that logging cannot break the loop or a
        // control.
        if (_log == null) return;
        try
        {
            _log(message, ex);
        }
        catch (Exception)
        {
        }
    }

    private void RaiseStateChanged()
    {
        try
        {
            StateChanged?.Invoke();
        }
        catch (Exception ex)
        {
            Log("replay of " + Label + ": a state listener failed: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Uses the injected clock when one is set; otherwise it uses the stopwatch started at
    /// construction.
    /// </summary>
    private TimeSpan PaceNow() => PaceClock?.Invoke() ?? _paceWatch.Elapsed;

    private Task<bool> PaceUnlessPausedAsync(double seconds, CancellationToken token) =>
        State != ReplayState.Paused ? PaceWaitAsync(seconds, token) : Task.FromResult(false);

    private async Task WaitWhilePausedAsync(CancellationToken token)
    {
        Task resume;
        // The gate is read under the lock and awaited outside it. WaitAsync throws on stop, and
        // RunAsync absorbs that.
        lock (_gate) resume = _resume.Task;
        if (!resume.IsCompleted)
            await resume.WaitAsync(token).ConfigureAwait(false);
    }

    private bool TakeRewind()
    {
        lock (_gate)
        {
            var requested = _rewindRequested;
            _rewindRequested = false;
            return requested;
        }
    }

    private bool RewindPending()
    {
        lock (_gate) return _rewindRequested;
    }

    private bool TryFinish()
    {
        lock (_gate)
        {
            // A rewind or seek that arrived at the end keeps the loop alive.
            if (_rewindRequested || _pendingSeek != null) return false;
            _state = ReplayState.Finished;
            _loopActive = false;
        }
        RaiseStateChanged();
        return true;
    }

    private static TaskCompletionSource NewGate(bool open)
    {
        // Continuations run asynchronously, so a control that completes the gate while holding the
        // lock does not run the loop's code inline.
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (open) gate.SetResult();
        return gate;
    }

    private static void ValidateSpeed(double speed)
    {
        if (!IsValidSpeed(speed))
            throw new ArgumentOutOfRangeException(nameof(speed), speed, "Replay speed must be 1, 2, 5, 10, 30, 60 or 0 (instant).");
    }

    // The TOD="…" attribute within the first 200 bytes after a record's 10-byte head.
    internal static double? SniffTod(ReadOnlySpan<byte> record)
    {
        // The 10-byte head is skipped and at most 200 bytes are searched. Only the first match
        // counts, and it is rejected when a name character precedes it. For example, a body
        // containing TOD="12.5" yields 12.5, while an empty value yields null.
        ReadOnlySpan<byte> body = record.Length <= 10 ? default : record.Slice(10);
        var head = body.Length > 200 ? body.Slice(0, 200) : body;
        var at = head.IndexOf("TOD=\""u8);
        if (at < 0 || at > 0 && IsNameByte(head[at - 1])) return null;
        var value = head.Slice(at + 5);
        var end = value.IndexOf((byte)'"');
        if (end <= 0) return null;
        if (!double.TryParse(Encoding.ASCII.GetString(value.Slice(0, end)), NumberStyles.Float, CultureInfo.InvariantCulture, out var tod))
            return null;
        return tod;
    }

    private static bool IsNameByte(byte b) =>
        b is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z' or >= (byte)'0' and <= (byte)'9' or (byte)'_';

    /// <summary>
    /// Errors that the feed reports for a record are logged but not counted in Faults.
    /// </summary>
    private IReplayFeed CreateFeed() =>
        new NatsoftFeed(TimingSource.Replay, null, null) { OnRecordError = OnFeedRecordError };

    private void OnFeedRecordError(string message, Exception ex) => Log("replay of " + Label + ": " + message, ex);

    private sealed class SeekRequest
    {
        public SeekRequest(int target, Func<ReplaySeekStep, ReplaySeekStart> prepare, Action<ReplaySeekOutcome>? completed, Action<Exception>? failed)
        {
            Target = target;
            Prepare = prepare;
            Completed = completed;
            Failed = failed;
            // Completed asynchronously, so an awaiter of a seek never runs on the loop thread
            // inside ApplySeek.
            Done = new TaskCompletionSource<ReplaySeekOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public int Target { get; }
        public Func<ReplaySeekStep, ReplaySeekStart> Prepare { get; }
        public Action<ReplaySeekOutcome>? Completed { get; }
        public Action<Exception>? Failed { get; }
        public TaskCompletionSource<ReplaySeekOutcome> Done { get; }
    }
}

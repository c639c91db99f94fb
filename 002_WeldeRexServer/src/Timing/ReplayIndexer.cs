using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using WeldeRex.Connectors.Common.Replay;
using WeldeRex.Connectors.Natsoft.CatchUp;
using WeldeRex.Connectors.Natsoft.Replay;
using WeldeRex.Contracts;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using WeldeRex.Engine;
using WeldeRex.Engine.State;

namespace WeldeRex.Server.Timing;

/// <summary>
/// Indexes a recording for the replay's timeline. Runs beside the replayer, feeding
/// its own engine and its own feed at full speed, and either lays keyframes at
/// intervals (keyframe method) or leaves seeks to rebuild from the start of the file
/// (fallbacks). One lock guards everything that is read from outside.
/// </summary>
public sealed class ReplayIndexer
{
    /// <summary>Keyframe spacing by file time (records have no fixed duration).</summary>
    public const double KeyframeIntervalS = 30;

    private const int MarkerRefreshKeyframes = 10;

    private readonly NatsoftReplayer _replay;

    private readonly ISessionEngine _engine;

    private readonly Func<DateTime> _clock;

    private readonly Func<SessionSnapshot, IReadOnlyList<QualifyingSource>> _storedQualifying;

    private readonly string? _sidecar;

    private readonly bool _keyframeMethod;

    private readonly object _gate = new();

    private readonly List<ReplayKeyframe> _keyframes = new();

    private readonly List<ReplayIndexSession> _sessions = new();

    private readonly Dictionary<string, (List<ReplayIndexPeriod> Periods, List<ReplayIndexPit> Pits)> _markers = new(StringComparer.Ordinal);

    private readonly List<string> _markerOrder = new();

    private string _state = "indexing";

    private double _progress;

    private long _revision;

    private string _note = "";

    private string _sessionKey = "";

    private readonly List<(int Mark, SessionSnapshot Snapshot)> _finalised = new();

    private int _currentRecord = -1;

    /// <summary>Stopwatch ticks spent in keyframe capture (engine state copy).</summary>
    public long CaptureTicks { get; private set; }

    /// <summary>Stopwatch ticks spent building keyframe snapshots, apart from capture.</summary>
    public long SnapshotTicks { get; private set; }

    /// <summary>State objects created during keyframe capture.</summary>
    public long ObjectsCreated { get; private set; }

    /// <summary>State objects reused during keyframe capture.</summary>
    public long ObjectsReused { get; private set; }

    /// <summary>Milliseconds the build took, set once it completes.</summary>
    public long ElapsedMs { get; private set; }

    private (long Rev, string Method, string Note, byte[] Json)? _cache;

    private DateTime _cacheTime;

    private bool _abandoned;

    private TrackInfo? _lastTrack;

    private int _sinceMarkers;

    public ReplayIndexer(
        NatsoftReplayer replay,
        ISessionEngine engine,
        ReplayKeyframe start,
        Func<DateTime> clock,
        Func<SessionSnapshot, IReadOnlyList<QualifyingSource>> storedQualifying,
        string? sidecar,
        bool keyframes)
    {
        _replay = replay;
        _engine = engine;
        _clock = clock;
        _storedQualifying = storedQualifying;
        _sidecar = sidecar;
        // A catch-up sidecar always forces rebuild seeks, whatever the keyframes flag says.
        _keyframeMethod = keyframes && sidecar == null;
        // The start keyframe is always at index 0; Nearest and Start both rely on the list never
        // being empty.
        _keyframes.Add(start);
        // The handler is detached in Run's finally, so an indexer that is never run keeps its
        // subscription.
        _engine.SessionFinalized += OnFinalized;
        if (sidecar != null)
            _note = "seek rebuilds from the start of the file "
                + "(this recording has a catch-up copy)";
        else if (!keyframes)
            _note = "seek rebuilds from the start of the file";
    }

    public string State
    {
        get
        {
            lock (_gate)
            {
                return _state;
            }
        }
    }

    /// <summary>True when seeks should jump to keyframes as they stand.</summary>
    public bool KeyframesInForce
    {
        get
        {
            lock (_gate)
            {
                return _keyframeMethod && _state != "failed" && !_abandoned;
            }
        }
    }

    public string Note
    {
        get
        {
            lock (_gate)
            {
                return _note;
            }
        }
    }

    public int KeyframeCount
    {
        get
        {
            lock (_gate)
            {
                return _keyframes.Count;
            }
        }
    }

    /// <summary>Latest keyframe at or before a record index (the start if none).</summary>
    public ReplayKeyframe Nearest(int record)
    {
        lock (_gate)
        {
            // The keyframes are not kept in record order (the start may carry a negative record),
            // so the whole list is scanned; the start is returned when no other keyframe is at or
            // before the record.
            var best = _keyframes[0];
            foreach (var k in _keyframes)
                if (k.Record <= record && k.Record > best.Record)
                    best = k;
            return best;
        }
    }

    /// <summary>The start keyframe given at construction.</summary>
    public ReplayKeyframe Start
    {
        get
        {
            lock (_gate)
            {
                return _keyframes[0];
            }
        }
    }

    public IReadOnlyList<ReplayKeyframe> Keyframes
    {
        get
        {
            lock (_gate)
            {
                return _keyframes.ToArray();
            }
        }
    }

    /// <summary>
    /// The index for the client, cached and re-serialised only when its content
    /// changed - polls that find nothing new reuse the previous bytes, and while
    /// indexing the bytes are reused for up to a second. The seek method and note are
    /// part of the cache key.
    /// </summary>
    public byte[] Json(bool keyframeSeeks, string note)
    {
        lock (_gate)
        {
            var method = keyframeSeeks ? "keyframe" : "rebuild";
            var now = DateTime.UtcNow;
            // A cached body is reused when the revision is unchanged, or, while indexing, when it
            // is under a second old even though the revision moved; the seek method and note must
            // match either way.
            if (_cache is { } c && c.Method == method && c.Note == note
                && (c.Rev == _revision
                    || (_state == "indexing"
                        && now - _cacheTime < TimeSpan.FromSeconds(1))))
                return c.Json;
            // Serialisation runs under the lock, so the view cannot change halfway through being
            // built.
            var body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                BuildView(method, note),
                WeldeRex.Contracts.ContractInfo.Json);
            _cache = (_revision, method, note, body);
            _cacheTime = now;
            return body;
        }
    }

    /// <summary>Indexing view before the JSON step, for measurement and the CSV path.</summary>
    public ReplayIndexView View(bool keyframeSeeks, string note)
    {
        lock (_gate)
            return BuildView(keyframeSeeks ? "keyframe" : "rebuild", note);
    }

    private ReplayIndexView BuildView(string method, string note)
    {
        double? start = null, end = null;
        // The start is the first record that carries a tod; it stays null when no record has one.
        for (var i = 0; i < _replay.TotalRecords && start is null; i++)
            start = _replay.RecordTod(i);
        // With no records this asks for TodAt(-1).
        end = _replay.TodAt(_replay.TotalRecords - 1);

        // Each session's own periods and pits, in the order the sessions were first seen.
        var ss = new List<ReplayIndexPeriod>();
        var es = new List<ReplayIndexPit>();
        foreach (var key in _markerOrder)
        {
            var (peri, pit) = _markers[key];
            ss.AddRange(peri);
            es.AddRange(pit);
        }

        var keyframes = new List<ReplayIndexKeyframe>();

        // Keyframes with a negative record, such as a start placed before the file, are left out
        // of the view; those without a tod sort first.
        keyframes.AddRange(_keyframes
            .Where(k => k.Record >= 0)
            .Select(k => k.View)
            .OrderBy(k => k.Tod ?? double.MinValue)
            .ThenBy(k => k.Record));

        return new ReplayIndexView
        {
            File = _replay.Label,
            State = _state,
            Progress = _state == "indexing" ? Math.Round(_progress, 4) : 1,
            Note = note,
            SeekMethod = method,
            Records = _replay.TotalRecords,
            TodStart = start,
            TodEnd = end,
            Sessions = _sessions.ToArray(),
            Keyframes = keyframes,
            Periods = ss,
            Pits = es
        };
    }

    /// <summary>
    /// Walks the whole file feeding the engine and the feed in full, at CPU speed,
    /// interrupted only to cancel or to lay a keyframe at an interval.
    /// </summary>
    public void Run(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        try
        {
            // RunCore holds no lock while it walks the file, and only short critical sections
            // publish its results.
            RunCore(ct);

            // Elapsed is recorded before the state flips to ready: a poll that
            // sees ready must already see how long the build took.
            sw.Stop();
            ElapsedMs = sw.ElapsedMilliseconds;

            lock (_gate)
            {
                _state = "ready";
                _progress = 1;
                _revision++;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancelled: abandon quietly.
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                _state = "failed";
                // A failed build keeps the keyframes it already has, but KeyframesInForce turns
                // false.
                _note = $"index failed: {ex.Message}; seek rebuilds from the start of the file";
                _revision++;
            }
        }
        finally
        {
            _engine.SessionFinalized -= OnFinalized;
        }
    }

    private void RunCore(CancellationToken ct)
    {
        var feed = _replay.NewIndexFeed();
        Action<IReadOnlyList<TimingEvent>> dispatch = ApplyEvents;
        LiveCatchUp? exchange = null;
        if (_sidecar != null)
        {
            // With a sidecar, events reach ApplyEvents through the catch-up exchange instead of
            // directly.
            exchange = LiveCatchUp.ForRecordingReplay(_sidecar, ApplyEvents, null, null);
            dispatch = exchange.OnEvents;
        }
        try
        {
            var count = _replay.TotalRecords;
            double? lastTod = null;
            // This seeds the yardstick with the first record that carries a tod, so leading
            // records without one never trigger a keyframe.
            for (var i = 0; i < count && lastTod is null; i++)
                lastTod = _replay.RecordTod(i);
            var frames = _replay.Frames;
            // Segment lists interned per build, shared across keyframes.
            var sharing = new StateSharing { SegmentLists = true };

            for (var i = 0; i < count; i++)
            {
                // Cancellation and progress are checked every 256 records, which keeps lock
                // traffic off the per-record path.
                if ((i & 0xff) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                    lock (_gate)
                        _progress = (double)i / count;
                }

                // A long gap since the last keyframe, or the clock going back, takes
                // one before applying the record (state then is the pre-record state).
                // Records without a tod neither open gaps nor move the yardstick, and
                // keyframes are laid only at a record boundary of the feed.
                if (_keyframeMethod && !_abandoned && i > 0 && _replay.RecordTod(i) is double tod
                    && lastTod is double prev
                    && (tod > prev + KeyframeIntervalS || tod < prev)
                    && feed.AtRecordBoundary)
                {
                    // The keyframe is stamped with the previous record because it is taken before
                    // record i is applied.
                    TakeKeyframe(i - 1, feed, sharing);
                    // After a backward jump the new tod becomes the yardstick; otherwise it is the
                    // tod of the record the keyframe was laid at, so with a keyframe laid after
                    // prev 100 and the record before it at 128, the next one falls due past 158.
                    lastTod = tod < prev ? tod : _replay.TodAt(i - 1);
                }

                // OnFinalized reads this to tag each session end with the record that produced it.
                _currentRecord = i;
                var events = feed.Push(frames[i].Span, _clock());
                // At the end of input the feed releases what it still buffers;
                // it goes out with the last record's events.
                if (i == count - 1)
                {
                    // The buffered residue is appended after the last record's own events, so the
                    // order of the feed is preserved.
                    var residue = feed.EndConnection();
                    if (residue.Count > 0)
                    {
                        var prefix = events;
                        var joined = new TimingEvent[prefix.Count + residue.Count];
                        var pos = 0;
                        foreach (var e in prefix) joined[pos++] = e;
                        foreach (var e in residue) joined[pos++] = e;
                        events = joined;
                    }
                }
                if (events.Count > 0)
                    dispatch(events);

                // Session tracking runs after dispatch, so the record that switches the session
                // key opens the new session.
                TrackSession(i);
            }

            // Final markers once all input is in.
            exchange?.EndOfInput();
            // This last refresh captures periods and pits that appeared after the most recent
            // keyframe or session change.
            UpdateMarkers(_engine.Snapshot());
        }
        finally
        {
            // The exchange is disposed synchronously because Run is a blocking call.
            exchange?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    private void ApplyEvents(IReadOnlyList<TimingEvent> events)
    {
        foreach (var evt in events)
        {
            // The last track seen is stored in each keyframe so a seek can restore it.
            if (evt is SessionHeader h && h.Track is TrackInfo t)
                _lastTrack = t;
            try
            {
                _engine.Apply(evt);
            }
            catch (Exception)
            {
                // A bad event is skipped; the build goes on.
            }

            // A new race session gets its qualifying sources from the stored
            // sessions; if they could not be read, keyframe seeks are abandoned.
            if (_engine.SessionKey != _sessionKey)
            {
                _sessionKey = _engine.SessionKey;
                // Only race sessions, and only on a change to a non-empty key, ask for stored
                // qualifying.
                if (_sessionKey.Length > 0 && _engine.Snapshot() is { Session: { IsRace: true } } snapshot)
                {
                    var sources = _storedQualifying(snapshot);
                    if (sources == null)
                    {
                        lock (_gate)
                        {
                            _abandoned = true;
                            _note = "seek rebuilds from the start of the file (the "
                              + $"stored qualifying sessions for {_sessionKey} were not "
                              + "read in time)";
                            _revision++;
                        }
                    }
                    // The engine gets an empty list rather than null when the sources could not be
                    // read.
                    _engine.SetQualifyingSources(sources ?? Array.Empty<QualifyingSource>());
                }
            }
        }
    }

    private void TrackSession(int record)
    {
        var key = _engine.SessionKey;
        if (key.Length == 0)
            return;
        var toggled = false;
        lock (_gate)
        {
            var tod = _replay.TodAt(record);
            // A key that comes back after another session opens a new entry in the session list,
            // but keeps its earlier marker slot and order.
            if (_sessions.Count == 0 || _sessions[_sessions.Count - 1].Key != key)
            {
                toggled = true;
                _sessions.Add(new ReplayIndexSession
                {
                    Key = key,
                    FirstRecord = record,
                    LastRecord = record,
                    TodStart = tod,
                    TodEnd = tod
                });
                if (!_markers.ContainsKey(key))
                {
                    _markers[key] = (new List<ReplayIndexPeriod>(), new List<ReplayIndexPit>());
                    _markerOrder.Add(key);
                }
                _revision++;
            }
            else
            {
                _sessions[_sessions.Count - 1] = _sessions[_sessions.Count - 1] with
                {
                    LastRecord = record,
                    TodEnd = tod ?? _sessions[_sessions.Count - 1].TodEnd
                };
            }
        }
        // The marker refresh runs outside the lock because UpdateMarkers takes the lock itself.
        if (toggled)
            UpdateMarkers(_engine.Snapshot());
    }

    private void TakeKeyframe(int record, IReplayFeed feed, StateSharing sharing)
    {
        EngineState state;
        var captureStart = Stopwatch.GetTimestamp();
        try
        {
            state = _engine.CaptureState(sharing);
            // Capture ticks count only successful copies.
            CaptureTicks += Stopwatch.GetTimestamp() - captureStart;
            ObjectsCreated += sharing.Created;
            ObjectsReused += sharing.Reused;
        }
        catch (StateCopyException ex)
        {
            // The state could not be copied: fall back to rebuild-from-start.
            lock (_gate)
            {
                _abandoned = true;
                _note = $"seek rebuilds from the start of the file: {ex.Message}";
                _revision++;
            }
            return;
        }

        var snapshotStart = Stopwatch.GetTimestamp();
        var snapshot = _engine.Snapshot();
        SnapshotTicks += Stopwatch.GetTimestamp() - snapshotStart;

        var laps = new Dictionary<string, int>(StringComparer.Ordinal);
        string? leader = null;
        foreach (var c in snapshot.Field)
        {
            laps[c.Number] = c.LapsDone;
            // A leader is named only in race sessions; elsewhere it stays null.
            if (snapshot.Session.IsRace && c.RunPos == 1)
                leader = c.Number;
        }

        var key = new ReplayKeyframe
        {
            Record = record,
            Tod = _replay.TodAt(record),
            Engine = state,
            Feed = feed.CaptureState(),
            LastTrack = _lastTrack,
            View = new ReplayIndexKeyframe
            {
                Tod = _replay.TodAt(record),
                Record = record,
                Session = _engine.SessionKey,
                Laps = laps,
                Leader = leader
            }
        };

        lock (_gate)
        {
            _keyframes.Add(key);
            _revision++;
        }

        // Markers are refreshed every tenth keyframe to bound the cost of the rebuild.
        if (++_sinceMarkers >= MarkerRefreshKeyframes)
        {
            _sinceMarkers = 0;

            UpdateMarkers(snapshot);
        }
    }

    /// <summary>Every session end the engine has reported, in file order.</summary>
    public IReadOnlyList<(int Mark, SessionSnapshot Snapshot)> Finalised
    {
        get
        {
            lock (_gate)
            {
                return _finalised.ToArray();
            }
        }
    }

    private void OnFinalized(SessionSnapshot snapshot)
    {
        lock (_gate)
            _finalised.Add((_currentRecord, snapshot));
        UpdateMarkers(snapshot);
    }

    /// <summary>
    /// Period marks for one snapshot: SC and red periods as the snapshot holds them,
    /// and each yellow running to the next flag entry, left out when it lasts half a
    /// second or less or overlaps an SC period.
    /// </summary>
    public static List<ReplayIndexPeriod> PeriodsOf(SessionSnapshot snapshot)
    {
        var key = snapshot.Session.Key;
        var periods = new List<ReplayIndexPeriod>();
        periods.AddRange(snapshot.ScPeriods.Select(p => new ReplayIndexPeriod
        {
            Kind = "sc",
            StartTod = p.Start,
            EndTod = p.End,
            Session = key
        }));
        periods.AddRange(snapshot.RedPeriods.Select(p => new ReplayIndexPeriod
        {
            Kind = "red",
            StartTod = p.Start,
            EndTod = p.End,
            Session = key
        }));

        for (var i = 0; i < snapshot.Flags.Count; i++)
        {
            if (snapshot.Flags[i].Status != "Yellow") continue;
            var start = snapshot.Flags[i].Tod;
            double? end = i + 1 < snapshot.Flags.Count ? snapshot.Flags[i + 1].Tod : null;
            // A yellow shorter than or equal to half a second is dropped: a yellow at 10.0
            // followed by another flag at 10.5 is skipped. The last flag's yellow has no end and
            // is never dropped for length.
            if (end != null && end - start <= 0.5) continue;
            // Open ends count as running forever, so a yellow overlaps any SC period that is still
            // open after it starts.
            if (snapshot.ScPeriods.Any(p =>
                    p.Start < (end ?? double.MaxValue) && start < (p.End ?? double.MaxValue)))
                continue;
            periods.Add(new ReplayIndexPeriod
            {
                Kind = "yellow",
                StartTod = start,
                EndTod = end,
                Session = key
            });
        }

        // Periods in tod order.
        periods.Sort((a, b) => a.StartTod.CompareTo(b.StartTod));
        return periods;
    }

    private void UpdateMarkers(SessionSnapshot snapshot)
    {
        var session = snapshot.Session;
        if (session.Key.Length == 0)
            return;
        var periods = PeriodsOf(snapshot);

        var pits = new List<ReplayIndexPit>();
        foreach (var (number, car) in snapshot.Cars)
            foreach (var p in car.PitEvents ?? Array.Empty<PitEventView>())
                pits.Add(new ReplayIndexPit
                {
                    Car = number,
                    EntryTod = p.Entry is double e ? e : p.Main,
                    ExitTod = p.Exit,
                    Session = session.Key
                });
        // Pits with neither an entry nor an exit tod sort as 0, which puts them first.
        pits.Sort((a, b) => (a.EntryTod ?? a.ExitTod ?? 0).CompareTo(b.EntryTod ?? b.ExitTod ?? 0));

        // Only the first chequered flag and the first ended flag are used.
        var chequered = snapshot.Flags.FirstOrDefault(f => f.Status == "Checkered");
        double? checkered = chequered is null ? null : chequered.Tod;

        var ended = snapshot.Flags.FirstOrDefault(f => f.Status == "Ended");
        double? finished = ended is null ? null : ended.Tod;

        lock (_gate)
        {
            // A session whose end is reported before TrackSession has seen it still gets a slot in
            // the marker order.
            if (!_markers.ContainsKey(session.Key))
                _markerOrder.Add(session.Key);
            _markers[session.Key] = (periods, pits);
            // Only the latest entry for the key is updated, because a session that returns
            // produces more than one entry.
            for (var i = _sessions.Count - 1; i >= 0; i--)
                if (_sessions[i].Key == session.Key)
                {
                    _sessions[i] = _sessions[i] with
                    {
                        Code = session.Code,
                        Description = session.Description,
                        Type = session.Type,
                        GreenTod = session.StartedTod > 0 ? session.StartedTod : null,
                        ChequeredTod = checkered,
                        EndedTod = finished,
                        ClockSeconds = session.LengthS > 0 ? session.LengthS : null
                    };
                    break;
                }
            _revision++;
        }
    }
}

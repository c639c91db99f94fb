/*
 * Runs one timing engine and switches what feeds it: a Natsoft Display port connection with its
 * catch-up and recorder, the iRacing or multi-sim link on this PC, or a replayed recording file.
 * Starts, stops, setting changes, overrides and seeks each hold the started semaphore, so they run
 * one at a time. Engine calls are made under gate, and every visible change calls Bump so clients
 * can compare StateVersion. Records pass through Ingest into the engine, which hands new tracks to
 * the track catalogue and holds a race's flags or headers until its stored qualifying sessions are
 * read. Capture builds the client state from an engine snapshot plus map, grid and points
 * versions, colours and connection details. A replay also gets a background index run on a private
 * engine, whose keyframes let SeekAsync restore a nearby state instead of replaying from the first
 * record.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WeldeRex.Connectors.Common.Feed;
using WeldeRex.Connectors.IRacing.Live;
using WeldeRex.Connectors.IRacing.Overlay;
using WeldeRex.Connectors.IRacing.Replay;
using WeldeRex.Connectors.IRacing.Sdk;
using WeldeRex.Connectors.Natsoft.CatchUp;
using WeldeRex.Connectors.Natsoft.Feed;
using WeldeRex.Connectors.Natsoft.Recording;
using WeldeRex.Connectors.Natsoft.Replay;
using WeldeRex.Connectors.Natsoft.Transport;
using WeldeRex.Connectors.Sims.Capture;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Live;
using WeldeRex.Connectors.Sims.Replay;
using WeldeRex.Contracts;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using WeldeRex.Engine;
using WeldeRex.Engine.State;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Outputs;
using WeldeRex.Server.Overlays;
using WeldeRex.Server.Push;
using WeldeRex.Server.Settings;
using WeldeRex.Tracks;

namespace WeldeRex.Server.Timing;

/// <summary>
/// The timing core: owns the engine and whichever live source or replay is feeding it.
/// </summary>
public sealed class TimingService : IAsyncDisposable
{
    /// <summary>
    /// Optional injected clock; when it is null, Clock falls back to DateTime.UtcNow for the
    /// replayer and the index.
    /// </summary>
    private readonly ReplayClock? clock;
    /// <summary>
    /// The engine every source feeds; Apply, Snapshot, the setters and the state restores on it are
    /// called under gate.
    /// </summary>
    private readonly ISessionEngine engine;
    private readonly SettingsStore settings;
    private readonly ServerPaths paths;
    private readonly ReportService reports;
    private readonly ILogger<TimingService> log;
    private readonly SourceStateStore source;
    private readonly OutputMirror? outputs;
    /// <summary>
    /// Where recordings and catch-up output are written: the output mirror's roots when a mirror
    /// was given, else roots built in the constructor without one.
    /// </summary>
    private readonly OutputRoots sources;
    /// <summary>
    /// The rules from the last LoadCategories, kept so StartIndexRun can give them to a fresh index
    /// engine.
    /// </summary>
    private IReadOnlyList<CategoryRule> categories = [];
    /// <summary>
    /// The JSON of the last loaded rule set; LoadCategories compares the next set's JSON with it to
    /// decide whether the replay index must be rebuilt.
    /// </summary>
    private string categoriesKey = "";
    /// <summary>
    /// Guards the engine, epoch, evaluatedKey and replayReportsWritten; qualifying reads and engine
    /// updates from other threads take it too.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// One permit: starts, stops, settings, overrides, car marks and seeks wait here and release in
    /// finally. It is not re-entrant, so a method holding it must not call a public method that
    /// waits on it; Ingest never takes it.
    /// </summary>
    private readonly SemaphoreSlim started = new(1, 1);

    /// <summary>
    /// The live Display port client; null whenever no Natsoft live connection runs, which
    /// DescribeConnection and ResumeSavedSourceAsync test.
    /// </summary>
    private DisplayPortClient? natsoft;
    /// <summary>
    /// The live catch-up that the client's events pass through before they reach Ingest.
    /// </summary>
    private LiveCatchUp? catchUp;
    /// <summary>
    /// The replay's catch-up when the file has a sidecar; swapped with Interlocked.Exchange so
    /// feeders read it with Volatile.Read.
    /// </summary>
    private LiveCatchUp? replayCatchUp;
    /// <summary>
    /// Writes the live raw recording; null when the Record setting is off or no live connection
    /// runs.
    /// </summary>
    private NatsoftRecorder? recorder;
    /// <summary>
    /// The running replayer; many callbacks compare against it by reference to ignore events from a
    /// replayer already replaced.
    /// </summary>
    private NatsoftReplayer? replay;
    // The replay whose end has been handled (catch-up flushed, race finalized); only then is it shown finished.
    private NatsoftReplayer? finishedReplay;
    /// <summary>
    /// The iRacing link; at most one of iracing, simsLive, natsoft and replay is set after a start,
    /// since each start stops the others first.
    /// </summary>
    private IRacingLive? iracing;
    private MultiSimLive? simsLive;
    /// <summary>
    /// Created on the first sims start and kept across later starts; StopSimsCoreAsync flushes it.
    /// </summary>
    private SimTrackMapService? simMaps;
    /// <summary>
    /// The last track Ingest saw, with its source name and liveness, used to re-show the track when
    /// a sim outline is written.
    /// </summary>
    private (TrackInfo Track, string? Source, bool Live)? lastSimTrack;
    /// <summary>
    /// The catalogue name of the replayed file; null for live sources, where Ingest derives the
    /// name from the recorder or link.
    /// </summary>
    private string? trackSource;
    /// <summary>
    /// True for live links and false for replays; it is passed to the track catalogue with each
    /// observed track.
    /// </summary>
    private volatile bool sourceLive;
    /// <summary>
    /// Health counters of the current feed, replaced on each start and after each seek.
    /// </summary>
    private FeedHealth health = new();
    /// <summary>
    /// The note DescribeConnection shows when nothing runs.
    /// </summary>
    private string stoppedState = "no stream";
    /// <summary>
    /// Incremented on each engine reset and each seek end; it keys the grid and points version
    /// cache and travels in each capture.
    /// </summary>
    private long epoch;
    /// <summary>
    /// The service's own change counter, moved by Bump and by a team colour change.
    /// </summary>
    private long version;
    /// <summary>
    /// Engine failures on single records, counted with Interlocked and read through EngineErrors.
    /// </summary>
    private long engineErrorCount;
    /// <summary>
    /// Counts every source problem so LogSourceProblem can thin the log.
    /// </summary>
    private long sourceProblems;
    /// <summary>
    /// When a source was resumed from source.json, as an ISO UTC text with milliseconds; null for a
    /// source started by the user.
    /// </summary>
    private string? resumedUtc;
    /// <summary>
    /// Set by any user start or stop; from then on ResumeSavedSourceAsync and the other resumes
    /// refuse to start anything.
    /// </summary>
    private bool userChoseSource;
    private bool disposing;
    /// <summary>
    /// The team colour last seen in CaptureCore; a different one bumps the version.
    /// </summary>
    private string? sentTeamColour;
    /// <summary>
    /// The stored qualifying read for the race in hand; PendingQualifying holds flags and headers
    /// back while it is unsettled.
    /// </summary>
    private QualifyingLoad? qualifyingLoad;
    /// <summary>
    /// Cached grid and points content versions, reused while the engine version and epoch stay the
    /// same.
    /// </summary>
    private GridPointsVersions? gridPointsVersions;
    /// <summary>
    /// Writes iRacing track maps; present only in the sim edition.
    /// </summary>
    private readonly IRacingTrackMapService? trackMaps;
    private string? playerCar;
    private readonly OverlayFeed? overlayFeed;
    private readonly ReplayTestHooks? testHooks;
    /// <summary>
    /// The catch-up sidecar of the replayed file, reused when a seek rebuilds without a keyframe.
    /// </summary>
    private string? replaySidecar;
    /// <summary>
    /// While a seek runs, the capture clients are served instead of the half-rebuilt engine state.
    /// </summary>
    private volatile StateCapture? seekCapture;
    /// <summary>
    /// Set by FinalizeNow just before the engine finalises, and taken once by OnSessionFinalized
    /// into the report's notes.
    /// </summary>
    private string? replayNote;
    /// <summary>
    /// Set once when stored qualifying is too slow; while set, KeyframeSeeks is false and every
    /// seek rebuilds from the start.
    /// </summary>
    private string? seekFallbackNote;
    /// <summary>
    /// The JSON of the last track header a replay fed; RestoreTrack compares against it to skip
    /// re-showing the same track.
    /// </summary>
    private string? lastTrackKey;
    /// <summary>
    /// The session key whose race status was last checked in Ingest, so each new key starts at most
    /// one qualifying read.
    /// </summary>
    private string evaluatedKey = "";

    private readonly object overridesGate = new();
    /// <summary>
    /// Overrides replayed with the file: loaded beside it at replay start and added to when set
    /// during the replay.
    /// </summary>
    private List<ToGoOverrideInput> liveOverrides = [];
    /// <summary>
    /// Overrides per live recording path, loaded from disk on first use and written back whole on
    /// each change.
    /// </summary>
    private readonly Dictionary<string, List<ToGoOverrideInput>> fileOverrides =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Guards the three fields below, which ReplayTodNow uses to measure time since RecordsDone
    /// last changed.
    /// </summary>
    private readonly object clockGate = new();
    private object? clockReplay;
    private int clockRecords = -1;
    private long clockReadAt;

    /// <summary>
    /// Guards the sim-stopped state below, since captures can run on several threads.
    /// </summary>
    private readonly object simStoppedGate = new();
    /// <summary>
    /// Turns successive overlay frames into the cars the sim reports stopped.
    /// </summary>
    private readonly SimStoppedCars simStopped = new();
    /// <summary>
    /// Car number to the frame TOD at which it was found stopped, rebuilt only when the overlay
    /// frame changes.
    /// </summary>
    private IReadOnlyDictionary<string, double> simStoppedNow = new Dictionary<string, double>();
    private SimFrame? lastFrame;

    /// <summary>
    /// One read task per race key for the current replay, so seeks and the index share a read;
    /// cleared when a replay's index begins.
    /// </summary>
    private readonly Dictionary<string, Task<List<QualifyingSource>>> qualifyingReads =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Race key to the content and note of the last report the replay wrote, so passing the same
    /// finish again writes nothing.
    /// </summary>
    private readonly Dictionary<string, string> replayReportsWritten =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The current index run: its start state, indexer, cancellation and completion; null when no
    /// replay runs.
    /// </summary>
    private SeekBase? indexRun;

    /// <summary>Reads the team colour the snapshot carries; null leaves it as it is.</summary>
    public Func<string?>? TeamColour { get; set; }

    /// <summary>
    /// Wires the track catalogue and engine events to this service and applies the saved settings
    /// to the engine before any source starts.
    /// </summary>
    public TimingService(ISessionEngine engine, SettingsStore settings, ServerPaths paths,
        ReportService reports, SourceStateStore source, TrackService tracks, ILogger<TimingService> log,
        OutputMirror? outputs = null, ReplayClock? replayClock = null, ReplayTestHooks? hooks = null,
        IRacingTrackMapService? trackMaps = null, OverlayFeed? overlayFeed = null)
    {
        this.overlayFeed = overlayFeed;
        clock = replayClock;
        testHooks = hooks;
        this.outputs = outputs;
        // Without a mirror, recordings still get roots built from the paths and settings.
        sources = outputs?.Roots ?? new OutputRoots(paths, settings, null);
        this.engine = engine;
        Tracks = tracks;
        // Any catalogue change moves the state version so clients refetch.
        Tracks.Changed += Bump;
        this.settings = settings;
        this.paths = paths;
        this.reports = reports;
        this.source = source;
        this.log = log;
        // Each finished session goes through OnSessionFinalized, which writes its report.
        this.engine.SessionFinalized += OnSessionFinalized;
        // Outside the sim edition no map service exists, even if one was passed in.
        this.trackMaps = !paths.Edition.IsSim ? null :
            trackMaps ?? new IRacingTrackMapService(paths, log, null);
        var current = settings.Current;
        // The initial settings go in under gate like every later engine call.
        lock (gate)
        {
            this.engine.SetTeam(current.TeamName, current.TeamCars);
            this.engine.SetTeamScope(reports.TeamScope(current));
            this.engine.SetStoppedAfter(current.StoppedAfterS);
            this.engine.SetKerbHopsInvalidate(current.KerbHopsInvalidate);
            this.engine.SetPitSpeed(current.PitSpeedOrNull);
            this.engine.SetPitLength(current.PitLengthOrNull);
            this.engine.SetPlusOneLaps(current.PlusOneLap);
        }
        // No replay exists yet, so this load only sets the engine's rules and the comparison key.
        LoadCategories();
    }

    // Category rules from the categories folder and the packed set; a changed set
    // rebuilds the running replay's index under the new rules.
    private void LoadCategories()
    {
        (IReadOnlyList<CategoryRule> rules, IReadOnlyList<string> problems) =
            CategoryLibrary.Load(paths.CategoriesDir, paths.PackedCategories);
        // Problems in single rule files are only warned about; the rules that did load are still
        // used.
        foreach (string problem in problems)
            log.LogWarning("Category rules: {Problem}", problem);
        // The live engine always gets the new rules, changed or not.
        lock (gate)
            engine.SetCategories(rules);
        log.LogInformation("Category rules: {Count} from {Dir}", rules.Count, paths.CategoriesDir);
        string key;
        // If the rules cannot be serialised, a fresh GUID makes the set count as changed, so the
        // index is rebuilt rather than left on old rules.
        try { key = JsonSerializer.Serialize(rules); }
        catch (Exception) { key = Guid.NewGuid().ToString(); }
        bool changed = key != categoriesKey;
        categories = rules;
        categoriesKey = key;
        // Only a changed set rebuilds the running replay's index; a reload of the same rules
        // leaves it alone.
        if (changed)
            ReindexReplay(e => e.SetCategories(rules));
        Bump();
    }

    /// <summary>
    /// Applies an edited StoppedAfter to the engine, and to the index of a replay that is playing.
    /// </summary>
    public void ApplyStoppedAfter(ServerSettings settings)
    {
        // Blocks the calling thread on the semaphore, unlike the async entry points, so this must
        // not run on a thread that already holds it.
        started.Wait();
        try
        {
            lock (gate) engine.SetStoppedAfter(settings.StoppedAfterS);
            // The index engine is a separate copy, so the change must be applied to it as well or
            // seeks would jump into states built under the old value.
            ReindexReplay(e => e.SetStoppedAfter(settings.StoppedAfterS));
            Bump();
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Applies the kerb-hop setting to the engine, and to the index of a replay that is playing.
    /// </summary>
    public void ApplyKerbHopsInvalidate(ServerSettings settings)
    {
        started.Wait();
        try
        {
            lock (gate) engine.SetKerbHopsInvalidate(settings.KerbHopsInvalidate);
            ReindexReplay(e => e.SetKerbHopsInvalidate(settings.KerbHopsInvalidate));
            Bump();
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Applies an edited pit length, or its absence so the feed's is used, to the engine and to the
    /// index of a replay that is playing.
    /// </summary>
    public void ApplyPitLength(ServerSettings settings)
    {
        // Same order as the other setting changes: engine under gate, then index rebuild, then
        // Bump.
        started.Wait();
        try
        {
            lock (gate) engine.SetPitLength(settings.PitLengthOrNull);
            ReindexReplay(e => e.SetPitLength(settings.PitLengthOrNull));
            Bump();
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Applies the plus-one-lap default to the engine, and to the index of a replay that is playing.
    /// </summary>
    public void ApplyPlusOneLap(ServerSettings settings)
    {
        started.Wait();
        try
        {
            lock (gate) engine.SetPlusOneLaps(settings.PlusOneLap);
            ReindexReplay(e => e.SetPlusOneLaps(settings.PlusOneLap));
            Bump();
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Installs a typed pit speed limit, or clears it so the feed's is used.
    /// </summary>
    public void ApplyPitSpeed(ServerSettings settings)
    {
        started.Wait();
        try
        {
            lock (gate) engine.SetPitSpeed(settings.PitSpeedOrNull);
            ReindexReplay(e => e.SetPitSpeed(settings.PitSpeedOrNull));
            Bump();
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Copies the map's detection loops into the engine's own type; a null map gives an empty list.
    /// </summary>
    private static List<DetectionLoop> EngineDetectionLoops(TrackMapView map) =>
        map?.DetectionLoops.Select(d => new DetectionLoop
        {
            Kind = d.Kind, Id = d.Id, Turn = d.Turn, D = d.D,
            PassType = d.PassType, PassTypeConfirmed = d.PassTypeConfirmed,
        }).ToList() ?? [];

    public ServerPaths Paths => paths;
    public SettingsStore Settings => settings;
    public ReportService Reports => reports;
    public OutputMirror? Outputs => outputs;
    public TrackService Tracks { get; }

    /// <summary>
    /// Read with Interlocked so a 64-bit count is never torn.
    /// </summary>
    public long EngineErrors => Interlocked.Read(ref engineErrorCount);

    /// <summary>
    /// Feeds records to the engine in order, from the single live pump (or the replayer).
    /// Synchronous on the caller. Names each newly seen track to the catalogue under whichever
    /// source is current.
    /// </summary>
    public void Ingest(IReadOnlyList<TimingEvent> events)
    {
        // Track headers seen in this batch, collected under gate and handed to the catalogue after
        // the lock is left.
        List<TrackInfo>? trackTicks = null;
        int i = 0;
        // Each pass applies records under gate until it must wait for stored qualifying; the wait
        // runs outside the lock and the loop then carries on from the same index.
        while (i < events.Count)
        {
            SessionSnapshot? starting = null;
            QualifyingLoad? due = null;
            lock (gate)
            {
                // The index survives across passes, so a record applied in an earlier pass is
                // never applied twice.
                for (; i < events.Count; i++)
                {
                    TimingEvent record = events[i];
                    // A race's stored qualifying sessions are waited for before its flags
                    // or headers move on.
                    if (record is FlagChanged or SessionHeader
                        && PendingQualifying() is { } pending)
                    {
                        due = pending;
                        break;
                    }
                    // Only headers that carry a track are kept.
                    if (record is SessionHeader { Track: { } header })
                        (trackTicks ??= []).Add(header);
                    try
                    {
                        // A record that throws is skipped and the batch goes on, so one bad record
                        // cannot stop the feed.
                        engine.Apply(record);
                    }
                    catch (Exception exception)
                    {
                        Interlocked.Increment(ref engineErrorCount);
                        // The first 20 failures are logged, then every 1000th: the 21st to 999th
                        // are silent, the 1000th and 2000th are logged.
                        if (engineErrorCount <= 20 || engineErrorCount % 1000 == 0)
                            log.LogError(exception, "Engine failed on event {Seq} ({Type}); skipped ({Count} so far)",
                                record.Seq, record.GetType().Name, engineErrorCount);
                    }
                    // Runs after every record, applied or failed, so a session key change is
                    // noticed on the record that caused it.
                    if (engine.SessionKey != evaluatedKey)
                    {
                        evaluatedKey = engine.SessionKey;
                        // A key that is not empty and a snapshot of a race start the qualifying
                        // read; the loop leaves the lock with i moved past the record just
                        // applied.
                        if (evaluatedKey.Length > 0
                            && engine.Snapshot() is { Session: { IsRace: true } } snapshot)
                        {
                            starting = snapshot;
                            i++;
                            break;
                        }
                    }
                }
            }
            if (starting != null)
            {
                // A live race only starts the read here; its next flag or header waits for it
                // through PendingQualifying.
                StartStoredQualifying(starting);
                // A replay waits at once, so the replayed race gets its grid before any further
                // record, as on every replay of the same file.
                if (replay != null && qualifyingLoad is { } load)
                    AwaitStoredQualifying(load);
            }
            if (due != null)
                AwaitStoredQualifying(due);
        }
        // Names the track source once per batch, not per header.
        if (trackTicks != null)
        {
            string? file = Volatile.Read(ref trackSource);
            // For live sources the name comes from the live recording, else the iRacing or sims
            // recording, else the link's label.
            if (file == null)
            {
                if (recorder?.CurrentRelativePath is { } relative)
                    file = "data/" + relative.Replace(Path.DirectorySeparatorChar, '/');
                else if (iracing?.Recording is { } iracingRecording)
                    file = TrackSourceOf(iracingRecording);
                else if (simsLive?.Recording is { } simsRecording)
                    file = TrackSourceOf(simsRecording);
                else
                    file = natsoft?.Label ?? iracing?.Label ?? simsLive?.Label;
            }
            string? source = file;
            bool live = sourceLive;
            foreach (TrackInfo track in trackTicks)
            {
                // Each header is observed with the same source and liveness captured above.
                Tracks.Observe(track, source, live);
                SimTrackSeen(track, source, live);
                // A map written later replaces the outline of the track still showing.
                trackMaps?.Ensure(track, () =>
                {
                    if (Tracks.Last?.Feed.Code != track.Code)
                        return;
                    Tracks.Reset();
                    Tracks.Observe(track, source, live);
                    Bump();
                });
            }
            // Only the last header counts, as it is the track a seek keyframe would restore.
            if (replay != null)
                lastTrackKey = JsonSerializer.Serialize(trackTicks[^1], ContractInfo.Json);
        }
    }

    /// <summary>
    /// How long a race's records wait for its stored qualifying read; QualifyingWaitNow lets hooks
    /// replace it.
    /// </summary>
    private static TimeSpan qualifyingWait = TimeSpan.FromSeconds(10);
    internal static TimeSpan QualifyingWait
    {
        get => qualifyingWait;
        set => qualifyingWait = value;
    }

    /// <summary>
    /// Returns the load only while it is unsettled and belongs to the session the engine is in;
    /// callers hold gate.
    /// </summary>
    private QualifyingLoad? PendingQualifying()
    {
        QualifyingLoad? load = qualifyingLoad;
        if (load == null || Volatile.Read(ref load.settled) != 0 || load.Key != engine.SessionKey)
            return null;
        return load;
    }

    /// <summary>
    /// A replay shares one read per race key through ReplayQualifying; a live race reads the stored
    /// sessions afresh.
    /// </summary>
    private void StartStoredQualifying(SessionSnapshot race)
    {
        bool forReplay = replay != null;
        QualifyingLoad load = new(race.Session.Key,
            forReplay ? ReplayQualifying(race) : QualifyingStore.LoadAsync(reports.SessionRoots, race, log),
            forReplay);
        // Published before the continuation is attached, so the continuation's reference check in
        // ApplyStoredQualifying sees this load as current.
        Volatile.Write(ref qualifyingLoad, load);
        // Applies the results whenever the read finishes, even long after any wait timed out.
        _ = load.Task.ContinueWith(_ => ApplyStoredQualifying(load), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Waits for the read up to QualifyingWaitNow, then settles the load so records move on,
    /// whether or not the results are in.
    /// </summary>
    private void AwaitStoredQualifying(QualifyingLoad load)
    {
        try
        {
            TimeSpan wait = QualifyingWaitNow;
            // On timeout the records move on without the grid; the continuation applies the
            // results later.
            if (!load.Task.Wait(wait))
            {
                log.LogWarning("Stored qualifying sessions for {Key} still being read after {Wait} s; applied when ready",
                    load.Key, wait.TotalSeconds);
                // A slow replay read makes keyframes untrustworthy for this file, so
                // SlowQualifying turns seeks into rebuilds.
                if (load.ForReplay)
                    SlowQualifying(load.Key, wait);
            }
        }
        catch (AggregateException) { }
        Volatile.Write(ref load.settled, 1);
        // A finished read is applied at once rather than left to the continuation, so the grid is
        // in before the next record.
        if (load.Task.IsCompleted)
            ApplyStoredQualifying(load);
    }

    /// <summary>
    /// Both the continuation and AwaitStoredQualifying may call this; the applying flag lets only
    /// the first apply the results.
    /// </summary>
    private void ApplyStoredQualifying(QualifyingLoad load)
    {
        List<QualifyingSource> results;
        // A failed or cancelled read settles the load so nothing waits on it any more.
        try { results = load.Task.GetAwaiter().GetResult(); }
        catch (Exception exception)
        {
            log.LogWarning(exception, "Stored qualifying sessions for {Key} not read", load.Key);
            Volatile.Write(ref load.settled, 1);
            return;
        }
        lock (gate)
        {
            // A replay load that is no longer the current one, after a seek or restart, is settled
            // and dropped.
            if (load.ForReplay && !ReferenceEquals(Volatile.Read(ref qualifyingLoad), load))
            {
                Volatile.Write(ref load.settled, 1);
                return;
            }
            // Exchange returns the old value, so a second caller sees 1 and leaves.
            if (Interlocked.Exchange(ref load.applying, 1) == 1)
                return;
            Volatile.Write(ref load.settled, 1);
            // Results for a session the engine has already left are not applied.
            if (engine.SessionKey != load.Key)
                return;
            engine.SetQualifyingSources(results);
        }
        if (results.Count > 0)
            log.LogInformation("Grid: {Count} stored qualifying session(s) for {Key}",
                results.Count, load.Key);
        Bump();
    }

    /// <summary>
    /// Writes the report for each finished session, from the engine's event or from CompleteSeek,
    /// in both cases under gate.
    /// </summary>
    private void OnSessionFinalized(SessionSnapshot snapshot)
    {
        // Takes the note FinalizeNow set, so a note is used by at most one report.
        string? note = Interlocked.Exchange(ref replayNote, null);
        // Outside the sim edition the report gets the catalogue's session figures for the track.
        if (!paths.Edition.IsSim)
            snapshot = Tracks.WithSessionFigures(snapshot);
        if (replay != null)
        {
            // A replay that passes the same finish again writes no second report.
            string written = ContentVersion.Of(snapshot) + "\n" + note;
            string key = snapshot.Session.Key;
            if (replayReportsWritten.TryGetValue(key, out string? last) && last == written)
            {
                log.LogInformation("Session report for {Key}: the one this replay last wrote; not written again", key);
                Bump();
                return;
            }
            // Recorded before the report is queued, so a later pass with the same content is
            // skipped.
            replayReportsWritten[key] = written;
        }
        IReadOnlyList<string>? notes = note != null ? [note] : null;
        // The report is queued, not written here.
        reports.Enqueue(snapshot, notes, engine.LastFinalWasUpdate, false, false);
        // Only a live Natsoft session teaches the catalogue the pace; replays and sim links never
        // save it.
        if (replay == null && natsoft != null)
        {
            var pace = engine.LearnedPace();
            var sc = engine.LearnedSc();
            string code = snapshot.Session.Track.Code;
            // Saved on the thread pool so the engine's lock holder does not wait on disk.
            _ = Task.Run(() => Tracks.SavePace(code, pace, sc));
        }
        Bump();
    }

    /// <summary>
    /// Connects to a Natsoft Display port, closing whatever was running first.
    /// </summary>
    public async Task StartLiveAsync(string host, int port)
    {
        // The user choice is marked before anything else, so a resume still waiting for the
        // semaphore gives up afterwards.
        await started.WaitAsync().ConfigureAwait(false);
        try
        {
            userChoseSource = true;
            await StartLiveCoreAsync(host, port, false).ConfigureAwait(false);
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Restarts the source named in source.json after a restart, unless something else has
    /// been started or stopped since.
    /// </summary>
    public async Task<bool> ResumeSavedSourceAsync()
    {
        SourceState saved = source.Load();
        if (saved.ResumesIRacing && paths.Edition.IsSim)
            return await ResumeIRacingAsync(saved).ConfigureAwait(false);
        if (saved.ResumesSims && paths.Edition.IsSim)
            return await ResumeSimsAsync(saved).ConfigureAwait(false);
        if (!saved.ResumesLive || paths.Edition.IsSim)
        {
            log.LogInformation("No live source to resume (source.json mode {Mode})", saved.Mode);
            return false;
        }
        await started.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked under the semaphore: a user start, stop, dispose or running source since
            // startup wins over the saved one.
            if (disposing || userChoseSource || natsoft != null || iracing != null || replay != null)
                return false;
            log.LogInformation("Resuming live after a restart: {Host}:{Port} (source.json from {Changed:o})",
                saved.Host, saved.Port, saved.ChangedUtc);
            await StartLiveCoreAsync(saved.Host, saved.Port!.Value, true).ConfigureAwait(false);
            return true;
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Stops the old source, saves the choice, resets the engine and builds the pipeline client,
    /// catch-up, Ingest, then starts the client.
    /// </summary>
    private async Task StartLiveCoreAsync(string host, int port, bool resumed)
    {
        // Teardown comes first, so no record from the old source reaches the engine after its
        // reset.
        await StopSourceCoreAsync().ConfigureAwait(false);
        resumedUtc = resumed
            ? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
            : null;
        source.Save(new SourceState { Mode = "live", Host = host, Port = port, ChangedUtc = DateTime.UtcNow });
        ServerSettings current = settings.Current;
        // Settings are written only when host or port differ, so a resume does not rewrite an
        // unchanged file.
        if (current.NatsoftHost != host || current.NatsoftPort != port)
            settings.Save(current with { NatsoftHost = host, NatsoftPort = port });
        // A live reset keeps the evaluated key and qualifying load; only replays clear them.
        ResetEngine(false);
        // Overrides belong to the previous source, so both lists start empty.
        lock (overridesGate)
        {
            liveOverrides = [];
            fileOverrides.Clear();
        }
        health = new FeedHealth();
        OutputPlacement recordings = sources.Recordings;
        // Without the Record setting there is no recorder, so to-go overrides are kept only in the
        // engine.
        recorder = current.Record
            ? new NatsoftRecorder(recordings.WriteRoot, "natsoft_display_port", host, port, null)
            : null;
        Volatile.Write(ref trackSource, null);
        sourceLive = true;
        if (recorder != null)
        {
            recorder.CategoryOf = reports.CategoryShort;
            recorder.OnError = (message, ex) =>
            {
                LogSourceProblem(message, ex, LogLevel.Error);
                Bump();
            };
            recorder.OnFileNamed = facts => log.LogInformation("Recording {Facts}", facts);
            if (outputs != null)
            {
                // The lambda captures this recorder, not the field, which StopSourceCoreAsync sets
                // to null.
                NatsoftRecorder activeRecorder = recorder;
                activeRecorder.OnFileClosed = outputs.RecordingClosed;
                outputs.TrackLive(() => activeRecorder.CurrentPath);
            }
        }
        // The feed decodes raw Display port data, records it and counts health.
        NatsoftFeed feed = new(TimingSource.Natsoft, recorder, health)
        {
            OnRecordError = (message, ex) => LogSourceProblem(message, ex, LogLevel.Error),
        };
        // Client events go to catchUp.OnEvents and reach Ingest only through the catch-up.
        catchUp = new LiveCatchUp(current.NatsoftRecordingDir, Ingest, LogCatchUp, null,
            recorder?.NewCatchUpSink());
        catchUp.StatusChanged += Bump;
        natsoft = new DisplayPortClient(new DisplayPortOptions { Host = host, Port = port }, feed,
            catchUp.OnEvents, null, LogConnectionProblem);
        natsoft.StatusChanged += Bump;
        natsoft.Start();
        log.LogInformation(
            "Live source: Natsoft Display port {Host}:{Port}, recording {Record} into {Into}{Staged}, Display recordings in {Dir}",
            host, port, current.Record, recordings.WriteRoot,
            recordings.Staged ? " (moved to " + recordings.Target + " when it answers)" : "",
            current.NatsoftRecordingDir);
        Bump();
    }

    /// <summary>
    /// Starts playing a recording at the given speed (0 = instant), closing any live
    /// connection first.
    /// </summary>
    /// <param name="pauseAfterRecord">Optional: the replay pauses after this record.</param>
    public async Task StartReplayAsync(string path, double speed, int? pauseAfterRecord = null)
    {
        await started.WaitAsync().ConfigureAwait(false);
        try
        {
            userChoseSource = true;
            await StopSourceCoreAsync().ConfigureAwait(false);
            resumedUtc = null;
            source.Save(new SourceState { Mode = "replay", ChangedUtc = DateTime.UtcNow });
            ResetEngine(true);
            // The demo race has no file beside it, so it has no overrides.
            bool demo = DemoRace.IsDemo(path);
            IReadOnlyList<ToGoOverrideInput> overrides;
            string? overridesProblem;
            if (!demo)
                (overrides, overridesProblem) = ToGoOverrideStore.Load(path);
            else
            {
                overrides = [];
                overridesProblem = null;
            }
            if (overridesProblem != null)
                LogSourceProblem(overridesProblem, null, LogLevel.Warning);
            lock (overridesGate)
                liveOverrides = overrides.ToList();
            // Puts the file's overrides into the freshly reset engine before the index captures
            // its start state, so keyframes carry them.
            ScheduleReplayOverrides();
            // With a catch-up sidecar, the replayed records go through the catch-up first.
            string? sidecar = CatchUpFiles.ExistingSidecarOf(path);
            Action<IReadOnlyList<TimingEvent>> feedTo = Ingest;
            if (sidecar != null)
            {
                SetReplayCatchUp(NewReplayCatchUp(sidecar));
                feedTo = events => Volatile.Read(ref replayCatchUp)?.OnEvents(events);
            }
            // Replays name their tracks by the file's path rather than a live label.
            Volatile.Write(ref trackSource, TrackSourceOf(path));
            sourceLive = false;
            NatsoftReplayer replayer;
            // The extension picks the reader; the two capture kinds also give a player car and a
            // timeline for the overlay.
            if (path.EndsWith(".ircap", StringComparison.OrdinalIgnoreCase))
            {
                IRacingReplayFile file = IRacingReplayFile.Load(path);
                playerCar = file.PlayerCarNumber;
                overlayFeed?.Replay(file.Timeline, ReplayTodNow);
                replayer = new NatsoftReplayer(file.Records, file.Tods, file.NewFeed, file.Label, path, speed,
                    feedTo, null, Clock, (message, ex) => LogSourceProblem(message, ex, LogLevel.Error));
            }
            else if (path.EndsWith(".simcap", StringComparison.OrdinalIgnoreCase))
            {
                SimCapReplayFile file = SimCapReplayFile.Load(path);
                playerCar = file.PlayerCarNumber;
                overlayFeed?.Replay(file.Timeline, ReplayTodNow);
                replayer = new NatsoftReplayer(file.Records, file.Tods, file.NewFeed, file.Label, path, speed,
                    feedTo, null, Clock, (message, ex) => LogSourceProblem(message, ex, LogLevel.Error));
            }
            else
            {
                // Display recordings and the demo have no player car.
                playerCar = null;
                replayer = demo
                    ? new NatsoftReplayer(
                        DemoRace.Load() ?? throw new FileNotFoundException("the demo race is not in this program"),
                        "Demo: Mount Panorama 1000 (fictional)", speed, feedTo, null, Clock,
                        (message, ex) => LogSourceProblem(message, ex, LogLevel.Error))
                    : new NatsoftReplayer(path, speed, feedTo, null, Clock,
                        (message, ex) => LogSourceProblem(message, ex, LogLevel.Error));
            }
            replayer.PauseAfter(pauseAfterRecord);
            // Every state change of the replayer moves the version.
            replayer.StateChanged += Bump;
            // The end of the file finishes the race in hand.
            replayer.StateChanged += () =>
            {
                // Only the replayer still running reacts; events from one already replaced are
                // ignored.
                if (replayer.State == ReplayState.Finished && ReferenceEquals(replay, replayer))
                {
                    try
                    {
                        Volatile.Read(ref replayCatchUp)?.EndOfInput();
                        FinalizeNow();
                    }
                    finally
                    {
                        // In finally, so the replay shows finished even if ending the catch-up or
                        // finalising throws.
                        Volatile.Write(ref finishedReplay, replayer);
                        Bump();
                    }
                }
                else if (ReferenceEquals(replay, replayer))
                    Volatile.Write(ref finishedReplay, null);
            };
            // Set before the index begins, since ReplayQualifyingNow compares the index's replayer
            // against this field.
            replay = replayer;
            health = replayer.Feed.Health;
            // The index captures the engine's state before the first record, which is why it
            // begins before Start.
            BeginReplayIndex(replayer, sidecar);
            replayer.Start();
            log.LogInformation("Replay: {File} at {Speed}x", path, speed);
            Bump();
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// A catch-up over the sidecar that feeds Ingest and moves the version on status changes.
    /// </summary>
    private LiveCatchUp NewReplayCatchUp(string sidecar)
    {
        LiveCatchUp next = LiveCatchUp.ForRecordingReplay(sidecar, Ingest, LogCatchUp, null);
        next.StatusChanged += Bump;
        return next;
    }

    /// <summary>
    /// The old catch-up is unhooked and disposed in the background; the new one is live at once.
    /// </summary>
    private void SetReplayCatchUp(LiveCatchUp? next)
    {
        LiveCatchUp? previous = Interlocked.Exchange(ref replayCatchUp, next);
        if (previous != null)
        {
            previous.StatusChanged -= Bump;
            _ = DisposeQuietlyAsync(previous);
        }
        Bump();
    }

    /// <summary>
    /// Disposal errors are only logged, as the caller does not await this.
    /// </summary>
    private async Task DisposeQuietlyAsync(LiveCatchUp catchUp)
    {
        try
        {
            await catchUp.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception) { log.LogError(exception, "Stopping the replay catch-up failed"); }
    }

    /// <summary>Holds the running replay until it is resumed.</summary>
    public bool Pause() => WithReplay(_ => _.Pause());
    /// <summary>Resumes a paused replay.</summary>
    public bool Resume() => WithReplay(_ => _.Resume());

    /// <summary>Rewinds the running replay to its start and replays from there.</summary>
    public async Task<bool> SeekToStartAsync()
    {
        try
        {
            return await SeekAsync(-1, null, true).ConfigureAwait(false) != null;
        }
        catch (OperationCanceledException)
        {
            return replay != null;
        }
    }

    /// <summary>Pauses the replay after a given file record (none clears it).</summary>
    public bool PauseAfterRecord(int? record) => WithReplay(_ => _.PauseAfter(record));

    /// <summary>Records read so far in the running replayer's file; none when none is running.</summary>
    public int? ReplayRecordsDone => replay?.RecordsDone;

    /// <summary>Total records in the running replayer's file; none when none is running.</summary>
    public int? ReplayTotalRecords => replay?.TotalRecords;

    /// <summary>Sets the pace of the running replayer; returns whether one is running.</summary>
    public bool SetSpeed(double speed) =>
        WithReplay(_ => _.SetSpeed(speed));
    /// <summary>
    /// Reads the field without the semaphore, so the answer can change right after.
    /// </summary>
    public bool ReplayActive => replay != null;
    public bool LiveActive => natsoft != null;

    /// <summary>Stops whatever is running. (User menu: "Stop live/replay".)</summary>
    public async Task StopAsync()
    {
        await started.WaitAsync().ConfigureAwait(false);
        try
        {
            userChoseSource = true;
            // A user stop counts as a choice, so source.json is saved idle and no resume follows.
            await StopSourceCoreAsync().ConfigureAwait(false);
            resumedUtc = null;
            source.Save(new SourceState { Mode = "idle", ChangedUtc = DateTime.UtcNow });
            stoppedState = "stopped";
            Bump();
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Finishes a race still in hand, at the data it has. Returns whether one was in hand.
    /// </summary>
    public bool FinalizeNow()
    {
        QualifyingLoad? pending;
        lock (gate) pending = PendingQualifying();
        if (pending != null)
            AwaitStoredQualifying(pending);
        lock (gate)
        {
            if (!engine.SessionActive || engine.Finalized) return false;
            NatsoftReplayer? running = replay;
            // A replay finalised before its last record gets a note saying where it stopped.
            if (running != null && running.RecordsDone < running.TotalRecords)
            {
                // The TOD of the last record read; TOD modulo 86400 gives the clock time, so 90061
                // s is shown as 01:01:01.
                double? what = running.TodAt(running.RecordsDone - 1);
                replayNote = $"Replay of {running.Label} stopped at record {running.RecordsDone} of {running.TotalRecords}"
                    + (what is { } tod ? $" (file TOD {TimeSpan.FromSeconds(tod % 86400d):hh\\:mm\\:ss})" : "")
                    + ": the rest of the file is not in this report.";
            }
            // The engine's finish raises OnSessionFinalized, which takes the note just set.
            engine.FinalizeNow();
            // Cleared in case no report took it.
            replayNote = null;
        }
        Bump();
        return true;
    }

    /// <summary>
    /// Applies the team name, cars and scope to the engine, and name and cars to the replay index.
    /// </summary>
    public void ApplyTeam(ServerSettings settings)
    {
        started.Wait();
        try
        {
            lock (gate)
            {
                engine.SetTeam(settings.TeamName, settings.TeamCars);
                engine.SetTeamScope(reports.TeamScope(settings));
            }
            ReindexReplay(e => e.SetTeam(settings.TeamName, settings.TeamCars));
            Bump();
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Copies the list under overridesGate, then hands it to the engine under gate, so the two
    /// locks are never held together.
    /// </summary>
    private void ScheduleReplayOverrides()
    {
        List<ToGoOverrideInput> scheduled;
        lock (overridesGate)
        {
            scheduled = [.. liveOverrides];
        }
        // No call reaches the engine when there is nothing to schedule.
        if (scheduled.Count == 0)
            return;
        lock (gate)
            engine.ScheduleToGoOverrides(scheduled);
    }

    /// <summary>
    /// Sets or clears a car's laps-to-go overrides, over the live connection or the replayed file.
    /// 404 for a number on no entry list, 409 while no session is running.
    /// </summary>
    public async Task<(ToGoOverridesView? View, int Status, string? Error)> SetToGoOverrideAsync(
        string car, IReadOnlyDictionary<string, double?> set, bool clear)
    {
        await started.WaitAsync().ConfigureAwait(false);
        try
        {
            return SetToGoOverrideCore(car, set, clear);
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Sets the override on the engine, then keeps it with the source: the replay's list and index,
    /// or the file beside the live recording.
    /// </summary>
    private (ToGoOverridesView? View, int Status, string? Error) SetToGoOverrideCore(
        string car, IReadOnlyDictionary<string, double?> set, bool clear)
    {
        NatsoftReplayer? running = replay;
        string? recordingPath = recorder?.CurrentPath;
        bool active;
        ToGoOverrideInput? input;
        ToGoOverridesView view;
        lock (gate)
        {
            active = engine.SessionActive;
            // A null input means the engine refused it; the active flag read with it decides
            // between 409 and 404.
            input = engine.SetToGoOverride(car, set, clear);
            view = engine.ToGoOverridesOf(car);
        }
        if (input == null)
        {
            if (!active)
                return (null, 409, "no session is running");
            return (null, 404, "car " + car + " is not entered in this session");
        }
        if (running != null)
        {
            // Added to the replay's list so rebuilds and resets schedule it again.
            lock (overridesGate)
                liveOverrides.Add(input);
            // The index engine gets the same override so keyframes after its TOD carry it.
            ReindexReplay(e => e.ScheduleToGoOverrides([input]));
        }
        else if (recordingPath != null)
        {
            // Live overrides are kept beside the recording they belong to.
            List<ToGoOverrideInput> all;
            lock (overridesGate)
            {
                // The saved file is read once per path; later overrides append to the cached list.
                if (!fileOverrides.TryGetValue(recordingPath, out List<ToGoOverrideInput>? saved))
                    fileOverrides[recordingPath] = saved = ToGoOverrideStore.Load(recordingPath).Overrides.ToList();
                saved.Add(input);
                all = [.. saved];
            }
            // The whole list is rewritten each time; a failed save is logged but the engine keeps
            // the override.
            string? problem = ToGoOverrideStore.Save(recordingPath, all);
            if (problem != null)
                LogSourceProblem(problem, null, LogLevel.Error);
        }
        log.LogInformation("Laps to go overrides for car {Car} in {Session} at TOD {Tod}: {Overrides}",
            car, input.SessionKey, input.Tod, view);
        Bump();
        return (view, 200, null);
    }

    /// <summary>
    /// Marks a car out or back in by hand, or returns it to the rule (null). True when the
    /// mark changed.
    /// </summary>
    public async Task<bool> SetCarOutAsync(string number, bool? isOut)
    {
        await started.WaitAsync().ConfigureAwait(false);
        try
        {
            bool changed;
            lock (gate)
                changed = engine.SetCarOut(number, isOut);
            if (changed)
            {
                log.LogInformation("Car {Car} marked {Mark} by hand", number,
                    isOut switch { true => "out", false => "back in", null => "by the rule" });
                Bump();
            }
            return changed;
        }
        finally { started.Release(); }
    }

    /// <summary>A snapshot of one car's entry, from whichever source is running.</summary>
    public CarView GetCar(string number)
    {
        lock (gate)
            return engine.GetCar(number);
    }

    /// <summary>
    /// Sums three counters so a change in any of them changes the value: 10, 3 and 2 give 15, and
    /// 11, 3 and 2 give 16.
    /// </summary>
    public long StateVersion =>
        Interlocked.Read(ref version) + settings.Version + (outputs?.Version ?? 0L);

    /// <summary>
    /// The current state; while a seek runs, the state captured when it began.
    /// </summary>
    public StateCapture Capture(DateTime nowUtc)
    {
        StateCapture? frozen = seekCapture;
        // The frozen state is served with the live version, so clients keep polling while the seek
        // runs.
        if (frozen != null)
            return frozen with { StateVersion = StateVersion };
        return CaptureCore(nowUtc);
    }

    /// <summary>
    /// A live Natsoft session at a new meeting and track clears the typed pit limit and
    /// length, so the feed's are used until they are typed again.
    /// </summary>
    private void ClearPitLaneAtNewLiveEvent(SessionSnapshot snapshot)
    {
        if (paths.Edition.IsSim || natsoft == null)
            return;
        string meeting = snapshot.Session.Meeting.Description.Trim();
        string track = snapshot.Session.Track.Name.Trim();
        // A blank meeting or track, or the event already recorded as PitEvent, leaves the typed
        // values.
        if (meeting.Length == 0 || track.Length == 0 || settings.Current.PitEvent == meeting + "|" + track)
            return;
        // The engine is cleared only when the settings store accepts the event as new.
        if (settings.AtLiveEvent(meeting + "|" + track))
        {
            lock (gate)
            {
                engine.SetPitSpeed(null);
                engine.SetPitLength(null);
            }
            log.LogInformation(
                "New event {Meeting} at {Track}: the typed pit limit and length are cleared, the feed's are used until they are typed again",
                meeting, track);
            Bump();
        }
    }

    /// <summary>
    /// Snapshots the engine, feeds track knowledge back into it, and snapshots again if that
    /// changed anything.
    /// </summary>
    private StateCapture CaptureCore(DateTime nowUtc)
    {
        SessionSnapshot snapshot;
        long engineVersion;
        long epochNow;
        string sessionKey;
        lock (gate)
        {
            snapshot = engine.Snapshot();
            engineVersion = engine.Version;
            epochNow = epoch;
            sessionKey = engine.SessionKey;
        }
        // Runs outside gate, as it takes gate itself when it clears the pit values.
        ClearPitLaneAtNewLiveEvent(snapshot);
        (TrackMapView map, string mapVersion) = Tracks.Current(LiveLoops(snapshot));
        lock (gate)
        {
            bool paceChanged = Tracks.CurrentPace() is { } pace
                && engine.SetPaceMemory(pace.Code, pace.Pace, pace.Sc);
            bool pitChanged = engine.SetMeasuredPitSpeed(Tracks.MeasuredPitSpeed());
            // The single bar runs all three setters even when an earlier one already reported a
            // change.
            if (engine.SetDetectionLoops(EngineDetectionLoops(map)) | paceChanged | pitChanged)
            {
                snapshot = engine.Snapshot();
                engineVersion = engine.Version;
            }
        }
        GridPointsVersions? versions = Volatile.Read(ref gridPointsVersions);
        // Grid and points content versions are recomputed only when the engine version or epoch
        // changes.
        if (versions == null || versions.Engine != engineVersion || versions.Epoch != epochNow)
        {
            versions = new GridPointsVersions(engineVersion, epochNow,
                ContentVersion.Of(snapshot.Session.Grid), ContentVersion.Of(snapshot.Session.Points));
            Volatile.Write(ref gridPointsVersions, versions);
        }
        // True only when the stored pace has entries for the session's series.
        bool paceMemory = Tracks.CurrentPace() is { } currentPace
            && currentPace.Pace.TryGetValue(snapshot.Session.Series, out var seriesPace)
            && seriesPace.Count > 0;
        snapshot = snapshot with
        {
            Session = snapshot.Session with
            {
                Track = snapshot.Session.Track with { Map = map, MapVersion = mapVersion, PaceMemory = paceMemory },
                GridVersion = versions.Grid,
                PointsVersion = versions.Points,
            },
        };
        // Sim cars the overlay reports stopped replace the engine's stopped marks.
        snapshot = ApplySimStopped(snapshot);
        string? colour = TeamColour?.Invoke();
        // A new colour, including one going to null, bumps the version so clients refetch.
        if (!string.Equals(colour, Volatile.Read(ref sentTeamColour), StringComparison.Ordinal))
        {
            Volatile.Write(ref sentTeamColour, colour);
            Interlocked.Increment(ref version);
        }
        // A null colour leaves the snapshot's own team colour.
        if (colour != null)
            snapshot = snapshot with { Team = snapshot.Team with { Colour = colour } };
        // Per-car colours from settings apply only outside the sim edition and only when some are
        // set.
        if (!paths.Edition.IsSim)
        {
            var carColours = settings.Current.TeamCarColours;
            if (carColours != null && carColours.Count > 0)
                snapshot = snapshot with { Team = snapshot.Team with { CarColours = carColours } };
        }
        (ConnectionInfo connection, bool sourceActive) = DescribeConnection();
        FeedHealthSnapshot feed = health.Snapshot();
        // Seconds since the last record, never below zero, to one decimal: 12.345 s gives 12.3.
        double? lastRecordAge = feed.LastRecordUtc is { } lastRecord
            ? Math.Round(Math.Max(0d, (nowUtc - lastRecord).TotalSeconds), 1)
            : null;
        return new StateCapture
        {
            Snapshot = snapshot,
            Connection = connection,
            Feed = new FeedInfo
            {
                Records = feed.Records,
                Bytes = feed.Bytes,
                SeqGaps = feed.SeqGaps,
                Reconnects = feed.Reconnects,
                LastRecordAgeS = lastRecordAge,
                Gaps = feed.Gaps,
                OrderDiscrepancies = snapshot.OrderDiscrepancies,
            },
            Settings = settings.Current,
            EngineVersion = engineVersion,
            Epoch = epochNow,
            StateVersion = StateVersion,
            SessionKey = sessionKey,
            SourceActive = sourceActive,
            Outputs = outputs?.Current,
        };
    }

    /// <summary>
    /// Describes the first source found in the order iRacing, sims, Natsoft, replay; with none,
    /// only the stopped note is given.
    /// </summary>
    private (ConnectionInfo Info, bool Active) DescribeConnection()
    {
        if (iracing is { } sim)
            return (DescribeIRacing(sim), true);
        if (simsLive is { } link)
            return (DescribeSims(link), true);
        if (natsoft is { } client)
        {
            string state = client.State switch
            {
                PortState.Connecting => "connecting",
                PortState.Connected => "connected",
                PortState.Disconnected => "disconnected",
                _ => "idle",
            };
            return (new ConnectionInfo
            {
                Mode = "live",
                State = state,
                Label = client.Label,
                Note = client.Note,
                Speed = null,
                Progress = null,
                Recording = recorder?.CurrentRelativePath,
                RecordingError = recorder?.Error,
                ConnectedSinceUtc = client.ConnectedSinceUtc,
                ResumedUtc = resumedUtc,
                CatchUp = catchUp?.Status,
                Source = "natsoft",
            }, true);
        }
        // For a replay, the flag returned with the info is true only while it plays.
        if (replay is { } replayer)
        {
            string state = replayer.State switch
            {
                ReplayState.Playing => "playing",
                ReplayState.Paused => "paused",
                // Until its end is handled, a replay that has read its last record is still playing.
                ReplayState.Finished => ReferenceEquals(Volatile.Read(ref finishedReplay), replayer) ? "finished" : "playing",
                _ => "idle",
            };
            string note = state switch
            {
                "finished" => "replay of " + replayer.Label + " finished",
                "paused" => "replay of " + replayer.Label + " paused",
                _ => $"replaying {replayer.Label} ({replayer.TotalRecords} records, {(replayer.Speed > 0 ? replayer.Speed + "x" : "instant")})",
            };
            return (new ConnectionInfo
            {
                Mode = "replay",
                State = state,
                Label = replayer.Label,
                Note = note,
                Speed = replayer.Speed,
                Progress = Math.Round(replayer.Progress, 4),
                Recording = null,
                ConnectedSinceUtc = null,
                CatchUp = Volatile.Read(ref replayCatchUp)?.Status,
                PlayerCar = playerCar,
                Source = replayer.FilePath?.EndsWith(".ircap", StringComparison.OrdinalIgnoreCase) == true ? "iracing"
                    : replayer.FilePath?.EndsWith(".simcap", StringComparison.OrdinalIgnoreCase) == true ? "sims"
                    : "natsoft",
                PositionRecord = replayer.RecordsDone - 1,
                PositionTod = replayer.TodAt(replayer.RecordsDone - 1),
                Seeking = false,
                IndexState = Volatile.Read(ref indexRun)?.Indexer.State,
            }, state == "playing");
        }
        return (new ConnectionInfo { Note = stoppedState }, false);
    }

    /// <summary>
    /// Runs the action on the replayer read once, so it cannot be swapped mid-call.
    /// </summary>
    private bool WithReplay(Action<NatsoftReplayer> action)
    {
        NatsoftReplayer? replayer = replay;
        if (replayer == null)
            return false;
        action(replayer);
        Bump();
        return true;
    }

    /// <summary>
    /// Resets the engine, moves the epoch, clears the track catalogue and reloads categories; a
    /// replay also drops its race check and qualifying load.
    /// </summary>
    private void ResetEngine(bool forReplay)
    {
        lock (gate)
        {
            engine.Reset();
            epoch++;
            if (forReplay)
            {
                // A replay starts its race checks afresh; a live reset keeps them.
                evaluatedKey = "";
                Volatile.Write(ref qualifyingLoad, null);
            }
        }
        Tracks.Reset();
        lastTrackKey = null;
        // Categories are reloaded from disk on every reset, so edited rule files take effect with
        // a new source.
        LoadCategories();
        Bump();
    }

    // A recording's path as the track catalogue names it: relative to the repository,
    // or under data/ for the data folder, else the full path.
    private string TrackSourceOf(string path)
    {
        string full = Path.GetFullPath(path);
        foreach (string? root in new[] { paths.RepoRoot, paths.DataRoot })
        {
            if (root != null && ServerPaths.IsInside(root, full))
            {
                string relative = Path.GetRelativePath(root, full).Replace(Path.DirectorySeparatorChar, '/');
                if (!ReferenceEquals(root, paths.DataRoot))
                    return relative;
                return "data/" + relative;
            }
        }
        return full.Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// The start-finish distance is calibrated against the loops live in the current snapshot.
    /// </summary>
    public CalibrationOutcome CalibrateTrack(double startFinishD)
    {
        IReadOnlyList<int> loops;
        lock (gate)
            loops = LiveLoops(engine.Snapshot());
        return Tracks.Calibrate(startFinishD, loops);
    }

    /// <summary>
    /// Ids of the loops the snapshot marks live.
    /// </summary>
    private static IReadOnlyList<int> LiveLoops(SessionSnapshot snapshot) =>
        [.. snapshot.Session.Track.Loops.Where(l => l.Live).Select(l => l.Id)];

    /// <summary>
    /// Tears down whatever feed is running: the iRacing and sims links, the live connection
    /// with its catch-up and recorder, and the replayer with its catch-up.
    /// </summary>
    private async Task StopSourceCoreAsync()
    {
        await StopIRacingCoreAsync().ConfigureAwait(false);
        await StopSimsCoreAsync().ConfigureAwait(false);
        overlayFeed?.Clear();
        try
        {
            if (natsoft is { } client)
            {
                // The field is cleared before disposal, so descriptions no longer see a closing
                // client.
                natsoft = null;
                client.StatusChanged -= Bump;
                await client.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception exception) { log.LogError(exception, "Stopping the live connection failed"); }
        finally
        {
            if (catchUp is { } liveCatchUp)
            {
                catchUp = null;
                liveCatchUp.StatusChanged -= Bump;
                try
                {
                    await liveCatchUp.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception exception) { log.LogError(exception, "Stopping the catch-up failed"); }
            }
            if (recorder is { } activeRecorder)
            {
                recorder = null;
                // The output mirror stops following the live file before the recorder closes.
                outputs?.TrackLive(null);
                try
                {
                    activeRecorder.Dispose();
                }
                catch (Exception exception) { log.LogError(exception, "Closing the raw recording failed"); }
            }
        }
        try
        {
            if (replay is { } replayer)
            {
                replay = null;
                // The index run is cancelled and the seek freeze dropped together with the
                // replayer.
                Interlocked.Exchange(ref indexRun, null)?.Cts.Cancel();
                seekCapture = null;
                replayer.StateChanged -= Bump;
                await replayer.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception exception) { log.LogError(exception, "Stopping the replay failed"); }
        finally
        {
            // In finally, so the replay catch-up is disposed even if the replayer's disposal
            // throws.
            LiveCatchUp? closing = Interlocked.Exchange(ref replayCatchUp, null);
            if (closing != null)
            {
                closing.StatusChanged -= Bump;
                await DisposeQuietlyAsync(closing).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Catch-up messages without an exception are plain information; with one they count as source
    /// problems.
    /// </summary>
    private void LogCatchUp(string message, Exception? ex)
    {
        if (ex == null)
        {
            log.LogInformation("{Message}", message);
            return;
        }
        LogSourceProblem(message, ex, LogLevel.Error);
    }

    // Network trouble is expected on a live link: a warning without the stack.
    private void LogConnectionProblem(string message, Exception? ex)
    {
        // These exception kinds are usual on a network link, so they are logged as warnings
        // without their stack.
        bool expected = ex is null or SocketException or IOException or TimeoutException
            or OperationCanceledException or ObjectDisposedException;
        LogSourceProblem(message, expected ? null : ex, expected ? LogLevel.Warning : LogLevel.Error);
    }

    // The first 50 source problems are logged, then one in every 500.
    private void LogSourceProblem(string message, Exception? ex, LogLevel level)
    {
        long count = Interlocked.Increment(ref sourceProblems);
        if (count <= 50 || count % 500 == 0)
            log.Log(level, ex, "{Message} (source problem {Count})", message, count);
    }

    /// <summary>
    /// Interlocked, since Bump is called from feed, index and timer threads.
    /// </summary>
    private void Bump() => Interlocked.Increment(ref version);

    /// <summary>
    /// Marks disposing first so any resume waiting for the semaphore gives up, then stops the
    /// source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await started.WaitAsync().ConfigureAwait(false);
        try
        {
            disposing = true;
            await StopSourceCoreAsync().ConfigureAwait(false);
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// The feed's health counters, for the /diagnostics view.
    /// </summary>
    public FeedDiagnostics FeedDiagnostics()
    {
        ConnectionInfo connection = DescribeConnection().Info;
        FeedHealthSnapshot feed = health.Snapshot();
        FeedResendEntry? resend = feed.LastResendReconnect;
        return new FeedDiagnostics
        {
            Mode = connection.Mode,
            State = connection.State,
            Label = connection.Label,
            Records = feed.Records,
            LastRecordUtc = feed.LastRecordUtc,
            Reconnects = feed.Reconnects,
            PacketChainBreaks = feed.PacketChainBreaks,
            ResendReconnects = feed.ResendReconnects,
            LastResend = resend != null
                ? new FeedResendDiagnostics
                {
                    Reason = resend.Reason,
                    AtUtc = resend.AtUtc,
                    Note = resend.Note,
                    DelayS = resend.DelayS,
                }
                : null,
            ResendPaused = feed.ResendPaused,
            ResendIgnored = feed.ResendIgnored,
        };
    }

    // Marks the cars the sim reports stopped on track, from the overlay's latest frame.
    private SessionSnapshot ApplySimStopped(SessionSnapshot snapshot)
    {
        if (!paths.Edition.IsSim || overlayFeed == null)
            return snapshot;
        IReadOnlyDictionary<string, double> now;
        lock (simStoppedGate)
        {
            (SimFrame? frame, SimRoster? roster, _) = overlayFeed.Current();
            // No frame clears every mark.
            if (frame == null)
                simStoppedNow = new Dictionary<string, double>();
            else if (!ReferenceEquals(frame, lastFrame))
            {
                lastFrame = frame;
                IReadOnlyDictionary<int, SimStopKind> stopped = simStopped.Observe(frame, roster);
                // Roster indices become car numbers; blank numbers are dropped and duplicates
                // collapse, each stamped with the frame's TOD.
                simStoppedNow = stopped.Keys
                    .Select(idx => roster?.CarAt(idx)?.Number)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct()
                    .ToDictionary(n => n!, _ => frame.Tod);
            }
            now = simStoppedNow;
        }
        // Cars not in the map are set not stopped with no last-seen place, replacing whatever the
        // engine marked.
        CarView Mark(CarView car) => now.TryGetValue(car.Number, out double tod)
            ? car with { Stopped = true, LastSeen = new LastSeenView { Tod = tod, LoopId = 0, Pos = car.Pos } }
            : car with { Stopped = false, LastSeen = null };
        return snapshot with
        {
            Field = [.. snapshot.Field.Select(Mark)],
            Cars = snapshot.Cars.ToDictionary(kv => kv.Key, kv => Mark(kv.Value)),
        };
    }

    /// <summary>
    /// When set, its source replaces the platform's SDK reader for the next iRacing start.
    /// </summary>
    internal Func<ISdkSource>? SdkSourceFactory { get; set; }

    /// <summary>
    /// Connects to iRacing on this PC, closing whatever was running first.
    /// </summary>
    public async Task StartIRacingAsync()
    {
        await started.WaitAsync().ConfigureAwait(false);
        try
        {
            userChoseSource = true;
            await StartIRacingCoreAsync(false).ConfigureAwait(false);
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Refuses if disposing, if the user chose a source, or if any source is already running.
    /// </summary>
    private async Task<bool> ResumeIRacingAsync(SourceState saved)
    {
        await started.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposing || userChoseSource || natsoft != null || iracing != null || simsLive != null || replay != null)
                return false;
            log.LogInformation("Resuming iRacing after a restart (source.json from {Changed:o})", saved.ChangedUtc);
            await StartIRacingCoreAsync(true).ConfigureAwait(false);
            return true;
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Same order as the live start: stop, save the mode, reset, clear overrides, then build and
    /// start the link.
    /// </summary>
    private async Task StartIRacingCoreAsync(bool resumed)
    {
        await StopSourceCoreAsync().ConfigureAwait(false);
        resumedUtc = resumed
            ? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
            : null;
        source.Save(new SourceState { Mode = "iracing", ChangedUtc = DateTime.UtcNow });
        ResetEngine(false);
        lock (overridesGate)
        {
            liveOverrides = [];
            fileOverrides.Clear();
        }
        playerCar = null;
        Volatile.Write(ref trackSource, null);
        sourceLive = true;
        ServerSettings current = settings.Current;
        // The link feeds Ingest directly, without a catch-up.
        IRacingLive sim = new(SdkSourceFactory?.Invoke() ?? NewSdkSource(),
            new IRacingLiveOptions
            {
                RecordDir = current.Record ? paths.IRacingRecordingsDir : null,
                Tool = "WeldeRex Sim",
            },
            Ingest, (message, ex) => LogSourceProblem(message, ex, LogLevel.Warning));
        sim.StatusChanged += Bump;
        if (overlayFeed != null)
        {
            // The overlay is cleared first, then fed by the link's frames.
            overlayFeed.Live(null, null);
            sim.OnOverlayFrame = overlayFeed.Live;
        }
        if (outputs != null)
            sim.OnFileClosed = outputs.RecordingClosed;
        iracing = sim;
        health = sim.Health;
        sim.Start();
        log.LogInformation("Live source: iRacing on this PC, recording {Record} in {Dir}",
            current.Record, paths.IRacingRecordingsDir);
        Bump();
    }

    /// <summary>
    /// The replay's time of day now: the last record's, moved on at the replay speed while
    /// it plays, but never past the next record's.
    /// </summary>
    internal double? ReplayTodNow()
    {
        NatsoftReplayer? replayer = replay;
        if (replayer == null)
            return null;
        int done = replayer.RecordsDone;
        long nowMs = Environment.TickCount64;
        lock (clockGate)
        {
            // The clock restarts whenever the replayer or its record count changes, so time is
            // measured from the last record read.
            if (!ReferenceEquals(clockReplay, replayer) || done != clockRecords)
            {
                clockReplay = replayer;
                clockRecords = done;
                clockReadAt = nowMs;
            }
            // Before any record, the first record's TOD stands in.
            double? at = replayer.TodAt(done - 1) ?? replayer.RecordTod(0);
            if (at is not { } tod)
                return null;
            if (replayer.State != ReplayState.Playing)
                return tod;
            double? next = replayer.TodAt(done);
            double speed = replayer.Speed;
            // An instant replay jumps to the next record's TOD.
            if (speed <= 0d)
                return next ?? tod;
            // At speed 2, TOD 3600 and 1500 ms since the last record, this gives 3603; a next
            // record at 3602 caps it at 3602.
            double moved = tod + (nowMs - clockReadAt) / 1000d * speed;
            return next is { } limit ? Math.Min(moved, limit) : moved;
        }
    }

    /// <summary>
    /// Off Windows the stub source never opens, so the link waits.
    /// </summary>
    private static ISdkSource NewSdkSource()
    {
        if (!OperatingSystem.IsWindows())
            return new NoSdkSource();
        return new SharedMemorySource();
    }

    private async Task StopIRacingCoreAsync()
    {
        IRacingLive? sim = iracing;
        if (sim == null)
            return;
        // Cleared before disposal, like the other links.
        iracing = null;
        sim.StatusChanged -= Bump;
        try
        {
            await sim.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception) { log.LogError(exception, "Stopping the iRacing link failed"); }
    }

    /// <summary>
    /// Waiting and connecting both show as connecting.
    /// </summary>
    private ConnectionInfo DescribeIRacing(IRacingLive sim) => new ConnectionInfo
    {
        Mode = "live",
        State = sim.State switch
        {
            SimLinkState.Waiting or SimLinkState.Connecting => "connecting",
            SimLinkState.Connected => "connected",
            _ => "idle",
        },
        Label = sim.Label,
        Note = sim.Note,
        Recording = sim.Recording != null ? TrackSourceOf(sim.Recording) : null,
        RecordingError = sim.RecordingError,
        ConnectedSinceUtc = sim.ConnectedSinceUtc,
        ResumedUtc = resumedUtc,
        PlayerCar = sim.PlayerCarNumber,
        Source = "iracing",
    };

    /// <summary>
    /// Null when no replay has an index run.
    /// </summary>
    public ReplayIndexer? Index => Volatile.Read(ref indexRun)?.Indexer;

    /// <summary>
    /// An already finished task when there is no run, so awaiting it never blocks.
    /// </summary>
    public Task IndexCompletion => Volatile.Read(ref indexRun)?.Completion ?? Task.CompletedTask;

    /// <summary>
    /// Keyframes are used only with an index start state, keyframes in force, and no
    /// slow-qualifying fallback.
    /// </summary>
    private bool KeyframeSeeks(SeekBase? run) =>
        run?.Start != null
        && run.Indexer is { KeyframesInForce: true }
        && Volatile.Read(ref seekFallbackNote) == null;

    /// <summary>
    /// Explains why seeks rebuild: no start state, slow qualifying, or the indexer's own note.
    /// </summary>
    private string SeekNote(SeekBase? run)
    {
        if (run == null)
            return "";
        if (run.Start == null)
            return "seek rebuilds from the start of the file (this engine cannot keep keyframes)";
        return Volatile.Read(ref seekFallbackNote) ?? run.Indexer.Note;
    }

    public byte[]? IndexJson()
    {
        SeekBase? run = Volatile.Read(ref indexRun);
        return run?.Indexer.Json(KeyframeSeeks(run), SeekNote(run));
    }

    public ReplayIndexView? IndexView()
    {
        SeekBase? run = Volatile.Read(ref indexRun);
        return run?.Indexer.View(KeyframeSeeks(run), SeekNote(run));
    }

    private Func<DateTime> Clock => clock?.Now ?? (() => DateTime.UtcNow);

    private TimeSpan QualifyingWaitNow => testHooks?.QualifyingWait ?? QualifyingWait;

    // Stored qualifying sessions for a replayed race, read once per key for the replay.
    private Task<List<QualifyingSource>> ReplayQualifying(SessionSnapshot race)
    {
        lock (qualifyingReads)
        {
            if (!qualifyingReads.TryGetValue(race.Session.Key, out Task<List<QualifyingSource>>? load))
            {
                load = testHooks?.StoredQualifying?.Invoke(race)
                    ?? QualifyingStore.LoadAsync(reports.SessionRoots, race, log);
                qualifyingReads[race.Session.Key] = load;
            }
            return load;
        }
    }

    /// <summary>
    /// Empty when this replayer is no longer the running one; null when the read outlasted the
    /// wait; empty when the read failed.
    /// </summary>
    private IReadOnlyList<QualifyingSource>? ReplayQualifyingNow(SessionSnapshot race, NatsoftReplayer replayer)
    {
        if (!ReferenceEquals(replay, replayer))
            return [];
        Task<List<QualifyingSource>> load = ReplayQualifying(race);
        TimeSpan wait = QualifyingWaitNow;
        try
        {
            if (!load.Wait(wait))
            {
                // Only the running replayer turns on the rebuild fallback.
                if (ReferenceEquals(replay, replayer))
                    SlowQualifying(race.Session.Key, wait);
                return null;
            }
            return load.GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            log.LogWarning(exception, "Stored qualifying sessions for {Key} not read", race.Session.Key);
            return [];
        }
    }

    /// <summary>
    /// Only the first note is kept and logged; later slow reads only move the version.
    /// </summary>
    private void SlowQualifying(string key, TimeSpan wait)
    {
        string note = $"seek rebuilds from the start of the file (the stored qualifying sessions for {key} took more than {wait.TotalSeconds:0.###} s to read)";
        if (Interlocked.CompareExchange(ref seekFallbackNote, note, null) == null)
            LogSourceProblem("replay: " + note, null, LogLevel.Warning);
        Bump();
    }

    /// <summary>
    /// Clears the replay's shared reads, written reports and fallback, then captures the engine's
    /// start state if the engine can copy it.
    /// </summary>
    private void BeginReplayIndex(NatsoftReplayer replayer, string? sidecar)
    {
        lock (qualifyingReads)
            qualifyingReads.Clear();
        lock (gate)
            replayReportsWritten.Clear();
        Volatile.Write(ref seekFallbackNote, null);
        replaySidecar = sidecar;
        EngineState? start = null;
        // An engine that cannot capture state gives no start, so seeks rebuild from the start of
        // the file.
        if (engine.CanCaptureState)
        {
            try
            {
                lock (gate)
                    start = engine.CaptureState(null);
            }
            catch (StateCopyException exception)
            {
                LogSourceProblem(
                    $"replay of {replayer.Label}: the engine state cannot be kept ({exception.Message}); seek rebuilds from the start",
                    null, LogLevel.Warning);
            }
        }
        StartIndexRun(replayer, start);
    }

    // Indexes the replayed file on a background thread, from the given engine state or,
    // without one, on a fresh engine from the start of the file.
    private void StartIndexRun(NatsoftReplayer replayer, EngineState? start)
    {
        StopIndexRun();
        // A private engine is made only for a start state; if the engine cannot make one, the
        // start is dropped.
        ISessionEngine? privateEngine = start != null ? engine.CreatePrivate() : null;
        if (privateEngine == null)
            start = null;
        ServerSettings current = settings.Current;
        // The fresh engine is built from current settings and categories, so it matches the live
        // one from the first record.
        ISessionEngine indexEngine = privateEngine ?? new TimingEngineAdapter(new EngineOptions
        {
            TeamName = current.TeamName,
            TeamCars = current.TeamCars,
            TeamScope = reports.TeamScope(current),
            StoppedAfterS = current.StoppedAfterS,
            Categories = categories,
            KerbHopsInvalidate = current.KerbHopsInvalidate,
            PitSpeedKmh = current.PitSpeedOrNull,
            PaceFallbackKmh = paths.Edition.PaceFallbackKmh,
        });
        if (start != null)
            indexEngine.RestoreState(start);
        else if (indexEngine.CanCaptureState)
        {
            // A fresh engine gets the replay's overrides only if it can capture state for
            // keyframes.
            lock (overridesGate)
                indexEngine.ScheduleToGoOverrides([.. liveOverrides]);
        }
        // The origin keyframe sits at record -1, before the first record.
        ReplayKeyframe origin = new()
        {
            Record = -1,
            Tod = null,
            Engine = start ?? indexEngine.CaptureState(null),
            Feed = null,
            LastTrack = null,
            View = new ReplayIndexKeyframe { Record = -1 },
        };
        ReplayIndexer indexer = new(replayer, indexEngine, origin, Clock,
            race => ReplayQualifyingNow(race, replayer), replaySidecar, start != null);
        CancellationTokenSource cts = new();
        TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Published before the thread starts, so Index and IndexCompletion see this run at once.
        Volatile.Write(ref indexRun, new SeekBase(start, indexer, cts, done.Task));
        // A background thread below normal priority, so indexing does not hold up playback or keep
        // the process alive.
        new Thread(() =>
        {
            try
            {
                indexer.Run(cts.Token);
                if (indexer.State == "ready")
                    log.LogInformation("Replay index of {File}: {Keyframes} keyframes in {Ms} ms",
                        replayer.Label, indexer.KeyframeCount, indexer.ElapsedMs);
                Bump();
            }
            finally { done.TrySetResult(); }
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "replay index" }.Start();
        Bump();
    }

    /// <summary>
    /// Only signals cancellation; the run stops when it checks the token.
    /// </summary>
    private void StopIndexRun() => Volatile.Read(ref indexRun)?.Cts.Cancel();

    // Rebuilds the running replay's index after a setting change, applying the change to a
    // copy of the state the index started from.
    private void ReindexReplay(Action<ISessionEngine> change)
    {
        NatsoftReplayer? replayer = replay;
        SeekBase? run = Volatile.Read(ref indexRun);
        if (replayer == null || run == null)
            return;
        EngineState? start = null;
        // The change is applied to a copy restored from the run's start state; without one, the
        // fresh engine is built from current settings instead.
        if (run.Start != null && engine.CreatePrivate() is { } copy)
        {
            try
            {
                copy.RestoreState(run.Start);
                change(copy);
                start = copy.CaptureState(null);
            }
            catch (StateCopyException exception)
            {
                LogSourceProblem(
                    $"replay of {replayer.Label}: the engine state cannot be kept ({exception.Message}); seek rebuilds from the start",
                    null, LogLevel.Warning);
            }
        }
        // A failed copy leaves the start null, so the new run indexes from the start of the file.
        StartIndexRun(replayer, start);
    }

    /// <summary>
    /// Moves the running replay to an absolute record, else the record at a time of day:
    /// from the nearest keyframe when the index allows, else rebuilt from the start of the
    /// file. Returns null when no replay is running.
    /// </summary>
    public async Task<SeekResult?> SeekAsync(int? record, double? tod, bool playIfEnded = false)
    {
        await started.WaitAsync().ConfigureAwait(false);
        try
        {
            NatsoftReplayer? replayer = replay;
            if (replayer == null)
                return null;
            int target = record ?? replayer.RecordForTod(tod!.Value);
            target = Math.Clamp(target, -1, replayer.TotalRecords - 1);
            if (target == -1)
                LoadCategories();
            Stopwatch watch = Stopwatch.StartNew();
            string method = "keyframe";
            ReplaySeekOutcome outcome;
            try
            {
                // The replayer calls PrepareSeek for each step, then CompleteSeek on success or
                // AbortSeek when it gives up.
                outcome = await replayer.SeekAsync(target,
                    step =>
                    {
                        (ReplaySeekStart seekStart, string how) = PrepareSeek(replayer, step);
                        method = how;
                        return seekStart;
                    },
                    o => CompleteSeek(replayer, o.Record),
                    playIfEnded,
                    _ => AbortSeek(replayer)).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not (OperationCanceledException or ArgumentOutOfRangeException))
            {
                int at = replayer.RecordsDone - 1;
                log.LogError(exception, "Seek in {File} to record {Record} failed; the replay is back at record {At}, rebuilt",
                    replayer.Label, target, at);
                throw new SeekFailedException(
                    $"the seek to record {target} failed ({exception.Message}); the replay is at record {at}, rebuilt from the start of the file",
                    at, exception);
            }
            watch.Stop();
            log.LogInformation("Seek in {File} to record {Record} by {Method} from {From} ({Replayed} records, {Ms} ms)",
                replayer.Label, outcome.Record, method, outcome.FromRecord, outcome.Replayed, watch.ElapsedMilliseconds);
            return new SeekResult
            {
                Record = outcome.Record,
                Tod = replayer.TodAt(outcome.Record),
                Method = method,
                FromKeyframe = outcome.FromRecord,
                Replayed = outcome.Replayed,
                Ms = watch.ElapsedMilliseconds,
            };
        }
        catch (OperationCanceledException)
        {
            // A cancel caused by a stop returns null; any other cancel goes to the caller.
            if (replay == null)
                return null;
            throw;
        }
        finally { started.Release(); }
    }

    // Puts the engine at the keyframe the seek starts from (or the index's start state, or a
    // reset), freezing the state the clients see until the seek ends.
    private (ReplaySeekStart Start, string Method) PrepareSeek(NatsoftReplayer replayer, ReplaySeekStep step)
    {
        // The first step freezes the client state, marked seeking; later steps of the same seek
        // keep it.
        if (seekCapture == null)
        {
            StateCapture capture = CaptureCore(DateTime.UtcNow);
            seekCapture = capture with { Connection = capture.Connection with { Seeking = true } };
        }
        Bump();
        SeekBase? run = Volatile.Read(ref indexRun);
        // A step asking for a rebuild, or an index without keyframes, gets no keyframe.
        ReplayKeyframe? keyframe = !step.Rebuild && KeyframeSeeks(run) ? run!.Indexer.Nearest(step.Target) : null;
        EngineState? start = run?.Start;
        // The origin keyframe at -1 counts as a rebuild.
        string method = keyframe != null && keyframe.Record >= 0 ? "keyframe" : "rebuild";
        lock (gate)
        {
            if (keyframe != null)
                engine.RestoreState(keyframe.Engine);
            else if (start != null)
                engine.RestoreState(start);
            else
                engine.Reset();
            // Set to the restored key so Ingest does not start a qualifying read for the session
            // already in hand; any pending load is dropped.
            evaluatedKey = engine.SessionKey;
            Volatile.Write(ref qualifyingLoad, null);
        }
        testHooks?.SeekStep?.Invoke(step);
        // Only a reset engine lacks the overrides, since keyframes and start states already carry
        // them.
        if (keyframe == null && start == null)
            ScheduleReplayOverrides();
        string? sidecar = replaySidecar;
        // Without a keyframe the records pass the sidecar again from the start, so a new catch-up
        // is made.
        if (sidecar != null && keyframe == null)
            SetReplayCatchUp(NewReplayCatchUp(sidecar));
        RestoreTrack(keyframe?.LastTrack);
        // The feed time is stamped only when a keyframe restores a feed state.
        DateTime? fedAt = keyframe?.Feed != null ? Clock() : null;
        return (new ReplaySeekStart(keyframe?.Record ?? -1, keyframe?.Feed, fedAt), method);
    }

    /// <summary>
    /// Re-shows the keyframe's track; the same track JSON as last time is left as it is.
    /// </summary>
    private void RestoreTrack(TrackInfo? track)
    {
        string? key = track == null ? null : JsonSerializer.Serialize(track, ContractInfo.Json);
        if (key == lastTrackKey)
            return;
        Tracks.Reset();
        lastTrackKey = null;
        if (track != null)
        {
            lastTrackKey = key;
            Tracks.Observe(track, Volatile.Read(ref trackSource), sourceLive);
        }
    }

    // Races the index finalised up to the seek target are reported as if played through.
    private void CompleteSeek(NatsoftReplayer replayer, int target)
    {
        try
        {
            // The feed's health counters are renewed after the seek.
            health = replayer.Feed.Health;
            ReplayIndexer? indexer = Volatile.Read(ref indexRun)?.Indexer;
            if (indexer != null)
            {
                lock (gate)
                {
                    foreach ((int record, SessionSnapshot finalised) in indexer.Finalised)
                    {
                        if (record <= target)
                            OnSessionFinalized(finalised);
                    }
                }
            }
        }
        finally { EndSeek(); }
    }

    private void AbortSeek(NatsoftReplayer replayer)
    {
        try
        {
            health = replayer.Feed.Health;
        }
        finally { EndSeek(); }
    }

    /// <summary>
    /// Moving the epoch forces fresh grid and points versions before the freeze is lifted.
    /// </summary>
    private void EndSeek()
    {
        lock (gate)
            epoch++;
        seekCapture = null;
        Bump();
    }

    /// <summary>
    /// When set, its probe and region source replace the platform ones; SimDocuments replaces the
    /// user's documents folder.
    /// </summary>
    internal Func<IGameProbe>? GameProbeFactory { get; set; }

    internal Func<IRegionSource>? RegionSourceFactory { get; set; }

    internal string? SimDocuments { get; set; }

    /// <summary>
    /// Connects to the sims on this PC, closing whatever was running first.
    /// </summary>
    public async Task StartSimsAsync()
    {
        await started.WaitAsync().ConfigureAwait(false);
        try
        {
            userChoseSource = true;
            await StartSimsCoreAsync(false).ConfigureAwait(false);
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Refuses under the same conditions as the iRacing resume.
    /// </summary>
    private async Task<bool> ResumeSimsAsync(SourceState saved)
    {
        await started.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposing || userChoseSource || natsoft != null || iracing != null || simsLive != null || replay != null)
                return false;
            log.LogInformation("Resuming the sims link after a restart (source.json from {Changed:o})", saved.ChangedUtc);
            await StartSimsCoreAsync(true).ConfigureAwait(false);
            return true;
        }
        finally { started.Release(); }
    }

    /// <summary>
    /// Same order as the other starts; the map service is made once and kept.
    /// </summary>
    private async Task StartSimsCoreAsync(bool resumed)
    {
        await StopSourceCoreAsync().ConfigureAwait(false);
        resumedUtc = resumed
            ? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
            : null;
        source.Save(new SourceState { Mode = "sims", ChangedUtc = DateTime.UtcNow });
        ResetEngine(false);
        lock (overridesGate)
        {
            liveOverrides = [];
            fileOverrides.Clear();
        }
        playerCar = null;
        Volatile.Write(ref trackSource, null);
        sourceLive = true;
        ServerSettings current = settings.Current;
        SimTrackMapService maps = simMaps ??= NewSimMaps();
        MultiSimLive link = new(GameProbeFactory?.Invoke() ?? NewGameProbe(),
            RegionSourceFactory?.Invoke() ?? NewRegionSource(),
            new MultiSimLiveOptions
            {
                RecordDir = current.Record ? paths.SimsRecordingsDir : null,
                Documents = SimDocuments,
                Tool = "Allavel Sim",
            },
            Ingest, (message, ex) => LogSourceProblem(message, ex, LogLevel.Warning))
        {
            // The link reports track snapshots and track files to the map service.
            OnSnapshot = maps.Observe,
            OnTrackFiles = maps.AcTrackFiles,
        };
        link.StatusChanged += Bump;
        if (overlayFeed != null)
        {
            overlayFeed.Live(null, null);
            link.OnOverlayFrame = overlayFeed.Live;
        }
        if (outputs != null)
            link.OnFileClosed = outputs.RecordingClosed;
        simsLive = link;
        health = link.Health;
        link.Start();
        log.LogInformation(
            "Live source: ACC, Assetto Corsa, rFactor 2 or Le Mans Ultimate on this PC, recording {Record} in {Dir}",
            current.Record, paths.SimsRecordingsDir);
        Bump();
    }

    // An outline written for the track still showing replaces it.
    private SimTrackMapService NewSimMaps()
    {
        SimTrackMapService maps = new(paths, log);
        maps.OutlineWritten += code =>
        {
            if (lastSimTrack is { } seen && seen.Track.Code == code && Tracks.Last?.Feed.Code == code)
            {
                Tracks.Reset();
                Tracks.Observe(seen.Track, seen.Source, seen.Live);
                Bump();
            }
        };
        return maps;
    }

    /// <summary>
    /// Remembers every track Ingest names, from any source.
    /// </summary>
    private void SimTrackSeen(TrackInfo track, string? source, bool live) =>
        lastSimTrack = (track, source, live);

    /// <summary>
    /// Off Windows no game is ever found.
    /// </summary>
    private static IGameProbe NewGameProbe()
    {
        if (!OperatingSystem.IsWindows())
            return new NoGameProbe();
        return new WindowsGameProbe();
    }

    /// <summary>
    /// Off Windows no shared region is ever read.
    /// </summary>
    private static IRegionSource NewRegionSource()
    {
        if (!OperatingSystem.IsWindows())
            return new NoRegionSource();
        return new SharedRegionSource();
    }

    private async Task StopSimsCoreAsync()
    {
        MultiSimLive? link = simsLive;
        if (link == null)
            return;
        simsLive = null;
        link.StatusChanged -= Bump;
        try
        {
            await link.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception) { log.LogError(exception, "Stopping the sims link failed"); }
        // Flushed after the link is disposed, so no snapshot arrives after the flush.
        simMaps?.Flush();
    }

    /// <summary>
    /// The broadcasting detail, when present, follows the note in brackets.
    /// </summary>
    private ConnectionInfo DescribeSims(MultiSimLive link) => new ConnectionInfo
    {
        Mode = "live",
        State = link.State switch
        {
            SimLinkState.Waiting or SimLinkState.Connecting => "connecting",
            SimLinkState.Connected => "connected",
            _ => "idle",
        },
        Label = link.Label,
        Note = link.Broadcasting != null
            ? link.Note + " (" + link.Broadcasting + ")"
            : link.Note,
        Recording = link.Recording != null ? TrackSourceOf(link.Recording) : null,
        RecordingError = link.RecordingError,
        ConnectedSinceUtc = link.ConnectedSinceUtc,
        ResumedUtc = resumedUtc,
        PlayerCar = link.PlayerCarNumber,
        Source = link.Sim is { } s ? SimInfo.Code(s) : "sims",
    };

    /// <summary>
    /// One row per known sim: whether its game is installed and set up for the connection,
    /// for the client's setup check.
    /// </summary>
    public IReadOnlyList<SimSetupStatus> SimSetupStatuses()
    {
        IGameProbe probe = GameProbeFactory?.Invoke() ?? NewGameProbe();
        string docs = SimDocuments ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        bool? lmuSharing = simsLive is { Sim: SimId.LeMansUltimate, State: SimLinkState.Connected }
            ? true
            : null;
        return [.. SimInfo.All.Select(sim => SimSetup.Check(sim, probe.GameFolder(sim), docs,
            sim == SimId.LeMansUltimate ? lmuSharing : null))];
    }

    /// <summary>
    /// Writes what is missing for a sim's connection, returning one line per change.
    /// </summary>
    public IReadOnlyList<string> FixSimSetup(SimId sim)
    {
        IGameProbe probe = GameProbeFactory?.Invoke() ?? NewGameProbe();
        string docs = SimDocuments ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        IReadOnlyList<string> done = SimSetup.Fix(sim, probe.GameFolder(sim), docs);
        foreach (string line in done)
            log.LogInformation("Sim setup: {Done}", line);
        return done;
    }

    /// <summary>
    /// The fields are public so Interlocked and Volatile can take them by reference; both go from 0
    /// to 1 once.
    /// </summary>
    private sealed class QualifyingLoad
    {
        private readonly string key;
        private readonly Task<List<QualifyingSource>> task;
        private readonly bool forReplay;
        public int applying;
        public int settled;
        public QualifyingLoad(
            string key,
            Task<List<QualifyingSource>> task,
            bool forReplay)
        {
            this.key = key;
            this.task = task;
            this.forReplay = forReplay;
        }
        public string Key => key;
        public Task<List<QualifyingSource>> Task => task;
        public bool ForReplay => forReplay;
    }

    /// <summary>
    /// Grid and points content versions with the engine version and epoch they were made at.
    /// </summary>
    private sealed record GridPointsVersions(long Engine, long Epoch, string Grid, string Points);

    /// <summary>
    /// A null Start means no keyframes: seeks rebuild from the start of the file.
    /// </summary>
    private sealed record SeekBase(EngineState? Start, ReplayIndexer Indexer, CancellationTokenSource Cts, Task Completion);

    /// <summary>
    /// Never opens and never has data; reading a header throws.
    /// </summary>
    private sealed class NoSdkSource : ISdkSource, IDisposable
    {
        public bool IsOpen => false;
        public bool TryOpen() => false;
        public void Close() { }
        public bool WaitForData(int timeoutMs) => false;
        public IrsdkHeader ReadHeader() => throw new InvalidOperationException("no sim");
        public IReadOnlyList<IrsdkVar> ReadVars(IrsdkHeader h) => [];
        public string ReadSessionInfo(IrsdkHeader h) => "";
        public bool TryReadLatest(IrsdkHeader h, byte[] dest, out int tick)
        {
            tick = 0;
            return false;
        }
        public void Dispose() { }
    }

    /// <summary>
    /// Reports no game running and no game folder.
    /// </summary>
    private sealed class NoGameProbe : IGameProbe
    {
        public SimId? Running() => null;
        public bool IsRunning(SimId sim) => false;
        public string? GameFolder(SimId sim) => null;
    }

    /// <summary>
    /// Every read returns null.
    /// </summary>
    private sealed class NoRegionSource : IRegionSource
    {
        public byte[]? TryRead(string name) => null;
    }
}

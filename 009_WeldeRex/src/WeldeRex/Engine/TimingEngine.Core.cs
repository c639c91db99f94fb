using System.Collections.ObjectModel;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using WeldeRex.Engine.State;
using TimingModel;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    // ---------------- constants ----------------

    /// <summary>Slack (s) when comparing times of day from different records.</summary>
    private const double TodTolerance = 0.001;

    /// <summary>Safety-car lap time over green lap time, until a learned ratio is known.</summary>
    private const double DefaultScRatio = 1.4;

    /// <summary>The largest share of a race the safety car is assumed to run.</summary>
    private const double MaxScShare = 0.5;

    /// <summary>How far (s) a limit-loop crossing may lie from the row reporting the hit.</summary>
    private const double MatchToleranceSeconds = 3.0;

    private const string GridNotCapturedNote = "laps before timing was captured are missing";
    private const string PointsStandings = "standings";
    private const string PointsLive = "live";
    private const string PointsProvisional = "provisional";

    // ---------------- settings ----------------

    private string teamName = "";
    private List<string> teamCars = new();
    private Func<SessionInfo, IReadOnlyList<string>, IReadOnlyList<string>>? teamScope;
    private double minimumGapS;
    private IReadOnlyList<CategoryRule> categoryRules = [];
    private bool kerbHopsInvalid = true;
    private double? pitSpeedOverride;
    private double? measuredPitSpeed;
    /// <summary>The pit-lane length (m) set by the owner, null for the track's own.</summary>
    private double? pitLengthOverride;
    private readonly double fallbackPaceKmh;
    private List<DetectionLoop> detectionLoops = new();
    private Dictionary<string, double> PaceMemory = new(StringComparer.Ordinal);
    private Dictionary<string, double[]> MemoryBreakpoints = new(StringComparer.Ordinal);
    private string MemoryTrackCode = "";
    private Dictionary<string, double> learnedValues = new(StringComparer.Ordinal);
    private Dictionary<string, bool> flagStates = new(StringComparer.Ordinal);
    private List<QualifyingSource> liveSources = new();
    private List<QualifyingSource> ownQualifying = new();
    private CorrectionOptions CorrectionSettings = new();
    private bool showLiveBests = true;
    private bool livePosPinned;
    private bool pitHoldOverride;
    private Action<SessionSnapshot>? sessionFinalizedHandlers;

    // ---------------- session ----------------

    private bool isActive;
    private EventInfo? eventInfo;
    private TrackInfo? trackInfo;
    private MeetingInfo? meetingInfo;
    private List<CategoryInfo> categories = new();
    private Dictionary<string, string> classDescriptions = new(StringComparer.Ordinal);
    private List<CompetitorState> cars = new();
    private Dictionary<string, CompetitorState> carsByNumber = new(StringComparer.Ordinal);
    private Dictionary<string, CompetitorState> entriesByCompId = new(StringComparer.Ordinal);
    private Dictionary<string, CompetitorState> entriesByTransmitter = new(StringComparer.Ordinal);
    private Dictionary<string, int> gridLines = new(StringComparer.Ordinal);
    private List<TrackLoop> trackLoops = new();
    private int loopCount = 1;
    private bool[] liveLoopFlags = [];
    private int[] loopCounters = [];
    private double[] loopBest = new double[1];
    private int[] completedLoopIndexes = [0];
    private bool segmentsPending;
    private Dictionary<string, int> passTypeLoops = new(StringComparer.Ordinal) { ["1"] = 0 };
    private int int1SegIndex;
    private int int2SegIndex;
    private string trackPoleSide = "";
    private string categoryPoleSide = "";
    private double firstTod;

    /// <summary>The latest time of day any record carried.</summary>
    private double currentTod;
    private string RaceStatus = "";
    private string flagSubStatus = "";
    /// <summary>Time of day of the first green (the session start), 0 before it.</summary>
    private double LiveUpdates;
    /// <summary>Time of day of the first chequered or end, 0 before it.</summary>
    private double ProvisionalUpdates;
    /// <summary>Time of day the race start was fixed by the leader's start signal, 0 before it.</summary>
    private double pitTime;
    private bool hasStartSignal;
    private bool leaderSeen;
    private bool PointsFinalised;
    private ClockInfo clock = new();
    private double clockTod;
    private FastestUpdated? lastFastest;
    private List<FlagEntry> flagEntries = new();
    private List<FlagSpan> safetyCarPeriods = new();
    private List<FlagSpan> redFlagPeriods = new();
    private List<MessageEntry> messageEntries = new();
    private int cautionStamp;
    private List<SessionHistoryEntry> sessionHistory = new();
    /// <summary>True from a finalize until the final is refinalized or the session reset.</summary>
    private bool finalHeld;
    /// <summary>The held final, taken when read (so data that came after the flag is in it);
    /// null while none is held. Setting null lets it go.</summary>
    private SessionSnapshot? finalSnapshot
    {
        get => finalHeld ? Snapshot() : null;
        set => finalHeld = value is not null;
    }
    private string finalEventKey = "";
    private long maxLapCount;
    private bool lastFinalUpdate;

    // ---------------- counters and versions ----------------

    private long FeedVersion;
    private long dataVersion;
    /// <summary>dataVersion at the header that started the current session.</summary>
    private long sessionStartEvent;
    private long applySequence;
    private long lapCount;
    private long correctionCount;
    private long feedGapCount;
    private long ignoredCount;
    private long refreshCount;
    private (long T, long L, int I) counterStamp;

    // ---------------- bests ----------------

    private double RefSpeed;
    private string sessionBestNumber = "";
    private int sessionBestLap;

    // ---------------- pace, holds and standings ----------------

    private int PaceState;
    private bool PaceHeld;
    private int Epoch;
    private double StateStartTod;
    private Dictionary<int, List<LapRecord>> LapHistoryByPos = new();
    private Dictionary<int, LapRecord> LastLapByPos = new();
    private Runner? FocusCar;
    private bool hasLastPass;
    private List<HoldGroup> holdGroups = new();
    private int activeHoldIndex;
    private ((long, long, double, double), (Dictionary<CompetitorState, CarStatus> Opinions, bool Fresh))? cachedStates;
    private (long, long, GridView?) cachedGrid = (-1, -1, null);
    private long CachedVersion = -1;
    private double CachedTime = double.NaN;
    private Dictionary<string, FractionInfo> CachedResults = new(StringComparer.Ordinal);
    private FractionInfo? CachedSummary;
    private StandingsSnapshot? engineSnapshot;
    private StandingsSnapshot? cachedSnapshot;

    // ---------------- provisional timing ----------------

    private Dictionary<CompetitorState, ProvisionalLap> carTimings = new();
    private long checkedCount;
    private long discrepancyCount;
    private long microCount;
    private List<OrderDiscrepancyView> orderDiscrepancies = new();
    private List<OrderDiscrepancyView> gridDiscrepancies = new();
    private HashSet<CompetitorState> dirtyCars = new();
    private int activeIndex = -1;
    private RunCounters provStatsValue = new();
    private long lineWriteCount;

    // ---------------- track limits ----------------

    private List<TimingRow> allLimits = new();
    private Dictionary<string, int> limitCounts = new();
    private Dictionary<string, int> limitTotals = new();

    // ---------------- to go ----------------

    private Dictionary<CompetitorState, ToGoView> toGoViews = new();
    private Dictionary<CompetitorState, int> toGoCounts = new();
    private Dictionary<CompetitorState, List<ToGoEstimatePoint>> estimatesByCompetitor = new();
    private Dictionary<CompetitorState, (ToGoView, int)>? assumptionsByCar;
    private Dictionary<string, double> toGoOverrideValues = new(StringComparer.Ordinal);
    private Dictionary<string, ToGoOverridesView> toGoOverrideViews = new(StringComparer.Ordinal);
    private List<ToGoOverrideInput> scheduledOverrides = new();
    private ClockState leader = ClockState.Empty;
    private string sessionMode = "";
    private double? flagTod;
    private double? startSeconds;
    private int timedPitStops;
    private (EventInfo?, IReadOnlyList<CategoryRule>?, Dictionary<string, bool>?, bool) plusOneCache;
    private Dictionary<CompetitorState, (CachedPitState Inputs, EstimateInputs Value)> pitCache = new();
    private Dictionary<CompetitorState, (CarLapsKey Inputs, CarLaps Value)> lapStatsCache = new();
    private Dictionary<string, (FieldKey Inputs, double? Value)> fieldEstimateCache = new(StringComparer.Ordinal);
    private Dictionary<CompetitorState, SegmentBasis> segmentCache = new();

    // ---------------- points ----------------

    private List<PointsLine> PointsBaseline = new();
    private List<PointsLine> TeamPointsBaseline = new();
    private List<PointsLine>? LivePoints;
    private List<PointsLine>? ProvisionalStandings;
    private Dictionary<string, (string, string)> CompetitorMeta = new(StringComparer.Ordinal);
    private Dictionary<string, int> BaselineMeetingPoints = new(StringComparer.Ordinal);

    public TimingEngine(EngineOptions options)
    {
        options ??= new EngineOptions();
        teamName = options.TeamName ?? "";
        teamCars = options.TeamCars?.ToList() ?? new();
        teamScope = options.TeamScope;
        minimumGapS = options.StoppedAfterS;
        categoryRules = options.Categories ?? [];
        kerbHopsInvalid = options.KerbHopsInvalidate;
        pitSpeedOverride = options.PitSpeedKmh;
        fallbackPaceKmh = options.PaceFallbackKmh > 0 ? options.PaceFallbackKmh : 150;
    }

    // ---------------- public API ----------------

    /// <summary>The snapshot version: rises whenever what the snapshot shows may have changed.</summary>
    public long Version => FeedVersion;

    /// <summary>True from the first session header until a reset.</summary>
    public bool SessionActive => isActive;

    /// <summary>True once the current session was finalized.</summary>
    public bool Finalized => PointsFinalised;

    /// <summary>The current session's key (series and code), empty before any header.</summary>
    public string SessionKey => eventInfo is null ? "" : $"{EventSeries}-{EventCode}";

    /// <summary>Raised with the final snapshot when a session is finalized (or refinalized).</summary>
    public event Action<SessionSnapshot>? SessionFinalized
    {
        add => sessionFinalizedHandlers += value;
        remove => sessionFinalizedHandlers -= value;
    }

    /// <summary>
    /// Folds one event into the state. A change bumps the version, re-evaluates holds and
    /// rebuilds the standings and to-go views; scheduled to-go overrides that fall due are
    /// applied afterwards.
    /// </summary>
    public void Apply(TimingEvent timingEvent)
    {
        if (timingEvent is null) return;
        dataVersion++;
        bool ticked = timingEvent.Tod is double tod && tod > currentTod;
        if (ticked) currentTod = timingEvent.Tod!.Value;
        RecordFirstTod(timingEvent.Tod);
        bool changed = timingEvent switch
        {
            SessionHeader h => ApplyHeader(h),
            ClassificationUpdated c => ApplyClassification(c),
            LoopCrossingsUpdated l => isActive && ApplyLoopCrossings(l),
            Passing p => isActive && ApplyPassing(p),
            TransponderSeen t => isActive && ApplyTransponderSeen(t),
            FlagChanged f => isActive && ApplyFlagChanged(f),
            Heartbeat hb => ApplyHeartbeat(hb),
            ClockUpdated cu => ApplyClockAt(cu),
            FastestUpdated fu => ApplyFastest(fu),
            RaceControlMessage m => isActive && ApplyRaceControlMessage(m),
            PointsUpdated pu => isActive && ApplyPoints(pu),
            FeedGap => MarkHandled(),
            _ => MarkIgnored(),
        };
        if (changed)
        {
            FeedVersion++;
            cachedSnapshot = null;
            UpdateHolds();
            Refresh();
        }
        // Time passing alone can make cars overdue.
        else if (ticked)
            UpdateHolds();
        ApplyDueOverrides();
    }

    /// <summary>A header; one that starts a session restarts the session's event count, which
    /// to-go override commands are timed by.</summary>
    private bool ApplyHeader(SessionHeader header)
    {
        bool fresh = !isActive;
        string before = SessionKey;
        bool changed = ApplySessionHeader(header);
        if (fresh || before != SessionKey)
        {
            sessionStartEvent = dataVersion;
            NoteSessionStart();
        }
        return changed;
    }

    private bool ApplyClockAt(ClockUpdated c)
    {
        clockTod = c.Tod ?? currentTod;
        return ApplyClock(c);
    }

    /// <summary>Finalizes the current session now (or refinalizes it when it changed since).</summary>
    public void FinalizeNow()
    {
        if (!TryFinalize())
            RefinalizeIfChanged();
    }

    /// <summary>Drops the session: the engine waits for the next header.</summary>
    public void Reset()
    {
        ResetState();
        // The clock starts again with the next source, so a file with earlier times runs its own clock.
        currentTod = 0;
        isActive = false;
        FeedVersion++;
    }

    public void SetTeam(string? name, IEnumerable<string>? cars)
    {
        teamName = name ?? "";
        teamCars = cars?.Where(c => !string.IsNullOrEmpty(c)).ToList() ?? new();
        FeedVersion++;
    }

    public void SetTeamScope(Func<SessionInfo, IReadOnlyList<string>, IReadOnlyList<string>>? scope)
    {
        teamScope = scope;
        FeedVersion++;
    }

    public void SetStoppedAfter(double seconds)
    {
        if (seconds == minimumGapS) return;
        minimumGapS = seconds;
        FeedVersion++;
    }

    public void SetCategories(IReadOnlyList<CategoryRule> rules)
    {
        categoryRules = rules ?? [];
        FeedVersion++;
    }

    /// <summary>
    /// Sets (or with <paramref name="clear"/> removes) a car's to-go overrides. Null when no
    /// session runs or the car is not entered; otherwise the command, for the owner to keep and
    /// replay with <see cref="ScheduleToGoOverrides"/>.
    /// </summary>
    public ToGoOverrideInput? SetToGoOverride(string car, IReadOnlyDictionary<string, double?>? set, bool clear)
    {
        if (!isActive || car is null || !carsByNumber.ContainsKey(car)) return null;
        var input = new ToGoOverrideInput
        {
            SessionKey = SessionKey, Car = car, Tod = currentTod, AfterEvent = dataVersion - sessionStartEvent, Clear = clear,
            Set = new Dictionary<string, double?>(set ?? new Dictionary<string, double?>(), StringComparer.Ordinal),
        };
        ApplyOverride(input);
        return input;
    }

    /// <summary>Queues override commands; each applies once the session it names has seen
    /// its <see cref="ToGoOverrideInput.AfterEvent"/> events after its header.</summary>
    public void ScheduleToGoOverrides(IReadOnlyList<ToGoOverrideInput> inputs)
    {
        foreach (var input in inputs ?? [])
        {
            if (input is null) continue;
            // A retraction cancels the queued command of the same car and event.
            if (input.Clear && scheduledOverrides.RemoveAll(o => !o.Clear && o.SessionKey == input.SessionKey && o.Car == input.Car && o.AfterEvent == input.AfterEvent) > 0)
                continue;
            scheduledOverrides.Add(input);
        }
        ApplyDueOverrides();
    }

    public ToGoOverridesView ToGoOverridesOf(string car) =>
        car is not null && toGoOverrideViews.TryGetValue(car, out var view) ? view : new ToGoOverridesView();

    private void ApplyDueOverrides()
    {
        if (scheduledOverrides.Count == 0 || !isActive) return;
        var key = SessionKey;
        var due = scheduledOverrides.Where(o => o.SessionKey == key && o.AfterEvent <= dataVersion - sessionStartEvent).ToList();
        foreach (var input in due)
        {
            scheduledOverrides.Remove(input);
            if (carsByNumber.ContainsKey(input.Car)) ApplyOverride(input);
        }
    }

    private void ApplyOverride(ToGoOverrideInput input)
    {
        var car = input.Car;
        if (input.Clear)
        {
            toGoOverrideViews.Remove(car);
            toGoOverrideValues.Remove(car);
        }
        else
        {
            var view = ToGoOverridesOf(car);
            foreach (var (field, value) in input.Set)
            {
                if (ToGoFields.Problem(field, value) is not null) continue;
                view = field switch
                {
                    ToGoFields.LapS => view with { LapS = value },
                    ToGoFields.OutLapS => view with { OutLapS = value },
                    ToGoFields.PitLaneS => view with { PitLaneS = value },
                    ToGoFields.SigmaS => view with { SigmaS = value },
                    _ => view with { PaceMarginS = value },
                };
                // A pit-lane time counts down from the moment it was set.
                if (field == ToGoFields.PitLaneS)
                {
                    if (value.HasValue) toGoOverrideValues[car] = input.Tod;
                    else toGoOverrideValues.Remove(car);
                }
            }
            if (view == new ToGoOverridesView()) toGoOverrideViews.Remove(car);
            else toGoOverrideViews[car] = view;
        }
        pitCache.Clear();
        BuildSessionGrid();
        FeedVersion++;
    }

    /// <summary>
    /// Records every field of the engine (a deep copy), so that <see cref="RestoreState"/> can
    /// later return to exactly this point.
    /// </summary>
    public EngineState CaptureState(StateSharing? sharing = null)
    {
        object?[] values = StateCopier.CopyFields(this, SnapshotFields, sharing);
        return new EngineState(values!, FeedVersion, SessionKey);
    }

    /// <summary>Returns the engine to a state <see cref="CaptureState"/> recorded.</summary>
    public void RestoreState(EngineState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        StateCopier.RestoreFields(this, SnapshotFields, state.Values);
    }

    // ---------------- event handlers ----------------

    /// <summary>
    /// A classification update: each known competitor's figures are merged, its positions taken,
    /// its track-limit counts applied, and a new lap number closes that lap.
    /// </summary>
    private bool ApplyClassification(ClassificationUpdated update)
    {
        if (!isActive) return false;
        bool changed = false;
        double tod = update.Tod ?? currentTod;
        foreach (var row in update.Rows)
        {
            if (row is null || !entriesByCompId.TryGetValue(row.CompId, out var car)) continue;
            changed |= TrackPointsChange(car, row);
            bool wasInLane = car.Detail.PitLaneFlag is "P" or "T";
            car.Detail.Apply(row);
            if (!wasInLane && car.Detail.PitLaneFlag is "P" or "T") car.PitFlagCleared = false;
            if (!car.InSession)
            {
                car.InSession = true;
                car.FirstSeen ??= tod;
                changed = true;
            }
            if (row.Pos is int pos && pos != car.Pos) { car.Pos = pos; changed = true; }
            if (row.LivePos is int livePos && livePos != car.LivePos) { car.LivePos = livePos; car.LivePosTod = tod; changed = true; }
            if (row.PosStatus is string status && status != car.PosStatus) { car.PosStatus = status; changed = true; }
            if (row.Line is int line) car.Line = line;
            changed |= ApplyRowLimits(car, row, row.LastTod ?? tod);
            if (row.LastLap is int lap && lap > car.LastLapNo)
            {
                // Laps completed before the engine first saw the car were never captured.
                if (car.Laps.Count == 0 && car.LastLapNo == 0 && lap > 1) car.LapsNotCaptured ??= lap - 1;
                ProcessLap(car, lap, row.LastTod is double lt && lt > 0 ? lt : tod);
                changed = true;
            }
            else if (row.LastLap is int same && same == car.LastLapNo && car.Laps.Count > 0 && car.Laps[^1].Lap == same
                && row.LastTime is double corrected && corrected > 0 && car.Laps[^1].Time is double had && Math.Abs(had - corrected) > 0.0005)
            {
                // The feed corrected the time of the lap it reported last.
                var last = car.Laps[^1];
                last.Time = TimingMath.RoundToDecimals(corrected, 4);
                last.Corrections++;
                correctionCount++;
                BuildRuns(car);
                RebuildBestTimes();
                changed = true;
            }
            changed |= SeedFastest(car, row);
        }
        return changed;
    }

    /// <summary>
    /// The feed's fastest lap of a car stands in as its best while no captured lap matches it
    /// (laps before capture).
    /// </summary>
    private bool SeedFastest(CompetitorState car, ClassificationRow row)
    {
        if (row.FastTime is not double fast || fast <= 0 || row.FastLap is not int fastLap) return false;
        if (car.Laps.Any(l => l.Lap == fastLap)) return false;
        if (car.Seed is { } seed && seed.Lap == fastLap && seed.Time == fast) return false;
        car.Seed = new SeedTime { Time = fast, Lap = fastLap, Driver = car.FindDriver(car.Detail.DriverId)?.Name ?? car.FirstDriverName, ApplySeq = ++applySequence };
        UpdateFastestLap(car, car.Seed);
        return true;
    }

    /// <summary>A passing: start signals, track-limit loops, formation/cool-down passings and
    /// the pit-lane loops.</summary>
    private bool ApplyPassing(Passing p)
    {
        // A non-zero record time takes precedence over the time of day.
        var tod = p.Time is double time && time != 0 ? time : p.Tod ?? 0;
        var changed = ApplyRaceStatusCode(p.Active, tod, p.Id);
        if (!entriesByCompId.TryGetValue(p.Id, out var car))
            entriesByTransmitter.TryGetValue(p.Transmitter ?? "", out car);
        changed |= RegisterPass(car!, p.PassType, tod);
        if (car is null) return changed;
        changed |= RecordPassing(car, p.PassType, tod);
        changed |= ApplyPassTiming(car, p.PassType, tod, true);
        return changed;
    }

    /// <summary>Pit-lane loops: "3" entry, "2" the pit line, "4" exit; a track loop's pass type
    /// (the line is "1") is a crossing of that loop.</summary>
    private bool ApplyPassTiming(CompetitorState car, string passType, double tod, bool passing)
    {
        if (tod <= 0) return false;
        switch (passType)
        {
            case "3":
                if (car.PitOpen is { } open)
                {
                    if (open.Entry.HasValue) return false;
                    open.Entry = tod;
                    return true;
                }
                OpenPitStop(car, tod, car.LastLapNo + 1);
                return true;
            case "2":
                if (car.PitOpen is null)
                {
                    var pit = new PitWindow { Lap = car.LastLapNo + 1, Elapsed = ElapsedSinceGreen(tod), LoopBeforeTod = car.AnchorTod, LoopBeforeM = car.AnchorMetres };
                    car.PitEvents.Add(pit);
                    car.PitOpen = pit;
                    car.PendingIn = true;
                    ResetProvisional(car);
                }
                if (car.PitOpen.Main.HasValue) return false;
                car.PitOpen.Main = tod;
                return true;
            case "4":
                if (car.LastPitExitTod is double last && Math.Abs(last - tod) <= 1.0) return false;
                var window = car.PitOpen;
                if (window is null)
                {
                    window = new PitWindow { Lap = car.LastLapNo + 1, Elapsed = ElapsedSinceGreen(tod) };
                    car.PitEvents.Add(window);
                }
                window.Exit = tod;
                if ((window.Entry ?? window.Main) is double from && tod > from)
                    window.LaneTime = TimingMath.RoundToDecimals(tod - from, 3);
                car.PitOpen = null;
                car.PitOpenFromSectors = false;
                car.PitFlagCleared = true;
                car.PitHold = null;
                car.LastPitExitTod = tod;
                car.PendingOut = true;
                BeginPitExit(car, tod);
                return true;
            default:
                if (!passing || !passTypeLoops.TryGetValue(passType, out int loopId)) return false;
                NoteLoopCrossing(car, loopId, tod);
                return true;
        }
    }

    /// <summary>Opens a pit stop entered at <paramref name="entry"/>, counted against lap
    /// <paramref name="lap"/>; an already open stop only takes the entry time.</summary>
    private void OpenPitStop(CompetitorState car, double entry, int lap)
    {
        if (car.PitOpen is { } open)
        {
            open.Entry ??= entry;
            return;
        }
        var (hold, estimated) = ResolvePitHold(car, entry);
        var pit = new PitWindow
        {
            Entry = entry, Lap = lap, Elapsed = ElapsedSinceGreen(entry),
            LoopBeforeTod = car.AnchorTod, LoopBeforeM = car.AnchorMetres,
        };
        car.PitEvents.Add(pit);
        car.PitOpen = pit;
        car.PitHold = hold;
        car.PitHoldEstimated = estimated;
        car.PitFlagCleared = false;
        // The lap in progress ends in the pit lane: it closes as an in-lap.
        car.PendingIn = true;
        ResetProvisional(car);
    }

    /// <summary>A crossing of loop <paramref name="loopId"/>; one in the pit lane (loop data pos 2,
    /// the line in the lane) also marks the open stop's pit line.</summary>
    private bool TryAddCrossing(CompetitorState car, int loopId, double tod, bool inLane)
    {
        if (inLane) ApplyPassTiming(car, "2", tod, false);
        NoteLoopCrossing(car, loopId, tod);
        return true;
    }

    /// <summary>
    /// A car crossed a loop (0 = the line): the section since the previous anchor feeds the pace
    /// history, and the crossing becomes the car's new anchor.
    /// </summary>
    private void NoteLoopCrossing(CompetitorState car, int loopId, double tod)
    {
        if (tod <= 0) return;
        var timing = ProvisionalFor(car);
        // One crossing reported twice is noted once.
        if (timing.History.Count > 0 && timing.History[^1].Loop == loopId && Math.Abs(timing.History[^1].TimeOfDay - tod) < 1) return;
        if (car.AnchorTod is double prevTod && car.AnchorLoop >= 0 && tod > prevTod && car.AnchorEpoch == Epoch)
        {
            double seconds = tod - prevTod;
            double? fromMetres = SegmentStartMetres(car.AnchorLoop);
            // A crossing that is not of the next live loop (a loop was missed) is another
            // crossing: its time spans more than one section.
            bool other = car.PitOpen is not null || fromMetres is not double fm || NextSectorId(fm) != loopId;
            UpdateCorrection(car, seconds, tod);
            RecordHistory(car, car.AnchorLoop, seconds, tod, other);
            if (!other) car.SegTimes[car.AnchorLoop] = seconds;
            if (fromMetres is double a && (loopId == 0 ? TrackMetres : SegmentStartMetres(loopId)) is double b && b > a)
                CountSectorHits(a, b);
        }
        timing.History.Add(new CrossingPoint(tod, loopId));
        if (timing.History.Count > 64) timing.History.RemoveAt(0);
        RecordLoopTod(car, loopId, tod);
        car.SegEntered[loopId] = tod;
        if (loopId > 0) car.CurCross[loopId] = tod;
        if (loopId > 0 && loopId == trackInfo?.PosInt1) car.CurInt1Tod = tod;
        if (loopId > 0 && loopId == trackInfo?.PosInt2) car.CurInt2Tod = tod;
        if (IsRace && car.LastLapNo == 0 && car.LeftGridTod is null && LiveUpdates > 0 && tod >= LiveUpdates) car.LeftGridTod = tod;
        ClearParking(car);
        car.AnchorLoop = loopId;
        car.AnchorTod = tod;
        car.AnchorMetres = SegmentStartMetres(loopId);
        car.AnchorPace = PaceFor(car);
        car.AnchorPos = car.Pos;
        car.AnchorEpoch = Epoch;
        car.LoopSeenTod = tod;
        if (car.PitOpen is null) car.PaceOut = false;
    }

    /// <summary>
    /// The line closes the lap in progress on the loop data: its mini-sectors wait for the
    /// classification's lap (or go onto it when it is already there) and a new lap begins.
    /// </summary>
    private void CloseLap(CompetitorState car, double lineTod)
    {
        if (lineTod <= 0) return;
        // The lap in progress on the loop data; a line crossing reported twice closes it once.
        double start = car.CurLapStart;
        if (start > 0 && lineTod <= start + 1.0) return;
        var segs = new double?[loopCount];
        for (int i = 0; i < loopCount; i++) segs[i] = car.CurSegs.GetValueOrDefault(i);
        // Complete when the lap had a start and every live segment was timed.
        bool complete = start > 0 && completedLoopIndexes.All(i => i < segs.Length && segs[i].HasValue);
        ApplyMicroSectors(car, segs, lineTod);
        var last = car.Laps.Count > 0 ? car.Laps[^1] : null;
        if (last is not null && last.Micro is null && Math.Abs(last.TodEnd - lineTod) < 2.0)
            AttachMicroSectors(car, last, segs, complete);
        else
            car.PendingMicro = new SegmentRun { Segs = segs, Complete = complete, End = lineTod };
        car.ClosedInt1Tod = car.CurInt1Tod;
        car.ClosedInt2Tod = car.CurInt2Tod;
        car.CurInt1Tod = null;
        car.CurInt2Tod = null;
        car.CurLineTod = lineTod;
        car.CurLapStart = lineTod;
        car.CurSegs.Clear();
        car.CurCross.Clear();
        car.CurLoopTod.Clear();
        car.CurPositions.Clear();
    }

    /// <summary>Gives a closed lap its mini-sector times and lowers the car's and the field's
    /// mini-sector bests with a clean, complete lap.</summary>
    private void AttachMicroSectors(CompetitorState car, CompetitorLap lap, double?[] segs, bool complete)
    {
        lap.Micro = segs;
        lap.MicroComplete = complete;
        microCount++;
        NoteMicroBests(car, lap);
        ValidateMicroSectors(car, lap);
        CheckLapOrder(car, lap);
    }

    /// <summary>
    /// Checks a lap record against the loop crossings that framed it: the lap time and the three
    /// sectors as the line and intermediate loops timed them ("ours") against the figures
    /// Natsoft sent. Only a lap whose start and end line crossings were both seen is checked;
    /// each differing field (or one present on a single side) joins the log.
    /// </summary>
    private void CheckLapOrder(CompetitorState car, CompetitorLap lap)
    {
        if (!car.LoopTods.TryGetValue(0, out var line)) return;
        double? start = NearestTod(line, lap.TodStart), end = NearestTod(line, lap.TodEnd);
        if (start is not double from || end is not double to || to <= from) return;
        checkedCount++;
        double? int1 = trackInfo?.PosInt1 is int i1 && i1 > 0 ? LoopTodIn(car, i1, from, to) : null;
        double? int2 = trackInfo?.PosInt2 is int i2 && i2 > 0 ? LoopTodIn(car, i2, from, to) : null;
        var fields = new (string Field, bool Timed, double? Ours, double? Natsoft)[]
        {
            ("lap", true, to - from, lap.TimeDerived ? null : lap.Time),
            ("s1", trackInfo?.PosInt1 > 0, int1 - from, lap.SectorDerived[0] ? null : lap.S1),
            ("s2", trackInfo?.PosInt1 > 0 && trackInfo?.PosInt2 > 0, int2 - int1, lap.SectorDerived[1] ? null : lap.S2),
            ("s3", trackInfo?.PosInt2 > 0, to - int2, lap.SectorDerived[2] ? null : lap.S3),
        };
        bool differed = false;
        foreach (var (field, timed, ours, natsoft) in fields)
        {
            if (!timed || ours is null && natsoft is null) continue;
            if (ours is double a && natsoft is double b && Math.Abs(a - b) <= 0.0005) continue;
            differed = true;
            OrderLog.Add(new OrderDiscrepancyView
            {
                Tod = lap.TodEnd, Car = car.Number, Lap = lap.Lap, Field = field,
                Ours = ours is double o ? TimingMath.RoundToDecimals(o, 4) : null, Natsoft = natsoft,
            });
            // Only the latest entries are kept; the count keeps counting.
            if (OrderLog.Count > 50) OrderLog.RemoveAt(0);
        }
        if (differed) discrepancyCount++;
    }

    /// <summary>The crossing in <paramref name="tods"/> within a second of <paramref name="tod"/>.</summary>
    private static double? NearestTod(List<double> tods, double tod) =>
        tod <= 0 ? null : tods.Where(t => Math.Abs(t - tod) <= 1.0).Select(t => (double?)t).FirstOrDefault();

    private static double? LoopTodIn(CompetitorState car, int loopId, double from, double to) =>
        car.LoopTods.TryGetValue(loopId, out var tods) ? tods.Where(t => t > from && t < to).Select(t => (double?)t).LastOrDefault() : null;

    private void NoteMicroBests(CompetitorState car, CompetitorLap lap)
    {
        if (lap.Micro is null || !lap.MicroComplete || lap.Invalid || lap.OutLap || lap.InLap || lap.Sc || lap.Red) return;
        if (car.MicroBest.Length != loopCount) car.MicroBest = new double[loopCount];
        for (int i = 0; i < lap.Micro.Length && i < loopCount; i++)
        {
            if (lap.Micro[i] is not double v || v <= 0) continue;
            if (car.MicroBest[i] == 0 || v < car.MicroBest[i]) car.MicroBest[i] = v;
            if (i < loopBest.Length && (loopBest[i] == 0 || v < loopBest[i])) loopBest[i] = v;
        }
    }

    /// <summary>Recomputes every mini-sector best from the laps.</summary>
    private void ResetBestMicros()
    {
        loopBest = new double[loopCount];
        foreach (var car in cars)
        {
            car.MicroBest = new double[loopCount];
            foreach (var lap in car.Laps) NoteMicroBests(car, lap);
        }
    }

    /// <summary>The last step of closing a lap: the provisional sectors of that lap are checked
    /// against the official ones.</summary>
    private void FinalizeLap(CompetitorState car, CompetitorLap lap)
    {
        if (carTimings.TryGetValue(car, out var timing))
            ValidateProvisionalSectors(car, timing, lap);
        cachedSnapshot = null;
    }

    private void UpdateFastestLap(CompetitorState car, SeedTime seed)
    {
        if (seed is null || seed.Time <= 0) return;
        if (RefSpeed == 0 || seed.Time < RefSpeed)
        {
            RefSpeed = seed.Time;
            sessionBestNumber = car.Number;
            sessionBestLap = seed.Lap;
        }
    }

    /// <summary>The best time shown for a car: its best clean lap, or the feed's fastest when that
    /// is quicker (a lap set before capture).</summary>
    private (double Time, int Lap, bool FeedReported) ResolveWitnessedTime(CompetitorState car, CompetitorLap? best)
    {
        if (car.Seed is { } seed && seed.Time > 0 && (best is null || seed.Time < best.TimeValue - TodTolerance))
            return (seed.Time, seed.Lap, true);
        return best is null ? (0, 0, false) : (best.TimeValue, best.Lap, false);
    }

    // ---------------- finalize and reset ----------------

    private bool ChangedSinceFinal => finalHeld && currentEventKey != finalEventKey;

    /// <summary>The text of everything a final snapshot reports per car.</summary>
    private string currentEventKey => BuildSnapshotText();

    /// <summary>
    /// Finalizes the active session once: the final snapshot is kept, recorded as an own
    /// qualifying source, its history entry stamped and the handlers called.
    /// </summary>
    private bool TryFinalize()
    {
        if (!isActive || PointsFinalised) return false;
        PointsFinalised = true;
        if (ProvisionalUpdates == 0) ProvisionalUpdates = currentTod;
        FeedVersion++;
        cachedSnapshot = null;
        Refresh();
        var snapshot = Snapshot();
        finalSnapshot = snapshot;
        finalEventKey = currentEventKey;
        LastFinalWasUpdate = false;
        ApplyQualifyingSnapshot(snapshot);
        var hi = sessionHistory.FindLastIndex(IsMatchingSession);
        if (hi >= 0) sessionHistory[hi] = sessionHistory[hi] with { Ended = ProvisionalUpdates };
        sessionFinalizedHandlers?.Invoke(snapshot);
        return true;
    }

    /// <summary>Clears all per-session state; settings, learned pace, history and qualifying
    /// sources stay.</summary>
    private void ResetState()
    {
        ResetRaceStart();
        eventInfo = null;
        trackInfo = null;
        meetingInfo = null;
        categories = new();
        classDescriptions = new(StringComparer.Ordinal);
        cars = new();
        carsByNumber = new(StringComparer.Ordinal);
        entriesByCompId = new(StringComparer.Ordinal);
        entriesByTransmitter = new(StringComparer.Ordinal);
        gridLines = new(StringComparer.Ordinal);
        trackLoops = new();
        loopCount = 1;
        liveLoopFlags = [];
        loopCounters = [];
        loopBest = new double[1];
        passTypeLoops = new(StringComparer.Ordinal) { ["1"] = 0 };
        int1SegIndex = 0;
        int2SegIndex = 0;
        RebuildCompletedLoops();
        ResetPoleSides();
        RaceStatus = "";
        flagSubStatus = "";
        LiveUpdates = 0;
        ProvisionalUpdates = 0;
        PointsFinalised = false;
        clock = new();
        clockTod = 0;
        flagEntries = new();
        safetyCarPeriods = new();
        redFlagPeriods = new();
        messageEntries = new();
        cautionStamp++;
        finalSnapshot = null;
        finalEventKey = "";
        lastFinalUpdate = false;
        lapCount = 0;
        correctionCount = 0;
        RefSpeed = 0;
        sessionBestNumber = "";
        sessionBestLap = 0;
        ResetPaceHistory();
        FocusCar = null;
        hasLastPass = false;
        holdGroups = new();
        activeHoldIndex = 0;
        cachedStates = null;
        cachedGrid = (-1, -1, null);
        CachedVersion = -1;
        engineSnapshot = null;
        ResetTimingState();
        ResetTrackLimits();
        toGoViews = new();
        toGoCounts = new();
        estimatesByCompetitor = new();
        assumptionsByCar = null;
        toGoOverrideValues = new(StringComparer.Ordinal);
        toGoOverrideViews = new(StringComparer.Ordinal);
        leader = ClockState.Empty;
        sessionMode = "";
        flagTod = null;
        startSeconds = null;
        pitCache = new();
        lapStatsCache = new();
        fieldEstimateCache = new(StringComparer.Ordinal);
        segmentCache = new();
        PointsBaseline = new();
        ResetPoints();
    }

    /// <summary>A new session's header: it joins the history (once per key).</summary>
    private void NoteSessionStart()
    {
        var key = SessionKey;
        if (key.Length == 0 || sessionHistory.Count > 0 && sessionHistory[^1].Key == key) return;
        sessionHistory.Add(new SessionHistoryEntry
        {
            Key = key, Code = EventCode, Series = EventSeries,
            Description = eventInfo?.Description1 ?? "", Type = SessionType,
        });
    }

    // ---------------- session facts ----------------

    private bool IsRace => eventInfo?.Type == "Race";
    private int? PitEntryMetres => trackInfo?.PitEntry?.FromMainMetres;
    private int? PitMainMetres => trackInfo?.PitMain?.FromMainMetres;
    private int? PitExitMetres => trackInfo?.PitExit?.FromMainMetres;
    private string SessionType => eventInfo?.Type ?? "";
    private string EventCode => eventInfo?.Code ?? "";
    private string EventSeries => eventInfo?.Series ?? "";

    /// <summary>Learned pace is kept apart for races and for other sessions.</summary>
    private string MemoryKey => IsRace ? "race" : "practice";
    private string MemoryOtherKey => IsRace ? "practice" : "race";

    /// <summary>The team's cars for this session: the scope's answer, else the roster.</summary>
    private IReadOnlyList<string> ResolveTeamCars(SessionInfo session) =>
        teamScope is null ? teamCars : teamScope(session, teamCars) ?? teamCars;

    /// <summary>A car has taken the chequered flag once it closed a lap at or after the flag.</summary>
    private bool HasTakenCheckeredFlag(CompetitorState car) =>
        IsRace && ProvisionalUpdates > 0 && car.Laps.Count > 0 && car.Laps[^1].TodEnd >= ProvisionalUpdates - TodTolerance;

    /// <summary>A car is out by the owner's word, else once the engine marked it out.</summary>
    private static bool IsOut(CompetitorState car, bool inPit) => car.OutManual ?? car.OutTod.HasValue;

    /// <summary>A race car that has neither a lap nor left the grid yet.</summary>
    private bool IsOnGrid(CompetitorState car) => IsRace && car.LastLapNo == 0 && car.LeftGridTod is null;

    /// <summary>A car still within its expected section time is reachable.</summary>
    private bool IsReachable(CompetitorState car) => car.PaceT > 0 && !car.PaceNoBlock;

    /// <summary>The start of the car's lap in progress (its last line crossing).</summary>
    private static double CurrentTod(CompetitorState car) =>
        Math.Max(car.CurLapStart, car.Laps.Count > 0 ? car.Laps[^1].TodEnd : 0);

    private static double? PositiveOrNull(double? value) => value is double v && v > 0 ? v : null;

    private static double RoundTo(double value, int digits) => TimingMath.RoundToDecimals(value, digits);

    private static double? TodInLap(double? tod, double start, double end) => ValueBetween(tod, start, end);

    private static string DescribeUncapturedLaps(int laps) =>
        laps == 1 ? "1 lap before timing was captured" : $"{laps} laps before timing was captured";

    private double? RobustEstimate(bool outLap, ref ScanState scan) => MedianRecentDuration(outLap, ref scan);

    /// <summary>The distance from one point to another along a lap of <paramref name="len"/> metres.</summary>
    private static double Phase(double from, double to, double len)
    {
        var extent = new Extent { len = len };
        return ForwardDistance(from, to, ref extent);
    }

    /// <summary>The per-segment values of a loopCount-sized array joined over the live loops:
    /// one value per timed segment, null where a part is missing.</summary>
    private double?[]? ProjectSegments(double?[]? raw)
    {
        if (raw is null) return null;
        if (!segmentsPending) return [];
        var result = new double?[completedLoopIndexes.Length];
        int from = 0;
        for (int k = 0; k < completedLoopIndexes.Length; k++)
        {
            int to = completedLoopIndexes[k];
            double? sum = 0;
            for (int i = from; i <= to; i++) sum = i < raw.Length ? sum + raw[i] : null;
            result[k] = sum is double s ? TimingMath.RoundToDecimals(s, 4) : null;
            from = to + 1;
        }
        return result;
    }

    private double[] ProjectValues(double[] raw) =>
        ProjectSegments(raw.Select(v => v > 0 ? v : (double?)null).ToArray())!.Select(v => v ?? 0).ToArray();

    /// <summary>Live sector times of the lap in progress, from the intermediate loops.</summary>
    private double?[] ComputeLiveDeltas(CompetitorState car)
    {
        double start = CurrentTod(car);
        double? int1 = TodInLap(car.CurInt1Tod, start, double.MaxValue);
        double? int2 = TodInLap(car.CurInt2Tod, start, double.MaxValue);
        double? s1 = start > 0 && int1 is double a ? TimingMath.RoundToDecimals(a - start, 4) : null;
        double? s2 = int1 is double b && int2 is double c && c > b ? TimingMath.RoundToDecimals(c - b, 4) : null;
        return [s1, s2, null];
    }

    private FlagEntry CopyFlagEntry(FlagEntry entry) => WithWallClock(entry);

    private MessageEntry CopyMessageEntry(MessageEntry entry) => WithWallClock(entry);

    /// <summary>A time of day on the session's scheduled date as an ISO timestamp, or "".</summary>
    private string ToIsoTimestamp(double tod)
    {
        var text = eventInfo?.ScheduledDate ?? "";
        if (tod <= 0 || !DateTime.TryParseExact(text, ["yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "yyyyMMdd"],
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
            return "";
        return date.AddSeconds(tod >= 172_800 ? tod % 86400 : tod).ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static bool IsCarPointed(CompetitorState car) =>
        car.Detail.PointsMeeting.HasValue || car.Detail.LivePointsMeeting.HasValue;

    private static PointsDriverView WithPointsDriverPosition(PointsDriverView v, DriverSortKey r) =>
        v with
        {
            Pos = r.Pos, DeltaPos = v.PosBefore - r.Pos,
            ClassPos = r.ClassPos, ClassDeltaPos = v.ClassPosBefore - r.ClassPos,
            ClassGapAhead = r.GapAhead, ClassGapBehind = r.GapBehind,
        };

    private static string? ApplyClassificationChecks(CrossingPoint at) =>
        at.Loop.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private OrderDiscrepanciesView BuildDiscrepancyView() => new()
    {
        Checked = checkedCount,
        Count = discrepancyCount,
        Recent = new ListSnapshot<OrderDiscrepancyView>(OrderLog.ToList()),
    };

    /// <summary>The race grid of this qualifying session: the second-fastest grid when the
    /// category has one, else its first.</summary>
    private SessionGridView? BuildSessionGrid(List<GridView>? grids)
    {
        if (grids is null && IsRace) return BuildRaceGrid();
        var grid = grids?.FirstOrDefault(g => g.Rule == "second-fastest") ?? grids?.FirstOrDefault();
        if (grid is null) return null;
        return new SessionGridView
        {
            Source = "this_session",
            PoleSide = PoleSide ?? "",
            Race = grid.Race,
            Qualifying = new GridQualifyingView
            {
                Key = SessionKey, Code = EventCode, Description = eventInfo?.Description1 ?? "",
                Race = grid.Race, Rule = grid.Rule, Origin = "this_run", Partial = grid.Partial,
            },
            Slots = grid.Rows.Select(r => new GridSlotView
            {
                Slot = r.Pos, Car = r.Car,
                Driver = carsByNumber.TryGetValue(r.Car, out var c) ? c.FirstDriverName : "",
                Abbrev = c?.FirstDriverAbbrev ?? "", Class = c?.Class ?? "",
                QualTime = r.Time, QualLap = r.Lap, QualGap = r.Gap, GapToP1 = r.GapToP1,
                Note = r.Note, Partial = r.Partial,
            }).ToList(),
        };
    }

    /// <summary>
    /// A race's grid: Natsoft's grid where the feed carried one ("natsoft"), each slot beside the
    /// slot the category's qualifying grid for this race predicts; else that predicted grid alone
    /// ("qualifying"). The qualifying grid comes from the latest qualifying session of this
    /// series and meeting (run here or stored) that has a grid named for this race.
    /// </summary>
    private SessionGridView? BuildRaceGrid()
    {
        var (source, grid) = FindRaceQualifying();
        if (gridLines.Count == 0 && grid is null) return null;
        var rows = grid?.Rows.GroupBy(r => r.Car, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal)
            ?? new Dictionary<string, GridRowView>(StringComparer.Ordinal);
        bool natsoft = gridLines.Count > 0;
        var slotted = natsoft
            ? gridLines.Where(g => entriesByCompId.ContainsKey(g.Key)).OrderBy(g => g.Value).Select(g => (Car: entriesByCompId[g.Key], Slot: g.Value)).ToList()
            : grid!.Rows.Where(r => carsByNumber.ContainsKey(r.Car)).Select(r => (Car: carsByNumber[r.Car], Slot: r.Pos)).ToList();
        var onGrid = slotted.Select(s => s.Car).ToHashSet();
        GridSlotView SlotOf(CompetitorState car, int? slot)
        {
            var row = rows.GetValueOrDefault(car.Number);
            return new GridSlotView
            {
                Slot = slot, Car = car.Number, Driver = car.FirstDriverName, Abbrev = car.FirstDriverAbbrev, Class = car.Class,
                QualTime = row?.Time, QualLap = row?.Lap, QualGap = row?.Gap, GapToP1 = row?.GapToP1,
                PredictedSlot = natsoft ? row?.Pos : null,
                Differs = natsoft && row is not null ? row.Pos != slot : null,
                Note = row?.Note ?? "", Partial = row?.Partial ?? false,
            };
        }
        return new SessionGridView
        {
            Source = natsoft ? "natsoft" : "qualifying",
            PoleSide = PoleSide ?? "",
            Race = grid?.Race ?? eventInfo?.Description1 ?? "",
            Qualifying = source is null || grid is null ? null! : new GridQualifyingView
            {
                Key = source.Key, Code = source.Code, Description = source.Description,
                Race = grid.Race, Rule = grid.Rule, Origin = source.Origin, Partial = grid.Partial,
            },
            Slots = slotted.Select(s => SlotOf(s.Car, s.Slot)).ToList(),
            NotOnGrid = cars.Where(c => !onGrid.Contains(c)).OrderBy(c => rows.GetValueOrDefault(c.Number)?.Pos ?? int.MaxValue)
                .ThenBy(c => c.Number.Length).ThenBy(c => c.Number, StringComparer.Ordinal).Select(c => SlotOf(c, null)).ToList(),
        };
    }

    /// <summary>The qualifying session of this series and meeting, among those run here and the
    /// stored ones, with a grid named for this race (by description or code); the latest wins,
    /// a run here before its stored copy. The category's qualifying session, when it names one,
    /// narrows the choice.</summary>
    private (QualifyingSource? Source, GridView? Grid) FindRaceQualifying()
    {
        var named = FindCategory()?.Rule.QualifyingSession;
        string meetingDescription = meetingInfo?.Description ?? "", meetingDate = meetingInfo?.Date ?? "";
        var candidates = ownQualifying.Concat(liveSources)
            .Where(q => string.Equals(q.Series, EventSeries, StringComparison.OrdinalIgnoreCase)
                && q.MeetingDescription == meetingDescription && q.MeetingDate == meetingDate
                && (named is null || named.Matches(q.ReportCode, q.Code, q.Description)))
            .Select((q, i) => (Source: q, Order: i, Grid: q.Grids.FirstOrDefault(IsThisRace)))
            .Where(x => x.Grid is not null)
            .OrderByDescending(x => x.Source.EndedFull).ThenBy(x => x.Order)
            .FirstOrDefault();
        return (candidates.Source, candidates.Grid);
    }

    private bool IsThisRace(GridView grid)
    {
        var race = grid.Race.Trim();
        if (race.Length == 0 || eventInfo is null) return false;
        return string.Equals(race, eventInfo.ReportCode, StringComparison.OrdinalIgnoreCase)
            || string.Equals(race, EventCode, StringComparison.OrdinalIgnoreCase)
            || System.Text.RegularExpressions.Regex.IsMatch(eventInfo.Description1 ?? "",
                @"(?<![\w])" + System.Text.RegularExpressions.Regex.Escape(race) + @"(?![\w])",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    // ---------------- track limits ----------------

    /// <summary>
    /// Applies a row's running count of one kind of track-limit hit: a higher count records the
    /// new hits (located at a crossing where one is known), a lower count removes the latest
    /// ones. The first count seen covers hits before capture. True when anything changed.
    /// </summary>
    private bool RecordLimit(CompetitorState car, RecordKind kind, bool? rowFlag, int? rowCount,
        ref int? count, ref bool? flag, ref int uncaptured, double sim,
        Dictionary<int, int> byLoop, IReadOnlyDictionary<int, int>? rowByLoop)
    {
        bool changed = false;
        if (rowCount is int now)
        {
            if (count is not int before)
            {
                uncaptured = now;
                changed = now > 0;
            }
            else if (now > before)
            {
                for (int n = before + 1; n <= now; n++) RecordLimitHit(car, kind, n, sim);
                changed = true;
            }
            else if (now < before)
            {
                if (rowByLoop is not null)
                {
                    var gone = rowByLoop.Keys.Union(byLoop.Keys)
                        .ToDictionary(k => k, k => byLoop.GetValueOrDefault(k) - rowByLoop.GetValueOrDefault(k));
                    foreach (var k in gone.Where(kv => kv.Value <= 0).Select(kv => kv.Key).ToList()) gone.Remove(k);
                    RemoveLimitsByCounts(car, kind, gone, ref uncaptured);
                }
                else
                    RemoveLatestLimits(car, kind, before - now, ref uncaptured);
                changed = true;
            }
            count = now;
        }
        if (rowByLoop is not null)
        {
            byLoop.Clear();
            foreach (var (k, v) in rowByLoop) byLoop[k] = v;
        }
        if (rowFlag is bool f && f != flag)
        {
            flag = f;
            changed = true;
        }
        return changed;
    }

    // ---------------- standings ----------------

    private StandingsSnapshot GetSnapshot() => cachedSnapshot ??= engineSnapshot ?? BuildEngineSnapshot();

    /// <summary>
    /// The running order of the cars in the session (live position, else classified), with gaps
    /// taken at the latest common loop crossing (the feed's gaps where there is none), and each
    /// car's neighbours on the road.
    /// </summary>
    private StandingsSnapshot BuildEngineSnapshot()
    {
        var snap = new StandingsSnapshot();
        var order = cars.Where(c => c.InSession)
            .OrderBy(c => EffectivePos(c) > 0 ? EffectivePos(c) : int.MaxValue)
            .ThenBy(c => c.Number, StringComparer.Ordinal).ToList();
        CompetitorState? first = order.FirstOrDefault(c => EffectivePos(c) > 0);
        for (int i = 0; i < order.Count; i++)
        {
            var car = order[i];
            var row = new StandingRow
            {
                Pos = EffectivePos(car) > 0 ? i + 1 : null,
                Official = car.LivePos <= 0 || car.LivePos == car.Pos,
                Tag = car.PosStatus.Length > 0 ? car.PosStatus : null,
            };
            if (row.Pos is int p && p > 1 && first is not null)
            {
                var ahead = order[i - 1];
                if (IsRace)
                {
                    var gap = GapToCarAhead(car, first);
                    var interval = GapToCarAhead(car, ahead);
                    row.Gap = gap.Time ?? car.Detail.GapLeadTime;
                    row.GapLaps = gap.Time.HasValue ? gap.Laps : car.Detail.GapLeadLaps;
                    row.IntervalSeconds = interval.Time ?? car.Detail.GapNextTime;
                    row.IntLaps = interval.Time.HasValue ? interval.Laps : car.Detail.GapNextLaps;
                    row.LapsDown = first.LastLapNo - car.LastLapNo;
                }
                else
                {
                    double? best = BestOf(car), lead = BestOf(first), next = BestOf(ahead);
                    row.Gap = best is double b && lead is double l ? TimingMath.RoundToDecimals(b - l, 4) : null;
                    row.IntervalSeconds = best is double b2 && next is double n ? TimingMath.RoundToDecimals(b2 - n, 4) : null;
                }
            }
            snap.Rows[car] = row;
        }
        // Road order: position along the lap, furthest first.
        double trackMetres = TrackMetres;
        var loopOrder = new Dictionary<int, int> { [0] = 0 };
        for (int k = 0; k < trackLoops.Count; k++) loopOrder[trackLoops[k].Id] = k + 1;
        var road = order.Select(c => (Car: c, At: ResolvePosition(c)))
            .Where(x => x.At.HasValue)
            .OrderByDescending(x => RoadDistanceOf(x.At!.Value, loopOrder, trackMetres))
            .ThenBy(x => x.At!.Value.Tod)
            .Select(x => x.Car).ToList();
        for (int i = 0; i < road.Count; i++)
        {
            var row = snap.Rows[road[i]];
            row.RoadRank = i + 1;
            if (road.Count < 2) continue;
            var ahead = road[(i - 1 + road.Count) % road.Count];
            var behind = road[(i + 1) % road.Count];
            row.RoadAhead = BuildNeighbourView(ahead, GapToCarAhead(road[i], ahead));
            row.RoadBehind = BuildNeighbourView(behind, GapToCarAhead(behind, road[i]));
        }
        AssignRoadNeighbours(snap.Rows, road);
        return snap;
    }

    private static double? BestOf(CompetitorState car)
    {
        double best = 0;
        foreach (var lap in car.Laps)
            if (IsCleanLap(lap) && (best == 0 || lap.TimeValue < best)) best = lap.TimeValue;
        if (car.Seed is { } seed && seed.Time > 0 && (best == 0 || seed.Time < best)) best = seed.Time;
        return best > 0 ? best : null;
    }

    /// <summary>
    /// The time between <paramref name="ahead"/> and <paramref name="car"/> at the loop the car
    /// crossed last (the car ahead's latest crossing of that loop before the car's), and how many
    /// laps the car ahead had gained by then.
    /// </summary>
    private GapResult GapToCarAhead(CompetitorState car, CompetitorState ahead)
    {
        if (!carTimings.TryGetValue(car, out var mine) || mine.History.Count == 0 || !carTimings.TryGetValue(ahead, out var theirs))
            return new GapResult(null, 0, null);
        var at = mine.History[^1];
        // A crossing from before the car's lap in progress no longer tells where it is.
        if (at.TimeOfDay < CurrentTod(car) - 1.0) return new GapResult(null, 0, null);
        for (int i = theirs.History.Count - 1; i >= 0; i--)
        {
            var p = theirs.History[i];
            if (p.Loop != at.Loop || p.TimeOfDay > at.TimeOfDay) continue;
            int laps = Math.Max(0, LapsAt(ahead, at.TimeOfDay) - LapsAt(car, at.TimeOfDay));
            return new GapResult(TimingMath.RoundToDecimals(at.TimeOfDay - p.TimeOfDay, 3), laps, at);
        }
        return new GapResult(null, 0, null);
    }

    private static int LapsAt(CompetitorState car, double tod) =>
        car.LastLapNo - car.Laps.Count(l => l.TodEnd > tod + 0.5);
}

public sealed partial class TimingEngine
{
    /// <summary>A car's provisional (loop-timed) sectors and mini-sectors of the lap in progress,
    /// and its recent loop crossings.</summary>
    private sealed class ProvisionalLap
    {
        public double?[]? ProvMicro { get; set; }
        public double?[] ProvSect { get; set; } = new double?[2];
        public double ProvStart { get; set; }
        public bool ProvRaceLap1 { get; set; }
        public bool ProvMicroExcluded { get; set; }
        public List<CrossingPoint> History { get; set; } = new();
    }

    /// <summary>One loop crossing: the loop id and its time of day.</summary>
    private readonly record struct CrossingPoint(double TimeOfDay, int Loop);

    /// <summary>A car's row in the running order built from loop crossings.</summary>
    private sealed class StandingRow
    {
        public int? Pos { get; set; }
        public double? Gap { get; set; }
        public int? GapLaps { get; set; }
        public double? IntervalSeconds { get; set; }
        public int? IntLaps { get; set; }
        public int LapsDown { get; set; }
        public bool Official { get; set; }
        public string? Tag { get; set; }
        public int? RoadRank { get; set; }
        public RoadNeighbourView? RoadAhead { get; set; }
        public RoadNeighbourView? RoadBehind { get; set; }
        public RoadNeighbourView? RoadAheadOnTrack { get; set; }
        public RoadNeighbourView? RoadBehindOnTrack { get; set; }
    }

    private sealed class StandingsSnapshot
    {
        public Dictionary<CompetitorState, StandingRow> Rows { get; } = new();
    }

    private struct ScanState
    {
        public TimingEngine engine;
        public double now;
        public int classIndex;
        public List<LapRecord> list;
    }

    private struct Extent
    {
        public double len;
    }

    /// <summary>The track-limit hit being placed and the position its search starts from.</summary>
    private sealed class ResolveContext
    {
        public TimingRow entry = null!;
        public TimingEngine engine = null!;
        public double from;
        public int? sector;

        public bool MatchesKind(DetectionLoop loop) => loop.Kind == LimitKindKey(entry.Kind);

        public int? ResolveSector(DetectionLoop loop) =>
            loop.D is double metres ? engine.GetSectorAtDistance(metres) : null;

        public string ResolveLabel(DetectionLoop loop) => engine.GetTurnName(entry.Kind, loop);

        public bool MatchesSector(DetectionLoop loop) => ResolveSector(loop) == sector;

        public string ResolveTag(DetectionLoop loop) => engine.GetTurnName(entry.Kind, loop);
    }

    /// <summary>The span from the hit's anchor loop to the next loop on the track (metres).</summary>
    private sealed class BetweenLoopsContext
    {
        public ResolveContext startContext = null!;
        public double toSeconds;

        public bool IsWithinRange(DetectionLoop loop) =>
            loop.D is double metres && metres >= startContext.from && metres <= toSeconds;
    }

    private sealed class LapFilter
    {
        public RecordKind kind;
        public int? only;
        public List<TimingRow> gone = null!;
    }

    private sealed class LapMatcher
    {
        public LapFilter filter = null!;
        public int lapId;

        /// <summary>A hit of the filter's kind on this loop (an unlocated hit counts for the only
        /// loop of its kind) that is not already chosen for removal.</summary>
        public bool MatchesLap(TimingRow row) =>
            row.Kind == filter.kind && !filter.gone.Contains(row)
            && (row.LoopId == lapId || row.LoopId is null && filter.only == lapId);
    }
}

/// <summary>A read-only list over a list the engine built and no longer changes.</summary>
public sealed class ListSnapshot<T> : ReadOnlyCollection<T>
{
    public ListSnapshot(List<T> list) : base(list) { }
}

/// <summary>A read-only list over an array the engine built and no longer changes.</summary>
public sealed class ArrayReadOnlyList<T> : ReadOnlyCollection<T>
{
    public ArrayReadOnlyList(T[] array) : base(array) { }
}

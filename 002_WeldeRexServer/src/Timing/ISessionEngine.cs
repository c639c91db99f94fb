using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using WeldeRex.Engine;
using WeldeRex.Engine.State;

namespace WeldeRex.Server.Timing;

/// <summary>
/// What <see cref="SessionHub"/> needs from an engine: folding events, reading the snapshot
/// and the owner setters (history restore/replay, team scope, Stopped patch). Implemented by
/// <see cref="TimingEngineAdapter"/> (over <see cref="TimingEngine"/>).
/// </summary>
public interface ISessionEngine
{
    /// <inheritdoc cref="TimingEngine.Version"/>
    long Version { get; }

    /// <inheritdoc cref="TimingEngine.SessionActive"/>
    bool SessionActive { get; }

    /// <inheritdoc cref="TimingEngine.Finalized"/>
    bool Finalized { get; }

    /// <inheritdoc cref="TimingEngine.LastFinalWasUpdate"/>
    /// <remarks>Default <see langword="false"/> so engines that never run an update run keep
    /// their save-every-final behaviour.</remarks>
    bool LastFinalWasUpdate => false;

    /// <inheritdoc cref="TimingEngine.SessionKey"/>
    string? SessionKey { get; }

    /// <inheritdoc cref="TimingEngine.SessionFinalized"/>
    event Action<SessionSnapshot>? SessionFinalized;

    /// <inheritdoc cref="TimingEngine.Apply"/>
    void Apply(TimingEvent timingEvent);

    /// <inheritdoc cref="TimingEngine.Snapshot"/>
    SessionSnapshot Snapshot();

    /// <inheritdoc cref="TimingEngine.GetCar"/>
    CarView? GetCar(string number);

    /// <inheritdoc cref="TimingEngine.SetTeam"/>
    void SetTeam(string? name, IEnumerable<string>? cars);

    /// <summary>
    /// The narrowest team: hands each session to <paramref name="scope"/> (its info, plus the
    /// roster for that session's own key) and takes back the numbers to enforce - an empty list
    /// means that one runs without a team. No-op on engines that don't enforce a team.
    /// </summary>
    void SetTeamScope(Func<SessionInfo, IReadOnlyList<string>, IReadOnlyList<string>>? scope) { }

    /// <inheritdoc cref="TimingEngine.FinalizeNow"/>
    void FinalizeNow();

    /// <inheritdoc cref="TimingEngine.Reset"/>
    void Reset();

    /// <inheritdoc cref="TimingEngine.SetStoppedAfter"/>
    void SetStoppedAfter(double seconds) { }

    /// <summary>
    /// Replaces the session's category buckets (CAT-001). Default no-op so an engine without category
    /// rules keeps its single bucket.
    /// </summary>
    void SetCategories(IReadOnlyList<CategoryRule> rules) { }

    /// <inheritdoc cref="TimingEngine.SetKerbHopsInvalidate"/>
    void SetKerbHopsInvalidate(bool on) { }

    /// <inheritdoc cref="TimingEngine.SetDetectionLoops"/>
    bool SetDetectionLoops(IReadOnlyList<DetectionLoop> loops) => false;

    /// <inheritdoc cref="TimingEngine.SetPaceMemory"/>
    bool SetPaceMemory(string? trackCode, IReadOnlyDictionary<string, IReadOnlyDictionary<double, double>>? pace,
        IReadOnlyDictionary<string, (double? Sprint, double? Clean)>? sc = null) => false;

    /// <inheritdoc cref="TimingEngine.LearnedSc"/>
    IReadOnlyDictionary<string, (double? Sprint, double? Clean)> LearnedSc() => new Dictionary<string, (double? Sprint, double? Clean)>();

    /// <inheritdoc cref="TimingEngine.SetPitSpeed"/>
    void SetPitSpeed(double? kmh) { }

    /// <inheritdoc cref="TimingEngine.SetPitLength"/>
    void SetPitLength(double? metres) { }

    /// <inheritdoc cref="TimingEngine.SetMeasuredPitSpeed"/>
    bool SetMeasuredPitSpeed(double? kmh) => false;

    /// <inheritdoc cref="TimingEngine.SetPlusOneLaps"/>
    void SetPlusOneLaps(IReadOnlyDictionary<string, bool>? bySession) { }

    /// <inheritdoc cref="TimingEngine.LearnedPace"/>
    IReadOnlyDictionary<string, IReadOnlyDictionary<double, double>> LearnedPace() => new Dictionary<string, IReadOnlyDictionary<double, double>>();

    /// <inheritdoc cref="TimingEngine.SetCarOut"/>
    bool SetCarOut(string number, bool? isOut) => false;

    /// <inheritdoc cref="TimingEngine.SetToGoOverride(string, IReadOnlyDictionary{string, double?}, bool)"/>
    ToGoOverrideInput? SetToGoOverride(string car, IReadOnlyDictionary<string, double?>? set, bool clear) => null;

    /// <inheritdoc cref="TimingEngine.ToGoOverridesOf"/>
    ToGoOverridesView ToGoOverridesOf(string car) => new();

    /// <inheritdoc cref="TimingEngine.ScheduleToGoOverrides"/>
    void ScheduleToGoOverrides(IReadOnlyList<ToGoOverrideInput> inputs) { }

    /// <inheritdoc cref="TimingEngine.SetQualifyingSources"/>
    void SetQualifyingSources(IReadOnlyList<QualifyingSource>? sources) { }

    /// <inheritdoc cref="TimingEngine.CaptureState"/>
    bool CanCaptureState => false;

    /// <inheritdoc cref="TimingEngine.CaptureState"/>
    EngineState CaptureState(StateSharing? sharing = null) => throw new StateCopyException("this engine cannot capture its state");

    /// <inheritdoc cref="TimingEngine.RestoreState"/>
    void RestoreState(EngineState state) => throw new StateCopyException("this engine cannot restore a state");

    /// <summary>
    /// A fresh, unwired engine of the same kind with the same settings - the private side that
    /// an update run replays the file's events into. Null when this engine can't make one,
    /// which the hub treats as "no update run for this connector".
    /// </summary>
    ISessionEngine? CreatePrivate() => null;
}

/// <summary>
/// Bridges <see cref="TimingEngine"/> to <see cref="ISessionEngine"/>; every call forwards
/// 1:1.
/// </summary>
public sealed class TimingEngineAdapter : ISessionEngine
{
    /// <summary>
    /// The adapter creates and owns this engine; nothing else can reach it, so every change to its
    /// state has to pass through the members below.
    /// </summary>
    private readonly TimingEngine _engine;

    /// <summary>
    /// Each adapter builds its own engine from the options, so two adapters never share state even
    /// when they are given the same options object.
    /// </summary>
    public TimingEngineAdapter(EngineOptions options) => _engine = new TimingEngine(options);

    /// <summary>
    /// Each property reads the engine live on every access, so a value is never cached between one
    /// call and the next.
    /// </summary>
    public long Version => _engine.Version;
    public bool SessionActive => _engine.SessionActive;
    public bool Finalized => _engine.Finalized;
    /// <summary>
    /// This overrides the interface's default of false, so the hub sees the real engine's flag
    /// rather than falling back to saving every final.
    /// </summary>
    public bool LastFinalWasUpdate => _engine.LastFinalWasUpdate;
    public string? SessionKey => _engine.SessionKey;

    /// <summary>
    /// The handlers are attached straight to the inner engine's event, so a subscriber sees the
    /// engine's own snapshot and removing through the adapter removes it from the engine.
    /// </summary>
    public event Action<SessionSnapshot>? SessionFinalized
    {
        add => _engine.SessionFinalized += value;
        remove => _engine.SessionFinalized -= value;
    }

    /// <summary>
    /// Apply and Snapshot forward without locking; any ordering between folding events and reading
    /// snapshots is left to the caller.
    /// </summary>
    public void Apply(TimingEvent timingEvent) => _engine.Apply(timingEvent);
    public SessionSnapshot Snapshot() => _engine.Snapshot();
    public CarView? GetCar(string number) => _engine.GetCar(number);
    public void SetTeam(string? name, IEnumerable<string>? cars) => _engine.SetTeam(name, cars);
    /// <summary>
    /// The scope callback is passed on as it is, so the engine calls it for each session with that
    /// session's info and roster.
    /// </summary>
    public void SetTeamScope(Func<SessionInfo, IReadOnlyList<string>, IReadOnlyList<string>>? scope) => _engine.SetTeamScope(scope);
    public void FinalizeNow() => _engine.FinalizeNow();
    public void Reset() => _engine.Reset();
    public void SetStoppedAfter(double seconds) => _engine.SetStoppedAfter(seconds);
    public void SetCategories(IReadOnlyList<CategoryRule> rules) => _engine.SetCategories(rules);

    /// <summary>
    /// The setters below replace the interface's no-op or false defaults; without these overrides
    /// the hub's settings would be silently dropped, since the defaults would answer in their
    /// place.
    /// </summary>
    public void SetKerbHopsInvalidate(bool on) => _engine.SetKerbHopsInvalidate(on);
    public bool SetDetectionLoops(IReadOnlyList<DetectionLoop> loops) => _engine.SetDetectionLoops(loops);
    public bool SetPaceMemory(string? trackCode, IReadOnlyDictionary<string, IReadOnlyDictionary<double, double>>? pace, IReadOnlyDictionary<string, (double? Sprint, double? Clean)>? sc = null) => _engine.SetPaceMemory(trackCode, pace, sc);
    public IReadOnlyDictionary<string, (double? Sprint, double? Clean)> LearnedSc() => _engine.LearnedSc();
    public void SetPitSpeed(double? kmh) => _engine.SetPitSpeed(kmh);
    public void SetPitLength(double? metres) => _engine.SetPitLength(metres);
    public bool SetMeasuredPitSpeed(double? kmh) => _engine.SetMeasuredPitSpeed(kmh);
    public void SetPlusOneLaps(IReadOnlyDictionary<string, bool>? bySession) => _engine.SetPlusOneLaps(bySession);
    public IReadOnlyDictionary<string, IReadOnlyDictionary<double, double>> LearnedPace() => _engine.LearnedPace();
    public bool SetCarOut(string number, bool? isOut) => _engine.SetCarOut(number, isOut);
    public ToGoOverrideInput? SetToGoOverride(string car, IReadOnlyDictionary<string, double?>? set, bool clear) => _engine.SetToGoOverride(car, set, clear);
    /// <summary>
    /// Scheduling takes the inputs that SetToGoOverride returns, so this pair forwards them
    /// unchanged to keep that round trip on the one engine.
    /// </summary>
    public void ScheduleToGoOverrides(IReadOnlyList<ToGoOverrideInput> inputs) => _engine.ScheduleToGoOverrides(inputs);
    public ToGoOverridesView ToGoOverridesOf(string car) => _engine.ToGoOverridesOf(car);
    public void SetQualifyingSources(IReadOnlyList<QualifyingSource>? sources) => _engine.SetQualifyingSources(sources);

    /// <inheritdoc cref="TimingEngine.CaptureState"/>
    public bool CanCaptureState => true;

    /// <inheritdoc cref="TimingEngine.CaptureState"/>
    public EngineState CaptureState(StateSharing? sharing = null) => _engine.CaptureState(sharing);

    /// <inheritdoc cref="TimingEngine.RestoreState"/>
    public void RestoreState(EngineState state) => _engine.RestoreState(state);

    /// <summary>The engine's <see cref="TimingEngine.PaceFallbackKmh"/> (km/h), copied onto the engine made by <see cref="CreatePrivate"/>.</summary>
    public double PaceFallbackKmh => _engine.PaceFallbackKmh;

    /// <summary>
    /// Only the pace fallback is carried over to the private engine; every other setting starts at
    /// the defaults of a fresh EngineOptions, so the hub must apply team, categories, loops and the
    /// rest again before replaying into it.
    /// </summary>
    public ISessionEngine CreatePrivate() => new TimingEngineAdapter(new EngineOptions { PaceFallbackKmh = _engine.PaceFallbackKmh });
}

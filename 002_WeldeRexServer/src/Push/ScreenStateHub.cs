namespace WeldeRex.Server.Push;

using Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Outputs;
using Relay;
using WeldeRex.Contracts;
using Contracts.State;
using System.Text.Json;
using System.Text.Json.Nodes;
using Timing;

/// <summary>
/// Produces the screen state once, at a fixed rate, and lets every screen connection share it.
///
/// One build is shared by all screens, so the number of connected screens adds almost no build cost.
///
/// Delta rule: the snapshot carries the whole state, the updates carry only the changes against the
/// previous message of the same stream (changed fields, added and replaced cars, appended laps).
/// The order of the channel gives the total order of the stream. This hub is the writer of the
/// `seq` counter - one per stream, restarting with the server.
/// Proxy note: reverse proxies like nginx buffer the body by default and delay output; a public
/// deployment needs buffering switched off for the push streams.
/// </summary>
public sealed class ScreenStateHub : BackgroundService, IScreenStatePublisher
{
  public const string ProtocolVersion = "1.0";

  /// <summary>
  /// At the 100 ms build rate, 64 queued messages are about 6.4 s of backlog before a screen is
  /// dropped.
  /// </summary>
  private const int SubscriberBufferSize = 64;

  /// <summary>The rate at which the screen state is built.</summary>
  public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(100);

  /// <summary>While the timer is running, a message goes out at least this often, even without changes.</summary>
  private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);

  /// <summary>
  /// Resync of the report catalogue: the reports are rescanned every 30 s.
  /// </summary>
  private static readonly TimeSpan ReportsRescanInterval = TimeSpan.FromSeconds(30);

  private readonly TimingService _timing;
  private readonly ServerInfo _server;
  private readonly ILogger<ScreenStateHub> _log;
  private readonly object _gate = new();
  private readonly List<PushSubscription> _subscribers = new();
  private Dictionary<string, CarBaseline> _carBaselines = new(StringComparer.Ordinal);
  private string? _mapVersion;
  private string? _gridVersion;
  private string? _pointsVersion;
  private long _pushSeq;
  private long _snapshotSeq;
  /// <summary>
  /// -1 marks "nothing sent yet" for all versions and the epoch.
  /// </summary>
  private long _engineVersion = -1;
  private long _uplinkVersion = -1;
  private long _reportsVersion = -1;
  private long _epoch = -1;
  private string? _sessionKey;
  /// <summary>
  /// MinValue makes the first heartbeat due at once.
  /// </summary>
  private DateTime _lastSent = DateTime.MinValue;
  private DateTime _lastRescan = DateTime.UtcNow;
  private string? _lastError;
  private PushMessage? _cachedSnapshot;
  /// <summary>
  /// Key of the cached snapshot: push seq, engine version, state-plus-uplink version and reports
  /// version. A new broadcast or any version change forces a rebuild.
  /// </summary>
  private (long, long, long, long) _cachedIdentity = (-1, -1, -1, -1);
  private readonly UplinkStatusBoard _uplink;
  /// <summary>
  /// One id per hub instance, 12 hex characters. A restart gives a new id alongside the restarted
  /// seq.
  /// </summary>
  private readonly string _streamId = Guid.NewGuid().ToString("N")[..12];

  public ScreenStateHub(TimingService timing, ServerInfo server, ILogger<ScreenStateHub> log,
      UplinkStatusBoard? uplink = null)
  {
    _timing = timing;
    _server = server;
    _log = log;
    _uplink = uplink ?? new UplinkStatusBoard();
  }

  public string StreamId => _streamId;

  public long PushSeq { get { lock (_gate) return _pushSeq; } }
  public int SubscriberCount { get { lock (_gate) return _subscribers.Count; } }

  public PushSubscription Subscribe()
  {
    lock (_gate)
    {
      // The snapshot is written before the subscriber joins the list, and both happen under the
      // gate. No broadcast can come before it, and the empty 64-slot buffer always accepts it.
      var sub = new PushSubscription(SubscriberBufferSize, Unsubscribe);
      // The fresh snapshot of this moment, not the last broadcast: an idle stream would
      // otherwise hand a new screen minutes of old state.
      sub.Channel.Writer.TryWrite(SnapshotAtCurrentPosition());
      _subscribers.Add(sub);
      return sub;
    }
  }

  /// <summary>The current snapshot of this moment - the SSE connect of /stream serves it without joining
  /// the broadcast.</summary>
  public PushMessage CurrentSnapshot()
  {
    lock (_gate)
      // Not the last broadcast: on a quiet stream the last message may be minutes old.
      return SnapshotAtCurrentPosition();
  }

  /// <summary>
  /// Produces one step: builds the state, compares it against the previous step (snapshot change/engine
  /// version/uplink/reports/heartbeat), embeds the changes into the delta and sends the message to every
  /// consumer. A failing build is logged once per distinct error and does not stop the loop.
  /// </summary>
  public void Tick() => Tick(DateTime.UtcNow);

  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    using var timer = new PeriodicTimer(Interval);
    try
    {
      while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        Tick(DateTime.UtcNow);
    }
    catch (OperationCanceledException) { }
    finally
    {
      // Completing every channel ends the readers' enumeration when the host stops.
      lock (_gate)
      {
        foreach (var sub in _subscribers)
          sub.Channel.Writer.TryComplete();
        _subscribers.Clear();
      }
    }
  }

  /// <summary>Testable step core - the public path performs it on the wall clock.</summary>
  private void Tick(DateTime now)
  {
    try
    {
      // The rescan runs outside the gate, so screens subscribing meanwhile are not blocked by it.
      if (now - _lastRescan > ReportsRescanInterval)
      {
        _lastRescan = now;
        _timing.Reports.Rescan();
      }
      lock (_gate)
        Step(_timing.Capture(now), now, allowTicking: true);
      // A successful step clears the error, so the same error is logged again if it comes back
      // later.
      _lastError = null;
    }
    catch (Exception ex)
    {
      // A repeating error is logged once. For example, ten failing steps with the same message
      // produce a single log entry.
      if (_lastError != ex.Message)
      {
        _lastError = ex.Message;
        _log.LogError(ex, "Building the screen state failed");
      }
    }
  }

  private void Step(StateCapture capture, DateTime now, bool allowTicking)
  {
    // Report changes feed the same trigger as engine and uplink changes.
    var reportsVersion = _timing.Reports.Version;
    // The state version and uplink board version are added into one number. Any bump of either
    // changes the sum, because both only count up.
    var uplinkVersion = capture.StateVersion + _uplink.Version;
    var snapshotChanged = capture.Epoch != _epoch || capture.SessionKey != _sessionKey;
    var changed = capture.EngineVersion != _engineVersion || uplinkVersion != _uplinkVersion || reportsVersion != _reportsVersion;
    // A heartbeat only while the source is actually active.
    var tickHeartbeat = allowTicking && capture.SourceActive
        && now - _lastSent >= HeartbeatInterval;

    // Before the first step the sentinels are all -1. The first step always emits an update so the
    // baselines get filled, even with no snapshot boundary.
    if (_epoch == -1)
    {
      // The very first step builds the baseline; no snapshot boundary needed.
      snapshotChanged = false;
      changed = true;
    }
    if (!snapshotChanged && !changed && !tickHeartbeat) return;

    // A report change forces the reports block into the update as well.
    var snapshotCars = reportsVersion != _reportsVersion;

    _pushSeq++;
    var snapshot = snapshotChanged;
    var kind = snapshot ? "snapshot" : "update";
    if (snapshot)
    {
      // A new stream epoch re-anchors the snapshot for receivers.
      _snapshotSeq = _pushSeq;
    }
    // On a snapshot prev_seq is null. On an update it is the seq just before, so a receiver can
    // detect a gap, for example seq 42 carrying prev_seq 41.
    var message = new PushMessage(kind, _pushSeq, Build(capture, kind, _pushSeq, snapshot ? null : _pushSeq - 1, now,
        includeReports: snapshot || snapshotCars, delta: !snapshot, updateBaseline: true));

    _epoch = capture.Epoch;
    _sessionKey = capture.SessionKey;
    _engineVersion = capture.EngineVersion;
    _uplinkVersion = uplinkVersion;
    _reportsVersion = reportsVersion;
    _lastSent = now;

    Broadcast(message);
  }

  private void Broadcast(PushMessage message)
  {
    // The loop walks backwards so RemoveAt does not shift entries that have not been visited yet.
    for (var i = _subscribers.Count - 1; i >= 0; i--)
    {
      var sub = _subscribers[i];
      // TryWrite fails only when the bounded buffer is full or the channel is completed. Either
      // way the subscriber leaves the list.
      if (!sub.Channel.Writer.TryWrite(message))
      {
        // A full buffer means the screen no longer keeps up with the chain:
        // it is dropped and primes to the current state when it connects again.
        sub.Overflowed = true;
        sub.Channel.Writer.TryComplete();
        _subscribers.RemoveAt(i);
      }
    }
  }

  private void Unsubscribe(PushSubscription s)
  {
    // Removal happens under the gate. Completing outside it is harmless if Broadcast already
    // completed the channel.
    lock (_gate) _subscribers.Remove(s);
    s.Channel.Writer.TryComplete();
  }

  private PushMessage SnapshotAtCurrentPosition()
  {
    var now = DateTime.UtcNow;
    var capture = _timing.Capture(now);
    // Any pending change is broadcast first, with no heartbeat. The snapshot's push_seq then
    // matches the chain the new screen continues from.
    Step(capture, now, allowTicking: false);
    // The cached snapshot is reused only while its identity (seq and all versions) is unchanged.
    var identity = (_pushSeq, capture.EngineVersion, capture.StateVersion + _uplink.Version, _timing.Reports.Version);
    if (_cachedSnapshot is not null && _cachedIdentity == identity) return _cachedSnapshot;
    // updateBaseline is false, so building this snapshot leaves the delta baselines of the
    // broadcast stream untouched.
    var body = Build(capture, "snapshot", _pushSeq, null, now, includeReports: true, delta: false, updateBaseline: false);
    _cachedSnapshot = new PushMessage("snapshot", _pushSeq, body);
    _cachedIdentity = identity;
    return _cachedSnapshot;
  }

  private byte[] Build(StateCapture capture, string kind, long seq, long? prevSeq, DateTime now,
      bool includeReports, bool delta, bool updateBaseline)
  {
    var doc = new JsonObject
    {
      ["protocol_version"] = ProtocolVersion,
      ["message"] = kind,
      ["stream_id"] = StreamId,
      ["push_seq"] = seq,
      ["prev_seq"] = prevSeq,
      // The epoch head of this stream: the seq of the most recent snapshot - on a snapshot that
      // seq itself.
      ["snapshot_seq"] = kind == "snapshot" && prevSeq is null ? seq : _snapshotSeq,
      ["sent_utc"] = now
    };

    // The session is serialized with an empty cars dictionary: the cars go into their own block,
    // and the engine-side dictionary is not touched.
    var session = JsonSerializer.SerializeToNode(capture.Snapshot with { Cars = NoCars },
        ContractInfo.Json)!.AsObject();
    // The session fields sit flat in the state object; the cars are divided out into the cars block.
    foreach (var key in session.Select(p => p.Key).ToList())
    {
      var node = session[key];
      session.Remove(key);
      doc[key] = node;
    }
    doc["connection"] = JsonSerializer.SerializeToNode(capture.Connection, ContractInfo.Json);
    doc["feed"] = JsonSerializer.SerializeToNode(capture.Feed, ContractInfo.Json);
    var relayKeys = _timing.Settings.RelayKeys;
    var info = _server.Edition == Edition.Sim.Id;
    doc["settings"] = capture.Settings.DisplayJson(info, relayKeys);
    // The full catalogue goes with the snapshot and with report changes; other updates omit it.
    doc["reports"] = includeReports ? JsonSerializer.SerializeToNode(_timing.Reports.Reports, ContractInfo.Json) : null;
    doc["server"] = JsonSerializer.SerializeToNode(_server, ContractInfo.Json);
    doc["link"] = new JsonObject { ["state"] = "ok", ["last_update_utc"] = now };
    // Uplink health goes on the wire only for relay-keyed setups.
    doc["uplink"] = relayKeys ? JsonSerializer.SerializeToNode(_uplink.Current, ContractInfo.Json) : null;
    // The outputs block is omitted entirely when there are no outputs.
    if (capture.Outputs is { } outputs)
      doc["outputs"] = JsonSerializer.SerializeToNode(outputs, ContractInfo.Json);

    if (doc["session"] is JsonObject sessionNode)
    {
      if (sessionNode["track"] is JsonObject trackNode && (delta || updateBaseline))
      {
        // A missing or non-string map_version reads as the empty string.
        var mapVersion = trackNode["map_version"] is JsonValue mv && mv.TryGetValue<string>(out var v) ? v : "";
        if (delta && mapVersion == _mapVersion)
          trackNode["map"] = null;
        if (updateBaseline)
          _mapVersion = mapVersion;
      }
    }
    // Grid and points are left out of a delta while their version is unchanged.
    if (doc["session"] is JsonObject sessionNode2 && (delta || updateBaseline))
    {
      _gridVersion = KeepIfUnchanged(sessionNode2, "grid", "grid_version", _gridVersion, delta, updateBaseline);
      _pointsVersion = KeepIfUnchanged(sessionNode2, "points", "points_version", _pointsVersion, delta, updateBaseline);
    }
    // Cars are built last, after the session flattening, and come from capture.Snapshot rather
    // than the emptied session node.
    doc["cars"] = BuildCars(capture.Snapshot, delta, updateBaseline);
    return JsonSerializer.SerializeToUtf8Bytes(doc, ContractInfo.Json);
  }

  /// <summary>The per-car block of the state messages: every car with version markers, the lap list
  /// appendable, the current lap compared by its bytes. updateBaseline replaces the stored baselines
  /// with the records of this build.</summary>
  private JsonObject BuildCars(SessionSnapshot snapshot, bool delta, bool updateBaseline)
  {
    var opts = ContractInfo.Json;
    var fieldSet = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
    foreach (var c in snapshot.Field)
      fieldSet.Add(c.Number);
    // Records exist only when baselines are updated. They replace the stored set wholesale, so
    // cars absent from this build fall out of the baseline.
    var records = updateBaseline ? new Dictionary<string, CarBaseline>(StringComparer.Ordinal) : null;
    var result = new JsonObject();
    foreach (var (number, car) in snapshot.Cars)
    {
      var laps = car.Laps ?? System.Array.Empty<LapView>();
      var lapJson = new byte[laps.Count][];
      for (var i = 0; i < laps.Count; i++)
        lapJson[i] = JsonSerializer.SerializeToUtf8Bytes(laps[i], opts);
      var runsVersion = ContentVersion.Of(car.Runs);
      var pitVersion = ContentVersion.Of(car.PitEvents);
      var current = JsonSerializer.SerializeToUtf8Bytes(car.Current, opts);
      if (records is not null)
        records[number] = new CarBaseline(lapJson, runsVersion, pitVersion, current);
      // A car with no baseline gets the full record in a delta too, so receivers never need a
      // prior state for it.
      if (!delta || !_carBaselines.TryGetValue(number, out var baseline))
      {
        // Snapshot or unknown car: the whole car state with the version markers.
        var full = JsonSerializer.SerializeToNode(car, opts)!.AsObject();
        full["runs_version"] = runsVersion;
        full["pit_version"] = pitVersion;
        result[number] = full;
        continue;
      }
      var node = new JsonObject();
      // Cars in the field send only nested deltas. Others also carry all plain fields, minus those
      // in FullOnly.
      if (!fieldSet.Contains(number))
      {
        // A car outside the field carries its plain fields in full - except the nested parts
        // with their own delta (lap list, runs, pit events, current lap).
        var full = JsonSerializer.SerializeToNode(
            car with { Laps = null, Runs = null, PitEvents = null, Current = null },
            opts)!.AsObject();
        foreach (var orig in full.Select(p => p.Key).ToList())
        {
          if (FullOnly.Contains(orig)) continue;
          var n = full[orig];
          full.Remove(orig);
          node[orig] = n;
        }
      }
      // Fewer laps than the baseline means laps were removed. An append cannot express that.
      if (laps.Count < baseline.Laps.Length)
        node["laps"] = JsonSerializer.SerializeToNode(car.Laps, opts);  // rollback: the full list replaces it
      else
      {
        JsonArray? changed = null;
        // Only indices the baseline already had are compared. lapJson is at least that long on
        // this branch.
        for (var i = 0; i < baseline.Laps.Length; i++)
          if (!lapJson[i].AsSpan().SequenceEqual(baseline.Laps[i]))
            (changed ??= new JsonArray()).Add(JsonNode.Parse(lapJson[i]));
        // For example, with 5 baseline laps, 7 now and lap 3 changed: laps_from is 5, laps_append
        // holds laps 5 and 6, and laps_changed holds lap 3. When nothing changed and no lap was
        // added, the laps keys are omitted.
        if (changed is not null || laps.Count > baseline.Laps.Length)
        {
          var append = new JsonArray();
          for (var i = baseline.Laps.Length; i < lapJson.Length; i++)
            append.Add(JsonNode.Parse(lapJson[i]));
          node["laps_from"] = baseline.Laps.Length;
          node["laps_append"] = append;
          node["laps_changed"] = changed ?? new JsonArray();
        }
      }
      if (runsVersion != baseline.RunsVersion)
      {
        node["runs"] = JsonSerializer.SerializeToNode(car.Runs, opts);
        node["runs_version"] = runsVersion;
      }
      if (pitVersion != baseline.PitVersion)
      {
        node["pit_events"] = JsonSerializer.SerializeToNode(car.PitEvents, opts);
        node["pit_version"] = pitVersion;
      }
      // The current lap is compared by its serialized bytes, so any field change sends it whole.
      if (!current.AsSpan().SequenceEqual(baseline.Current))
        node["current"] = JsonNode.Parse(current);
      result[number] = node;
    }
    if (records is not null) _carBaselines = records;
    return result;
  }

  public static readonly IReadOnlyList<string> FullOnly = ["laps", "runs", "pit_events", "current",
      "runs_version", "pit_version", "laps_from", "laps_append", "laps_changed"];
  // The session is serialized with this empty dictionary; the cars live in the cars block only.
  private static readonly IReadOnlyDictionary<string, CarView> NoCars = new Dictionary<string, CarView>();
  private sealed record CarBaseline(
      byte[][] Laps, string RunsVersion, string PitVersion, byte[] Current);

  /// <summary>In a delta, a field whose non-empty version equals the baseline is left out.
  /// With updateBaseline the baseline follows the current version.</summary>
  private static string? KeepIfUnchanged(JsonObject session, string field, string versionField,
      string? baseline, bool delta, bool updateBaseline)
  {
    var version = session[versionField] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    // An empty version never suppresses the field, so a block without a version is always sent.
    if (delta && version.Length > 0 && version == baseline)
      session[field] = null;
    // Without updateBaseline the stored version is returned as is, so snapshots do not move the
    // delta baseline.
    return updateBaseline ? version : baseline;
  }
}

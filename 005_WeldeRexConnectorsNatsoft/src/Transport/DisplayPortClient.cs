using System.Globalization;
using System.Net.Sockets;

using WeldeRex.Connectors.Common.Feed;
using WeldeRex.Connectors.Natsoft.Feed;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Natsoft.Transport;

/// <summary>
/// Holds one TCP connection to a Display and keeps it up: connect, push what the Display sends
/// into the feed, raise the decoded events, and on a drop, the idle timeout or a fault, start over
/// after an exponential backoff. A success is not a connect but data moving: the backoff is only
/// cleared once bytes have arrived, so a Display that accepts and closes cannot spin this loop flat
/// out. A resend request from the Display ends the connection and reconnects after a delay from the
/// resend backoff schedule; a streak of them trips a circuit breaker that holds the resend
/// reconnects back until a new session or a quiet spell.
/// </summary>
public sealed class DisplayPortClient(
  DisplayPortOptions options, NatsoftFeed feed,
  Action<IReadOnlyList<TimingEvent>> onEvents,
  Func<DateTime>? utcNow = null, Action<string, Exception?>? log = null) : IAsyncDisposable
{
  private readonly DisplayPortOptions _options = options;
  private readonly NatsoftFeed _feed = feed;
  private readonly Action<IReadOnlyList<TimingEvent>> _onEvents = onEvents;
  private readonly Func<DateTime> _utcNow = utcNow ?? (() => DateTime.UtcNow);
  private readonly Action<string, Exception?>? _log = log;

  private readonly CancellationTokenSource _cts = new();
  private readonly object _gate = new();

  private Task? _runTask;
  private PortState _state;
  private string _note = "";
  private string? _lastFault;
  private DateTime? _connectedSince;
  private int _faults;
  private int _idleTimeouts;
  private int _resendReconnects;
  private ResendReconnectInfo? _lastResendReconnect;
  private bool _disposed;
  private TimeSpan _backoff = options.MinBackoff;
  private DateTime? _disconnectedSince;
  private int _resendIgnored;

  // Whether the last connection was ended to get a resend, and the circuit breaker's index into the
  // options' resend backoff schedule and its streak; they are touched only on the receive task.
  private bool _reconnectedForResend;
  private int _backoffStep = -1;
  private int _resendStreak;

  // The session the circuit breaker paused the resend reconnects for (null while they run), the
  // last packet loss seen while paused, and the streak summary for the health and log lines.
  private string? _breakerSession;
  private DateTime _breakerLastLoss;
  private string _breakerStreak = "";

  /// <summary>
  /// State changed: the connection moved on, or its note changed. Raised from the thread the
  /// change happened on, which is not the UI thread, so a listener that touches the UI marshals it.
  /// </summary>
  public event Action? StatusChanged;

  /// <summary>The connection's name for status and log lines: the host and port.</summary>
  public string Label => $"{_options.Host}:{_options.Port}";

  /// <summary>The feed the received bytes are pushed into.</summary>
  public NatsoftFeed Feed => _feed;

  /// <summary>Where the port is, kept separate from the note.</summary>
  public PortState State { get { lock (_gate) { return _state; } } }

  /// <summary>The connection's current note, possibly empty.</summary>
  public string Note { get { lock (_gate) { return _note; } } }

  /// <summary>When the current connection was set up, or null while it is down.</summary>
  public DateTime? ConnectedSinceUtc { get { lock (_gate) { return _connectedSince; } } }

  /// <summary>Connections set up over the life of the port, the first and every reconnect.</summary>
  public int Connections { get; private set; }

  /// <summary>Faults since the port started: receive loop faults, feed faults and failures to end a connection.</summary>
  public int Faults => Volatile.Read(ref _faults);

  /// <summary>Reads the idle timeout gave up on because no data arrived.</summary>
  public int IdleTimeouts => Volatile.Read(ref _idleTimeouts);

  /// <summary>The last fault's one-line summary.</summary>
  public string? LastFault { get { lock (_gate) { return _lastFault; } } }

  /// <summary>Reconnects this port ran because of the Display's resend requests.</summary>
  public int ResendReconnects => Volatile.Read(ref _resendReconnects);

  /// <summary>The Display's resend requests this port ignored while the circuit breaker held the reconnects back.</summary>
  public int ResendIgnored => Volatile.Read(ref _resendIgnored);

  /// <summary>
  /// Whether the circuit breaker is holding the resend reconnects back right now; it resumes on a
  /// new session or after the quiet reset, without a reconnect.
  /// </summary>
  public bool ResendPaused { get { lock (_gate) { return _breakerSession is not null; } } }

  /// <summary>The last resend reconnect, or null for none yet.</summary>
  public ResendReconnectInfo? LastResendReconnect { get { lock (_gate) { return _lastResendReconnect; } } }

  /// <summary>Whether the receive loop is still running; false once it has faulted out or <see cref="StopAsync"/> ran.</summary>
  public bool IsRunning => _runTask is { IsCompleted: false };

  /// <summary>Starts the receive loop; a second call does nothing.</summary>
  public void Start()
  {
    // There is no lock here. Start is meant to be called from one thread.
    if (_runTask is not null)
    {
      return;
    }

    _runTask = Task.Run(() => RunAsync(_cts.Token));
  }

  /// <summary>Stops the receive loop, waits for it to end and reports the port as stopped.</summary>
  public async Task StopAsync()
  {
    try
    {
      // Cancel may run after DisposeAsync has disposed the source; that throw is ignored.
      _cts.Cancel();
    }
    catch (ObjectDisposedException)
    {
    }

    if (_runTask is not null)
    {
      try
      {
        await _runTask.ConfigureAwait(false);
      }
      catch (OperationCanceledException)
      {
      }
      catch (Exception ex)
      {
        Log($"{Label}: the receive loop ended with a fault: {ex.Message}", ex);
      }
    }

    SetState(PortState.Stopped, $"stopped ({Label})");
  }

  /// <inheritdoc />
  public async ValueTask DisposeAsync()
  {
    if (_disposed)
    {
      return;
    }

    // The flag is set before the await, so a second DisposeAsync during the stop returns early.
    // The source is disposed only after the loop has ended.
    _disposed = true;
    await StopAsync().ConfigureAwait(false);
    _cts.Dispose();
  }

  private async Task RunAsync(CancellationToken ct)
  {
    var buffer = new byte[_options.ReceiveBufferBytes];

    while (!ct.IsCancellationRequested)
    {
      TimeSpan? resendDelay = null;

      try
      {
        resendDelay = await RunConnectionAsync(buffer, ct).ConfigureAwait(false);
      }
      catch (Exception ex) when (!ct.IsCancellationRequested)
      {
        var fault = $"{Label}: receive loop fault ({ex.GetType().Name}): {ex.Message}";
        Fault(fault);
        Log(fault, ex);
        SetState(PortState.Disconnected, fault);
      }
      catch (Exception)
      {
        break;
      }

      if (ct.IsCancellationRequested)
      {
        break;
      }

      try
      {
        // A resend delay replaces the backoff for this wait and, below, leaves it unchanged.
        await Task.Delay(resendDelay ?? _backoff, ct).ConfigureAwait(false);
      }
      catch (OperationCanceledException)
      {
        break;
      }

      if (resendDelay is null)
      {
        // The backoff doubles after each ordinary drop up to MaxBackoff: with a 1 s minimum it
        // runs 1, 2, 4, 8 s. Taking the Min of the ticks caps the value at MaxBackoff; a doubling
        // can only overflow once the backoff is already past half the largest TimeSpan.
        _backoff = TimeSpan.FromTicks(Math.Min(_backoff.Ticks * 2, _options.MaxBackoff.Ticks));
      }
    }
  }

  private async Task<TimeSpan?> RunConnectionAsync(byte[] buffer, CancellationToken ct)
  {
    var gotData = false;
    var connected = false;
    string? fault = null;
    NatsoftResendRequest? resend = null;
    var resendSession = "";
    DateTime? connectedAt = null;
    // This is read before the connect clears the flag. The streak check needs to know whether this
    // connection was itself a resend reconnect.
    var afterResendReconnect = _reconnectedForResend;

    SetState(PortState.Connecting, "connecting to " + Label);

    try
    {
      using var tcp = new TcpClient { NoDelay = true };

      using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
      {
        connectCts.CancelAfter(_options.ConnectTimeout);
        await tcp.ConnectAsync(_options.Host, _options.Port, connectCts.Token).ConfigureAwait(false);
      }

      TuneKeepAlive(tcp.Client);
      ++Connections;

      connected = true;
      _reconnectedForResend = false;

      var now = _utcNow();
      connectedAt = now;
      SetState(PortState.Connected, "connected to " + Label, now);

      // An outage is reported only when there was an earlier disconnect. The first connect raises
      // no BlackOutEnded. A clock that went backwards gives an outage of 0, not a negative one.
      var disconnectedCleared = _disconnectedSince;
      if (disconnectedCleared is { } cleared)
      {
        var outage = Math.Max(0d, (now - cleared).TotalSeconds);
        _disconnectedSince = null;
        _feed.Health.Reconnected(outage);
        RaiseEvents([_feed.Gap(FeedGapKind.BlackOutEnded, now, $"reconnected to {Label} after {outage:0.0} s", outage)]);
      }

      var stream = tcp.GetStream();
      var stallTimeout = _options.IdleTimeout;
      var stallWatchOn = stallTimeout > TimeSpan.Zero && stallTimeout != Timeout.InfiniteTimeSpan;
      using var chunkReadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

      while (!ct.IsCancellationRequested)
      {
        if (stallWatchOn)
        {
          // The idle timer is armed again before every read, so the timeout counts from the last
          // chunk and not from the connect.
          chunkReadCts.CancelAfter(stallTimeout);
        }

        int n;

        try
        {
          n = await stream.ReadAsync(buffer, chunkReadCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && chunkReadCts.IsCancellationRequested)
        {
          Interlocked.Increment(ref _idleTimeouts);
          throw new TimeoutException($"no data for {stallTimeout.TotalSeconds:0.#} s");
        }

        if (n == 0)
        {
          break;
        }

        if (!gotData)
        {
          gotData = true;
          // Only the first chunk of a connection resets the backoff, so a Display that accepts the
          // connection and then closes it keeps the backoff growing.
          _backoff = _options.MinBackoff; // a success is data moving, not just a connect
        }

        var receivedAt = _utcNow();
        var batch = _feed.Push(buffer.AsSpan(0, n), receivedAt);

        if (batch.Count > 0)
        {
          RaiseEvents(batch);
        }

        // The breaker is checked before the request is taken. A new session or a quiet spell lifts
        // the pause, so the request in this same chunk is acted on.
        var breakerHolds = ResendBreakerHolds(receivedAt);
        var request = _feed.TakeResendRequest();

        if (request is not null)
        {
          if (breakerHolds)
          {
            IgnoreResend(request, receivedAt);
          }
          else
          {
            resend = request;
            // The session is read before the connection ends, so the breaker records the session
            // the streak happened in.
            resendSession = _feed.Parser.SessionKey; // so the breaker names the session that broke
            break;
          }
        }
      }
    }
    catch (Exception) when (ct.IsCancellationRequested)
    {
      // stop
    }
    catch (Exception ex)
    {
      var isOperational = IsOperational(ex);

      fault = isOperational ? ex.Message : $"feed fault ({ex.GetType().Name}): {ex.Message}";

      if (isOperational)
      {
        Log($"{Label}: {ex.Message}", ex);
      }
      else
      {
        Fault($"{Label}: {fault}");
        Log($"{Label}: {fault}; reconnecting", ex);
      }

      // After a connect, Disconnected is set further down with its outage bookkeeping. Only a
      // failed connect sets it here.
      if (!connected)
      {
        SetState(PortState.Disconnected, $"{Label}: {fault}");
      }
    }

    try
    {
      // The feed's connection is ended on every path, including a failed connect and Stop, so any
      // events it still holds are raised.
      var ending = _feed.EndConnection();

      if (ending.Count > 0)
      {
        RaiseEvents(ending);
      }
    }
    catch (Exception ex) when (!ct.IsCancellationRequested)
    {
      var ending = $"{Label}: ending the connection failed ({ex.GetType().Name}): {ex.Message}";
      Fault(ending);
      Log(ending, ex);
    }

    TimeSpan? resendDelay = null;

    // Blackout start and health disconnect are recorded only for a connection that was set up, and
    // not on Stop, so every BlackOutStarted follows a connect.
    if (connected && !ct.IsCancellationRequested)
    {
      var now = _utcNow();
      _disconnectedSince = now;

      string note;
      // A fault raised after the resend was taken wins. The drop is then an ordinary one and gets
      // the growing backoff.
      if (resend is not null && fault is null)
      {
        resendDelay = ResendDelay(afterResendReconnect, connectedAt, now);
        _reconnectedForResend = true;
        note = $"disconnected from {Label} to get a resend: {resend.ReasonText}: {resend.Detail}";

        RaiseResendReconnect(resend, now, resendDelay.Value);

        // The breaker trips once the streak reaches ResendBreakerAfter; zero or less turns it off.
        if (_options.ResendBreakerAfter > 0 && _resendStreak >= _options.ResendBreakerAfter)
        {
          PauseResendReconnects(resendSession, resend, now);
        }
      }
      else
      {
        note = $"disconnected from {Label}" + (fault is not null ? $": {fault}" : "");
      }

      SetState(PortState.Disconnected, note);
      _feed.Health.Disconnected(now, note);
      RaiseEvents([_feed.Gap(FeedGapKind.BlackOutStarted, now, note, null)]);
    }

    return resendDelay;
  }

  /// <summary>
  /// The reconnect delay for a requested resend: the schedule's first delay, later ones for a
  /// streak. The streak count the circuit breaker reads is advanced here.
  /// </summary>
  private TimeSpan ResendDelay(bool afterResendReconnect, DateTime? connectedAt, DateTime now)
  {
    var schedule = _options.ResendBackoff;

    if (schedule is null || schedule.Count == 0)
    {
      // An empty or missing schedule falls back to a single one-second delay, so a resend
      // reconnect never waits the growing backoff.
      schedule = [TimeSpan.FromSeconds(1)];
    }

    // a streak: this connection was itself a resend reconnect and did not outlast the settle time
    var streak = afterResendReconnect && connectedAt is not null && now - connectedAt.Value <= _options.ResendSettle;
    // A resend counts as part of a streak only if this connection was itself a resend reconnect
    // and closed within the settle time; otherwise the step restarts at 0 and the streak at 1. The
    // step is capped at the schedule's last delay, so with three delays a fifth streak reconnect
    // still waits the third.
    _backoffStep = streak ? Math.Min(_backoffStep + 1, schedule.Count - 1) : 0;
    _resendStreak = streak ? _resendStreak + 1 : 1;

    var delay = schedule[_backoffStep];
    // A zero or negative entry is raised to one millisecond, so a resend reconnect always waits at
    // least briefly.
    return delay <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : delay;
  }

  /// <summary>
  /// Whether the resend reconnects are being held back: while the session is the breaker's and the
  /// last packet loss was recent; a new session or the quiet reset resumes them.
  /// </summary>
  private bool ResendBreakerHolds(DateTime now)
  {
    string? session;

    lock (_gate)
    {
      session = _breakerSession;
    }

    if (session is null)
    {
      return false;
    }

    // A session change resumes at once, even inside the quiet window.
    if (_feed.Parser.SessionKey != session)
    {
      ResumeResendReconnects("a new session");
      return false;
    }

    // Every ignored request moves _breakerLastLoss forward. Steady packet loss therefore keeps the
    // pause in place until the session changes.
    if (now - _breakerLastLoss >= _options.ResendQuietReset)
    {
      ResumeResendReconnects(string.Create(CultureInfo.InvariantCulture, $"{_options.ResendQuietReset.TotalSeconds:0} s without packet loss"));
      return false;
    }

    return true;
  }

  /// <summary>
  /// Pauses the resend reconnects for the session and reports it to the feed's health and the log.
  /// </summary>
  private void PauseResendReconnects(string session, NatsoftResendRequest request, DateTime now)
  {
    _breakerStreak = string.Create(
      CultureInfo.InvariantCulture,
      $"{_resendStreak} in a row within {_options.ResendSettle.TotalSeconds:0} s (last: {request.ReasonText}: {request.Detail})");

    lock (_gate)
    {
      _breakerSession = session;
    }

    _breakerLastLoss = now;
    _feed.Health.ResendPaused("resend reconnects paused: " + _breakerStreak);

    Log(string.Create(
      CultureInfo.InvariantCulture,
      $"{Label}: resend reconnects paused: {_breakerStreak}; packet loss is still counted, and the reconnects resume on a new session or after {_options.ResendQuietReset.TotalSeconds:0} s without it"));
  }

  /// <summary>
  /// A resend request the circuit breaker is holding back: counted, not acted on, and the quiet
  /// clock starts over, since a request not answered is still packet loss.
  /// </summary>
  private void IgnoreResend(NatsoftResendRequest request, DateTime now)
  {
    Interlocked.Increment(ref _resendIgnored);
    // The quiet clock restarts here.
    _breakerLastLoss = now;
    _feed.Health.ResendIgnored("resend reconnects paused: " + _breakerStreak);
    Log($"{Label}: packet loss ({request.ReasonText}: {request.Detail}); not reconnecting (resend reconnects paused)");
  }

  /// <summary>Resumes the resend reconnects and says so.</summary>
  private void ResumeResendReconnects(string detail)
  {
    lock (_gate)
    {
      _breakerSession = null;
    }

    // -1 makes the next streak step land on the schedule's first delay.
    _resendStreak = 0;
    _backoffStep = -1;

    _feed.Health.ResendResumed();
    Log($"{Label}: resend reconnects resume ({detail})");
  }

  private void RaiseResendReconnect(NatsoftResendRequest request, DateTime at, TimeSpan delay)
  {
    var number = Interlocked.Increment(ref _resendReconnects);
    var info = new ResendReconnectInfo
    {
      Reason = request.Reason,
      ReasonCode = request.ReasonCode,
      Detail = request.Detail,
      AtUtc = at,
      Delay = delay,
      Number = number,
    };

    lock (_gate)
    {
      _lastResendReconnect = info;
    }

    _feed.Health.ResendReconnect(new FeedResendEntry
    {
      Reason = request.ReasonCode,
      AtUtc = at,
      Note = request.Detail,
      DelayS = Math.Round(delay.TotalSeconds, 3),
    });

    Log(string.Create(
      CultureInfo.InvariantCulture,
      $"{Label}: packet loss ({request.ReasonText}: {request.Detail}); reconnecting in {delay.TotalSeconds:0.###} s so the Display resends everything (resend reconnect {number})"));
  }

  private static bool IsOperational(Exception ex) =>
    ex is SocketException or IOException or OperationCanceledException or ObjectDisposedException or TimeoutException;

  private void TuneKeepAlive(Socket socket)
  {
    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

    try
    {
      socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, WholeSeconds(_options.KeepAliveTime));
      socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, WholeSeconds(_options.KeepAliveInterval));
      // At least one retry is set, so keepalive still probes.
      socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, Math.Max(1, _options.KeepAliveRetryCount));
    }
    catch (Exception ex) when (ex is SocketException or PlatformNotSupportedException or ArgumentException)
    {
      Log(Label + ": TCP keepalive tuning not supported here (" + ex.Message + "); relying on the idle timeout", ex);
    }
  }

  /// <summary>
  /// Keepalive takes whole seconds. The value is rounded up and held at 1 or more, so 0.2 s becomes
  /// 1 and 2.1 s becomes 3.
  /// </summary>
  private static int WholeSeconds(TimeSpan value) => Math.Max(1, (int)Math.Ceiling(value.TotalSeconds));

  private void RaiseEvents(IReadOnlyList<TimingEvent> events) => _onEvents(events);

  private void Fault(string summary)
  {
    Interlocked.Increment(ref _faults);

    lock (_gate)
    {
      _lastFault = summary;
    }
  }

  private void Log(string message, Exception? ex = null)
  {
    if (_log is null)
    {
      return;
    }

    try
    {
      // A throwing log sink is ignored, so logging can never end the receive loop.
      _log(message, ex);
    }
    catch (Exception)
    {
    }
  }

  private void SetState(PortState state, string note, DateTime? connectedAt = null)
  {
    lock (_gate)
    {
      // An identical state and note raises nothing, so a repeated SetState does not wake
      // listeners.
      if (_state == state && _note == note)
      {
        return;
      }

      _state = state;
      _note = note;
      // The connect time is kept only in the Connected state and is cleared on every other state.
      _connectedSince = state == PortState.Connected ? connectedAt : null;
    }

    try
    {
      // The event is raised outside the lock, so a listener that reads the properties cannot
      // deadlock. A listener's exception is logged and not passed on.
      StatusChanged?.Invoke();
    }
    catch (Exception ex)
    {
      Log(Label + ": a status listener failed: " + ex.Message, ex);
    }
  }
}

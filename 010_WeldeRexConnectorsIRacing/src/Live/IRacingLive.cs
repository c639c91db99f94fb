using System.Buffers.Binary;
using System.Text;
using WeldeRex.Connectors.Common.Feed;
using WeldeRex.Connectors.IRacing.Decoding;
using WeldeRex.Connectors.IRacing.Overlay;
using WeldeRex.Connectors.IRacing.Sdk;
using WeldeRex.Connectors.IRacing.Session;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.IRacing.Live;

/// <summary>
/// Live data from iRacing on this PC: reads the SDK source, records every header, session-info
/// snapshot and telemetry pass as a <c>.ircap</c>, and decodes the same records into timing events
/// and overlay frames, so a replay of the file gives what the live link gave.
/// </summary>
public sealed class IRacingLive : IAsyncDisposable
{
    /// <summary>How long the link waits for fresh data before it counts the session as gone.</summary>
    private static readonly TimeSpan EndAfter = TimeSpan.FromSeconds(10);

    private readonly ISdkSource source;
    private readonly IRacingLiveOptions options;
    private readonly Action<IReadOnlyList<TimingEvent>> onEvents;
    private readonly Action<string, Exception?>? log;

    private readonly CancellationTokenSource stop = new();
    private Thread? liveThread;

    private IRacingDecoder? decoder;
    private SimTelemetryReader? overlay;
    private MemberIds? memberIds;
    private CaptureWriter? capWriter;
    private (int Ver, int NumVars, int BufLen) layoutKey;
    private int lastInfoUpdate = -1;
    private int lastTick = -1;
    private byte[] buffer = [];
    private long frames;
    private DateTime lastData, lastFlush;

    private DateTime? lostAt;
    private bool wasConnected;
    private volatile string? recording;
    private volatile string? recordingError;

    private string linkNote = "not started";
    private SimLinkState linkState = SimLinkState.Off;
    private DateTime? connectedSince;
    private readonly FeedHealth health = new();

    private Action? statusChanged;

    /// <param name="source">The SDK's memory (or a stand-in for it).</param>
    /// <param name="onEvents">Events for the timing loop, in one batch.</param>
    /// <param name="log">Problems, for tracing.</param>
    public IRacingLive(ISdkSource source, IRacingLiveOptions options,
                       Action<IReadOnlyList<TimingEvent>> onEvents, Action<string, Exception?>? log = null)
    {
        this.source = source;
        this.options = options;
        this.onEvents = onEvents;
        this.log = log;
    }

    public FeedHealth Health => health;

    public string Label => "iRacing on this PC";

    public SimLinkState State => linkState;
    public string Note => linkNote;
    public DateTime? ConnectedSinceUtc => connectedSince;
    public string? Recording => recording;
    public string? RecordingError => recordingError;
    public string? PlayerCarNumber => decoder?.PlayerCarNumber;

    /// <summary>Raised on another thread; pass through the UI dispatcher.</summary>
    public event Action? StatusChanged
    {
        // Lock-free add and remove, since handlers may change while the live thread raises the event.
        add { Action? a; Action b; do { a = statusChanged; b = (Action)Delegate.Combine(a, value); } while (Interlocked.CompareExchange(ref statusChanged, b, a) != a); }
        remove { Action? a; Action b; do { a = statusChanged; b = (Action)Delegate.Remove(a, value); } while (Interlocked.CompareExchange(ref statusChanged, b, a) != a); }
    }

    /// <summary>Dashboard overlays: each decoded frame with the roster in force. Called on the live thread.</summary>
    public Action<SimFrame?, SimRoster?>? OnOverlayFrame { get; set; }

    /// <summary>A finished .ircap, by its final path.</summary>
    public Action<string>? OnFileClosed { get; set; }

    public void Start()
    {
        if (liveThread is not null) return;
        SetState(SimLinkState.Waiting, "waiting for iRacing to start");
        liveThread = new Thread(Run) { IsBackground = true, Name = "iRacing shared memory" };
        liveThread.Start();
    }

    /// <summary>Stops, flushes and closes the recording.</summary>
    public async ValueTask DisposeAsync()
    {
        // Cancel first so the live thread's waits wake at once and its final EndSession sees the
        // stop, so no "link lost" gap is emitted for a shutdown.
        stop.Cancel();
        Thread? thread = liveThread;
        if (thread is not null)
            await Task.Run(() => thread.Join(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
        source.Dispose();
        stop.Dispose();
    }

    private void Run()
    {
        while (!stop.IsCancellationRequested)
        {
            // Any failure ends the session and closes the memory, so the next pass opens it afresh.
            try { Tick(); }
            catch (Exception e)
            {
                log?.Invoke("iRacing link: " + e.Message, e);
                EndSession("read failed");
                source.Close();
                stop.Token.WaitHandle.WaitOne(1000);
            }
        }
        EndSession("stopped");
        source.Close();
    }

    /// <summary>Waits for one telemetry pass and handles it.</summary>
    private void Tick()
    {
        if (!source.IsOpen)
        {
            if (!source.TryOpen())
            {
                SetState(SimLinkState.Waiting, "waiting for iRacing to start");
                stop.Token.WaitHandle.WaitOne(1000);
                return;
            }
            lastData = DateTime.UtcNow;
            SetState(SimLinkState.Connecting, "iRacing found: reading its data");
        }

        if (!source.WaitForData(200))
        {
            // iRacing leaves its memory behind when it closes; a long silence ends the session and
            // closes the memory so a restarted sim is opened afresh.
            if (DateTime.UtcNow - lastData > EndAfter)
            {
                EndSession("no data from iRacing for a while");
                source.Close();
            }
            return;
        }
        DateTime now = DateTime.UtcNow;
        lastData = now;

        IrsdkHeader h = source.ReadHeader();
        if ((h.Status & IrsdkLayout.StatusConnected) == 0)
        {
            EndSession("iRacing left the session");
            SetState(SimLinkState.NotInSession, "iRacing is running: go on track, spectate or watch a replay");
            return;
        }

        if (decoder is null) BeginSession(h, now);
        else if (layoutKey != (h.Ver, h.NumVars, h.BufLen)) WriteHeader(h, now);

        if (h.SessionInfoUpdate != lastInfoUpdate)
        {
            lastInfoUpdate = h.SessionInfoUpdate;
            byte[] yaml = Encoding.UTF8.GetBytes(source.ReadSessionInfo(h));
            byte[] payload = new byte[4 + yaml.Length];
            BinaryPrimitives.WriteInt32LittleEndian(payload, h.SessionInfoUpdate);
            yaml.CopyTo(payload, 4);
            // Member ids are replaced before the snapshot is recorded or decoded, so the file
            // and the live feed carry the same ids.
            Handle(new CaptureRecord(RecordType.SessionInfo, now, memberIds!.RedactPayload(payload)));
        }

        if (source.TryReadLatest(h, buffer, out int tick) && tick != lastTick)
        {
            lastTick = tick;
            byte[] payload = new byte[4 + buffer.Length];
            BinaryPrimitives.WriteInt32LittleEndian(payload, tick);
            buffer.CopyTo(payload, 4);
            Handle(new CaptureRecord(RecordType.Telemetry, now, payload));
            frames++;
        }

        // The capture is flushed at most once a second rather than on every write.
        if (capWriter is not null && now - lastFlush >= TimeSpan.FromSeconds(1))
        {
            Record(w => w.Flush());
            lastFlush = now;
        }
    }

    private void BeginSession(IrsdkHeader h, DateTime utcNow)
    {
        decoder = new IRacingDecoder(TimingSource.IRacing);
        overlay = new SimTelemetryReader();
        memberIds = new MemberIds();
        lastInfoUpdate = -1;
        lastTick = -1;
        frames = 0;
        lastFlush = utcNow;

        string? folder = options.RecordDir;
        if (folder is not null)
        {
            try
            {
                Directory.CreateDirectory(folder);
                string stem = $"iracing {utcNow.ToLocalTime():yyyy-MM-dd HHmmss}";
                string path = Path.Combine(folder, stem + CaptureFile.Extension);
                // Existing files are never overwritten: a second capture in the same second gets " (2)".
                for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{stem} ({n}){CaptureFile.Extension}");
                capWriter = new CaptureWriter(path);
                recording = path;
                recordingError = null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                recordingError = "recording not started: " + e.Message;
                log?.Invoke(recordingError, e);
            }
        }

        WriteHeader(h, utcNow);

        // lostAt is set only when a connected session was lost, so the first connection emits no
        // reconnection gap.
        if (lostAt is { } closed)
        {
            double seconds = (utcNow - closed).TotalSeconds;
            Health.Reconnected(seconds);
            Emit([decoder.Gap(FeedGapKind.Reconnected, utcNow, "iRacing connected again", seconds)]);
            lostAt = null;
        }

        wasConnected = true;
        connectedSince = utcNow;
        SetState(SimLinkState.Connected, "connected to iRacing");
    }

    /// <summary>The variable layout, as the capture's header record; a new layout means a new header.</summary>
    private void WriteHeader(IrsdkHeader h, DateTime utcNow)
    {
        layoutKey = (h.Ver, h.NumVars, h.BufLen);
        buffer = new byte[h.BufLen];
        // A new layout re-reads the session info too, since the decoder starts over on a header.
        lastInfoUpdate = -1;
        int offset = (int)TimeZoneInfo.Local.GetUtcOffset(utcNow).TotalMinutes;
        byte[] json = TelemetryLayout.HeaderJson(h, source.ReadVars(h), utcNow, options.Tool, h.TickRate, false, offset);
        Handle(new CaptureRecord(RecordType.Header, utcNow, json));
    }

    private void Handle(CaptureRecord record)
    {
        if (decoder is null || overlay is null) return;
        Record(w => w.Write(record.Type, record.Utc, [], record.Payload));
        Health.AddBytes(record.Payload.Length);
        Health.AddRecord(record.Utc);

        IReadOnlyList<TimingEvent> events = decoder.Push(record, record.Utc);
        SimFrame? frame = overlay.Push(record, decoder.LastTod);
        if (frame is not null && OnOverlayFrame is { } send)
        {
            // Callback failures are logged and swallowed so a faulty consumer can't end the session.
            try { send(frame, overlay.Roster); }
            catch (Exception e) { log?.Invoke("iRacing overlays: " + e.Message, e); }
        }
        Emit(events);
    }

    private void Emit(IReadOnlyList<TimingEvent> events)
    {
        if (events.Count == 0) return;
        Health.Observe(events);
        try { onEvents(events); }
        catch (Exception e) { log?.Invoke("iRacing events not applied: " + e.Message, e); }
    }

    private void EndSession(string reason)
    {
        // Without an open session there is nothing to end; this makes repeated calls harmless.
        if (decoder is null) return;

        DateTime now = DateTime.UtcNow;
        List<TimingEvent> events = [.. decoder.EndConnection()];
        // A stop from disposal is not reported as a lost link and sets no lostAt.
        if (wasConnected && !stop.IsCancellationRequested)
        {
            events.Add(decoder.Gap(FeedGapKind.Disconnected, now, Label + " link lost: " + reason, null));
            Health.Disconnected(now, reason);
            lostAt = now;
        }
        Emit(events);
        // A null frame and roster tell the overlays to clear.
        try { OnOverlayFrame?.Invoke(null, null); }
        catch (Exception e) { log?.Invoke("iRacing overlays: " + e.Message, e); }

        CloseRecording(reason, now);
        decoder = null;
        overlay = null;
        connectedSince = null;
        SetState(SimLinkState.Waiting, reason);
    }

    private void CloseRecording(string why, DateTime now)
    {
        CaptureWriter? writer = capWriter;
        if (writer is null) return;
        // The writer is detached before closing so a failing close can't be retried or written to again.
        capWriter = null;
        recording = null;
        string path = writer.Path;
        try
        {
            writer.WriteText(RecordType.Note, now, $"{{\"event\":\"end\",\"reason\":{System.Text.Json.JsonSerializer.Serialize(why)},\"frames\":{frames}}}");
            writer.Dispose();

            // The track and session type are added to the file name at close, once they are known.
            string suffix = FileNamePart(overlay?.Roster is { } roster ? roster.Track + " " + roster.SessionType : "");
            if (suffix.Length > 0)
            {
                string renamed = path[..^CaptureFile.Extension.Length] + suffix + CaptureFile.Extension;
                if (!File.Exists(renamed))
                {
                    File.Move(path, renamed);
                    path = renamed;
                }
            }
            OnFileClosed?.Invoke(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log?.Invoke("closing the iRacing recording failed: " + e.Message, e);
        }
    }

    private void Record(Action<CaptureWriter> write)
    {
        CaptureWriter? writer = capWriter;
        if (writer is null) return;
        try { write(writer); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
            recordingError = "recording stopped: " + e.Message;
            log?.Invoke(recordingError, e);
            capWriter = null;
            recording = null;
            try { writer.Dispose(); } catch (Exception) { }
            statusChanged?.Invoke();
        }
    }

    private static string FileNamePart(string name)
    {
        HashSet<char> bad = [.. Path.GetInvalidFileNameChars(), '\\', '/', ':', '*', '?', '"', '<', '>', '|'];
        StringBuilder s = new();
        foreach (char c in name) s.Append(bad.Contains(c) ? ' ' : c);
        string cut = string.Join(' ', s.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return cut.Length == 0 ? "" : " " + cut;
    }

    private void SetState(SimLinkState state, string note)
    {
        // StatusChanged is raised only when the state or note really changes.
        if (linkState == state && linkNote == note) return;
        linkState = state;
        linkNote = note;
        statusChanged?.Invoke();
    }
}

/*
 * Polls a running sim's shared-memory regions on one background thread. Changed regions become
 * timing events, overlay frames and map snapshots, and each change can also be recorded into a
 * .simcap file. Run calls Tick in a loop, and each Tick works through these steps: pace to
 * options.Hz; attach when the probe reports a sim; open a session once every required channel
 * reads and the sim reports activity; then decode and record only the regions that changed since
 * lastRegions. A session ends when the sim closes, after options.EndAfter of inactivity, on a read
 * failure, or on disposal. Broadcast packets, for SimId.Acc only, join the same session and
 * recording. Status fields are written on the live thread and read from other threads.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

using WeldeRex.Connectors.Common.Feed;
using WeldeRex.Connectors.IRacing.Live;
using WeldeRex.Connectors.IRacing.Overlay;
using WeldeRex.Connectors.Sims.Capture;
using WeldeRex.Connectors.Sims.Decoding;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Layouts;
using WeldeRex.Connectors.Sims.Maps;
using WeldeRex.Connectors.Sims.Model;
using WeldeRex.Connectors.Sims.Overlay;
using WeldeRex.Connectors.Sims.Readers;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Sims.Live;

/// <summary>Live data from any of the four sims on this PC (the ACC, Assetto Corsa, rFactor 2 and Le Mans Ultimate).</summary>
public sealed class MultiSimLive : IAsyncDisposable
{
    private readonly IGameProbe probe;
    private readonly IRegionSource regionSource;
    private readonly MultiSimLiveOptions options;
    private readonly Action<IReadOnlyList<TimingEvent>> onEvents;
    private readonly Action<string, Exception?>? log;

    /// <summary>
    /// Cancelled by DisposeAsync. Its wait handle is also the sleep used in Tick and Run, so
    /// disposal wakes a waiting loop at once.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private Thread? liveThread;

    /// <summary>
    /// Set by Attach and cleared by Detach. It only means a sim process was seen; an open session
    /// is marked by simReader being non-null.
    /// </summary>
    private SimId? currentSim;
    private string? gameFolder;
    /// <summary>
    /// A channel's position in this list is its record index in the recording. channels.Count is
    /// the one extra index used for packets and for track files.
    /// </summary>
    private IReadOnlyList<SimChannel> channels = Array.Empty<SimChannel>();
    private AccBroadcastClient? broadcastClient;

    private SimReader? simReader;
    private SimDecoder? decoder;
    private SimOverlayAdapter? overlayAdapter;
    /// <summary>
    /// Previous bytes per channel key for the current session. BeginSession clears it, so the first
    /// read of every channel counts as a change and gets written.
    /// </summary>
    private readonly Dictionary<string, byte[]> lastRegions = new();

    private SimCapWriter? capWriter;
    private string? trackFilesKey;
    /// <summary>
    /// frames counts ticks in which at least one region changed. tornReads counts reads whose
    /// changed flag came back set. Both go into the end note.
    /// </summary>
    private long frames, tornReads;
    /// <summary>
    /// Set once track files are read. The next Handle consumes it, so OnTrackFiles fires once per
    /// new track, together with a snapshot.
    /// </summary>
    private bool trackFilesPending;
    /// <summary>
    /// nextTick paces Tick. lastActive is the last tick the sim reported activity, compared against
    /// options.EndAfter. lastFlush limits flushes to one per second.
    /// </summary>
    private DateTime lastActive, lastFlush, nextTick;

    private string trackName = "";
    /// <summary>
    /// When the link was lost during a session. The next BeginSession reports the gap from this
    /// time and then clears it.
    /// </summary>
    private DateTime? lostAt;
    /// <summary>
    /// Never reset, so disconnect gaps are emitted only after the first real session.
    /// </summary>
    private bool wasConnected;
    /// <summary>
    /// volatile because other threads read it through Recording and RecordingError.
    /// </summary>
    private volatile string? recording;
    private volatile string? recordingError;

    private string linkNote = "not started";
    private SimLinkState linkState = SimLinkState.Off;
    private DateTime? connectedSince;
    private readonly FeedHealth health = new();

    /// <summary>
    /// Backing delegate for StatusChanged; the event accessors replace it without a lock.
    /// </summary>
    private Action? statusChanged;

    /// <param name="probe">How to see which sim (if any) is running.</param>
    /// <param name="regions">Open and close the shared-memory regions.</param>
    /// <param name="onEvents">Events for the timing loop, in one batch.</param>
    /// <param name="log">Problems, for tracing.</param>
    public MultiSimLive(IGameProbe probe, IRegionSource regions, MultiSimLiveOptions options,
                        Action<IReadOnlyList<TimingEvent>> onEvents, Action<string, Exception?>? log = null)
    {
        this.probe = probe;
        regionSource = regions;
        this.options = options;
        this.onEvents = onEvents;
        this.log = log;
    }

    public FeedHealth Health => health;

    /// <summary>Which sim is being read, when one is running.</summary>
    public SimId? Sim => currentSim;

    public string Label => currentSim is { } s ? SimInfo.Label(s) + " on this PC" : "ACC, Assetto Corsa, rFactor 2 or Le Mans Ultimate on this PC";

    public SimLinkState State => linkState;
    public string Note => linkNote;
    public DateTime? ConnectedSinceUtc => connectedSince;
    public string? Recording => recording;
    public string? RecordingError => recordingError;
    public string? PlayerCarNumber => decoder?.PlayerCarNumber;

    /// <summary>The ACC broadcasting session, when there is one.</summary>
    public string? Broadcasting => broadcastClient is { } c ? $"broadcasting {c.State}, {c.Cars} cars" : null;

    /// <summary>Raised on another thread; pass through the UI dispatcher.</summary>
    public event Action? StatusChanged
    {
        // Compare-and-swap loop: combine with the current list and retry if another thread swapped
        // it in between, so concurrent subscriptions are not lost.
        add { Action? a; Action b; do { a = statusChanged; b = (Action)Delegate.Combine(a, value); } while (Interlocked.CompareExchange(ref statusChanged, b, a) != a); }
        remove { Action? a; Action b; do { a = statusChanged; b = (Action)Delegate.Remove(a, value); } while (Interlocked.CompareExchange(ref statusChanged, b, a) != a); }
    }

    /// <summary>Dashboard overlays in the iRacing's shape, so nothing past the feed changes. Called on the live thread.</summary>
    public Action<SimFrame?, SimRoster?>? OnOverlayFrame { get; set; }

    /// <summary>Every sample, for the track map. Called on the live thread.</summary>
    public Action<SimSnapshot>? OnSnapshot { get; set; }

    /// <summary>The current track's files, when one was just read. Called on the live thread.</summary>
    public Action<SimSnapshot, IReadOnlyDictionary<string, byte[]>>? OnTrackFiles { get; set; }

    /// <summary>A finished .simcap, by its final path.</summary>
    public Action<string>? OnFileClosed { get; set; }

    public void Start()
    {
        // A second call does nothing, including after disposal.
        if (liveThread is not null) return;
        SetState(SimLinkState.Waiting, "waiting for ACC, Assetto Corsa, rFactor 2 or Le Mans Ultimate to start");
        liveThread = new Thread(Run) { IsBackground = true, Name = "Sims shared memory" };
        liveThread.Start();
    }

    /// <summary>Stops, flushes and closes the recording.</summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling wakes any wait in Tick or Run. The thread then leaves its loop and ends the
        // session itself.
        stop.Cancel();
        Thread? thread = liveThread;
        // Join runs on the thread pool and is capped at five seconds; disposal carries on even if
        // the thread has not finished.
        if (thread is not null)
            await Task.Run(() => thread.Join(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
        else
            EndSession("stopped");
        broadcastClient?.Dispose();
        (regionSource as IDisposable)?.Dispose();
        stop.Dispose();
    }

    private void Run()
    {
        // Any exception from Tick ends the session, drops the sim, and waits one second before
        // retrying, so a failing read does not spin the loop.
        while (!stop.IsCancellationRequested)
        {
            try { Tick(); }
            catch (Exception e)
            {
                log?.Invoke("Sim link: " + e.Message, e);
                EndSession("read failed");
                Detach();
                stop.Token.WaitHandle.WaitOne(1000);
            }
        }
        // Reached only after cancellation, so EndSession adds no disconnect gap here.
        EndSession("stopped");
    }

    /// <summary>Reads once, and pushes the result. Synchronous; a test drives it without the shared memory of a sim.</summary>
    internal void Tick()
    {
        // With options.Sleep set, this waits until nextTick, then schedules the next tick 1/Hz
        // later, with Hz clamped to 1..100. Hz 20 gives 50 ms, Hz 0 gives 1 s, and Hz 500 gives 10
        // ms. With Sleep off, every call reads at once.
        DateTime now = options.UtcNow();

        if (options.Sleep && now < nextTick)
        {
            stop.Token.WaitHandle.WaitOne(nextTick - now);
            now = options.UtcNow();
        }
        nextTick = now + TimeSpan.FromSeconds(1.0 / Math.Clamp(options.Hz, 1, 100));

        // Checked before reading, so a closed sim ends its session and releases its regions in the
        // same tick.
        if (currentSim is { } connected && !probe.IsRunning(connected))
        {
            EndSession(SimInfo.Label(connected) + " closed");
            Detach();
        }

        if (currentSim is null)
        {
            // A null result and the default SimId both mean no sim is running. With sleep on, this
            // adds a 500 ms wait before returning.
            if (probe.Running() is not { } running || running == default)
            {
                SetState(SimLinkState.Waiting, "waiting for ACC, Assetto Corsa, rFactor 2 or Le Mans Ultimate to start");
                if (options.Sleep) stop.Token.WaitHandle.WaitOne(500);
                return;
            }
            Attach(running);
        }

        // Non-null here: the sim was either already attached or Attach just set it.
        SimId sim = currentSim!.Value;

        // A fresh dictionary each tick, so an unreadable channel simply has no key. StripIds runs
        // before storing, so both decoding and recording see the stripped bytes, which matches
        // "ids_removed" true in the header.
        Dictionary<string, byte[]> regions = new();
        foreach (SimChannel channel in channels)
        {
            byte[]? bytes = SimChannels.ReadWhole(regionSource, channel, out bool changed);
            if (bytes is null) continue;
            channel.StripIds?.Invoke(bytes);
            regions[channel.Key] = bytes;
            if (changed) tornReads++;
        }

        // Only required channels must be present; optional ones may be missing. With no required
        // channels this is true.
        bool complete = channels.Where(c => c.Required).All(c => regions.ContainsKey(c.Key));

        // Only the first active tick opens a session; later active ticks just refresh lastActive.
        if (complete && SimChannels.Active(sim, regions))
        {
            lastActive = now;
            if (simReader is null) BeginSession(sim, now, regions);
        }
        else
        {
            SetState(SimLinkState.Detected, SimChannels.Hint(sim, regions) ?? SimInfo.Label(sim) + " is running: go on track, spectate or watch a replay");
            // Short idle spells keep the session open. It ends only once the idle time since
            // lastActive exceeds options.EndAfter.
            if (simReader is not null && now - lastActive > options.EndAfter) EndSession("no session for a while");
        }

        if (simReader is not null)
        {
            // An empty name this tick keeps the previous one, so the recording is renamed after
            // the last known track.
            string track = SimChannels.Track(sim, regions) ?? "";
            if (track.Length > 0) trackName = track;

            bool wrote = false;
            for (int i = 0; i < channels.Count; i++)
            {
                SimChannel channel = channels[i];
                if (!regions.TryGetValue(channel.Key, out byte[]? bytes)) continue;

                // Unchanged channels cost one byte comparison and are neither recorded nor
                // decoded.
                if (!lastRegions.TryGetValue(channel.Key, out byte[]? was) || !was.AsSpan().SequenceEqual(bytes))
                {
                    lastRegions[channel.Key] = bytes;
                    // i is the channel's record index, the same as its "index" entry in the
                    // header.
                    Record(w => w.WriteRegion(i, now, bytes));
                    wrote = true;

                    Health.AddBytes(bytes.Length);
                    Health.AddRecord(now);
                    Handle(simReader.Region(channel.Key, bytes, now));
                }
            }
            // Counts ticks, not regions: three changed channels in one tick add one frame.
            if (wrote) frames++;

            // Runs after the regions are stored, so the track names come from this tick's static
            // region.
            if (sim == SimId.AssettoCorsa) ReadAcTrackFiles(now, regions);
        }

        if (broadcastClient is { } acc)
        {
            // Pump is still called when no session is open, but its packets are then discarded
            // rather than recorded or decoded.
            foreach (byte[] packet in acc.Pump())
            {
                if (simReader is null) continue;
                // Every packet uses record index channels.Count, matching the extra
                // "acc_broadcasting" entry in the header.
                Record(w => w.WritePacket(channels.Count, now, packet));
                Health.AddBytes(packet.Length);
                Handle(simReader.Packet("acc_broadcasting", packet, now));
            }
        }

        // Flushes at most once per second of options.UtcNow time.
        if (capWriter is not null && now - lastFlush >= TimeSpan.FromSeconds(1))
        {
            Record(w => w.Flush());
            lastFlush = now;
        }
    }

    /// <summary>
    /// The broadcast client is created only for SimId.Acc, and only if the broadcasting config
    /// loads and is enabled. options.Documents replaces the user's Documents folder when set.
    /// </summary>
    private void Attach(SimId sim)
    {
        currentSim = sim;
        gameFolder = probe.GameFolder(sim);
        channels = SimChannels.For(sim);

        if (sim == SimId.Acc)
        {
            BroadcastingConfig? config = BroadcastingConfig.Load(BroadcastingConfig.PathIn(
                options.Documents ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)));
            if (config?.Enabled == true)
                broadcastClient = new AccBroadcastClient(config, options.AccIntervalMs, options.UtcNow, "Allavel Sim");
        }
        SetState(SimLinkState.Detected, SimInfo.Label(sim) + " is running: waiting for its data");
    }

    /// <summary>
    /// Undoes Attach and closes every open region, so the next sim is opened fresh. It does not end
    /// the session, so callers call EndSession first.
    /// </summary>
    private void Detach()
    {
        broadcastClient?.Dispose();
        broadcastClient = null;
        currentSim = null;
        gameFolder = null;
        channels = Array.Empty<SimChannel>();
        regionSource.CloseAll();
    }

    /// <summary>
    /// Each session gets a new reader, decoder and overlay adapter, so no state carries over
    /// between sessions. If the recording cannot start, the error is logged and stored in
    /// recordingError, and the session runs unrecorded.
    /// </summary>
    private void BeginSession(SimId sim, DateTime utcNow, Dictionary<string, byte[]> regions)
    {
        simReader = SimReader.For(sim);
        decoder = new SimDecoder(TimingSource.SimShm) { UtcOffsetMinutes = options.UtcOffsetMinutes(utcNow) };
        overlayAdapter = new SimOverlayAdapter();
        lastRegions.Clear();
        trackFilesKey = null;
        trackFilesPending = false;
        trackName = SimChannels.Track(sim, regions) ?? "";
        frames = tornReads = 0;
        lastFlush = utcNow;

        string? folder = options.RecordDir;
        if (folder is not null)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // The name is the sim code plus the local start time. A taken name gets " (2)", "
                // (3)" and so on until a free one is found.
                string stem = $"{SimInfo.Code(sim)} {utcNow.ToLocalTime():yyyy-MM-dd HHmmss}";
                string path = Path.Combine(folder, stem + ".simcap");
                for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{stem} ({n}).simcap");

                capWriter = new SimCapWriter(path);
                // The header is the first record. Its channel sizes come from this tick's regions.
                capWriter.Write(SimRecordType.Header, utcNow, default, BuildHeader(sim, utcNow, regions));
                recording = path;
                recordingError = null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                recordingError = "recording not started: " + e.Message;
                log?.Invoke(recordingError, e);
            }
        }

        broadcastClient?.RefreshLists();

        // A reconnect gap is emitted only after an earlier session was lost. It carries the
        // seconds since the loss; lostAt is null before the first session.
        if (lostAt is { } closed)
        {
            double seconds = (utcNow - closed).TotalSeconds;
            Health.Reconnected(seconds);
            Emit([ decoder.Gap(FeedGapKind.Reconnected, utcNow, SimInfo.Label(sim) + " connected again", seconds) ]);
            lostAt = null;
        }

        wasConnected = true;
        connectedSince = utcNow;
        SetState(SimLinkState.Connected, "connected to " + SimInfo.Label(sim));
    }

    /// <summary>
    /// Circuit and layout come from the static region. When the helper region has a non-empty track
    /// name, both are taken from the helper instead.
    /// </summary>
    private void ReadAcTrackFiles(DateTime utcNow, Dictionary<string, byte[]> regions)
    {
        if (gameFolder is null || simReader is not AcReader ac || !regions.TryGetValue("static", out byte[]? raw)) return;

        string circuit = Fields.Wide(raw, KunosLayout.Track, KunosLayout.NameChars);
        string layout = Fields.Wide(raw, KunosLayout.TrackConfiguration, KunosLayout.NameChars);

        if (regions.TryGetValue("allavel_ac", out byte[]? helper))
        {
            string viaHelper = Fields.Ansi(helper, AllavelAcLayout.Track, AllavelAcLayout.TextLen);
            if (viaHelper is not null && viaHelper.Length > 0) { circuit = viaHelper; layout = Fields.Ansi(helper, AllavelAcLayout.TrackConfig, AllavelAcLayout.TextLen); }
        }

        // the names come from shared memory: only plain folder names are taken, so no path leaves the game folder
        char[] invalid = Path.GetInvalidFileNameChars();
        // An empty circuit is rejected, but an empty layout is allowed.
        if (circuit.Length == 0 || circuit.IndexOfAny(invalid) >= 0 || layout.IndexOfAny(invalid) >= 0
            || circuit.Contains("..", StringComparison.Ordinal)) return;

        // Rejected names never set the key, so they are checked again next tick. BeginSession
        // resets the key, so each session reads the files once per circuit and layout.
        string key = circuit + "|" + layout;
        if (trackFilesKey == key) return;
        trackFilesKey = key;

        foreach (string rel in AcTrackMap.FilesFor(circuit, layout))
        {
            string path = Path.Combine(gameFolder, rel.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                // Missing files and files over 32 MiB (33,554,432 bytes) are skipped. A read error
                // skips only that file, and because the key is already set, the file is not
                // retried for this track.
                if (!File.Exists(path) || new FileInfo(path).Length > 32L * 1024 * 1024) continue;
                byte[] bytes = File.ReadAllBytes(path);
                Record(w => w.WriteFile(utcNow, rel, bytes));
                ac.File(rel, bytes);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log?.Invoke("Assetto Corsa track file " + rel + " not read: " + e.Message, e);
            }
        }
        // Set even when no file was read, so OnTrackFiles still fires with whatever TrackFiles
        // holds.
        trackFilesPending = true;
    }

    /// <summary>
    /// The order is: decode, overlays (only once the decoder has a time of day), map, track files,
    /// and events last. Every callback goes through Guard, so a failing subscriber does not stop
    /// decoding or event delivery.
    /// </summary>
    private void Handle(SimSnapshot? snapshot)
    {
        if (snapshot is null || decoder is null || overlayAdapter is null) return;

        IReadOnlyList<TimingEvent> events = decoder.Push(snapshot);

        if (decoder.LastTod is { } tod && OnOverlayFrame is { } overlay)
        {
            (SimFrame frame, SimRoster roster) = overlayAdapter.Push(snapshot, tod);
            Guard(() => overlay(frame, roster), "overlays");
        }

        if (OnSnapshot is { } map) Guard(() => map(snapshot), "track map");

        if (trackFilesPending && simReader is AcReader reader)
        {
            trackFilesPending = false;
            if (OnTrackFiles is { } files) Guard(() => files(snapshot, reader.TrackFiles), "track files");
        }

        Emit(events);
    }

    /// <summary>
    /// Logs and swallows any exception from the callback, naming it by what.
    /// </summary>
    private void Guard(Action action, string what)
    {
        try { action(); }
        catch (Exception e) { log?.Invoke("Sim " + what + ": " + e.Message, e); }
    }

    /// <summary>
    /// Empty batches are skipped, so Health and onEvents only ever see non-empty ones. An exception
    /// from onEvents is logged rather than thrown, so Tick carries on.
    /// </summary>
    private void Emit(IReadOnlyList<TimingEvent> events)
    {
        if (events.Count == 0) return;
        Health.Observe(events);
        try { onEvents(events); }
        catch (Exception e) { log?.Invoke("Sim events not applied: " + e.Message, e); }
    }

    /// <summary>
    /// Does nothing without a session, so repeated calls are harmless, for example Run's catch
    /// followed by its final call. decoder stays set, so PlayerCarNumber and the recording's
    /// session type remain available afterwards.
    /// </summary>
    private void EndSession(string reason)
    {
        if (simReader is null || decoder is null) return;

        DateTime now = options.UtcNow();
        // The decoder's closing events and the disconnect gap go out in one batch. The gap is left
        // out while stopping, so disposal raises no link-lost event.
        List<TimingEvent> events = [ .. decoder.EndConnection() ];
        if (wasConnected && !stop.IsCancellationRequested)
        {
            events.Add(decoder.Gap(FeedGapKind.Disconnected, now, Label + " link lost: " + reason, null));
            Health.Disconnected(now, reason);
            lostAt = now;
        }
        Emit(events);
        // Null frame and roster tell overlay subscribers that no session is open.
        Guard(() => OnOverlayFrame?.Invoke(null, null), "overlays");

        simReader = null;
        connectedSince = null;
        CloseRecording(reason, now);
        SetState(SimLinkState.Waiting, reason);
    }

    private void CloseRecording(string why, DateTime now)
    {
        // capWriter is cleared first, so any later Record call sees no writer even if closing
        // fails.
        SimCapWriter? writer = capWriter;
        if (writer is null) return;
        capWriter = null;
        recording = null;
        string path = writer.Path;
        try
        {
            writer.WriteText(SimRecordType.Note, now, EndNote(why, frames, tornReads));
            writer.Dispose();

            // For track "X" and session type "Race", the suffix is " X Race" and the file becomes
            // "stem X Race.simcap". With no track name there is no rename. If the new name is
            // already taken, the file keeps its first name.
            string suffix = FileNamePart(trackName.Length > 0 ? " " + trackName + " " + decoder?.Last?.Session.Type : "");
            if (suffix.Length > 0)
            {
                string renamed = path[..^".simcap".Length] + suffix + ".simcap";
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
            log?.Invoke("closing the sim recording failed: " + e.Message, e);
        }
    }

    /// <summary>
    /// On a write failure, recording stops for the rest of the session but reading goes on.
    /// StatusChanged is raised directly because the link state itself did not change.
    /// </summary>
    private void Record(Action<SimCapWriter> write)
    {
        SimCapWriter? writer = capWriter;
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

    /// <summary>
    /// Writes the header as UTF-8 JSON. Shared-memory channels are listed by index, plus one extra
    /// entry at index channels.Count for broadcast packets or for track files.
    /// </summary>
    private byte[] BuildHeader(SimId sim, DateTime utcNow, Dictionary<string, byte[]> regions)
    {
        using MemoryStream memory = new();
        using (Utf8JsonWriter w = new(memory))
        {
            w.WriteStartObject();
            w.WriteNumber("format", 1);
            w.WriteString("tool", options.Tool);
            w.WriteString("sim", SimInfo.Code(sim));
            w.WriteString("started_utc", utcNow.ToString("O", CultureInfo.InvariantCulture));
            w.WriteNumber("hz", options.Hz);
            w.WriteBoolean("names_removed", false);
            w.WriteBoolean("ids_removed", true);
            w.WriteNumber("utc_offset_min", options.UtcOffsetMinutes(utcNow));

            w.WriteStartArray("channels");
            for (int i = 0; i < channels.Count; i++)
            {
                SimChannel channel = channels[i];
                w.WriteStartObject();
                w.WriteNumber("index", i);
                w.WriteString("key", channel.Key);
                w.WriteString("kind", "shm");
                w.WriteString("map", channel.MapName);
                w.WriteNumber("size", regions.TryGetValue(channel.Key, out byte[]? b) ? b.Length : 0);
                w.WriteEndObject();
            }
            if (sim == SimId.Acc)
            {
                w.WriteStartObject();
                w.WriteNumber("index", channels.Count);
                w.WriteString("key", "acc_broadcasting");
                w.WriteString("kind", "udp");
                w.WriteEndObject();
            }
            if (sim == SimId.AssettoCorsa)
            {
                w.WriteStartObject();
                w.WriteNumber("index", channels.Count);
                w.WriteString("key", "ac_track_files");
                w.WriteString("kind", "files");
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteEndObject();
        }
        return memory.ToArray();
    }

    /// <summary>
    /// The closing note: the end reason with the frame and torn-read counts, as a JSON string.
    /// </summary>
    private static string EndNote(string reason, long frames, long tornReads)
    {
        using MemoryStream memory = new();
        using (Utf8JsonWriter w = new(memory))
        {
            w.WriteStartObject();
            w.WriteString("event", "end");
            w.WriteString("reason", reason);
            w.WriteNumber("frames", frames);
            w.WriteNumber("torn_reads", tornReads);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(memory.ToArray());
    }

    /// <summary>
    /// Replaces every invalid or path-like character with a space, collapses runs of spaces and
    /// trims the ends, then prefixes one space. "a:b  c" gives " a b c"; " X " gives " X"; a name
    /// of only bad characters gives "".
    /// </summary>
    private static string FileNamePart(string name)
    {
        HashSet<char> bad = [ .. Path.GetInvalidFileNameChars(), '\\', '/', ':', '*', '?', '"', '<', '>', '|' ];
        StringBuilder s = new();
        foreach (char c in name) s.Append(bad.Contains(c) ? ' ' : c);
        string cut = string.Join(' ', s.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return cut.Length == 0 ? "" : " " + cut;
    }

    /// <summary>
    /// Raises StatusChanged only on an actual change, so the same waiting note set every tick does
    /// not flood subscribers.
    /// </summary>
    private void SetState(SimLinkState state, string note)
    {
        if (linkState == state && linkNote == note) return;
        linkState = state;
        linkNote = note;
        statusChanged?.Invoke();
    }
}

using System.Diagnostics;
using System.Text.Json;
using WeldeRex.Connectors.Natsoft.CatchUp;
using Microsoft.Extensions.Logging;
using WeldeRex.Contracts;
using WeldeRex.Server;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Settings;
using WeldeRex.Server.Timing;

namespace WeldeRex.Server.Outputs;

/// <summary>
/// Keeps the two extra output folders in step with the server's storage. Recordings and reports are always
/// written under <c>data/</c>; this worker only reads those files and writes copies. A copy that cannot be
/// made is queued and tried again, so a folder that is offline, renamed or missing for a while never loses
/// a file.
/// </summary>
public sealed partial class OutputMirror : IAsyncDisposable
{
    /// <summary>Folder key for recorded session files.</summary>
    public const string Recordings = "recordings";
    /// <summary>Folder key for exported reports.</summary>
    public const string Reports = "reports";

    /// <summary>Copy modes: extend an open file by its new bytes, or (re)place a complete file.</summary>
    public const string Append = "append";
    public const string Full = "full";

    /// <summary>The durable duty list, kept with the rest of the server's memory in <c>data/</c>.</summary>
    public const string OutboxFileName = "outbox.json";

    private const string PartSuffix = ".rtpart";

    private readonly ServerPaths paths;
    private readonly SettingsStore settings;
    private readonly OutputRoots roots;
    private readonly ILogger<OutputMirror> log;
    private readonly OutputMirrorOptions options;
    private readonly IMirrorFileSystem fs;
    private readonly Lane recordingsLane;
    private readonly Lane reportsLane;
    private readonly object gate = new();
    private readonly object saveGate = new();
    private readonly List<OutboxItem> outbox = new();
    private readonly HashSet<string> knownDirs = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    private readonly CancellationTokenSource stop = new();
    private readonly Task[] workers;
    private Func<string?>? live;
    private bool dirty;
    private long revision;
    private int disposed;

    /// <param name="roots">The merged root view. Left out, the mirror builds its own over the same settings.</param>
    public OutputMirror(ServerPaths paths, SettingsStore settings, ILogger<OutputMirror> log, OutputMirrorOptions? options = null, IMirrorFileSystem? fileSystem = null, OutputRoots? roots = null)
    {
        this.paths = paths;
        this.settings = settings;
        this.roots = roots ?? new OutputRoots(paths, settings, null);
        this.log = log;
        this.options = options ?? new OutputMirrorOptions();
        fs = fileSystem ?? MirrorFileSystem.Instance;
        recordingsLane = new Lane(Recordings, s => s.RecordingsDir);
        reportsLane = new Lane(Reports, s => s.ReportsDir.Length > 0 ? s.ReportsDir : s.RecordingsDir);
        LoadOutbox();
        this.settings.Changed += OnSettingsChanged;
        workers = new[] { Task.Run(() => RunAsync(recordingsLane)), Task.Run(() => RunAsync(reportsLane)) };
    }

    private void OnSettingsChanged(ServerSettings s)
    {
        recordingsLane.Wake();
        reportsLane.Wake();
        Bump();
    }

    /// <summary>The merged root view this mirror writes under.</summary>
    public OutputRoots Roots => roots;

    /// <summary>True once the reports folder has been checked good, with no error and no hanging action.</summary>
    public bool ReportsReachable { get { lock (gate) return reportsLane.Checked && reportsLane.Error is null && reportsLane.Hung is null; } }

    /// <summary><c>data/outbox.json</c> — the copies that are still owed.</summary>
    public string OutboxPath => Path.Combine(paths.DataRoot, OutboxFileName);

    /// <summary>Increments whenever the effective directories, a lane's health or the outbox change.</summary>
    public long Version => Interlocked.Read(ref revision);

    /// <summary>What to show about both lanes right now; it waits on neither worker.</summary>
    public OutputsInfo Current
    {
        get
        {
            var s = settings.Current;
            lock (gate)
                return new OutputsInfo
                {
                    Recordings = Describe(recordingsLane, s),
                    Reports = Describe(reportsLane, s),
                };
        }
    }

    /// <summary>The full duty list, oldest first, for the console panel or another reader.</summary>
    public IReadOnlyList<OutboxItem> Queue
    {
        get
        {
            lock (gate)
                return [.. outbox];
        }
    }

    /// <summary>
    /// Registers the source of the session's open recording. <paramref name="currentPath"/> is asked at most
    /// once every <see cref="OutputMirrorOptions.LiveInterval"/>, and the path it gives is appended to its copy.
    /// </summary>
    public void TrackLive(Func<string?> currentPath)
    {
        Volatile.Write(ref live, currentPath);
        // The first live copy is due one interval from now.
        lock (gate)
            recordingsLane.NextLiveUtc = DateTime.UtcNow + options.LiveInterval;
    }

    /// <summary>Marks the live copy as immediately due without changing the stored settings or stopping work.</summary>
    public void SyncLiveNow()
    {
        lock (gate)
            recordingsLane.NextLiveUtc = DateTime.MinValue;
        recordingsLane.Wake();
    }

    /// <summary>Queues the closed recording and its companion metadata for one complete copy, moved once verified.</summary>
    public void RecordingClosed(string fullPath)
    {
        Enqueue(Recordings, fullPath, Full, move: true);
    }

    /// <summary>Queues a report file for the reports folder, moved there once verified when
    /// <paramref name="move"/> is set.</summary>
    public void ReportWritten(string fullPath, bool move = true)
    {
        Enqueue(Reports, fullPath, Full, move);
    }

    /// <summary>Takes any folder out of its waiting period so it is tried again now.</summary>
    public void Kick()
    {
        lock (gate)
        {
            recordingsLane.NextRetryUtc = DateTime.MinValue;
            reportsLane.NextRetryUtc = DateTime.MinValue;
        }

        recordingsLane.Wake();
        reportsLane.Wake();
    }

    private void Enqueue(string kind, string fullPath, string mode, bool move)
    {
        try
        {
            // Both recordings and reports queue here, so the file's own lane decides whether a folder is set.
            var lane = kind == Recordings ? recordingsLane : reportsLane;
            // Nothing is queued while the file's folder is unset or its root is not staged.
            if (lane.DirOf(settings.Current).Length == 0 || !(kind == Recordings ? roots.Recordings : roots.Reports).Staged) return;
            // Only files under the data folder are queued, since items are stored as paths
            // relative to it.
            if (!ServerPaths.IsInside(paths.DataRoot, fullPath)) return;
            var rel = global::WeldeRex.Connectors.Natsoft.Recording.DataPaths.Relative(paths.DataRoot, Path.GetFullPath(fullPath)); // e.g. recordings/x.ndjson, reports/z.html
            lock (gate)
                EnqueueLocked(kind, rel, mode, move);
            lane.Wake();
        }
        catch (Exception e)
        {
            log.LogError(e, "Could not queue {File} for the {Kind} folder", fullPath, kind);
        }
    }

    /// <summary>Adds the item, or upgrades the existing item if the new request asks for more. Caller holds the
    /// lock. A whole copy or a move is never downgraded.</summary>
    private void EnqueueLocked(string kind, string rel, string mode, bool move)
    {
        // Only a whole copy can be a move; an append request never deletes the local file.
        move &= mode == Full;
        var at = outbox.FindIndex(x => x.Kind == kind && string.Equals(x.Source, rel, StringComparison.Ordinal));
        if (at >= 0)
        {
            // An existing item is only upgraded: an append becomes a whole copy and a copy becomes
            // a move, never the other way, and a repeated request adds no second item.
            if (mode == Full && outbox[at].Mode != Full || (move && !outbox[at].Move))
            {
                outbox[at] = outbox[at] with { Mode = mode == Full ? Full : outbox[at].Mode, Move = move || outbox[at].Move };
                dirty = true;
            }
            return;
        }

        outbox.Add(new OutboxItem { Kind = kind, Source = rel, Mode = mode, QueuedUtc = DateTime.UtcNow, Move = move });
        dirty = true;
        Bump();
    }

    private int CountLocked(string kind)
    {
        int n = 0;
        foreach (var x in outbox) if (x.Kind == kind) n++;
        return n;
    }

    /// <summary>Called by the workers after a step that may have changed the duty list and known folders.</summary>
    private void SaveOutboxIfDirty()
    {
        // saveGate keeps the two workers and DisposeAsync from writing the temporary file at the
        // same time.
        lock (saveGate)
            SaveOutboxIfDirtyCore();
    }

    private void SaveOutboxIfDirtyCore()
    {
        OutboxFile file;
        lock (gate)
        {
            if (!dirty) return;
            dirty = false;
            // The snapshot is taken under the lock and dirty is cleared with it; the file is
            // written outside the lock so callers of gate never wait on the disk.
            file = new OutboxFile { Items = outbox.ToList(), KnownDirs = knownDirs.Order(StringComparer.Ordinal).ToList() };
        }

        try
        {
            Directory.CreateDirectory(paths.DataRoot);
            // The list is written to a temporary file and then moved over the real one, so an
            // interrupted save never leaves a half-written outbox.
            var tmp = OutboxPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(file, ContractInfo.JsonIndented));
            File.Move(tmp, OutboxPath, true);
        }
        catch (Exception e)
        {
            // On a failed save the list is marked dirty again so a later step tries to save it
            // once more.
            lock (gate) dirty = true;
            log.LogError(e, "Could not save {Outbox}", OutboxPath);
        }
    }

    // --- a folder's health check, copy loop and reachability probes -------------------------------

    private async Task RunAsync(Lane lane)
    {
        var token = stop.Token;
        while (!token.IsCancellationRequested)
        {
            try { await lane.WaitAsync(options.Tick, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            try { await StepAsync(lane, token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                log.LogError(e, "Output mirror ({Kind}) step failed", lane.Kind);
                Fail(lane, e.Message);
            }

            SaveOutboxIfDirty();
        }
    }

    private async Task StepAsync(Lane lane, CancellationToken cancel)
    {
        var now = DateTime.UtcNow;
        // While a hung action is still running, each tick returns at once, so no second disk
        // action is started against a folder that has not answered.
        if (lane.Hung is { } hung)
        {
            if (!hung.IsCompleted) return;
            lane.Hung = null;
            // Once the hung action ends, the waiting period is cleared so the next step tries the
            // folder straight away.
            lock (gate) lane.NextRetryUtc = DateTime.MinValue; // the hung action finished some time later: try right away
        }

        var baseDir = lane.DirOf(settings.Current);
        lock (gate)
        {
            // A changed folder setting clears the old folder's error, check and timers, so its
            // state never describes the new folder.
            if (!string.Equals(baseDir, lane.Dir, StringComparison.Ordinal))
            {
                lane.Dir = baseDir;      // settings changed (while the server is on): report it once, and retry
                lane.Error = null;       // regardless of the previous folder's attempt, and forget the old result
                lane.Checked = false;
                lane.NextRetryUtc = DateTime.MinValue;
                lane.NextProbeUtc = DateTime.MinValue;
                Bump();
            }

            if (baseDir.Length == 0)    // off: nothing is synced or copied
            {
                // With the folder turned off, this lane's owed copies are dropped, not kept for
                // later.
                if (outbox.RemoveAll(x => x.Kind == lane.Kind) > 0) { dirty = true; Bump(); }
                if (lane.Error is not null) { lane.Error = null; Bump(); }
                return;
            }
        }

        baseDir = Path.GetFullPath(baseDir);
        if (lane.Kind == Recordings)
        {
            var probe = Volatile.Read(ref live);
            if (probe is not null)
            {
                bool ask;
                // The next live time is moved on in the same lock as the test, so the open
                // recording is queued at most once per LiveInterval.
                lock (gate) { ask = now >= lane.NextLiveUtc; if (ask) lane.NextLiveUtc = now + options.LiveInterval; }
                if (ask) QueueLive(probe);
            }
        }

        int pending; DateTime retryAt, probeAt; bool missing;
        lock (gate) { pending = CountLocked(lane.Kind); retryAt = lane.NextRetryUtc; probeAt = lane.NextProbeUtc; missing = !lane.Checked; }

        // With nothing owed and the folder checked before, it is checked again now and then, so a folder
        // that has vanished is reported down and one that is back is reported up.
        if (pending == 0 && !missing)
        {
            DateTime ht;
            lock (gate) { ht = lane.NextHealthUtc; if (now >= ht) lane.NextHealthUtc = now + (lane.Error is null ? options.RetryInterval : options.ProbeInterval); }
            if (now >= ht)
            {
                try
                {
                    {
                        var err = await RunOpAsync(lane, _ => EnsureBase(baseDir), "checking the folder").ConfigureAwait(false);
                        if (err is not null) Fail(lane, err); else Recover(lane, baseDir);
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException) { Fail(lane, Explain(baseDir, e)); }
            }

            return;
        }

        // Inside the waiting period after a failure, a cheap existence test runs every
        // ProbeInterval; only a folder found present ends the wait early.
        if (now < retryAt)
        {
            if (pending == 0 || now < probeAt) return;
            lock (gate) lane.NextProbeUtc = now + options.ProbeInterval;
            try
            {
                var up = await RunOpAsync(lane, _ => fs.DirectoryExists(baseDir), "checking the folder").ConfigureAwait(false);
                if (!up) return;
            }
            catch (Exception e)
            {
                // Only a timeout is reported as a fresh failure here; other errors just wait for
                // the next probe.
                if (e is TimeoutException) Fail(lane, Explain(baseDir, e));
                return;
            }
        }

        try
        {
            var err = await RunOpAsync(lane, _ => EnsureBase(baseDir), "checking the folder").ConfigureAwait(false);
            if (err is not null) { Fail(lane, err); return; }
            // The folder counts as checked only after EnsureBase succeeds; ReportsReachable and
            // the health checks depend on this flag.
            lock (gate) { lane.Checked = true; lane.NextHealthUtc = now + options.RetryInterval; }
        }
        catch (Exception e) when (e is not OperationCanceledException) { Fail(lane, Explain(baseDir, e)); return; }

        while (!cancel.IsCancellationRequested)
        {
            OutboxItem? item;
            // Items are copied oldest first, and an item is taken off the list only after its copy
            // returns, so a failed copy stays at the front for the next try.
            lock (gate) item = outbox.FirstOrDefault(x => x.Kind == lane.Kind);
            if (item is null) break;
            try
            {
                var copied = await RunOpAsync(lane, p => CopyItem(item, baseDir, p), $"copying {item.Source}").ConfigureAwait(false);
                lock (gate)
                {
                    // The item is found again by reference because the list may have been changed
                    // or upgraded by EnqueueLocked while the copy ran; an upgraded item is a new
                    // record, so it stays queued and is copied again.
                    var i = outbox.FindIndex(x => ReferenceEquals(x, item));
                    if (i >= 0) { outbox.RemoveAt(i); dirty = true; }
                    if (copied is not null) { lane.LastPath = copied; lane.LastUtc = DateTime.UtcNow; }
                    Bump();
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Fail(lane, Explain(baseDir, e));
                return;
            }
        }

        Recover(lane, baseDir);
    }

    /// <summary>
    /// Runs one disk action off the worker and watches its progress. An action that makes no progress for
    /// <see cref="OutputMirrorOptions.StallTimeout"/> holds the lane as hung and fails with a timeout; on
    /// shutdown it is left behind as hung too.
    /// </summary>
    private async Task<T> RunOpAsync<T>(Lane lane, Func<Progress, T> op, string what)
    {
        var progress = new Progress();
        var task = Task.Run(() => op(progress));
        while (true)
        {
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromMilliseconds(100))).ConfigureAwait(false) == task)
                return await task.ConfigureAwait(false);

            // The timeout counts from the last Touch, not from the start, so a long copy that
            // keeps moving bytes never times out; only a silent action does.
            if (progress.Idle > options.StallTimeout)
            {
                // The abandoned task is kept on the lane, and StepAsync does nothing more on this
                // lane until that task has completed.
                lane.Hung = task;
                // A late fault on the abandoned task is read here so it is not left unobserved.
                _ = task.ContinueWith(t => t.Exception, TaskScheduler.Default); // observe a late failure
                throw new TimeoutException($"the folder did not respond for {options.StallTimeout.TotalSeconds:0} s while {what}");
            }

            // On shutdown the action is abandoned too, not awaited, so a stuck folder cannot hold
            // up disposal.
            if (stop.IsCancellationRequested)
            {
                lane.Hung = task;
                throw new OperationCanceledException(stop.Token);
            }
        }
    }

    /// <summary>Queues the session's open recording for an append copy into the recordings folder. A duty that
    /// is already pending is never downgraded.</summary>
    private void QueueLive(Func<string?> live)
    {
        string? current;
        try { current = live(); } catch (Exception) { return; }
        if (current is null || !ServerPaths.IsInside(paths.DataRoot, current)) return;
        var rel = global::WeldeRex.Connectors.Natsoft.Recording.DataPaths.Relative(paths.DataRoot, current);
        // Files under _incoming/ are never mirrored live.
        if (rel.StartsWith("_incoming/", StringComparison.Ordinal)) return; // a segment that did not merge — not part of the session
        lock (gate) EnqueueLocked(Recordings, rel, Append, move: false);
    }

    /// <summary>Creates the base folder if its parent exists (it may be a drive letter or a network
    /// mount), or reports why there is nowhere yet.</summary>
    private string? EnsureBase(string baseDir)
    {
        if (fs.DirectoryExists(baseDir))
        {
            MarkKnown(baseDir);
            return null;
        }

        bool known;
        lock (gate) known = knownDirs.Contains(baseDir);
        // A folder seen before that has now gone is never created again, so an offline mount is
        // not replaced by an empty local folder with the same path.
        if (known) return $"{baseDir} is not available (offline, renamed or removed); copies are queued until it is back";

        // Trailing separators are trimmed first so that the parent of "D:\out\" is "D:\", not
        // "D:\out".
        var parent = Path.GetDirectoryName(baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // The folder is created only when its parent exists, so a missing drive or unmounted share
        // is reported and not built up from nothing.
        if (parent is not null && fs.DirectoryExists(parent))
        {
            fs.CreateDirectory(baseDir);
            MarkKnown(baseDir);
            return null;
        }

        return $"{baseDir} cannot be reached yet ({parent ?? baseDir} is not available); copies are queued until it can";
    }

    private void MarkKnown(string baseDir)
    {
        lock (gate)
            if (knownDirs.Add(baseDir)) dirty = true;
    }

    /// <summary>Copies one owed item: whole (written complete, and then moved when asked), or extended
    /// by just the bytes the local file has gained.</summary>
    private string? CopyItem(OutboxItem item, string baseDir, Progress progress)
    {
        var source = Path.GetFullPath(Path.Combine(paths.DataRoot, item.Source));
        if (!File.Exists(source))
        {
            if (item.Mode == Full) log.LogWarning("{File} was queued for the {Kind} folder but is no longer under data/; skipped", item.Source, item.Kind);
            return null;
        }

        // Items store paths with '/' separators; they become the platform's separator under the
        // destination folder.
        var dest = Path.Combine(baseDir, item.Source.Replace('/', Path.DirectorySeparatorChar));
        fs.CreateDirectory(Path.GetDirectoryName(dest));
        progress.Touch();

        if (item.Mode == Append) AppendNewBytes(source, dest, progress);
        else CopyWhole(source, dest, progress);

        // A recording travels with its companion metadata files; each one goes only where it exists.
        var copied = new List<(string From, string To)>();
        if (item.Kind == Recordings)
            foreach (var companion in CompanionsOf(source))
            {
                if (!File.Exists(companion)) continue;
                var to = CompanionTarget(dest, source, companion);
                fs.CreateDirectory(Path.GetDirectoryName(to));
                // On a move every companion is copied again, because it is verified and deleted
                // afterwards; otherwise it is copied only when its size differs or the local one
                // is newer.
                if (item.Move || Changed(companion, to)) CopyWhole(companion, to, progress);
                copied.Add((companion, to));
            }

        // Local files are deleted only after every copy (the recording first, then each companion
        // that exists) compares equal byte for byte; one mismatch throws before anything is
        // deleted, and the whole item stays queued.
        if (item.Move && item.Mode == Full)
        {
            copied.Insert(0, (source, dest));
            foreach (var (from, to) in copied)
                if (!SameContent(from, to, progress))
                    throw new IOException($"the copy of {Path.GetFileName(from)} did not match the file (it changed while it was copied); it is copied again");
            foreach (var (from, to) in copied)
            {
                // A deletion that fails throws out of the item, so it stays queued; on the next
                // try a file already deleted is skipped as missing, or the copy is made again.
                File.Delete(from);   // a failure on any one of them is retried whole
                progress.Touch();
            }

            log.LogInformation("Moved {File} to {Dest} (copied, verified, local file deleted)", item.Source, dest);
        }

        return dest;
    }

    /// <summary>Byte-for-byte equality of a copy with its source, checked before a local file is deleted.</summary>
    private bool SameContent(string source, string dest, Progress progress)
    {
        using var src = OpenShared(source);
        using var dst = fs.OpenRead(dest);
        if (src.Length != dst.Length) return false;
        var a = new byte[256 * 1024];
        var b = new byte[256 * 1024];
        for (; ;)
        {
            // Both streams are read in full blocks, so equal files give equal counts each round; a
            // zero count on both means the end was reached with all bytes equal.
            var n = src.ReadAtLeast(a, a.Length, throwOnEndOfStream: false);
            var m = dst.ReadAtLeast(b, a.Length, throwOnEndOfStream: false);
            progress.Touch();
            if (n != m || !a.AsSpan(0, n).SequenceEqual(b.AsSpan(0, m))) return false;
            if (n == 0) return true;
        }
    }

    /// <summary>The companion metadata files of a recording: the catch-up sidecar and note, the to-go
    /// override sidecar, the plain <c>.json</c> beside it, and the legacy note and override sidecar.</summary>
    internal static IEnumerable<string> CompanionsOf(string recording)
    {
        yield return CatchUpFiles.SidecarOf(recording);
        yield return CatchUpFiles.NoteOf(recording);
        yield return ToGoOverrideStore.SidecarOf(recording);
        yield return recording + ".json";
        yield return CatchUpFiles.LegacyNoteOf(recording);
        yield return ToGoOverrideStore.LegacySidecarOf(recording);
    }

    /// <summary>Where a recording's companion metadata goes: the same place relative to the copy of the
    /// recording's folder.</summary>
    private static string CompanionTarget(string destRecording, string sourceRecording, string companion)
        => Path.Combine(Path.GetDirectoryName(destRecording)!, Path.GetRelativePath(Path.GetDirectoryName(sourceRecording)!, companion));

    /// <summary>True when the destination file is missing, has another length than the source, or is older
    /// than it.</summary>
    private bool Changed(string source, string dest)
    {
        var d = fs.Stat(dest);
        if (d is null) return true;
        var s = new FileInfo(source);
        return s.Length != d.Value.Item1 || s.LastWriteTimeUtc > d.Value.Item2;
    }

    /// <summary>
    /// Brings the live (unclosed) destination copy up to the local file without starting it over: the bytes
    /// the source has gained are appended. If the copy's last bytes no longer match the source, the copy is
    /// written again from the start.
    /// </summary>
    private void AppendNewBytes(string source, string dest, Progress progress)
    {
        using var src = OpenShared(source);
        var srcLength = src.Length;
        using var dst = fs.OpenReadWrite(dest);
        // The destination is kept only up to the shorter of the two lengths; a source that has
        // shrunk cuts the copy back to it.
        var keep = Math.Min(dst.Length, srcLength);
        // Only the last bytes before the kept length are compared. A match is taken as growth of
        // the same file, and a mismatch (for example a rewritten recording) starts the copy over
        // from byte 0.
        if (keep > 0 && !SameBytesBefore(src, dst, keep, progress))
            keep = 0; // not where it was appended to earlier: a restarted appender, not growth
        // The length is cut before writing, so a copy longer than the kept part never keeps stale
        // bytes past the new end.
        if (dst.Length != keep) dst.SetLength(keep);
        src.Seek(keep, SeekOrigin.Begin);
        dst.Seek(keep, SeekOrigin.Begin);
        CopyBytes(src, dst, srcLength - keep, progress);
        dst.Flush();
    }

    /// <summary>Whether both files hold the same bytes just before <paramref name="offset"/>, judged from up
    /// to the last 4 KiB.</summary>
    private static bool SameBytesBefore(FileStream src, Stream dst, long offset, Progress progress)
    {
        const int Tail = 4 * 1024;
        // With fewer than 4 KiB kept, all kept bytes are compared: keeping 1000 bytes compares
        // bytes 0 to 999.
        var n = (int)Math.Min(Tail, offset);
        var expected = new byte[n];
        var actual = new byte[n];
        src.Seek(offset - n, SeekOrigin.Begin);
        dst.Seek(offset - n, SeekOrigin.Begin);
        src.ReadExactly(expected);
        dst.ReadExactly(actual);
        progress.Touch();
        return expected.AsSpan().SequenceEqual(actual);
    }

    /// <summary>
    /// Writes a file complete under a temporary name and then moves it into place, so a failure part-way
    /// through never leaves a truncated file under the real name.
    /// </summary>
    private void CopyWhole(string source, string dest, Progress progress)
    {
        var temp = dest + PartSuffix;
        try
        {
            using (var src = OpenShared(source))
            using (var dst = fs.Create(temp))
            {
                CopyBytes(src, dst, src.Length, progress);
                dst.Flush();
            }

            // The part file is moved over the real name only after its bytes are flushed and its
            // stream closed, so a reader of the destination sees either the old file or the
            // complete new one.
            fs.Move(temp, dest);
        }
        catch (Exception)
        {
            try { fs.Delete(temp); } catch (Exception) { }
            throw;
        }
    }

    /// <summary>Opens a file for reading while sharing it with a writer that keeps it open.</summary>
    private static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 256 * 1024,
            FileOptions.SequentialScan);

    private static void CopyBytes(Stream src, Stream dst, long count, Progress progress)
    {
        // The buffer is at most 256 KiB and at least 1 byte, so a zero-length copy still allocates
        // a valid array.
        var buffer = new byte[(int)Math.Min(256 * 1024, Math.Max(1, count))]; // one heap block, reused for the whole copy
        var left = count;
        while (left > 0)
        {
            var n = src.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
            if (n <= 0) break; // no more bytes: the file is shorter than expected, so stop rather than spin
            dst.Write(buffer, 0, n);
            left -= n;
            progress.Touch();
        }
    }

    /// <summary>Turns an error from talking to the destination folder into text for the panel.</summary>
    private static string Explain(string baseDir, Exception ex) => ex switch
    {
        UnauthorizedAccessException => $"permission denied in {baseDir}: {ex.Message}",
        TimeoutException => $"{baseDir}: {ex.Message}", // already a complete sentence
        DirectoryNotFoundException or DriveNotFoundException => $"{baseDir} is not available: {ex.Message}",
        IOException => $"could not copy to {baseDir}: {ex.Message}",
        _ => $"copy to {baseDir} failed: {ex.Message}",
    };

    private void Fail(Lane lane, string message)
    {
        bool fresh;
        lock (gate)
        {
            // The version is bumped only when the message text changes, and the warning is logged
            // only on the first failure after a good state, so repeated failures do not flood the
            // log.
            fresh = lane.Error != message;
            var first = lane.Error is null;
            lane.Error = message;
            var now = DateTime.UtcNow;
            lane.NextRetryUtc = now + options.RetryInterval;
            lane.NextProbeUtc = now + options.ProbeInterval;
            if (first) log.LogWarning("Output folder for {Kind} unavailable: {Message} (copies queued, retried every {Retry:0} s)", lane.Kind, message, options.RetryInterval.TotalSeconds);
        }

        if (fresh) Bump();
    }

    private void Recover(Lane lane, string baseDir)
    {
        lock (gate)
        {
            if (lane.Error is null) return;
            lane.Error = null;
            // Clearing the waiting period lets the lane keep draining on its next step instead of
            // waiting for a retry time.
            lane.NextRetryUtc = DateTime.MinValue; // keep draining right away
            log.LogInformation("Output folder for {Kind} is back: {Dir}", lane.Kind, baseDir);
        }

        Bump();
    }

    private OutputFolderState Describe(Lane lane, ServerSettings settings)
    {
        var configured = lane.DirOf(settings);
        // An unset folder is shown as healthy with nothing owed, resolved to the data folder.
        if (configured.Length == 0) return new OutputFolderState { Dir = "", Resolved = paths.DataRoot, Ok = true, Pending = 0, LastError = null };
        string resolved;
        try { resolved = Path.GetFullPath(configured); } catch (Exception) { resolved = configured; }
        // Until the worker has picked up a changed folder, the old folder's error is not shown
        // against the new setting.
        var current = string.Equals(configured, lane.Dir, StringComparison.Ordinal);
        return new OutputFolderState { Dir = configured, Resolved = resolved, Ok = !current || lane.Error is null, Pending = CountLocked(lane.Kind), LastError = current ? lane.Error : null, LastPath = lane.LastPath, LastCopiedUtc = lane.LastUtc };
    }

    private void Bump() => Interlocked.Increment(ref revision);

    /// <summary>Stops the workers and saves the outbox. Idempotent; awaits the workers for a short while
    /// (a copy in flight is abandoned).</summary>
    public async ValueTask DisposeAsync()
    {
        // The exchange makes a second dispose return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        settings.Changed -= OnSettingsChanged;
        stop.Cancel();
        // The workers get at most two seconds; a copy still running after that is abandoned and
        // its item stays queued.
        try { await Task.WhenAny(Task.WhenAll(workers), Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false); } catch (Exception) { }
        SaveOutboxIfDirty();
    }

    /// <summary>One folder's state and wake-up signal: its kind and how its directory is read from the settings.</summary>
    private sealed class Lane
    {
        /// <summary>
        /// A semaphore with a limit of one gathers any number of wake-ups into one pending step; a
        /// Release on a full semaphore is ignored.
        /// </summary>
        private readonly SemaphoreSlim wake = new(0, 1);
        /// <summary>
        /// NextLiveUtc starts at MaxValue so no live copy is due until TrackLive sets a time.
        /// </summary>
        public Lane(string kind, Func<ServerSettings, string> dirOf) { Kind = kind; DirOf = dirOf; NextRetryUtc = DateTime.MinValue; NextProbeUtc = DateTime.MinValue; NextLiveUtc = DateTime.MaxValue; NextHealthUtc = DateTime.MinValue; }
        public string Kind { get; }
        public Func<ServerSettings, string> DirOf { get; }
        public string? Dir;
        public string? Error;
        public bool Checked;
        public string? LastPath;
        public DateTime? LastUtc;
        public DateTime NextRetryUtc;
        public DateTime NextProbeUtc;
        public DateTime NextLiveUtc;
        public DateTime NextHealthUtc;
        /// <summary>A disk action that stopped responding; the lane does nothing else until it finishes.</summary>
        public Task? Hung;
        public void Wake() { try { wake.Release(); } catch (SemaphoreFullException) { } }
        public Task WaitAsync(TimeSpan timeout, CancellationToken ct) => wake.WaitAsync(timeout, ct);
    }

    /// <summary>When a disk action last made progress.</summary>
    private sealed class Progress
    {
        private long epoch = Stopwatch.GetTimestamp();
        public void Touch() => Interlocked.Exchange(ref epoch, Stopwatch.GetTimestamp());
        public TimeSpan Idle => Stopwatch.GetElapsedTime(Interlocked.Read(ref epoch));
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeldeRex.Connectors.Common.Replay;
using WeldeRex.Connectors.Natsoft.Replay;
using WeldeRex.Contracts;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using WeldeRex.Engine;
using WeldeRex.Reports;
using WeldeRex.Reports.Analysis;
using WeldeRex.Server.Api;
using WeldeRex.Server.Hosting;

namespace WeldeRex.Server.Timing;

/// <summary>
/// Reads the recordings and serves them.
/// <para>
/// The list follows the folder: a recording copied in appears, and one removed disappears.
/// <see cref="ViewAsync"/> only lists the files and looks them up among the recordings already known;
/// reading them is done by a background thread, and what has been read is written to an index so
/// that the next start gets the list without reading a recording at all. A file's size and change
/// time are its fingerprint: one whose fingerprint is unchanged is not read again.
/// </para>
/// </summary>
public sealed partial class RecordingCatalog : IAsyncDisposable, IDisposable
{
    /// <summary>The file the known recordings are written to, beside the rest of the data.</summary>
    public const string IndexFile = "recordings.index.json";

    /// <summary>
    /// Bump this when Known or IndexShape change shape. Load then discards an older index instead
    /// of misreading it.
    /// </summary>
    private const int IndexVersion = 1;

    /// <summary>How much of a file a quick read takes.</summary>
    private const int HeadBytes = 2_097_152;

    /// <summary>How long a file list is used before the folder is listed again.</summary>
    private static readonly TimeSpan Stale = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long a file has to have been left unchanged before it is read all the way through.
    /// </summary>
    private static readonly TimeSpan QuietFor = TimeSpan.FromSeconds(60);

    /// <summary>How long disposing waits for the reading thread to end.</summary>
    private static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(10);

    private readonly object _lock = new();
    /// <summary>
    /// This is keyed by path, ignoring case, so paths that differ only in case share one row.
    /// </summary>
    private readonly Dictionary<string, Known> _known = new(StringComparer.OrdinalIgnoreCase);
    private readonly AutoResetEvent _wake = new(false);
    private readonly CancellationTokenSource _cancelled = new();
    private List<FileEntry> _current = [];
    private DateTime _lastListed = DateTime.MinValue;
    private Thread? _thread;
    private int _queued;
    private bool _changed;
    private long _generation;
    private bool _restart;
    private RecordingEntry? _demoEntry;
    private int _skippedSaves;
    private volatile bool _closed;
    private TaskCompletionSource _done = Done();
    /// <summary>
    /// This records which listing a path was first seen in. Entries are never removed, so a file
    /// that comes back keeps its first generation.
    /// </summary>
    private readonly Dictionary<string, long> _visited = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _saveLock = new();
    private readonly ServerPaths _paths;
    private readonly FilesCatalog _files;
    private readonly ReportService _reports;
    private readonly ILogger<RecordingCatalog> _log;

    /// <summary>
    /// Called with a file's name before it is read, on the thread that reads it.
    /// </summary>
    public Action<string>? BeforeRead { get; set; }

    public RecordingCatalog(ServerPaths paths, FilesCatalog files, ReportService reports,
        ILogger<RecordingCatalog> log)
    {
        _paths = paths;
        _files = files;
        _reports = reports;
        _log = log;
        Load();
    }

    private static TaskCompletionSource Done()
    {
        TaskCompletionSource d = new(TaskCreationOptions.RunContinuationsAsynchronously);
        d.SetResult();
        return d;
    }

    /// <summary>
    /// The folder of a recording that has been read all the way through; null for anything else.
    /// </summary>
    public string? DeepFolder(string path)
    {
        lock (_lock)
            return _known.TryGetValue(path, out Known? k) && k.Entry.Deep && !k.Again ? k.Entry.Folder : null;
    }

    /// <summary>Completes once the reading thread has nothing left to read.</summary>
    public Task WhenIdleAsync()
    {
        lock (_lock)
            return _done.Task;
    }

    /// <summary>
    /// The recordings as far as they are known, and how many of the listed files are still to be read.
    /// </summary>
    public async Task<RecordingsView> ViewAsync()
    {
        await RefreshAsync().ConfigureAwait(false);
        lock (_lock)
        {
            List<RecordingEntry> all = [];
            int scanning = 0;
            foreach (FileEntry f in _current)
            {
                // Only the size has to match here, not the change time, so a file that was touched
                // but not resized keeps its old row until it is read again. An unknown or resized
                // file shows as still scanning.
                if (_known.TryGetValue(f.Path, out Known? k) && k.Size == f.Size)
                    all.Add(k.Entry with { Path = f.Path, File = f.Name, Size = f.Size, ModifiedUtc = f.ModifiedUtc });
                else
                    scanning++;
            }
            // One row for each session: copies of the same recording share a folder and a size.
            IEnumerable<RecordingEntry> read = all
                .Where(r => r.Named && r.Folder.Length > 0)
                .GroupBy(r => (r.Folder.ToUpperInvariant(), r.Size))
                .Select(g => g.OrderBy(r => r.Path, StringComparer.Ordinal).First());
            IEnumerable<RecordingEntry> unsorted = all
                .Where(r => !r.Named || r.Folder.Length == 0)
                .GroupBy(r => (r.File.ToUpperInvariant(), r.Size)).Select(g => g.First());
            IEnumerable<RecordingEntry> demo = DemoRace.Available ? [DemoEntry()] : [];
            return new RecordingsView
            {
                Recordings = [.. demo, .. read.Concat(unsorted)],
                Scanning = scanning,
            };
        }
    }

    /// <summary>
    /// The row for the demo race the program carries with it.
    /// </summary>
    internal RecordingEntry DemoEntry()
    {
        const string DemoPath = "demo/Demo - Mount Panorama 1000 (fictional).nrs";
        const string DemoSeries = "Grand Touring Endurance";
        const string DemoTitle = "Demo: Mount Panorama 1000 (fictional)";
        const string DemoEvent = "Mount Panorama 1000 (Demo)";

        // The demo row is built once and reused afterwards. If the bundled file cannot be named,
        // fixed values stand in for it.
        if (_demoEntry is { } known)
            return known;
        RecordingEntry body;
        // A quick read only takes the name. The row is marked Deep with a fixed lap count, so it
        // never waits to be read through.
        try { body = ReadFile(DemoPath, deep: false, _reports.CategoryShort); }
        catch (Exception) { body = new RecordingEntry { Named = false }; }
        RecordingEntry row = body.Named ? body : new RecordingEntry
        {
            Named = true, Meeting = DemoTitle,
            Event = DemoEvent, Track = "Mount Panorama", Date = "2026-10-11", Start = "11:15",
            Category = $"{DemoSeries} (Demo)", Kind = "R", Label = "Race", Code = "R1",
            Folder = "",
        };
        _demoEntry = row with { Path = DemoPath, File = DemoTitle, Deep = true, Laps = 161 };
        return _demoEntry;
    }

    /// <summary>
    /// Brings the file list up to date, at most once in <see cref="Stale"/>, and wakes the reading
    /// thread where there is something to read.
    /// </summary>
    private async Task RefreshAsync()
    {
        lock (_lock)
        {
            // Concurrent callers in the same window return at once with the list they already had,
            // and only one lists the folder.
            if ((DateTime.UtcNow - _lastListed) <= Stale) return;
            _lastListed = DateTime.UtcNow;
        }
        List<FileEntry> list = (await _files.ListAsync().ConfigureAwait(false))
            .Where(f => f.Path.EndsWith(".nrs", StringComparison.OrdinalIgnoreCase)).ToList();
        lock (_lock)
        {
            _current = list;
            _generation++;
            foreach (FileEntry f in list)
                if (_visited.TryAdd(f.Path, _generation) && _generation > 1) _restart = true;
            if (_thread is null && !_cancelled.IsCancellationRequested)
            {
                _thread = new Thread(Work) { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "recording-catalog" };
                _thread.Start();
            }
            if (ToRead(list).Any())
            {
                // A task that already completed is replaced, so that WhenIdleAsync waiters taken
                // from here on wait for this round. A waiter holding the earlier task is not held
                // back.
                if (_done.Task.IsCompleted) _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
                _wake.Set();
            }
        }
    }

    /// <summary>
    /// The files still to be read: new or changed ones, and quiet ones not yet read all the way through.
    /// </summary>
    private IEnumerable<FileEntry> ToRead(IEnumerable<FileEntry> list) => list.Where(f =>
        !_known.TryGetValue(f.Path, out Known? k) || k.Size != f.Size || k.Ticks != f.ModifiedUtc.Ticks
        || ((!k.Entry.Deep || k.Again) && Quiet(f)));

    /// <summary>
    /// A file that has not been changed for <see cref="QuietFor"/>.
    /// </summary>
    private static bool Quiet(FileEntry f) => DateTime.UtcNow - f.ModifiedUtc > QuietFor;

    /// <summary>The reading thread.</summary>
    private void Work()
    {
        CancellationToken cancel = _cancelled.Token;
        while (!cancel.IsCancellationRequested)
        {
            try { Pass(cancel); }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogWarning(ex, "Reading the recordings failed"); }
            Save();
            lock (_lock)
            {
                // This runs even when the pass threw. WhenIdleAsync therefore completes after a
                // failure too, rather than hanging.
                _queued = 0;
                _done.TrySetResult();
            }
            // AutoResetEvent keeps one Set that arrives while a pass is running, so the next pass
            // follows at once. Cancellation ends the wait through the token's handle.
            WaitHandle.WaitAny([_wake, cancel.WaitHandle]);
        }
    }

    private void Pass(CancellationToken cancel)
    {
        // Quick reads first, the most recently listed files first; then the quiet files all the way through.
        bool again;
        do
        {
            List<FileEntry> rest;
            lock (_lock)
            {
                _restart = false;
                // Files first seen on a later listing sort ahead of those seen earlier. A path
                // never listed defaults to 0 and goes last.
                rest = ToRead(_current).OrderByDescending(f => _visited.GetValueOrDefault(f.Path)).ToList();
                _queued = rest.Count;
            }
            foreach (FileEntry f in rest)
            {
                cancel.ThrowIfCancellationRequested();
                // The fingerprint is checked again under the lock, because a newer listing or an
                // earlier step may already have read this file.
                lock (_lock)
                    if (_known.TryGetValue(f.Path, out Known? hit) && hit.Size == f.Size && hit.Ticks == f.ModifiedUtc.Ticks)
                        continue;
                Read(f, deep: false, cancel);
            }
            Save();
            again = false;
            foreach (FileEntry f in rest.Where(Quiet))
            {
                cancel.ThrowIfCancellationRequested();
                lock (_lock)
                {
                    // If a listing adds new files while a long deep read is running, the deep
                    // reads stop and the quick reads start over. New arrivals then get a row
                    // before the remaining quiet files are read through.
                    again = _restart;
                    if (!again && _known.TryGetValue(f.Path, out Known? hit) && hit.Size == f.Size
                        && hit.Ticks == f.ModifiedUtc.Ticks && hit.Entry.Deep && !hit.Again) continue;
                }
                if (again) break;
                Read(f, deep: true, cancel);
                // Saves are spaced out during deep reads, which are slow, so the index is not
                // rewritten after every single file.
                Save(5);
            }
        }
        // New files were listed meanwhile: start over with the quick reads.
        while (again);
    }

    private void Read(FileEntry f, bool deep, CancellationToken cancel)
    {
        RecordingEntry? body = null;
        bool vanished = false;
        try
        {
            BeforeRead?.Invoke(f.Name);
            string? opened = _files.Resolve(f.Path);
            if (opened is null) { vanished = true; }
            else body = ReadFile(opened, deep, _reports.CategoryShort, cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            vanished = true;
            _log.LogInformation("Recording {File} not read: {Why}", f.Name, ex.Message);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Recording {File} could not be read", f.Name);
        }
        lock (_lock)
        {
            // A failed read keeps what was known of the same file, and is not tried again unless it vanished.
            if (body is null)
            {
                // The old row is kept only when its fingerprint still matches and it was named. A
                // changed file that fails gets an unnamed row instead.
                body = _known.TryGetValue(f.Path, out Known? old)
                    && old.Size == f.Size && old.Ticks == f.ModifiedUtc.Ticks && old.Entry.Named
                    ? old.Entry with { }
                    : new RecordingEntry { Named = false };
                // The entry is marked deep so that ToRead stops offering the file. Only Again, set
                // when the file vanished, brings it back once it is quiet.
                body.Deep = true;
            }
            // The known row is stored under the listed path, not the resolved one, because
            // ViewAsync and ToRead look up by FileEntry.Path.
            _known[f.Path] = new Known
            {
                Key = f.Path, Size = f.Size, Ticks = f.ModifiedUtc.Ticks,
                Again = vanished, Entry = body with { Path = f.Path, File = f.Name, Size = f.Size, ModifiedUtc = f.ModifiedUtc },
            };
            _changed = true;
        }
    }

    /// <summary>
    /// Reads one recording into a row. A quick read stops at the first session it can name;
    /// <paramref name="deep"/> reads the whole file, takes the session with the most laps and works
    /// out the recording's length.
    /// </summary>
    public static RecordingEntry ReadFile(string path, bool deep, Func<string, string, string> categoryShort,
        CancellationToken ct = default)
    {
        byte[] bytes;
        if (DemoRace.IsDemo(path))
            bytes = DemoRace.Load() ?? throw new FileNotFoundException("the demo race is not in this program");
        else
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // A quick read takes at most HeadBytes (2 MiB) from the start of the file. A 10 MB
            // file therefore loads 2,097,152 bytes quickly and all 10 MB on a deep read. The
            // length is fixed at open, so a file still growing is read up to that length.
            bytes = new byte[deep ? stream.Length : Math.Min(stream.Length, HeadBytes)];
            stream.ReadExactly(bytes);
        }

        NatsoftReplayer replayer = new(bytes, Path.GetFileName(path), 0d, _ => { }, null, null, null);
        IReplayFeed feed = replayer.NewIndexFeed();
        TimingEngine engine = new(new EngineOptions());
        IReadOnlyList<ReadOnlyMemory<byte>> frames = replayer.Frames;
        DateTime at = DateTime.UtcNow;
        List<SessionSnapshot> sessions = [];
        engine.SessionFinalized += s => sessions.Add(s);

        SessionSnapshot? baseline = null;
        double? recStart = null;
        // The start time is the first frame that reports one, and is only sought on a deep read.
        // The length is end minus start, rounded to 0.1 s. For example, a start of 100.0 and an
        // end of 3700.04 give 3600.0. The length is null if the end is not after the start.
        for (int n = 0; n < frames.Count && !recStart.HasValue && deep; n++) recStart = replayer.RecordTod(n);
        double? recEndAt = deep ? replayer.TodAt(frames.Count - 1) : null;
        double? recEnd = recStart is { } ns && recEndAt is { } ne && ne > ns ? Math.Round(ne - ns, 1) : null;
        // A quick read looks at no more than 5,000 frames. If no session is named by then, the row
        // is unnamed.
        int tally = deep ? frames.Count : Math.Min(frames.Count, 5000);
        for (int n = 0; n < tally; n++)
        {
            // Checking cancellation only every 256 frames keeps the cost low. (n & 255) == 0 is
            // true at frames 0, 256, 512 and so on.
            if ((n & 255) == 0) ct.ThrowIfCancellationRequested();
            foreach (TimingEvent ev in feed.Push(frames[n].Span, at))
                try { engine.Apply(ev); }
                catch (Exception) { }
            if (baseline is null && engine.SessionKey.Length > 0)
            {
                SessionSnapshot? head = engine.Snapshot();
                if (head is not null && head.Session.Meeting.Description.Length > 0)
                {
                    baseline = head;
                    if (!deep) break;
                }
            }
        }
        // A session still open at the end of the file has fired no finalize event, so it is added
        // here to be weighed by laps.
        if (deep && engine.SessionActive && !engine.Finalized) sessions.Add(engine.Snapshot());
        SessionSnapshot? sample = deep && sessions.Count > 0
            ? sessions.OrderByDescending(LapsOf).First()
            : baseline;
        // A deep read with no named session sets Laps to 0, not null. That tells it apart from a
        // row that has only had a quick read.
        if (sample is null) return new() { Named = false, Deep = deep, LengthS = recEnd, Laps = deep ? 0 : null };

        SessionInfo session = sample.Session;
        (string meeting, string round) = SessionReportWriter.FolderNames(sample);
        RecordingEntry row = new()
        {
            Named = true, Meeting = meeting, Event = session.Meeting.Description, Track = session.Track.Name,
            Date = session.ScheduledDate.Length > 0 ? session.ScheduledDate : session.Meeting.Date,
            Start = session.ScheduledStart,
            Category = ReportNaming.FileName(categoryShort(session.Series, session.Description)),
            Kind = SessionData.KindOf(session.Type), Label = SessionReportModel.LabelOf(session), Code = session.Code,
            Folder = $"{meeting}/{round}", Deep = deep, LengthS = recEnd,
            Laps = deep ? LapsOf(sample) : null,
        };
        return row;
    }

    private void Load()
    {
        try
        {
            string file = Path.Combine(_paths.DataRoot, IndexFile);
            if (!File.Exists(file)) return;
            IndexShape? index = JsonSerializer.Deserialize<IndexShape>(File.ReadAllText(file), ContractInfo.Json);
            // An index from another version is ignored as a whole, and every file is read afresh.
            if (index?.Version != IndexVersion) return;
            foreach (Known k in index.Files)
                _known[k.Key] = k;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _log.LogInformation("The recordings index was not read: {Why}", ex.Message);
        }
    }

    private void Save(int onlyEvery = 1)
    {
        lock (_saveLock)
            if (!_closed) SaveCore(onlyEvery);
    }

    /// <summary>Whether the index has been written for the last time.</summary>
    public bool Closed => _closed;

    /// <summary>
    /// _closed is set inside the same lock as the last write. A Save racing with dispose then
    /// cannot overwrite the final index.
    /// </summary>
    private void SaveLast()
    {
        lock (_saveLock)
        {
            if (!_closed)
            {
                SaveCore(1);
                _closed = true;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Thread? thread = Stop();
        if (thread is not null)
            await Task.Run(() => thread.Join(JoinTimeout)).ConfigureAwait(false);
        SaveLast();
    }

    public void Dispose()
    {
        Stop()?.Join(JoinTimeout);
        SaveLast();
    }

    /// <summary>Stops the reading thread; returns it where there is one to wait for.</summary>
    private Thread? Stop()
    {
        Thread? thread;
        lock (_lock)
        {
            _cancelled.Cancel();
            thread = _thread;
        }
        _wake.Set();
        // Joining the current thread would deadlock, so nothing is returned to wait for when
        // dispose is called from the reading thread itself.
        return thread is null || thread == Thread.CurrentThread ? null : thread;
    }

    /// <summary>Whether a file of that name is in the current list.</summary>
    public bool IsListed(string fileName)
    {
        lock (_lock)
            return _current.Any(f => string.Equals(f.Name, fileName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The most laps any car has done in the session.</summary>
    internal static int LapsOf(SessionSnapshot session) =>
        session.Field.Select(c => c.LapsDone).DefaultIfEmpty(0).Max();

    /// <summary>A recording as known, with the fingerprint it was read at.</summary>
    private sealed record Known
    {
        public string Key { get; init; } = "";
        public long Size { get; init; }
        public long Ticks { get; init; }
        public RecordingEntry Entry { get; init; } = new();

        /// <summary>The file could not be opened, so it is tried again once it is quiet.</summary>
        public bool Again { get; init; }
    }

    /// <summary>The layout of the index file.</summary>
    private sealed record IndexShape
    {
        public int Version { get; init; }
        public List<Known> Files { get; init; } = [];
    }
}

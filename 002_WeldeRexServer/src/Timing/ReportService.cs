/*
 * Queues report work for finished sessions and for rebuilds of existing reports, runs it one job
 * at a time on a background worker, and keeps a merged, newest-first list of the reports on disk
 * and those still being written. Callers add jobs through Enqueue or Rebuild. Add counts each job
 * under the scans lock, marks its folder as queued and releases a semaphore that wakes WorkAsync,
 * which takes interactive jobs ahead of bulk ones. After each job the worker rescans every read
 * root, lowers that folder's queued count, rebuilds the list and raises Written. Non-bulk builds
 * are recorded in a pending JSON file before they start and cleared when they end, so a build cut
 * short by closing is queued again as a rebuild at the next start. Sessions skipped by the
 * team-car rule are kept in a second JSON file, and Version rises whenever either list changes.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WeldeRex.Contracts.State;
using WeldeRex.Connectors.Natsoft.Recording;
using WeldeRex.Reports;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Export;
using WeldeRex.Reports.Pages;
using WeldeRex.Reports.Templates;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Licensing;
using WeldeRex.Server.Outputs;
using WeldeRex.Server.Settings;

namespace WeldeRex.Server.Timing;

/// <summary>
/// Reports for racing sessions. A session's cars have stopped: its data will not change, so its
/// report is written once, when the snapshot arrives from the engine. The write produces the
/// session JSON, the HTML report and the PDF.
/// </summary>
public sealed class ReportService : IAsyncDisposable
{
    /// <summary>Where the work still to do is kept, so that closing the program loses nothing.</summary>
    public const string PendingFileName = "reports-pending.json";

    /// <summary>
    /// Shown to the user and written to the meeting log when Process skips a session because
    /// LeavesOut holds for it and the job was not manual.
    /// </summary>
    public const string LeftOutNote = "no team car in this session: not built automatically (Reports & Replay › Templates › Which sessions: Only sessions our cars are in); press Build to build it";

    /// <summary>
    /// A plain JSON array of "meeting/session" folders under the data root, written by MarkLeftOut
    /// and read back by LeftOut.
    /// </summary>
    public const string LeftOutFileName = "reports-left-out.json";

    /// <summary>How many reports, newest first, the short list carries.</summary>
    public const int PushedLimit = 200;

    /// <summary>
    /// How long ScanRemote waits for a remote root's scan thread before it falls back to the list
    /// last cached for that root.
    /// </summary>
    public static readonly TimeSpan RemoteScanTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Snake-case names, so QueuedUtc is stored as queued_utc. ReadPending must use these same
    /// options, or the names would not match when the file is read back.
    /// </summary>
    private static readonly JsonSerializerOptions pendingJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>A piece of work for the worker.</summary>
    private abstract record Job
    {
        /// <summary>The report's folder, meeting and session, as the page lists it.</summary>
        public string Folder { get; init; } = "";
    }

    /// <summary>A session that has just finished.</summary>
    private sealed record SessionJob(SessionSnapshot Snapshot,
        IReadOnlyList<string>? Notes, bool Update, bool Bulk = false, bool Manual = false) : Job;

    /// <summary>
    /// A report that already exists, being drawn again. The session JSON is still on disk -
    /// kept for exactly this.
    /// </summary>
    private sealed record RebuildJob(string Meeting, string Key, bool Weekend,
        bool Bulk = false) : Job
    {
        /// <summary>The notes shown on the report. Carried over a restart, like the rest.</summary>
        public IReadOnlyList<string>? Notes { get; init; }

        /// <summary>Another pass at a report already on disk.</summary>
        public bool Update { get; init; }
    }

    /// <summary>
    /// A report still to finish, written to <see cref="PendingFileName"/> before the build and
    /// removed once the build is over.
    /// </summary>
    private sealed record PendingReport
    {
        /// <summary>
        /// The meeting folder name. Together with Key it identifies an entry, and Same compares
        /// both ignoring case.
        /// </summary>
        public string Meeting { get; init; } = "";
        public string Key { get; init; } = "";
        /// <summary>Another pass at a report already on disk.</summary>
        public bool Update { get; init; }
        /// <summary>
        /// When true, the resumed rebuild draws the weekend report for the session's category
        /// instead of the session report.
        /// </summary>
        public bool Weekend { get; init; }
        /// <summary>
        /// A List rather than the job's read-only list, so the value round-trips through the JSON
        /// file.
        /// </summary>
        public List<string>? Notes { get; init; }
        /// <summary>
        /// Set by MarkPending the first time this meeting and key are marked, then kept across
        /// later marks. It is logged when the report is resumed.
        /// </summary>
        public DateTime QueuedUtc { get; init; }
    }

    /// <summary>A report found on disk, with the root it was found under and its entry.</summary>
    private sealed record Found(StoredReport Report, string Root)
    {
        /// <summary>
        /// Set by ScanRoot for every Found it returns. Rescan relies on that when it groups and
        /// lists by Entry!.Path.
        /// </summary>
        public ReportEntry? Entry { get; init; }
    }

    /// <summary>The last list each remote reports folder gave in good time: a folder that does
    /// not answer keeps it.</summary>
    private readonly Dictionary<string, List<Found>> scanned
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps "meeting/key" to the copy Rescan chose. It is replaced whole under the scans lock, and
    /// Locate reads it.
    /// </summary>
    private Dictionary<string, Found> byPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Non-bulk jobs. NextJobAsync drains them first, and SecureQueuedSessions rewrites them at
    /// shutdown.
    /// </summary>
    private readonly ConcurrentQueue<Job> interactive = new();
    /// <summary>
    /// Bulk jobs, taken only when the interactive queue is empty.
    /// </summary>
    private readonly ConcurrentQueue<Job> bulk = new();
    /// <summary>
    /// Released once per Add and once more by DisposeAsync. Each release lets the worker take one
    /// job, and a release that finds both queues empty ends the worker loop.
    /// </summary>
    private readonly SemaphoreSlim signal = new(0);
    /// <summary>
    /// Guards byPath, scanned, listed, queued, pdfErrors, both composed lists, idle, requested,
    /// liveJobs and Version.
    /// </summary>
    private readonly object scans = new();
    /// <summary>
    /// The first PushedLimit entries of allReports. Compose swaps it whole.
    /// </summary>
    private IReadOnlyList<ReportEntry> pushedReports = Array.Empty<ReportEntry>();
    private IReadOnlyList<ReportEntry> allReports = Array.Empty<ReportEntry>();
    /// <summary>
    /// The entries found by the last Rescan, before queued folders are joined to them.
    /// </summary>
    private IReadOnlyList<ReportEntry> listed = Array.Empty<ReportEntry>();
    /// <summary>
    /// Folder to the number of jobs queued or running for it. Add raises the count and
    /// Rescan(finished) lowers it; any folder with a count is listed as "writing".
    /// </summary>
    private readonly Dictionary<string, int> queued = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Folder to (session PDF error, weekend PDF error) from that folder's last build.
    /// </summary>
    private readonly Dictionary<string, (string?, string?)> pdfErrors
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Completed while nothing is requested. Add replaces it when requested goes from 0 to 1, and
    /// the worker completes it when requested falls back to 0.
    /// </summary>
    private TaskCompletionSource idle = Done();
    /// <summary>
    /// Makes the worker's dequeue wait while SecureQueuedSessions drains and refills the
    /// interactive queue. Without it, the worker could find the queue briefly empty, get null and
    /// stop.
    /// </summary>
    private readonly object orderLock = new();
    /// <summary>
    /// Keeps each read-modify-write of the pending file whole.
    /// </summary>
    private readonly object pendingLock = new();
    /// <summary>
    /// Keeps the worker's WriteSession and the one run by SecureQueuedSessions, on the closing
    /// caller's thread, from writing at the same time.
    /// </summary>
    private readonly object writeLock = new();
    /// <summary>
    /// Keeps each read-modify-write of the left-out file whole.
    /// </summary>
    private readonly object leftOutLock = new();
    private readonly ILogger<ReportService> log;
    private readonly ServerPaths paths;
    private readonly OutputRoots roots;
    private readonly ReportLibrary library;
    private readonly CategoryCatalog categories;
    private readonly SettingsStore? settings;
    private readonly OutputMirror? outputs;
    /// <summary>
    /// The worker task, started last in the constructor and awaited by DisposeAsync.
    /// </summary>
    private readonly Task loop;

    /// <summary>
    /// Jobs added but not yet finished. It is counted in Add, so Building is already true before
    /// the worker has taken the job.
    /// </summary>
    private int requested;
    /// <summary>
    /// The part of requested that is not bulk work.
    /// </summary>
    private int liveJobs;

    /// <summary>True while writes are in flight - counted when they are queued rather than from
    /// the worker.</summary>
    public bool Building => Volatile.Read(ref requested) > 0;

    /// <summary>
    /// How many reports were left unfinished when the program last closed, and so came round
    /// again at the start.
    /// </summary>
    public int Resumed { get; private set; }

    /// <summary>The queued writes that are not bulk builds.</summary>
    public int LiveJobs => Volatile.Read(ref liveJobs);

    /// <summary>
    /// True while any non-bulk job is queued or running.
    /// </summary>
    public bool WritingLive => Volatile.Read(ref liveJobs) > 0;

    public OutputRoots Roots => roots;

    /// <summary>
    /// The pending file under the data root.
    /// </summary>
    public string PendingFile => Path.Combine(paths.DataRoot, PendingFileName);

    /// <summary>
    /// The folders a report is read from, in priority order.
    /// </summary>
    public IReadOnlyList<string> SessionRoots
        => ReadRoots().Select(r => r.Path).ToList();

    /// <summary>Where reports are written.</summary>
    public string OutputDir => roots.Reports.WriteRoot;

    /// <summary>
    /// True unless the edition is the simulator one.
    /// </summary>
    public bool ExcelEdition => !paths.Edition.IsSim;

    /// <summary>The read roots, leaving out remote ones while those are not reachable.</summary>
    private IEnumerable<ReportRoot> ReadRoots()
        => roots.ReportReadRoots.Where(r => !r.Remote || (outputs?.ReportsReachable ?? false));

    /// <summary>A report's folder, by its name alone, under the write root.</summary>
    private string WriteDir(string meeting) => Path.Combine(roots.Reports.WriteRoot, meeting);

    /// <summary>What the category catalogue has this table show for a session's category.</summary>
    public string CategoryShort(string series, string? description)
        => categories.Resolve(new SessionInfo { Series = series, Description = description }).Short;

    /// <summary>The team's categories, validated against the category catalogue.</summary>
    public Func<SessionInfo, IReadOnlyList<string>, IReadOnlyList<string>> TeamScope(
        ServerSettings settings)
        => TeamCarScope.Scope(settings.TeamCarCategories, categories);

    /// <summary>Which cars go in the built reports, read from the settings folder.</summary>
    public ReportOptionsFile Options { get; }

    /// <summary>Whether a session takes no report. Racing only: a simulator session always
    /// takes one.</summary>
    public bool LeavesOut(SessionSnapshot snapshot)
        => !paths.Edition.IsSim && LeavesOut(snapshot, Options.Templates,
            settings?.Current.TeamCars.Count > 0);

    /// <summary>Which sessions take no report, by the setting: none of them, or - with the
    /// team's cars picked - those without one of those cars in them.</summary>
    public static bool LeavesOut(SessionSnapshot snapshot, ReportTemplateSettings templates,
        bool teamSet = false)
    {
        // With the "all" setting, every session takes a report.
        if (templates.Sessions == "all") return false;
        // When the snapshot has no team cars, the session is left out only if team cars are picked
        // in the settings.
        if (snapshot.Team.Cars.Count == 0) return teamSet;
        // Car numbers are matched ordinally, so "07" and "7" are different cars.
        var team = new HashSet<string>(snapshot.Team.Cars, StringComparer.Ordinal);
        // Left out when no car in the field has a team number. For example, team {"7"} against a
        // field of 3 and 12 is left out.
        return !snapshot.Field.Any(c => team.Contains(c.Number));
    }

    /// <summary>What was left out - the page reads this file.</summary>
    public string LeftOutFile => Path.Combine(paths.DataRoot, LeftOutFileName);

    /// <summary>The folders taking no report, sorted.</summary>
    public IReadOnlyList<string> LeftOut
    {
        get
        {
            // The file is read again on every get, so the list reflects what MarkLeftOut last
            // wrote.
            lock (leftOutLock)
            {
                return ReadLeftOut().Order(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }
    }

    /// <summary>Bumped whenever what there is to read has changed.</summary>
    public long Version { get; private set; }

    /// <summary>
    /// The short list, newest first, holding at most PushedLimit entries. Compose swaps the
    /// reference whole, so the lock only has to cover reading the field.
    /// </summary>
    public IReadOnlyList<ReportEntry> Reports
    {
        get
        {
            lock (scans)
                return pushedReports;
        }
    }

    /// <summary>
    /// The full composed list, including reports still being written.
    /// </summary>
    public IReadOnlyList<ReportEntry> All
    {
        get
        {
            lock (scans)
                return allReports;
        }
    }

    /// <summary>Raised with the folder of each finished job.</summary>
    public event Action<string>? Written;

    /// <summary>What the last job said about itself.</summary>
    public string? LastNote { get; private set; }

    /// <summary>
    /// The worker starts here, and resumed pending reports are queued before it runs.
    /// </summary>
    public ReportService(ServerPaths paths, ILogger<ReportService> log,
        OutputMirror? outputs = null, SettingsStore? settings = null,
        EdgePdf? pdf = null, OutputRoots? roots = null, LicenceRuntime? licence = null)
    {
        this.paths = paths;
        this.log = log;
        this.outputs = outputs;
        // The roots come from the mirror's roots when one is given, otherwise they are built from
        // the paths and settings.
        roots ??= outputs?.Roots ?? new OutputRoots(paths, settings, null);
        this.roots = roots;
        var assets = ReportAssets.Load(AppContext.BaseDirectory);
        var catalog = paths.ReportCategories();
        categories = catalog;
        this.settings = settings;
        if (settings is not null)
            settings.Categories = catalog;
        Options = new ReportOptionsFile(paths.SettingsDir);
        var branding = new FileReportBranding(paths.SettingsDir, !paths.Edition.IsSim,
            () => settings?.Current.TeamName);
        // The options lambda reads the settings, the options file and the licence each time the
        // library calls it, so later changes apply without building a new library.
        library = new ReportLibrary(assets, catalog, pdf ?? new EdgePdf(),
            () => new ReportOptions
            {
                TeamCarPages = settings?.Current.ReportTeamCarPages ?? true,
                PracticeInWeekend = settings?.Current.ReportPracticeInWeekend ?? false,
                PdfTeamHighlight = Options.PdfTeamHighlight,
                TrialWatermark = licence?.Watermark ?? false,
                Templates = Options.Templates,
                TeamCarCategories = settings?.Current.TeamCarCategories
                    ?? new Dictionary<string, string>(),
            },
            branding.Current,
            () => ReadRoots().Select(r => r.Path).ToList(),
            !paths.Edition.IsSim,
            () => licence?.NoRawExport != true,
            ReportTrackMaps.FromFolder(paths.TracksDir));
        // Rescan fills byPath and the list before ResumePending looks reports up. The worker
        // starts after that, so resumed jobs are already waiting when it first runs.
        Rescan();
        ResumePending();
        loop = Task.Run(WorkAsync);
    }

    public void Enqueue(SessionSnapshot snapshot, IReadOnlyList<string>? dataQuality = null,
        bool update = false, bool bulk = false, bool manual = false)
    {
        // The folder is "meeting/session" as the writer names it, which is the same key that
        // queued and Compose use.
        var (meeting, session) = SessionReportWriter.FolderNames(snapshot);
        Add(new SessionJob(snapshot, dataQuality, update, bulk, manual) { Folder = meeting + "/" + session });
    }

    /// <summary>
    /// Returns (null, null) for a folder with no recorded build.
    /// </summary>
    public (string?, string?) PdfErrors(string folder)
    {
        lock (scans)
            return pdfErrors.GetValueOrDefault(folder);
    }

    /// <summary>
    /// Returns false when the path is not a report path, the report cannot be found, or its JSON
    /// lies outside every read root. When weekendOnly is true, the rebuild draws the weekend
    /// report.
    /// </summary>
    public bool Rebuild(string reportPath, bool weekendOnly, bool bulk = false)
    {
        if (SessionOf(reportPath) is not { } session) return false;
        var found = Locate(session.Meeting, session.Key);
        if (found is null || !InsideRoots(found)) return false;
        Add(new RebuildJob(session.Meeting, session.Key, weekendOnly, bulk)
        {
            Folder = session.Meeting + "/" + session.Key,
        });
        return true;
    }

    /// <summary>The meeting and session of a report path: exactly three plain parts, the last
    /// one of the report's own files.</summary>
    private static (string Meeting, string Key)? SessionOf(string? path)
    {
        // Separators are normalised to '/', so "Spa\R1\report.pdf" and "Spa/R1/report.pdf" are the
        // same path.
        if (string.IsNullOrWhiteSpace(path)) return null;
        var parts = path.Replace('\\', '/').Split('/');
        // Exactly three parts, none of them empty, starting with a dot, holding a colon or rooted.
        // So "a/b/c/report.html" and "../x/report.html" both give null.
        if (parts.Length != 3 || parts.Any(p => p.Length == 0 || p is "." or ".."
                || p.StartsWith('.') || p.Contains(':') || Path.IsPathRooted(p)))
            return null;
        var file = parts[2].ToLowerInvariant();
        if (file is not ("report.html" or "report.pdf" or "session.json")) return null;
        // For example, "Spa/R1 Race/session.json" gives ("Spa", "R1 Race").
        return (parts[0], parts[1]);
    }

    /// <summary>
    /// Tries the copy Rescan chose, if its JSON still exists, and otherwise searches the local read
    /// roots in order. Remote roots are not searched here.
    /// </summary>
    private Found? Locate(string meeting, string key)
    {
        lock (scans)
        {
            if (byPath.TryGetValue(meeting + "/" + key, out var known) && File.Exists(known.Report.Json))
                return known;
        }
        foreach (var root in roots.ReportReadRoots.Where(r => !r.Remote))
        {
            var report = ReportLibrary.FindReport(Path.Combine(root.Path, meeting), key);
            if (report is not null)
                return new Found(report, root.Path);
        }
        return null;
    }

    /// <summary>
    /// Maps a relative path to an existing absolute file, or null. A report's own three files go
    /// through Locate so the chosen copy is served; any other path is tried under each reachable
    /// read root.
    /// </summary>
    public string? ResolveFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var normal = path.Replace('\\', '/');
        var parts = normal.Split('/');
        // At least two non-empty parts, none starting with a dot, and no colon anywhere in the
        // path.
        if (parts.Length < 2 || parts.Any(p => p.Length == 0 || p is "." or ".." || p.StartsWith('.'))
            || normal.Contains(':'))
            return null;
        if (SessionOf(normal) is { } session && Locate(session.Meeting, session.Key) is { } found)
        {
            // SessionOf has already narrowed the name to three, so anything other than the HTML or
            // PDF here is session.json.
            var file = parts[2].ToLowerInvariant() switch
            {
                "report.html" => found.Report.Html,
                "report.pdf" => found.Report.Info?.PdfError is null ? found.Report.Pdf : null,
                _ => found.Report.Json,
            };
            if (file is not null && File.Exists(file))
                return file;
        }
        foreach (var root in ReadRoots())
        {
            string full;
            try
            {
                full = Path.GetFullPath(Path.Combine(root.Path, normal));
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A path the platform cannot parse ends the whole search with null.
                return null;
            }
            if (ServerPaths.IsInside(root.Path, full) && File.Exists(full))
                return full;
        }
        return null;
    }

    /// <summary>
    /// Returns the export result and its first file relative to the root the report was found
    /// under, or null when the path does not resolve.
    /// </summary>
    public (ExportResult, string?)? ExportWorkbook(string reportPath, DateTime? nowUtc = null)
    {
        if (SessionOf(reportPath) is not { } session) return null;
        var found = Locate(session.Meeting, session.Key);
        if (found is null || !InsideRoots(found)) return null;
        var result = library.ExportWorkbook(found.Report, nowUtc);
        var first = result.Files.Count > 0 ? DataPaths.Relative(found.Root, result.Files[0]) : null;
        Mirror(result);
        return (result, first);
    }

    /// <summary>
    /// Checks that the report's JSON lies under some read root, remote ones included, whether or
    /// not they are reachable.
    /// </summary>
    private bool InsideRoots(Found found)
    {
        try
        {
            return roots.ReportReadRoots.Any(r => ServerPaths.IsInside(r.Path, found.Report.Json));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private void Mirror(ExportResult result)
    {
        foreach (var file in result.Files)
            outputs?.ReportWritten(file, true);
    }

    /// <summary>A meeting's write folder, by a plain folder name only.</summary>
    public string? MeetingFolder(string meeting)
        => meeting.Length != 0 && meeting.IndexOfAny(new[] { '/', '\\', ':' }) < 0 && !meeting.StartsWith('.')
            ? WriteDir(meeting)
            : null;

    /// <summary>
    /// Bulk is the flag carried by either job kind. Add and the worker both route and count by it.
    /// </summary>
    private static bool IsBulk(Job job)
        => job is SessionJob { Bulk: true } or RebuildJob { Bulk: true };

    /// <summary>
    /// Counters and the queued map change under the lock, and Compose runs, before the job is
    /// enqueued. This shows the folder as "writing" at once and means the worker cannot finish a
    /// job that has not been counted yet.
    /// </summary>
    private void Add(Job job)
    {
        lock (scans)
        {
            // The first job after an idle spell gets a new, uncompleted source for WhenIdleAsync.
            if (requested++ == 0)
                idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!IsBulk(job))
                liveJobs++;
            // Counted per folder: two jobs for the same folder give 2, and both must finish before
            // the folder leaves the queued map.
            queued[job.Folder] = queued.GetValueOrDefault(job.Folder) + 1;
            Compose();
        }
        (IsBulk(job) ? bulk : interactive).Enqueue(job);
        // One release per job, so the worker never waits while a job is queued.
        signal.Release();
    }

    /// <summary>Completes once every queued job has finished.</summary>
    public Task WhenIdleAsync()
    {
        // Returns whichever source is current. A job added later creates a new source, which
        // callers who already have a completed task do not see.
        lock (scans)
            return idle.Task;
    }

    /// <summary>
    /// Public entry point that rescans without lowering any folder's queued count.
    /// </summary>
    public void Rescan() => Rescan(null);

    /// <summary>
    /// Lists one root. Reports with no HTML are skipped, and an I/O or access error on one report
    /// drops only that report.
    /// </summary>
    private static List<Found> ScanRoot(string root)
    {
        var found = new List<Found>();
        foreach (var report in ReportLibrary.Scan(root))
        {
            var html = report.Html;
            if (html is null) continue;
            try
            {
                found.Add(new Found(report, root)
                {
                    Entry = EntryOf(report, root, File.GetLastWriteTimeUtc(html)),
                });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        return found;
    }

    /// <summary>
    /// Builds a list entry. GeneratedUtc is the HTML file's last write time, taken by the caller.
    /// </summary>
    private static ReportEntry EntryOf(StoredReport s, string root, DateTime generatedUtc)
    {
        var info = s.Info;
        // A recorded PDF error hides the session PDF and sets the status to "pdf_failed".
        var pdfFailed = info?.PdfError is not null;
        string? weekendPath = null;
        string? weekendPdfPath = null;
        DateTime? weekendGenerated = null;
        // A weekend report is looked for only when the report has a category. Its PDF is linked
        // only if that file exists beside it.
        if (s.Category is { } category)
        {
            var weekend = ReportLibrary.WeekendReportPath(s.MeetingDir, category);
            if (weekend is not null)
            {
                weekendPath = DataPaths.Relative(root, weekend);
                weekendGenerated = File.GetLastWriteTimeUtc(weekend);
                var weekendPdf = Path.ChangeExtension(weekend, ".pdf");
                weekendPdfPath = File.Exists(weekendPdf) ? DataPaths.Relative(root, weekendPdf) : null;
            }
        }
        // Paths in the entry are "meeting/key/…", relative to the root rather than absolute.
        var folder = s.Meeting + "/" + s.Key;
        return new ReportEntry
        {
            Path = folder + "/report.html",
            Meeting = s.Meeting,
            Session = s.Key,
            GeneratedUtc = generatedUtc,
            PdfPath = !pdfFailed && s.Pdf is not null ? folder + "/report.pdf" : null,
            Category = s.Category,
            WeekendPath = weekendPath,
            WeekendPdfPath = weekendPdfPath,
            WeekendGeneratedUtc = weekendGenerated,
            Kind = info?.Kind ?? KindOf(s.Key),
            Label = info?.Label ?? (s.Category is not null ? ReportNaming.LabelFromFolder(s.Key) : null),
            Order = OrderOf(info),
            Status = pdfFailed ? "pdf_failed" : "ready",
            Updated = info?.Updated,
            PdfError = info?.PdfError,
        };
    }

    /// <summary>
    /// Scans a remote reports folder on its own thread. A folder that answers in good time
    /// refreshes its entry; one that does not keeps the last list.
    /// </summary>
    private List<Found> ScanRemote(string root)
    {
        // RunContinuationsAsynchronously keeps the scan thread's SetResult from running the
        // waiter's continuations on that thread.
        var done = new TaskCompletionSource<List<Found>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A dedicated background thread, so a stuck network folder ties up neither a pool thread
        // nor the process exit.
        new Thread(() =>
        {
            try
            {
                done.SetResult(Directory.Exists(root) ? ScanRoot(root) : new List<Found>());
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        })
        { IsBackground = true, Name = "report-folder-scan" }.Start();
        // Waits at most RemoteScanTimeout. A scan that is late or fails falls back to the cache,
        // and its later result is not used.
        if (Task.WaitAny(new Task[] { done.Task }, RemoteScanTimeout) == 0 && done.Task.IsCompletedSuccessfully)
        {
            // The cache is replaced only by a scan that finished successfully in time.
            lock (scans)
                scanned[root] = done.Task.Result;
            return done.Task.Result;
        }
        // A root never scanned successfully gives an empty list.
        lock (scans)
            return scanned.GetValueOrDefault(root) ?? new List<Found>();
    }

    /// <summary>Lists every read root again: where the same report is in several, the newer
    /// kind wins, then the earlier root.</summary>
    private void Rescan(string? finished)
    {
        // Each candidate carries its root's index as its rank, so a lower index means higher
        // priority.
        var candidates = new List<(Found Report, int Rank)>();
        var readRoots = roots.ReportReadRoots;
        for (var i = 0; i < readRoots.Count; i++)
        {
            var rank = i;
            try
            {
                candidates.AddRange((readRoots[i].Remote ? ScanRemote(readRoots[i].Path) : ScanRoot(readRoots[i].Path))
                    .Select(f => (f, rank)));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A root that cannot be listed is logged and adds nothing; the other roots still
                // count.
                log.LogWarning(e, "Could not list reports under {Root}", readRoots[i].Path);
            }
        }
        // Groups by entry path ignoring case. Non-legacy sorts before legacy (false before true),
        // then the lower rank wins. For example, a legacy copy in root 0 loses to a current copy
        // in root 1.
        var chosen = candidates
            .GroupBy(x => x.Report.Entry!.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(x => x.Report.Report.Legacy).ThenBy(x => x.Rank).First().Report)
            .ToList();
        var entries = chosen.Select(f => f.Entry!).ToList();
        lock (scans)
        {
            // The grouping above leaves one report per meeting/key, so ToDictionary does not meet
            // duplicate keys.
            byPath = chosen.ToDictionary(f => f.Report.Meeting + "/" + f.Report.Key,
                StringComparer.OrdinalIgnoreCase);
            // The finished folder's count is lowered only after the new scan, so the list moves
            // from "writing" to the fresh entry in a single Compose.
            if (finished is not null && queued.TryGetValue(finished, out var count))
            {
                if (count <= 1)
                    queued.Remove(finished);
                else
                    queued[finished] = count - 1;
            }
            listed = entries;
            Compose();
        }
    }

    /// <summary>Joins what is on disk with what is queued, newest first. Called under the
    /// scans lock.</summary>
    private void Compose()
    {
        // Builds both lists from listed and queued. The caller must hold the scans lock.
        var all = new List<ReportEntry>(listed.Count + queued.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in listed)
        {
            var folder = FolderOf(entry.Path);
            seen.Add(folder);
            // A report on disk that has a job queued keeps its old data but is shown as "writing".
            all.Add(queued.ContainsKey(folder) ? entry with { Status = "writing" } : entry);
        }
        // Queued folders not yet on disk get a placeholder stamped now, so they sort at the top.
        foreach (var folder in queued.Keys.Where(f => f.Length > 0 && !seen.Contains(f)))
        {
            // A folder with no slash gives an empty meeting, and the whole name is used as the
            // session.
            var parts = folder.Split('/');
            all.Add(new ReportEntry
            {
                Path = folder + "/report.html",
                Meeting = parts.Length > 1 ? parts[0] : "",
                Session = parts[^1],
                GeneratedUtc = DateTime.UtcNow,
                Kind = KindOf(parts[^1]),
                Status = "writing",
            });
        }
        // Newest GeneratedUtc first, with ties broken by ordinal path order so the order stays
        // stable.
        all.Sort((a, b) =>
        {
            var byTime = b.GeneratedUtc.CompareTo(a.GeneratedUtc);
            return byTime == 0 ? string.CompareOrdinal(a.Path, b.Path) : byTime;
        });
        var pushed = all.Count > PushedLimit ? all.GetRange(0, PushedLimit) : all;
        // Version rises only when a list's content changes, compared element by element.
        if (!pushedReports.SequenceEqual(pushed) || !allReports.SequenceEqual(all))
        {
            pushedReports = pushed;
            allReports = all;
            Version++;
        }
    }

    /// <summary>
    /// For example, "Spa/R1/report.html" gives "Spa/R1", and a path without a slash gives "".
    /// </summary>
    private static string FolderOf(string reportPath)
    {
        var slash = reportPath.LastIndexOf('/');
        return slash >= 0 ? reportPath.Substring(0, slash) : "";
    }

    /// <summary>
    /// Gives "date start code" with the start zero-padded to four digits, for example start 930 and
    /// code "R1" give "… 0930 R1". With no date it gives null, and a missing start gives 0000.
    /// </summary>
    private static string? OrderOf(ReportInfo? info)
    {
        var date = info?.Date;
        if (string.IsNullOrEmpty(date)) return null;
        return string.Create(CultureInfo.InvariantCulture,
            $"{date} {info!.Start.GetValueOrDefault():0000} {info.Code}");
    }

    /// <summary>The session kind of a folder name: the letter of its first word like P1, Q2,
    /// R3 or S1.</summary>
    public static string? KindOf(string sessionFolder)
    {
        foreach (var word in sessionFolder.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (word.Length >= 2 && (word[0] is 'P' or 'Q' or 'R' or 'S')
                && word.Substring(1).All(char.IsAsciiDigit))
                return word.Substring(0, 1);
        }
        return null;
    }

    /// <summary>
    /// Secures queued sessions first, then adds one release beyond the jobs. The worker takes every
    /// queued job, bulk included, before that last release returns null and ends the loop.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        SecureQueuedSessions();
        signal.Release();
        try
        {
            await loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The work still to do: reports to write and reports to rebuild, fresh ones ahead of bulk
    /// ones. Ends when it is woken with nothing queued.
    /// </summary>
    private async Task WorkAsync()
    {
        // A null job ends the loop, which happens only when a release finds both queues empty.
        while (await NextJobAsync().ConfigureAwait(false) is { } job)
        {
            if (job is SessionJob session)
                Process(session.Snapshot, session.Notes, session.Update, session.Bulk, session.Manual, job.Folder);
            else if (job is RebuildJob rebuild)
                Rebuild(rebuild);
            // Runs after every job, failed ones included, since Process and Rebuild catch their
            // own errors.
            Rescan(job.Folder);
            try
            {
                // Raised after the rescan, so listeners read the updated list. A listener that
                // throws is logged and does not stop the worker.
                Written?.Invoke(job.Folder);
            }
            catch (Exception e)
            {
                log.LogWarning(e, "A report listener failed");
            }
            // The counters go down only after the job's rescan and event, so Building and
            // WhenIdleAsync cover the whole job.
            lock (scans)
            {
                if (!IsBulk(job))
                    liveJobs--;
                if (--requested == 0)
                    idle.TrySetResult();
            }
        }
    }

    private async Task<Job?> NextJobAsync()
    {
        // Waits for one release, then takes an interactive job, else a bulk one, else null.
        await signal.WaitAsync().ConfigureAwait(false);
        lock (orderLock)
            return interactive.TryDequeue(out var job) ? job
                : bulk.TryDequeue(out var later) ? later : null;
    }

    /// <summary>
    /// Writes the session JSON, then stops when it was skipped, has no laps, or is left out (unless
    /// manual). Otherwise it builds the report.
    /// </summary>
    private void Process(SessionSnapshot snapshot, IReadOnlyList<string>? notes, bool update,
        bool bulk, bool manual, string folder)
    {
        (string Meeting, string Key)? marked = null;
        try
        {
            var meeting = SessionReportWriter.FolderNames(snapshot).Meeting;
            var written = WriteSession(snapshot, meeting);
            // A skipped write is logged and appended to the meeting's log with a leading "!".
            if (written.Skipped is { } skipped)
            {
                LastNote = skipped;
                log.LogWarning("Session report not written: {Reason}", skipped);
                ReportLibrary.AppendLog(written.MeetingDir, new[] { "! " + skipped }, null);
                return;
            }
            outputs?.ReportWritten(written.Json, false);
            if (!SessionReportWriter.HoldsLaps(snapshot))
            {
                LastNote = "session JSON written to " + folder + " (no laps: no report)";
                return;
            }
            // A manual job bypasses the left-out rule. A left-out session is added to the left-out
            // file.
            if (!manual && LeavesOut(snapshot))
            {
                MarkLeftOut(folder, true);
                LastNote = "session JSON written to " + folder + "; " + LeftOutNote;
                log.LogInformation("Session report not written for {Folder}: {Reason}", folder, LeftOutNote);
                ReportLibrary.AppendLog(written.MeetingDir, new[] { written.Key + ": " + LeftOutNote }, null);
                return;
            }
            // Non-bulk builds are marked pending before the build and cleared in finally. So an
            // entry survives only if the program ends during the build.
            if (!bulk)
            {
                marked = (meeting, written.Key);
                MarkPending(new PendingReport
                {
                    Meeting = meeting,
                    Key = written.Key,
                    Update = update,
                    Notes = notes?.ToList(),
                });
            }
            // The build starts from the JSON just written, with the job's notes and update flag.
            Built(library.Build(written.MeetingDir, written.Key, notes, null, true, update, bulk),
                written.MeetingDir, folder);
        }
        catch (Exception e)
        {
            // A failure is recorded in LastNote and the log; the worker carries on with the next
            // job.
            LastNote = "session report failed: " + e.Message;
            log.LogError(e, "Session report failed for {Key}", snapshot.Session.Key);
        }
        finally
        {
            // Clears only what this call marked, so bulk jobs never touch the pending file.
            if (marked is { } done)
                ClearPending(done.Meeting, done.Key);
        }
    }

    /// <summary>
    /// Marks non-bulk rebuilds pending before any work, then builds the session or weekend report
    /// from the JSON on disk, and clears the mark in finally.
    /// </summary>
    private void Rebuild(RebuildJob job)
    {
        if (!job.Bulk)
        {
            MarkPending(new PendingReport
            {
                Meeting = job.Meeting,
                Key = job.Key,
                Weekend = job.Weekend,
                Update = job.Update,
                Notes = job.Notes?.ToList(),
            });
        }
        try
        {
            var meetingDir = WriteDir(job.Meeting);
            // When Weekend is false, this is the session report, with the job's notes and update
            // flag.
            if (!job.Weekend)
            {
                Built(library.Build(meetingDir, job.Key, job.Notes, null, true, job.Update, job.Bulk),
                    meetingDir, job.Folder);
                return;
            }
            // A weekend rebuild needs the report's category. Without one, it falls back to a
            // session build with no notes and no update flag.
            var category = Locate(job.Meeting, job.Key)?.Report.Category;
            if (category is null)
            {
                Built(library.Build(meetingDir, job.Key, null, null, true, null, job.Bulk),
                    meetingDir, job.Folder);
                return;
            }
            // The weekend build's files still go to the mirror and log through Queue and Removed,
            // but it does not go through Built.
            var built = library.BuildWeekend(meetingDir, category, null, job.Bulk);
            Queue(built);
            Removed(built);
            lock (scans)
                pdfErrors[job.Folder] = (null, built.WeekendPdfError);
            // With no weekend HTML, the build log becomes the note.
            LastNote = built.WeekendHtml is null
                ? string.Join("; ", built.Log)
                : "weekend report rebuilt: " + category;
        }
        catch (Exception e)
        {
            LastNote = "report rebuild failed: " + e.Message;
            log.LogError(e, "Report rebuild failed for {Folder}", job.Folder);
        }
        finally
        {
            // Pairs with the MarkPending above, which also ran only for non-bulk jobs.
            if (!job.Bulk)
                ClearPending(job.Meeting, job.Key);
        }
    }

    /// <summary>Hands the written files to the output mirror.</summary>
    private void Queue(ReportBuildResult built)
    {
        // Each written file goes to the mirror. The flag is true only for .html, .pdf, .csv and
        // .xlsx files.
        foreach (var file in built.Written)
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            outputs?.ReportWritten(file, extension is ".html" or ".pdf" or ".csv" or ".xlsx");
        }
    }

    /// <summary>
    /// Records a session build's results: mirror, removed files, PDF errors, warnings and LastNote.
    /// </summary>
    private void Built(ReportBuildResult built, string meetingDir, string folder)
    {
        // A session HTML that was built takes the folder off the left-out list, so a manual Build
        // clears it there.
        if (built.SessionHtml is not null)
            MarkLeftOut(folder, false);
        Queue(built);
        Removed(built);
        lock (scans)
            pdfErrors[folder] = (built.SessionPdfError, built.WeekendPdfError);
        // Build log lines starting with '!' after any leading spaces are logged as warnings, with
        // the marker trimmed.
        foreach (var warning in built.Log.Where(l => l.TrimStart().StartsWith('!')).ToList())
            log.LogWarning("Report: {Warning}", warning.TrimStart('!', ' '));
        // No session HTML means only the JSON exists, and the build log explains why.
        LastNote = built.SessionHtml is null
            ? "session JSON written to " + folder + "; no report: " + string.Join("; ", built.Log)
            : "report written: " + folder + (built.SessionPdf is null ? " (HTML only, no PDF)" : "");
        log.LogInformation("Session report written: {File}", built.SessionHtml ?? meetingDir);
    }

    /// <summary>
    /// Logs each older-named file the build removed.
    /// </summary>
    private void Removed(ReportBuildResult built)
    {
        foreach (var file in built.Removed)
            log.LogInformation("Report: removed the older-named {File} (the same report is now under its new name)", file);
    }

    /// <summary>
    /// Holds writeLock so the worker and SecureQueuedSessions never write session JSON at the same
    /// time.
    /// </summary>
    private SessionJsonResult WriteSession(SessionSnapshot snapshot, string meeting)
    {
        lock (writeLock)
            return library.WriteSession(snapshot, WriteDir(meeting));
    }

    /// <summary>Closing must not lose a report: every queued session is written to disk now and
    /// marked pending, so that its report is finished by the worker or at the next start.</summary>
    public void SecureQueuedSessions()
    {
        // Only interactive jobs are secured; bulk jobs stay as they were, for the worker to run.
        lock (orderLock)
        {
            var jobs = new List<Job>();
            // Drains first, then refills in the same order. Under orderLock the worker cannot see
            // the queue half drained.
            while (interactive.TryDequeue(out var job))
                jobs.Add(job);
            foreach (var job in jobs)
                interactive.Enqueue(job is SessionJob session ? Secure(session) : job);
        }
    }

    /// <summary>
    /// Writes the JSON now and, when a report is due, marks it pending and returns a rebuild of
    /// that JSON. Otherwise it returns the job unchanged, so the worker repeats the same checks.
    /// </summary>
    private Job Secure(SessionJob job)
    {
        try
        {
            var meeting = SessionReportWriter.FolderNames(job.Snapshot).Meeting;
            var written = WriteSession(job.Snapshot, meeting);
            // A skipped, lapless or left-out session keeps its original job, so the worker logs
            // and records it as usual.
            if (written.Skipped is not null || !SessionReportWriter.HoldsLaps(job.Snapshot)
                || !job.Manual && LeavesOut(job.Snapshot))
                return job;
            outputs?.ReportWritten(written.Json, false);
            if (!job.Bulk)
            {
                MarkPending(new PendingReport
                {
                    Meeting = meeting,
                    Key = written.Key,
                    Update = job.Update,
                    Notes = job.Notes?.ToList(),
                });
            }
            log.LogInformation("Stopping: session {Folder} written to disk; its report is finished now or at the next start", job.Folder);
            // The Bulk flag carries over, so the counts taken in Add still match what the worker
            // lowers.
            return new RebuildJob(meeting, written.Key, false, job.Bulk)
            {
                Folder = job.Folder,
                Notes = job.Notes,
                Update = job.Update,
            };
        }
        catch (Exception e)
        {
            // A failed early write leaves the job as it was, and the worker tries the whole write
            // again.
            log.LogWarning(e, "Stopping: session {Folder} could not be written ahead; the worker writes it if time allows", job.Folder);
            return job;
        }
    }

    /// <summary>
    /// Entries whose report cannot be located are removed from the file. The rest are counted in
    /// Resumed and queued as non-bulk rebuilds, which mark themselves pending again (keeping
    /// QueuedUtc) until they finish.
    /// </summary>
    private void ResumePending()
    {
        List<PendingReport> pending;
        lock (pendingLock)
            pending = ReadPending();
        foreach (var report in pending)
        {
            if (Locate(report.Meeting, report.Key) is null)
            {
                log.LogWarning("The report of {Meeting}/{Key} was left unfinished and its session JSON is gone: not resumed",
                    report.Meeting, report.Key);
                ClearPending(report.Meeting, report.Key);
            }
            else
            {
                Resumed++;
                log.LogInformation("Finishing the report of {Meeting}/{Key}: the program closed while it was being written ({Queued:u})",
                    report.Meeting, report.Key, report.QueuedUtc);
                // Each resumed rebuild keeps the notes, update flag and weekend choice of the
                // build that was cut short.
                Add(new RebuildJob(report.Meeting, report.Key, report.Weekend)
                {
                    Folder = report.Meeting + "/" + report.Key,
                    Notes = report.Notes,
                    Update = report.Update,
                });
            }
        }
    }

    /// <summary>
    /// Replaces any entry for the same meeting and key, keeping its first QueuedUtc. So a resumed
    /// report still logs when it was first queued.
    /// </summary>
    private void MarkPending(PendingReport report)
    {
        lock (pendingLock)
        {
            var list = ReadPending();
            var queuedAt = list.Find(p => Same(p, report.Meeting, report.Key))?.QueuedUtc;
            list.RemoveAll(p => Same(p, report.Meeting, report.Key));
            list.Add(report with { QueuedUtc = queuedAt ?? DateTime.UtcNow });
            WritePending(list);
        }
    }

    /// <summary>
    /// Rewrites the file only when an entry was actually removed.
    /// </summary>
    private void ClearPending(string meeting, string key)
    {
        lock (pendingLock)
        {
            var list = ReadPending();
            if (list.RemoveAll(p => Same(p, meeting, key)) > 0)
                WritePending(list);
        }
    }

    /// <summary>
    /// Meeting and key are compared ignoring case, like the other folder maps here.
    /// </summary>
    private static bool Same(PendingReport p, string meeting, string key)
        => string.Equals(p.Meeting, meeting, StringComparison.OrdinalIgnoreCase)
            && string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing file gives an empty list. An unreadable or malformed file is logged and also gives
    /// an empty list, and the next write replaces it with only the new entries.
    /// </summary>
    private List<PendingReport> ReadPending()
    {
        try
        {
            return File.Exists(PendingFile)
                ? JsonSerializer.Deserialize<List<PendingReport>>(File.ReadAllText(PendingFile), pendingJsonOptions)
                    ?? new List<PendingReport>()
                : new List<PendingReport>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            log.LogWarning(e, "Could not read {File}", PendingFile);
            return new List<PendingReport>();
        }
    }

    /// <summary>
    /// An empty list deletes the file. Otherwise it writes a temporary file and moves it over the
    /// old one, so a failed write does not leave the pending file half written.
    /// </summary>
    private void WritePending(List<PendingReport> list)
    {
        try
        {
            if (list.Count == 0)
            {
                File.Delete(PendingFile);
                return;
            }
            Directory.CreateDirectory(paths.DataRoot);
            var temp = PendingFile + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(list, pendingJsonOptions));
            File.Move(temp, PendingFile, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(e, "Could not write {File}", PendingFile);
        }
    }

    /// <summary>
    /// Adds or removes a folder. It writes the file and bumps Version only on a real change:
    /// changed is true when adding an absent folder or removing a present one.
    /// </summary>
    private void MarkLeftOut(string folder, bool add)
    {
        // An empty folder is ignored.
        if (folder.Length == 0) return;
        bool changed;
        lock (leftOutLock)
        {
            var list = ReadLeftOut();
            // Any existing copy is removed first, so adding a folder already listed leaves exactly
            // one copy and counts as no change.
            var removed = list.RemoveAll(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase)) > 0;
            if (add)
                list.Add(folder);
            changed = removed != add;
            if (changed)
                WriteLeftOut(list);
        }
        // Version is raised under the scans lock after leftOutLock is released, so the two locks
        // are never held together.
        if (changed)
        {
            lock (scans)
                Version++;
        }
    }

    /// <summary>
    /// Read with default JSON options as a plain array of strings. A missing, unreadable or
    /// malformed file gives an empty list.
    /// </summary>
    private List<string> ReadLeftOut()
    {
        try
        {
            return File.Exists(LeftOutFile)
                ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(LeftOutFile)) ?? new List<string>()
                : new List<string>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            log.LogWarning(e, "Could not read {File}", LeftOutFile);
            return new List<string>();
        }
    }

    /// <summary>
    /// Same empty-deletes and temp-then-move pattern as WritePending.
    /// </summary>
    private void WriteLeftOut(List<string> list)
    {
        try
        {
            if (list.Count == 0)
            {
                File.Delete(LeftOutFile);
                return;
            }
            Directory.CreateDirectory(paths.DataRoot);
            var temp = LeftOutFile + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(list));
            File.Move(temp, LeftOutFile, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(e, "Could not write {File}", LeftOutFile);
        }
    }

    /// <summary>
    /// An already completed source, so WhenIdleAsync completes at once before any job is added.
    /// </summary>
    private static TaskCompletionSource Done()
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        done.SetResult();
        return done;
    }
}

/*
 * Keeps each meeting's session reports on disk. A snapshot is stored as session JSON in a category
 * folder, with a small state file in that folder's hidden state folder. Later builds load every
 * stored session of the meeting, render a session page and a weekend page as HTML, can print PDFs,
 * and append lines to a run log. Stored sessions are found by scanning category folders for state
 * files, or per-session folders of the older layout, in the given meeting folder and in same-named
 * folders under extra read roots. Writing, building, printing and most export work run under one
 * lock, and workbook exports reuse the models and template inputs the pages are built from.
 */
using WeldeRex.Contracts;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Export;
using WeldeRex.Reports.Pages;
using WeldeRex.Reports.Templates;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WeldeRex.Reports;

/// <summary>
/// The reports of the meetings on disk: writing, building, printing, exporting and finding them.
/// </summary>
public sealed partial class ReportLibrary(
    ReportAssets assets,
    CategoryCatalog catalog,
    EdgePdf pdf,
    Func<ReportOptions>? options = null,
    Func<IReportBranding?>? branding = null,
    Func<IReadOnlyList<string>>? readRoots = null,
    bool exports = false,
    Func<bool>? exportsAllowed = null,
    Func<SessionSnapshot, TrackMapView?>? trackMaps = null)
{
    /// <summary>
    /// Hidden folder for state files and the run log; StoredIn skips every subfolder whose name
    /// starts with a dot, so this folder is never taken for a category.
    /// </summary>
    public const string StateFolder = ".state";
    /// <summary>
    /// State file name of the older layout, read from inside each per-session folder.
    /// </summary>
    public const string StateFile = "report.state.json";
    public const string RunLog = "run log.txt";
    public const string LegacyRunLog = "_run log.txt";
    /// <summary>
    /// JSON file name of the older layout, where each session has a folder named by its key.
    /// </summary>
    private const string LegacySessionJson = "session.json";

    private readonly ReportAssets _assets = assets;
    private readonly CategoryCatalog _catalog = catalog;
    private readonly EdgePdf _pdf = pdf;
    /// <summary>
    /// Printer used for bulk work: a bulk Build prints the session PDF with it, and a bulk
    /// BuildWeekend prints the weekend PDF with it.
    /// </summary>
    private readonly EdgePdf _patientPdf = pdf.Patient();
    /// <summary>
    /// Each optional delegate gets a default here so later code calls it without a null check:
    /// default options, no branding, no extra read roots, and exports allowed whenever the edition
    /// flag is on. The track map delegate stays nullable and is checked at each use.
    /// </summary>
    private readonly Func<ReportOptions> _options = options ?? (() => new ReportOptions());
    private readonly Func<IReportBranding?> _branding = branding ?? (() => null);
    private readonly Func<IReadOnlyList<string>> _readRoots = readRoots ?? (() => Array.Empty<string>());
    private readonly bool _exports = exports;
    private readonly Func<bool> _exportsAllowed = exportsAllowed ?? (() => true);
    private readonly Func<SessionSnapshot, TrackMapView?>? _trackMaps = trackMaps;

    /// <summary>
    /// ExportBlocked returns the trial message when the edition has exports but the runtime check
    /// refuses them, and the edition message when exports are off altogether.
    /// </summary>
    public const string ExcelTrialMessage = "Export to Excel needs a full licence";
    public const string ExcelEditionMessage = "Export to Excel is in the motorsport edition";

    /// <summary>
    /// Parsed models keyed by JSON path, notes and team-car categories, each with the file's last
    /// write time. An entry is reused only while that time matches, and a null model is cached as
    /// well, so a lap-less file is not parsed again until it changes.
    /// </summary>
    private readonly Dictionary<string, (DateTime Stamp, SessionReportModel? Model)> _modelCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serialises all library work; Print gives it up completely while a PDF is printed and takes
    /// it back the same number of times.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Reads the branding fresh on each call, turning I/O, access and JSON failures into no
    /// branding so those failures don't stop a report.
    /// </summary>
    private IReportBranding? Branding()
    {
        try
        {
            return _branding();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps each non-empty class code used by any competitor to a display name: the first non-empty
    /// name any session's class table gives it, else Pro for P, Pro-Am for A, or the code itself.
    /// Keys are in ordinal order. Competitors in classes A and X with no class table give {A:
    /// Pro-Am, X: X}.
    /// </summary>
    private static Dictionary<string, string> ClassNames(IEnumerable<SessionReportModel> sessions)
        => sessions.SelectMany(s => s.Data.Competitors.Values.Select(c => (cla: c.Class, nameOf: s.Session.Classes)))
            .Where(x => x.cla.Length > 0)
            .GroupBy(x => x.cla, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.nameOf.GetValueOrDefault(g.Key)).FirstOrDefault(n => n != null && n.Length > 0) ?? (g.Key == "P" ? "Pro" : g.Key == "A" ? "Pro-Am" : g.Key));

    /// <summary>
    /// Renders one session's HTML. Sessions the templates don't apply to get the section-by-section
    /// page; the rest get a track map chosen here and the template writer, with the weekend passed
    /// for context.
    /// </summary>
    private string RenderSession(SessionReportModel session, WeekendModel weekend, ReportOptions options, string? updated, DateTime builtUtc)
    {
        if (!ReportTemplates.Applies(session.Data.Snapshot))
        {
            return RenderSectionReport(session, weekend, options, updated, builtUtc);
        }

        // A session that didn't carry an outline itself gets the site's own, if there is one; one that was sent always wins.
        TrackMapView? map = session.Session.Track.Map;
        if (map is null || !map.HasOutline)
        {
            if (_trackMaps is not null)
            {
                try
                {
                    map = _trackMaps(session.Data.Snapshot);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
                {
                    // A site lookup that fails on I/O, access or JSON leaves the page with no map
                    // rather than failing the build.
                    map = null;
                }
            }
        }
        return SessionReports.TemplateReportWriter.BuildDocument(new SessionReports.TemplateInput(session, weekend, options, updated, map), _assets, Branding(), options, builtUtc);
    }

    /// <summary>
    /// Builds the section pages of one session and wraps them in the shared document shell.
    /// StatusUpdated is set whenever an update time is given, and class names come from this
    /// session alone.
    /// </summary>
    private string RenderSectionReport(SessionReportModel session, WeekendModel weekend, ReportOptions options, string? updated, DateTime builtUtc)
    {
        var page = new SessionReports.SessionPageBuilder(session, weekend, options, updated);
        List<PageSpec> sections = page.BuildPages(false);
        return SessionReports.ReportHtml.BuildDocument(new SessionReports.PageDocument
        {
            Title = page.Title,
            Header = page.Header,
            Status = page.Status,
            StatusUpdated = updated != null,
            Sections = sections,
            Source = page.Source,
            TeamCars = session.Data.Snapshot.Team.Cars,
            Classes = ClassNames([session]),
            Charts = page.LapCharts,
            PrintTeam = options.PdfTeamHighlight,
            BuiltUtc = builtUtc,
            Trial = options.TrialWatermark
        }, _assets, Branding());
    }

    /// <summary>
    /// Same document shell for the whole weekend: team cars are the distinct union over every
    /// session, class names span all sessions, and the status counts as updated only when the
    /// builder has no after-label.
    /// </summary>
    private string RenderWeekend(SessionReports.WeekendReportBuilder report, WeekendModel weekend, ReportOptions options, DateTime builtUtc)
    {
        List<PageSpec> sections = report.BuildPages();
        return SessionReports.ReportHtml.BuildDocument(new SessionReports.PageDocument
        {
            Title = report.Title,
            Header = report.Header,
            Status = report.Status,
            StatusUpdated = report.AfterLabel.Length == 0,
            Sections = sections,
            Source = report.Source,
            TeamCars = [.. weekend.Sessions.SelectMany(s => s.Data.Snapshot.Team.Cars).Distinct()],
            Classes = ClassNames(weekend.Sessions),
            Charts = report.LapCharts,
            PrintTeam = options.PdfTeamHighlight,
            BuiltUtc = builtUtc,
            Trial = options.TrialWatermark
        }, _assets, Branding());
    }

    /// <summary>
    /// Turns models into NameFacts so the naming rule is shared with WriteSession and ExportLive,
    /// which name files before any model is loaded.
    /// </summary>
    private static string FileStemOf(SessionReportModel session, IEnumerable<SessionReportModel> peers)
    {
        return FileStem(session.Category.Short, session.Label, session.Code, session.Kind, session.SortKey.Date, peers.Select(p => new NameFacts(p.Label, p.Code, p.Kind, p.SortKey.Date)));
    }

    /// <summary>
    /// Matches a whole-word race number such as Race 2, in any case and with any whitespace between
    /// the word and the number.
    /// </summary>
    [GeneratedRegex("\\bRace\\s+\\d+\\b", RegexOptions.IgnoreCase)]
    private static partial Regex RaceNumber();

    /// <summary>
    /// Names a session file from its display name. Peers with the same code are left out so a
    /// session never clashes with itself; if any remaining peer resolves to the same display name,
    /// ignoring case, ReportNaming.SessionFile is told of the clash along with the code.
    /// </summary>
    public static string FileStem(string category, string label, string code, string kind, string date, IEnumerable<NameFacts> peers)
    {
        List<NameFacts> others = peers.Where(p => p.Code != code).ToList();
        string name = DisplayName(new NameFacts(label, code, kind, date), others);
        // Each peer's display name is worked out against the same peer list, so it gets the same
        // race-number pairing it would get when named itself.
        bool clashes = others.Any(p => string.Equals(DisplayName(p, others), name, StringComparison.OrdinalIgnoreCase));
        return ReportNaming.SessionFile(category, name, code, clashes);
    }

    /// <summary>
    /// A kind-S session with a date and no race number in its label borrows the race number of
    /// kind-Q sessions on the same date, but only when exactly one distinct number is found. A
    /// label Sprint beside a kind-Q session labelled Qualifying Race 3 on that date becomes Sprint
    /// Race 3; with kind-Q sessions for Race 3 and Race 4 it stays Sprint.
    /// </summary>
    private static string DisplayName(NameFacts facts, IReadOnlyList<NameFacts> peers)
    {
        var s = facts;
        if (s.Kind != "S" || s.Date.Length == 0 || RaceNumber().IsMatch(s.Label)) return s.Label;
        var others = peers.Where(p => p.Kind == "Q" && p.Date == s.Date && p.Code != s.Code)
            .Select(p => RaceNumber().Match(p.Label)).Where(m => m.Success)
            .Select(m => Regex.Replace(m.Value, "\\s+", " ")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return others.Count == 1 ? s.Label + " " + others[0] : s.Label;
    }

    /// <summary>
    /// Characters forbidden in Windows file names, plus control characters, matched in runs.
    /// </summary>
    [GeneratedRegex("[<>:\"/\\\\|?*\\x00-\\x1f]+")]
    private static partial Regex InvalidFileNameChars();

    /// <summary>
    /// Each run of forbidden characters becomes one dash, then spaces, dots and dashes are trimmed
    /// from both ends: A/B: C. becomes A-B- C. A name made only of dots or forbidden characters
    /// comes out empty.
    /// </summary>
    private static string SafeName(string name)
    {
        return InvalidFileNameChars().Replace(name, "-").Trim(' ', '.', '-');
    }

    public SessionJsonResult WriteSession(SessionSnapshot snapshot, string meetingDir)
    {
        lock (_gate)
        {
            // Resolved to a full path so SameDir and the returned MeetingDir agree with the paths
            // the scan builds.
            meetingDir = Path.GetFullPath(meetingDir);
            string key = SessionReportWriter.FolderNames(snapshot).Session;
            // Also looks in the read roots, preferring a current entry over a legacy one and the
            // given folder over any root.
            StoredEntry? stored = FindStored(meetingDir, key);
            if (stored != null)
            {
                // An existing stored copy may veto the write; the result then carries the reason
                // and the stored JSON path, and nothing is written.
                string? reason = SessionReportWriter.KeepExisting(snapshot, stored.Json);
                if (reason != null)
                {
                    return new SessionJsonResult
                    {
                        MeetingDir = meetingDir,
                        Key = key,
                        Json = stored.Json,
                        Skipped = $"{Path.GetFileName(meetingDir)}/{key}: {reason}"
                    };
                }
            }
            string json;
            ReportState state;
            // Only a current entry already in this meeting folder is overwritten in place with its
            // state unchanged. A new entry, a legacy one, or one found only under a read root gets
            // a freshly derived name here.
            if (stored != null && !stored.Legacy && SameDir(stored.MeetingDir, meetingDir))
            {
                json = stored.Json;
                state = stored.State;
            }
            else
            {
                // Peers are the stored sessions whose category folder name matches, so the new
                // file name avoids clashing with theirs.
                string category = SafeName(_catalog.Resolve(snapshot.Session).Short);
                SessionInfo session = snapshot.Session;
                IEnumerable<SessionReportModel> source = Models(meetingDir)
                    .Select(x => x.Model)
                    .Where(m => SafeName(m.Category.Short) == category);
                string fileStem = FileStem(category, SessionReportModel.LabelOf(session), session.Code, SessionData.KindOf(session.Type), session.ScheduledDate,
                    source.Select(p => new NameFacts(p.Label, p.Code, p.Kind, p.SortKey.Date)));
                json = Path.Combine(meetingDir, category, fileStem + ".json");
                // with keeps the notes, hash and update time of any older entry while pointing it
                // at the new category and file, and drops an old print error.
                state = (stored?.State ?? new ReportState()) with
                {
                    Category = category,
                    File = fileStem,
                    PdfError = null
                };
            }
            // The JSON is written before its state, and StoredIn lists a current entry only when
            // the file its state names exists.
            Directory.CreateDirectory(Path.GetDirectoryName(json)!);
            WriteAtomic(json, SessionReportWriter.SessionJson(snapshot));
            // State is keyed by the session key in the category's hidden state folder, so one
            // category folder holds the state of many sessions.
            string path = StatePathOf(Path.GetDirectoryName(json)!, key);
            WriteState(path, state with { Key = key });
            return new SessionJsonResult
            {
                MeetingDir = meetingDir,
                Key = key,
                Json = json
            };
        }
    }

    /// <summary>
    /// Splits a session folder path into its meeting folder and key after trimming a trailing
    /// separator, so /m/R1/ gives meeting /m and key R1.
    /// </summary>
    public ReportBuildResult BuildSession(string sessionDir, IReadOnlyList<string>? notes = null, DateTime? nowUtc = null, bool print = true, bool? update = null, bool bulk = false)
    {
        string text = Path.GetFullPath(sessionDir).TrimEnd(Path.DirectorySeparatorChar);
        return Build(Path.GetDirectoryName(text)!, Path.GetFileName(text), notes, nowUtc, print, update, bulk);
    }

    /// <summary>
    /// Builds one session's report and its category's weekend report. It finds the stored entry,
    /// applies notes, loads the model, refreshes the state, gathers the category with this session
    /// swapped in, names the files, moves or copies the JSON to that name, writes the HTML, removes
    /// older-named files, prints, writes state, then writes the weekend. A missing entry or a
    /// lap-less JSON returns with only a log line. Every path written goes into Written, and the
    /// log is appended to the run log.
    /// </summary>
    public ReportBuildResult Build(string meetingDir, string key, IReadOnlyList<string>? notes = null, DateTime? nowUtc = null, bool print = true, bool? update = null, bool bulk = false)
    {
        lock (_gate)
        {
            meetingDir = Path.GetFullPath(meetingDir);
            List<string> log = new List<string>();
            List<string> written = new List<string>();
            StoredEntry? stored = FindStored(meetingDir, key);
            if (stored is null)
            {
                log.Add("! " + key + ": no session JSON, no report built");
                AppendLog(meetingDir, log, nowUtc);
                return new ReportBuildResult
                {
                    Log = log
                };
            }
            ReportState state = stored.State;
            // Only a current entry in this very meeting folder may be moved and have its older
            // files removed; a legacy entry or one from a read root is copied, leaving its source
            // untouched.
            StoredEntry? moving = (stored.Legacy || !SameDir(stored.MeetingDir, meetingDir)) ? null : stored;
            // Notes are replaced whenever notes are given or an update choice is made at all, so
            // an update call with null notes clears them; otherwise the stored notes stay.
            if (update.HasValue || (notes != null && notes.Count > 0))
            {
                state = state with { Notes = [.. notes ?? Array.Empty<string>()] };
            }
            // The model is built with these notes, and the notes are part of LoadModel's cache
            // key, so changed notes are never served from an older cache entry.
            SessionReportModel? target = LoadModel(stored.Json, state.Notes);
            if (target is null)
            {
                log.Add("! " + key + ": no laps in its session JSON, no report built");
                AppendLog(meetingDir, log, nowUtc);
                return new ReportBuildResult
                {
                    Log = log
                };
            }
            string hash = ContentHash(target);
            string updated;
            // true stamps the session's last time of day, keeping the first five characters of its
            // local time text, so 14:32:07 gives 14:32; a null or shorter text gives an empty
            // string. false clears the stamp, and null keeps the stored one.
            if (update.HasValue)
            {
                if (update.Value)
                {
                    string? local = Formatting.LocalTime(target.Session.LastTod);
                    updated = (local != null && local.Length >= 5) ? local.Substring(0, 5) : "";
                }
                else
                {
                    updated = "";
                }
            }
            else
            {
                updated = state.Updated;
            }
            string category = SafeName(target.Category.Short);
            state = state with
            {
                Hash = hash,
                Updated = updated,
                Category = category,
                Kind = target.Kind,
                Label = target.Label,
                Date = target.SortKey.Date,
                Start = target.SortKey.Start,
                Code = target.Code,
                Key = key
            };
            // Peers are matched by category key, and the target takes the place of any stored copy
            // of its own code, so the weekend reflects the notes and data just loaded.
            List<SessionReportModel> sessions = Models(meetingDir)
                .Select(x => x.Model)
                .Where(m => m.Category.Key == target.Category.Key)
                .ToList();
            if (!sessions.Any(p => p.Code == target.Code))
            {
                sessions.Add(target);
            }
            sessions = sessions.Select(p => (p.Code == target.Code) ? target : p).ToList();
            WeekendModel weekend = WeekendModel.Build(target.Category, sessions);
            ReportOptions options = _options();
            string categoryDir = Path.Combine(meetingDir, category);
            Directory.CreateDirectory(categoryDir);
            // The stem is recomputed on every build, so a newly stored peer with the same display
            // name can rename this session's files.
            string stem = FileStemOf(target, sessions);
            state = state with { File = stem };
            string jsonPath = Path.Combine(categoryDir, stem + ".json");
            string htmlPath = Path.Combine(categoryDir, stem + ".html");
            string pdfPath = Path.Combine(categoryDir, stem + ".pdf");
            // When the name changed, a movable entry's JSON is moved and any other is copied, so
            // the JSON always sits beside the new HTML under the same stem.
            if (!SamePath(stored.Json, jsonPath))
            {
                if (moving != null)
                {
                    File.Move(stored.Json, jsonPath, overwrite: true);
                }
                else
                {
                    File.Copy(stored.Json, jsonPath, overwrite: true);
                }
            }
            written.Add(jsonPath);
            // An empty update time is passed as null, which the section page reads as not updated.
            string html = RenderSession(target, weekend, options, NullIfEmpty(updated), nowUtc ?? DateTime.UtcNow);
            WriteAtomic(htmlPath, html);
            written.Add(htmlPath);
            List<string> removed = new List<string>();
            // Older-named files are removed only after the new HTML exists.
            if (moving != null)
            {
                RemoveRenamed(meetingDir, moving, jsonPath, removed, log);
            }
            string? sessionPdf = null;
            string? sessionPdfError = null;
            if (print)
            {
                // Print releases the lock while it runs; a bulk build prints with the patient
                // printer.
                string? error = Print(bulk ? _patientPdf : _pdf, htmlPath, pdfPath);
                if (error != null)
                {
                    sessionPdfError = error;
                    log.Add($"! {target.Category.Short} {target.Label}: {error}");
                    // The print outcome is kept in state, so a later PrintAll can clear it after a
                    // successful reprint.
                    state = state with { PdfError = error };
                }
                else
                {
                    written.Add(pdfPath);
                    sessionPdf = pdfPath;
                    state = state with { PdfError = null };
                }
            }
            // State is written after printing so it records the PDF outcome; a state file left at
            // the entry's older location is then deleted.
            string statePath = StatePathOf(categoryDir, key);
            WriteState(statePath, state);
            written.Add(statePath);
            string? oldStatePath = moving?.StatePath;
            if (oldStatePath != null && !SamePath(oldStatePath, statePath))
            {
                DeleteQuietly(oldStatePath);
            }
            log.Add($"{target.Category.Short} · {target.Label}: session report" + ((updated != null && updated.Length > 0) ? (" (updated " + updated + ")") : "") + " → " + Path.GetRelativePath(meetingDir, htmlPath));
            // Data quality notes follow the summary line, indented.
            foreach (string item in target.DataQuality)
            {
                log.Add("   ! " + item);
            }
            // The weekend is printed only for a printed, non-bulk build; a bulk build writes the
            // weekend HTML without a PDF.
            var (weekendHtml, weekendPdf, weekendPdfError) = WriteWeekend(meetingDir, categoryDir, weekend, options, log, written, removed, (print && !bulk) ? _pdf : null, nowUtc);
            AppendLog(meetingDir, log, nowUtc);
            written.Add(RunLogPath(meetingDir));
            return new ReportBuildResult
            {
                Category = target.Category.Short,
                SessionHtml = htmlPath,
                SessionPdf = sessionPdf,
                WeekendHtml = weekendHtml,
                WeekendPdf = weekendPdf,
                Written = written,
                Log = log,
                SessionPdfError = sessionPdfError,
                WeekendPdfError = weekendPdfError,
                Removed = removed
            };
        }
    }

    /// <summary>
    /// Exports a stored report as a workbook in its JSON's folder, named after the JSON, or after
    /// the key for a legacy entry. The edition check comes first and needs no lock; the model and
    /// spec are made under the lock, and the workbook is written after it is released. Notes and
    /// the update time come from state only when the stored entry for this key is this very JSON;
    /// otherwise none apply and the status is Provisional.
    /// </summary>
    public ExportResult ExportWorkbook(StoredReport report, DateTime? nowUtc = null)
    {
        string folder = Path.GetDirectoryName(report.Json)!;
        string fileName = report.Legacy ? SafeName(report.Key) : Path.GetFileNameWithoutExtension(report.Json);
        string? blocked = ExportBlocked();
        if (blocked != null)
        {
            return new ExportResult
            {
                Folder = folder,
                Error = blocked
            };
        }
        WorkbookSpec spec;
        lock (_gate)
        {
            string meetingDir = report.MeetingDir;
            StoredEntry? stored = FindStored(meetingDir, report.Key);
            // The report may point at a JSON other than the one FindStored picks; only a match
            // lets its stored notes and update time apply.
            bool current = stored != null && SamePath(stored.Json, report.Json);
            SessionReportModel? model = LoadModel(report.Json, current ? stored!.State.Notes : Array.Empty<string>());
            if (model is null)
            {
                return new ExportResult
                {
                    Folder = folder,
                    Error = "the session JSON could not be read, or it has no laps"
                };
            }
            spec = WorkbookSpecOf(model, meetingDir, current ? NullIfEmpty(stored!.State.Updated) : null, nowUtc);
        }
        return WriteWorkbook(spec, folder, fileName);
    }

    /// <summary>
    /// Exports a live snapshot without storing it. The folder and name follow the current stored
    /// entry for the key when there is one; otherwise a name is derived from the category's other
    /// current entries, as WriteSession would. An edition refusal or a lap-less snapshot returns an
    /// error that still names the folder.
    /// </summary>
    public ExportResult ExportLive(SessionSnapshot snapshot, string meetingDir, DateTime? nowUtc = null)
    {
        meetingDir = Path.GetFullPath(meetingDir);
        string key = SessionReportWriter.FolderNames(snapshot).Session;
        SessionInfo session = snapshot.Session;
        string category = SafeName(_catalog.Resolve(session).Short);
        string folder;
        string fileName;
        // Only the given folder is searched here, not the read roots, and current entries sort
        // ahead of legacy ones.
        StoredEntry? stored = StoredIn(meetingDir)
            .Where(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Legacy)
            .FirstOrDefault();
        if (stored != null && !stored.Legacy)
        {
            folder = Path.GetDirectoryName(stored.Json)!;
            fileName = Path.GetFileNameWithoutExtension(stored.Json);
        }
        else
        {
            // Peers come from their state files alone, so no JSON has to be loaded to name the
            // file.
            IEnumerable<NameFacts> peers = StoredIn(meetingDir)
                .Where(x => !x.Legacy && string.Equals(x.State.Category, category, StringComparison.OrdinalIgnoreCase) && !string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase))
                .Select(x => new NameFacts(x.State.Label ?? "", x.State.Code ?? "", x.State.Kind ?? "", x.State.Date ?? ""));
            folder = Path.Combine(meetingDir, category);
            fileName = FileStem(category, SessionReportModel.LabelOf(session), session.Code, SessionData.KindOf(session.Type), session.ScheduledDate, peers);
        }
        string? blocked = ExportBlocked();
        if (blocked != null)
        {
            return new ExportResult
            {
                Folder = folder,
                Error = blocked
            };
        }
        if (!SessionReportWriter.HoldsLaps(snapshot))
        {
            return new ExportResult
            {
                Folder = folder,
                Error = "the session has no laps"
            };
        }
        WorkbookSpec spec;
        lock (_gate)
        {
            // The same live model the report's own page is built from.
            spec = WorkbookSpecOf(SessionReportModel.Build(snapshot, _catalog, null), meetingDir, null, nowUtc);
        }
        return WriteWorkbook(spec, folder, fileName);
    }

    /// <summary>
    /// Null means exports may run; otherwise the message to show.
    /// </summary>
    private string? ExportBlocked()
    {
        if (_exports)
        {
            if (_exportsAllowed())
            {
                return null;
            }
            return ExcelTrialMessage;
        }
        return ExcelEditionMessage;
    }

    /// <summary>
    /// Describes the workbook: title, snapshot, status and styles, plus for template sessions the
    /// visible sections and the names of hidden ones. The weekend context is the target plus stored
    /// sessions of the same category key with other codes, so a stored copy never stands in for the
    /// target. Status reads Provisional without an update time, else Updated and the time.
    /// </summary>
    private WorkbookSpec WorkbookSpecOf(SessionReportModel target, string meetingDir, string? updated, DateTime? nowUtc)
    {
        List<SessionReportModel> sessions = Models(meetingDir)
            .Select(x => x.Model)
            .Where(m => m.Category.Key == target.Category.Key && m.Code != target.Code)
            .ToList();
        sessions.Add(target);
        WeekendModel weekend = WeekendModel.Build(target.Category, sessions);
        ReportOptions options = _options();
        WorkbookSpec spec = new WorkbookSpec
        {
            Title = ReportNaming.SessionTitle(target.Category.Short, target.Label),
            Snapshot = target.Data.Snapshot,
            Status = (updated == null) ? "Provisional" : ("Updated " + updated),
            GeneratedUtc = nowUtc ?? DateTime.UtcNow,
            Css = WorkbookCss()
        };
        // A session the templates don't apply to exports no sections, only a note naming the
        // report it gets.
        if (!ReportTemplates.Applies(target.Data.Snapshot))
        {
            return spec with
            {
                Template = "none (this session's report is the section-by-section report)"
            };
        }
        // Same fallback the page renderer uses: the site's own outline if this session's snapshot didn't carry one.
        TrackMapView? map = target.Session.Track.Map;
        if (map is null || !map.HasOutline)
        {
            if (_trackMaps is not null)
            {
                try
                {
                    map = _trackMaps(target.Data.Snapshot);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
                {
                    map = null;
                }
            }
        }
        // Built just as RenderSession builds it, so the workbook's sections match the page's.
        var input = new SessionReports.TemplateInput(target, weekend, options, updated, map);
        return spec with
        {
            Template = input.TemplateName,
            Sections = [.. input.Sections.Where(p => !p.Hidden)
                .Select(p => new WorkbookSection(p.Sec.Code, p.Sec.Title, p.Explain ? p.Info.Explain : null, SessionWorkbook.Plain(p.Sec.Sub), SessionWorkbook.Plain(p.Sec.Reading), SessionWorkbook.Lines(p.Sec.Body), p.Content))],
            Hidden = [.. input.Sections.Where(p => p.Hidden).Select(p => p.Sec.Code + " · " + p.Sec.Title)]
        };
    }

    /// <summary>
    /// The styles of the workbook, from the same stylesheet that dresses the reports.
    /// </summary>
    private string WorkbookCss()
    {
        StringBuilder builder = new StringBuilder();
        SessionReports.ReportHtml.EmbedFonts(builder, _assets);
        // When the template writer has no stylesheet, a small built-in set of chart styles is
        // appended after the fonts instead.
        string? stylesheet = SessionReports.TemplateReportWriter.Stylesheet;
        return builder.Append(stylesheet ?? "svg text{font-family:'Inter',sans-serif}.ax{fill:#5d5873;font-size:10.5px}.lb{fill:#1b1828;font-size:10px;font-weight:700}.ml{fill:#1b1828;font-size:10.5px;font-weight:600}.wt{fill:#fff;font-size:9px;font-weight:700}.axl{stroke:#9993ad}.grid{stroke:#eceaf2}").ToString();
    }

    /// <summary>Writes one workbook. Failures are collected, not thrown.</summary>
    private static ExportResult WriteWorkbook(WorkbookSpec spec, string folder, string fileName)
    {
        Directory.CreateDirectory(folder);
        // SessionExport picks the workbook path, and WriteAtomically collects failures into errors
        // rather than throwing.
        string path = SessionExport.WorkbookOf(folder, fileName);
        List<string> errors = new List<string>();
        bool ok = SessionExport.WriteAtomically(path, s => SessionWorkbook.Write(s, spec), errors);
        // Files is empty on failure, and several errors are joined with semicolons.
        return new ExportResult
        {
            Folder = folder,
            Files = ok ? [path] : [],
            Error = (errors.Count == 0) ? null : string.Join("; ", errors)
        };
    }

    /// <summary>
    /// Rebuilds only a category's weekend report from every stored session with laps whose short
    /// category name gives the same safe folder name, ignoring case. With none, it logs and returns
    /// just the category. The first session's category stands for the weekend and names its folder.
    /// </summary>
    public ReportBuildResult BuildWeekend(string meetingDir, string categoryShort, DateTime? nowUtc = null, bool bulk = false)
    {
        lock (_gate)
        {
            meetingDir = Path.GetFullPath(meetingDir);
            List<string> log = new List<string>();
            List<string> written = new List<string>();
            List<SessionReportModel> sessions = Models(meetingDir)
                .Select(x => x.Model)
                .Where(m => string.Equals(SafeName(m.Category.Short), SafeName(categoryShort), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (sessions.Count == 0)
            {
                log.Add("! " + categoryShort + ": no sessions with laps in " + Path.GetFileName(meetingDir));
                AppendLog(meetingDir, log, nowUtc);
                return new ReportBuildResult
                {
                    Category = categoryShort,
                    Log = log
                };
            }
            WeekendModel weekend = WeekendModel.Build(sessions[0].Category, sessions);
            string categoryDir = Path.Combine(meetingDir, SafeName(sessions[0].Category.Short));
            List<string> removed = new List<string>();
            var (html, pdfPath, pdfError) = WriteWeekend(meetingDir, categoryDir, weekend, _options(), log, written, removed, bulk ? _patientPdf : _pdf, nowUtc);
            AppendLog(meetingDir, log, nowUtc);
            written.Add(RunLogPath(meetingDir));
            return new ReportBuildResult
            {
                Category = sessions[0].Category.Short,
                WeekendHtml = html,
                WeekendPdf = pdfPath,
                Written = written,
                Log = log,
                WeekendPdfError = pdfError,
                Removed = removed
            };
        }
    }

    /// <summary>
    /// Prints with the lock fully released. Monitor locks are reentrant, so it counts how many
    /// times this thread holds _gate, exits that many times, prints, and re-enters the same number
    /// of times in finally, so the enclosing lock statements still exit cleanly. Returns the
    /// printer's error text, or null.
    /// </summary>
    private string? Print(EdgePdf printer, string htmlPath, string pdfPath)
    {
        // Printing one PDF takes a while, and nothing is made better by holding the lock over it.
        int held;
        for (held = 0; Monitor.IsEntered(_gate); held++)
        {
            Monitor.Exit(_gate);
        }
        try
        {
            return printer.Print(htmlPath, pdfPath);
        }
        finally
        {
            for (int i = 0; i < held; i++)
            {
                Monitor.Enter(_gate);
            }
        }
    }

    /// <summary>
    /// Writes a category's weekend report. Template sessions go to WriteTemplateWeekend; otherwise
    /// the section builder gets the missing race list and each stored session's update time by
    /// code. The HTML is written under the weekend name, an older-named weekend file is removed,
    /// and a PDF is printed only when a printer is given. Returns the HTML path, the PDF path or
    /// null, and the print error or null.
    /// </summary>
    private (string Html, string? Pdf, string? Error) WriteWeekend(string meetingDir, string sessionsDir, WeekendModel weekend, ReportOptions options, List<string> log, List<string> written, List<string> removed, EdgePdf? printer, DateTime? builtUtc = null)
    {
        Directory.CreateDirectory(sessionsDir);
        // The first session decides which weekend writer applies.
        if (weekend.Sessions.Count > 0 && ReportTemplates.Applies(weekend.Sessions[0].Data.Snapshot))
        {
            return WriteTemplateWeekend(meetingDir, sessionsDir, weekend, options, log, written, removed, printer, builtUtc);
        }
        IReadOnlyList<string> missing = Missing(weekend);
        // Models keeps one entry per code, so this dictionary gets no duplicate keys.
        Dictionary<string, ReportState> states = Models(meetingDir).ToDictionary(x => x.Model.Code, x => x.Stored.State);
        var report = new SessionReports.WeekendReportBuilder(weekend, options, missing, m => NullIfEmpty(states.GetValueOrDefault(m.Code)?.Updated));
        string html = RenderWeekend(report, weekend, options, builtUtc ?? DateTime.UtcNow);
        string file = ReportNaming.WeekendFile(weekend.Category.Short);
        string htmlPath = Path.Combine(sessionsDir, file + ".html");
        string pdfPath = Path.Combine(sessionsDir, file + ".pdf");
        WriteAtomic(htmlPath, html);
        written.Add(htmlPath);
        // The older weekend name is removed only when it differs from the current one, ignoring
        // case, so the fresh file is never deleted.
        string legacyFile = ReportNaming.LegacyWeekendFile(weekend.Category.Short);
        if (!string.Equals(legacyFile, file, StringComparison.OrdinalIgnoreCase))
        {
            RemoveOlderNamed(sessionsDir, legacyFile, removed, log);
        }
        string? pdf = null;
        string? error = null;
        if (printer != null)
        {
            string? printError = Print(printer, htmlPath, pdfPath);
            if (printError != null)
            {
                error = printError;
                log.Add("! " + weekend.Category.Short + " weekend report: " + printError);
            }
            else
            {
                written.Add(pdfPath);
                pdf = pdfPath;
            }
        }
        log.Add($"{weekend.Category.Short}: weekend report, {weekend.Sessions.Count} session{((weekend.Sessions.Count == 1) ? "" : "s")}{(report.AfterLabel.Length > 0 ? (" (" + report.AfterLabel + ")") : "")} → {Path.GetRelativePath(meetingDir, htmlPath)}");
        foreach (string item in missing)
        {
            // Each missing race is logged on its own indented line under the summary.
            log.Add("   ! missing: " + item + " (not timed by this laptop; replay its Natsoft file to add it)");
        }
        return (htmlPath, pdf, error);
    }

    /// <summary>
    /// Builds one template weekend page that may cover several categories. The meeting list is
    /// every stored model, with this weekend's own models standing in by code and any not yet
    /// stored appended. WeekendScope groups them by the options' weekend categories; if that yields
    /// nothing, this weekend alone is used. The same HTML goes into every covered category's folder
    /// under that category's weekend name, and only the first copy is printed, with its PDF copied
    /// to the rest.
    /// </summary>
    private (string Html, string? Pdf, string? Error) WriteTemplateWeekend(string meetingDir, string sessionsDir, WeekendModel weekend, ReportOptions options, List<string> log, List<string> written, List<string> removed, EdgePdf? printer, DateTime? builtUtc)
    {
        // One report for every category the options put together; each of their folders gets a copy.
        List<(SessionReportModel Model, StoredEntry Stored)> stored = Models(meetingDir);
        Dictionary<string, SessionReportModel> own = weekend.Sessions.ToDictionary(s => s.Code, StringComparer.Ordinal);
        List<SessionReportModel> meeting = stored.Select(x => own.GetValueOrDefault(x.Model.Code) ?? x.Model).ToList();
        meeting.AddRange(weekend.Sessions.Where(s => !meeting.Any(m => m.Code == s.Code)));
        // Grouped first so a repeated code can't throw; the first entry's state wins.
        Dictionary<string, ReportState> states = stored
            .GroupBy(x => x.Model.Code)
            .ToDictionary(g => g.Key, g => g.First().Stored.State, StringComparer.Ordinal);
        IReadOnlyList<WeekendModel> weekends = WeekendScope.For(weekend.Category.Key, meeting, options.Templates.WeekendCategories);
        if (weekends.Count == 0)
        {
            weekends = [weekend];
        }
        // Each session links from one category folder to its sibling: ../ plus the escaped
        // category folder, then the escaped stem and .html, so category GT 4 gives ../GT%204/
        // followed by the stem.
        Dictionary<string, string> links = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (WeekendModel item in weekends)
        {
            foreach (SessionReportModel session in item.Sessions)
            {
                links[session.Code] = $"../{Uri.EscapeDataString(SafeName(item.Category.Short))}/{Uri.EscapeDataString(FileStemOf(session, item.Sessions))}.html";
            }
        }
        // Missing races are worked out per covered category, keyed by category key.
        Dictionary<string, IReadOnlyList<string>> missing = weekends.ToDictionary(c => c.Category.Key, c => Missing(c), StringComparer.Ordinal);
        var page = new SessionReports.WeekendReport(
            weekends,
            options,
            TrackMapOf,
            s => links.GetValueOrDefault(s.Code, ""),
            s => NullIfEmpty(states.GetValueOrDefault(s.Code)?.Updated),
            c => missing.GetValueOrDefault(c.Category.Key) ?? Array.Empty<string>(),
            WeekendScope.LeftOut(meeting, weekends));
        string html = SessionReports.WeekendReportWriter.BuildHtml(page, _assets, Branding(), options, builtUtc ?? DateTime.UtcNow);
        // The first target is this weekend's own category; the others follow in WeekendScope's
        // order.
        List<(string Dir, string File)> targets = new List<(string Dir, string File)>
        {
            (sessionsDir, ReportNaming.WeekendFile(weekend.Category.Short))
        };
        foreach (WeekendModel other in weekends.Where(c => c.Category.Key != weekend.Category.Key))
        {
            targets.Add((Path.Combine(meetingDir, SafeName(other.Category.Short)), ReportNaming.WeekendFile(other.Category.Short)));
        }
        foreach (var (dir, file) in targets)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, file + ".html");
            WriteAtomic(path, html);
            written.Add(path);
            // The older weekend name is derived from the folder's own name.
            string legacyWeekendFile = ReportNaming.LegacyWeekendFile(Path.GetFileName(dir));
            if (!string.Equals(legacyWeekendFile, file, StringComparison.OrdinalIgnoreCase))
            {
                RemoveOlderNamed(dir, legacyWeekendFile, removed, log);
            }
        }
        // The printed copy and the returned path are always the first target's.
        string htmlPath = Path.Combine(targets[0].Dir, targets[0].File + ".html");
        string pdfPath = Path.ChangeExtension(htmlPath, ".pdf");
        string? pdf = null;
        string? error = null;
        if (printer != null)
        {
            string? printError = Print(printer, htmlPath, pdfPath);
            if (printError != null)
            {
                error = printError;
                log.Add("! " + weekend.Category.Short + " weekend report: " + printError);
            }
            else
            {
                written.Add(pdfPath);
                pdf = pdfPath;
                // A failed copy is logged and skipped; the other copies still go ahead.
                foreach (var (dir, file) in targets.Skip(1))
                {
                    string copy = Path.Combine(dir, file + ".pdf");
                    try
                    {
                        File.Copy(pdfPath, copy, overwrite: true);
                        written.Add(copy);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        log.Add($"! {Path.GetFileName(dir)} weekend report: the PDF could not be copied ({ex.Message})");
                    }
                }
            }
        }
        int sessionCount = weekends.Sum(c => c.Sessions.Count);
        string covering = (weekends.Count == 1) ? "" : (" covering " + string.Join(", ", weekends.Select(c => c.Category.Short)));
        // The summary names every covered category when there are several, and adds the page
        // status when it isn't complete.
        log.Add($"{weekend.Category.Short}: weekend report{covering}, {sessionCount} session{((sessionCount == 1) ? "" : "s")}{(page.StatusComplete ? "" : (" (" + page.Status + ")"))} → " + string.Join(", ", targets.Select(t => Path.GetRelativePath(meetingDir, Path.Combine(t.Dir, t.File + ".html")))));
        foreach (WeekendModel item in weekends)
        {
            foreach (string race in missing[item.Category.Key])
            {
                // With several categories each missing race is prefixed by its category.
                log.Add("   ! missing: " + ((weekends.Count > 1) ? (item.Category.Short + " ") : "") + race + " (not timed by this laptop; replay its Natsoft file to add it)");
            }
        }
        return (htmlPath, pdf, error);
    }

    /// <summary>
    /// Same choice as RenderSession: the session's own outline if it has one, else the site lookup,
    /// else null; the weekend page calls it for each session.
    /// </summary>
    private TrackMapView? TrackMapOf(SessionReportModel session)
    {
        TrackMapView? map = session.Session.Track.Map;
        if (map != null && map.HasOutline)
        {
            return map;
        }
        try
        {
            return _trackMaps?.Invoke(session.Data.Snapshot);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes files left under a session's previous stem after its JSON moved to a new name.
    /// Nothing happens when the old state named no file, the entry has no category folder, the old
    /// stem resolves outside the meeting folder or equals the new one, or another current entry
    /// still uses that stem. Otherwise HTML, PDF, JSON and each export suffix are removed.
    /// </summary>
    private static void RemoveRenamed(string meetingDir, StoredEntry before, string newJson, List<string> removed, List<string> log)
    {
        string? file = before.State.File;
        if (file == null || file.Length == 0)
        {
            return;
        }
        string? categoryDir = before.CategoryDir;
        if (categoryDir == null)
        {
            return;
        }
        // The trailing separator stops a sibling folder such as Meet2 passing as inside Meet.
        string root = Path.GetFullPath(meetingDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string oldStem = Path.GetFullPath(Path.Combine(categoryDir, file));
        if (!oldStem.StartsWith(root, StringComparison.OrdinalIgnoreCase) || SamePath(oldStem + ".json", newJson))
        {
            return;
        }
        // Run after the move, so the moved entry's old JSON is gone and only other sessions can
        // claim the old stem.
        if (StoredIn(meetingDir)
            .Where(s => !s.Legacy && s.Key != before.Key)
            .Select(s => Path.GetFullPath(Path.ChangeExtension(s.Json, null)!))
            .ToHashSet(StringComparer.OrdinalIgnoreCase)
            .Contains(oldStem))
        {
            return;
        }
        List<string> extensions = new List<string> { ".html", ".pdf", ".json" };
        extensions.AddRange(SessionExport.Suffixes);
        RemoveOlderNamed(categoryDir, file, removed, log, extensions.ToArray());
    }

    /// <summary>
    /// Deletes the stem with each extension from one folder, HTML and PDF when none are given. A
    /// path that resolves outside that folder, through separators or .. in the stem, is skipped.
    /// Each deletion or failure is logged, and a failure doesn't stop the rest.
    /// </summary>
    private static void RemoveOlderNamed(string folder, string stem, List<string> removed, List<string> log, params string[] extensions)
    {
        string dir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        foreach (string extension in (extensions.Length != 0) ? extensions : new[] { ".html", ".pdf" })
        {
            string path = Path.GetFullPath(Path.Combine(dir, stem + extension));
            if (string.Equals(Path.GetDirectoryName(path), dir, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                    removed.Add(path);
                    log.Add("removed the older-named " + Path.GetFileName(path));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    log.Add("! could not remove the older-named " + Path.GetFileName(path) + ": " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Reprints every current session in this meeting folder that has HTML, then the weekend report
    /// of each category seen. A category joins the weekend list through any session with HTML, even
    /// one whose print fails. A successful print clears a stored PDF error. Read roots are not
    /// consulted.
    /// </summary>
    public IReadOnlyList<string> PrintAll(string meetingDir)
    {
        lock (_gate)
        {
            meetingDir = Path.GetFullPath(meetingDir);
            List<string> log = new List<string>();
            HashSet<string> categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (StoredEntry item in StoredIn(meetingDir).Where(s => !s.Legacy))
            {
                string htmlPath = Path.ChangeExtension(item.Json, ".html");
                if (!File.Exists(htmlPath))
                {
                    continue;
                }
                string? categoryDir = item.CategoryDir;
                if (categoryDir != null)
                {
                    categories.Add(Path.GetFileName(categoryDir));
                    string label = item.State.Label ?? item.Key;
                    string? error = Print(_pdf, htmlPath, Path.ChangeExtension(item.Json, ".pdf"));
                    if (error != null)
                    {
                        log.Add($"! {item.State.Category} {label}: {error}");
                        continue;
                    }
                    if (item.State.PdfError != null && item.StatePath != null)
                    {
                        WriteState(item.StatePath, item.State with { PdfError = null });
                    }
                    log.Add(item.State.Category + " · " + label + ": PDF");
                }
            }
            // Categories without a weekend report file are skipped.
            foreach (string path in from c in categories
                                    select WeekendReportPath(meetingDir, c) into p
                                    where p is not null
                                    select p)
            {
                string? error = Print(_pdf, path, Path.ChangeExtension(path, ".pdf"));
                log.Add((error != null) ? ("! " + Path.GetFileName(path) + ": " + error) : (Path.GetFileNameWithoutExtension(path) + ": PDF"));
            }
            AppendLog(meetingDir, log, null);
            return log;
        }
    }

    /// <summary>
    /// Lists races that look missing from a weekend. Race numbers come from labels, and labels
    /// without one are ignored. Gaps up to the highest number are reported, counting from 1 unless
    /// the lowest is above 3: Races 2 and 4 give Race 1 and Race 3, while Races 5 and 7 give only
    /// Race 6. With the category's Supercars flag, each numbered race with no kind-Q session naming
    /// it adds Qualifying Race and the number.
    /// </summary>
    public static IReadOnlyList<string> Missing(WeekendModel wk)
    {
        List<string> list = new List<string>();
        List<(string Label, int N)> races = wk.Races
            .Select(r =>
            {
                Match match = Regex.Match(r.Label, "Race\\s+(\\d+)");
                return (Label: r.Label, N: match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0);
            })
            .Where(r => r.N > 0)
            .ToList();
        if (races.Count > 0)
        {
            HashSet<int> present = races.Select(r => r.N).ToHashSet();
            int first = races.Min(r => r.N);
            int last = races.Max(r => r.N);
            first = (first > 3) ? first : 1;
            for (int i = first; i <= last; i++)
            {
                if (!present.Contains(i))
                {
                    list.Add($"Race {i}");
                }
            }
        }
        if (wk.Category.Supercars)
        {
            foreach (var (_, n) in races)
            {
                if (!wk.Sessions.Any(s => s.Kind == "Q" && Regex.IsMatch(s.Label, $"\\bRace\\s+{n}\\b")))
                {
                    list.Add($"Qualifying Race {n}");
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Null and empty both become null, so an empty stored update time means not updated.
    /// </summary>
    private static string? NullIfEmpty(string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            return value;
        }
        return null;
    }

    /// <summary>
    /// The given folder first, then a same-named folder under each extra read root, skipping blank
    /// roots and folders equal to one already listed. The position in this list is the priority
    /// FindStored and Models use. A failing roots delegate just means no extra roots.
    /// </summary>
    private List<string> MeetingDirs(string meetingDir)
    {
        string name = Path.GetFileName(meetingDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        List<string> list = new List<string> { meetingDir };
        IReadOnlyList<string> roots;
        try
        {
            roots = _readRoots();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
        {
            roots = Array.Empty<string>();
        }
        foreach (string root in roots)
        {
            if (!string.IsNullOrWhiteSpace(root))
            {
                string dir = Path.GetFullPath(Path.Combine(root, name));
                if (!list.Any(d => SameDir(d, dir)))
                {
                    list.Add(dir);
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Among entries with this key, ignoring case, across all meeting folders: current before
    /// legacy, then by folder priority.
    /// </summary>
    private StoredEntry? FindStored(string meetingDir, string key)
    {
        return MeetingDirs(meetingDir)
            .SelectMany((d, i) => StoredIn(d)
                .Where(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase))
                .Select(s => (Stored: s, Idx: i)))
            .OrderBy(x => x.Stored.Legacy)
            .ThenBy(x => x.Idx)
            .Select(x => x.Stored)
            .FirstOrDefault();
    }

    /// <summary>
    /// Scans one meeting folder's subfolders in case-insensitive order, skipping dot-folders. A
    /// current entry is a state file in a subfolder's state folder whose File names a JSON that
    /// exists beside it, keyed by the state file's name. A subfolder holding the legacy JSON or a
    /// report.html is also listed as a legacy entry keyed by the folder name, even when the JSON
    /// itself is absent.
    /// </summary>
    private static List<StoredEntry> StoredIn(string meetingDir)
    {
        List<StoredEntry> list = new List<StoredEntry>();
        foreach (string dir in SubDirs(meetingDir))
        {
            string fileName = Path.GetFileName(dir);
            if (fileName.StartsWith('.'))
            {
                continue;
            }
            foreach (string statePath in FilesIn(Path.Combine(dir, StateFolder), "*.json"))
            {
                ReportState state = ReadState(statePath);
                string? file = state.File;
                if (file != null && file.Length > 0)
                {
                    string json = Path.Combine(dir, file + ".json");
                    if (File.Exists(json))
                    {
                        list.Add(new StoredEntry(meetingDir, Path.GetFileNameWithoutExtension(statePath), json, statePath, state, Legacy: false));
                    }
                }
            }
            string legacyJson = Path.Combine(dir, LegacySessionJson);
            if (File.Exists(legacyJson) || File.Exists(Path.Combine(dir, "report.html")))
            {
                list.Add(new StoredEntry(meetingDir, fileName, legacyJson, Path.Combine(dir, StateFile), ReadState(Path.Combine(dir, StateFile)), Legacy: true));
            }
        }
        return list;
    }

    /// <summary>
    /// Loads a model for each stored entry in each meeting folder, dropping lap-less or unreadable
    /// ones, and keeps one per session code: current over legacy, then the earlier folder.
    /// </summary>
    private List<(SessionReportModel Model, StoredEntry Stored)> Models(string meetingDir)
    {
        List<(SessionReportModel Model, StoredEntry Stored, int Root)> list = new List<(SessionReportModel Model, StoredEntry Stored, int Root)>();
        List<string> dirs = MeetingDirs(meetingDir);
        for (int i = 0; i < dirs.Count; i++)
        {
            foreach (StoredEntry entry in StoredIn(dirs[i]))
            {
                SessionReportModel? model = LoadModel(entry.Json, entry.State.Notes);
                if (model is not null)
                {
                    list.Add((model, entry, i));
                }
            }
        }
        return list
            .GroupBy(x => x.Model.Code)
            .Select(g => g.OrderBy(x => x.Stored.Legacy).ThenBy(x => x.Root).First())
            .Select(x => (x.Model, x.Stored))
            .ToList();
    }

    /// <summary>Meeting folders under the root, skipping dot- and underscore-folders.</summary>
    public static List<StoredReport> Scan(string root)
    {
        List<StoredReport> list = new List<StoredReport>();
        // Each meeting's entries are deduplicated by key, ignoring case, with current entries
        // first; read roots are not consulted.
        foreach (string dir in SubDirs(root))
        {
            string fileName = Path.GetFileName(dir);
            if (!fileName.StartsWith('.') && !fileName.StartsWith('_'))
            {
                foreach (StoredEntry stored in StoredIn(dir)
                    .OrderBy(s => s.Legacy)
                    .DistinctBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
                {
                    list.Add(ToStoredReport(fileName, stored));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Looks only in the given folder, preferring a current entry; the meeting name is the folder's
    /// last path segment.
    /// </summary>
    public static StoredReport? FindReport(string meetingDir, string key)
    {
        return (from s in StoredIn(meetingDir)
                where string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase)
                orderby s.Legacy
                select ToStoredReport(Path.GetFileName(meetingDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), s)).FirstOrDefault();
    }

    /// <summary>
    /// A legacy entry keeps report.html and report.pdf in its own folder; a current one shares its
    /// JSON's stem. Html and Pdf are null when the file is absent. Info and Category are set only
    /// when the state file exists, and Category falls back to the category folder's name.
    /// </summary>
    private static StoredReport ToStoredReport(string meeting, StoredEntry entry)
    {
        string htmlPath;
        string pdfPath;
        if (entry.Legacy)
        {
            string directoryName = Path.GetDirectoryName(entry.Json)!;
            htmlPath = Path.Combine(directoryName, "report.html");
            pdfPath = Path.Combine(directoryName, "report.pdf");
        }
        else
        {
            htmlPath = Path.ChangeExtension(entry.Json, ".html");
            pdfPath = Path.ChangeExtension(entry.Json, ".pdf");
        }
        ReportState state = entry.State;
        bool hasState = entry.StatePath is not null && File.Exists(entry.StatePath);
        string? categoryDir = entry.CategoryDir;
        return new StoredReport
        {
            Meeting = meeting,
            Key = entry.Key,
            MeetingDir = entry.MeetingDir,
            Json = entry.Json,
            Html = File.Exists(htmlPath) ? htmlPath : null,
            Pdf = File.Exists(pdfPath) ? pdfPath : null,
            Info = hasState ? new ReportInfo(state.Category, state.Kind, state.Label, state.Date, state.Start, state.Code, NullIfEmpty(state.Updated), state.PdfError) : null,
            Category = hasState ? (state.Category ?? (categoryDir != null ? Path.GetFileName(categoryDir) : null)) : null,
            Legacy = entry.Legacy
        };
    }

    /// <summary>
    /// A missing or unreadable folder gives an empty list, and the case-insensitive order keeps
    /// scans in a stable order.
    /// </summary>
    private static List<string> SubDirs(string folder)
    {
        try
        {
            return Directory.Exists(folder) ? Directory.EnumerateDirectories(folder).Order(StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Same rules as SubDirs, for files matching the pattern.
    /// </summary>
    private static List<string> FilesIn(string folder, string pattern)
    {
        try
        {
            return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, pattern).Order(StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Compares resolved full paths ignoring case and one trailing separator.
    /// </summary>
    private static bool SameDir(string first, string second)
    {
        return string.Equals(Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    private static bool SamePath(string first, string second)
    {
        // Unlike SameDir, a trailing separator is not trimmed here.
        return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the model for a session JSON, or null when it can't be read, isn't valid JSON or has
    /// no laps. The cache key joins the path, the notes and the ordinally sorted team-car category
    /// map, and a hit must carry the file's current write time. The snapshot is narrowed to the
    /// team-car categories before the model is built.
    /// </summary>
    private SessionReportModel? LoadModel(string jsonPath, IReadOnlyList<string>? notes)
    {
        try
        {
            // For a missing file this returns a default time rather than throwing; the open below
            // then fails and null is returned without caching.
            DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(jsonPath);
            IReadOnlyDictionary<string, string> teamCarCategories = _options().TeamCarCategories;
            string key = jsonPath + "\n" + string.Join("\n", notes ?? Array.Empty<string>()) + "\n" + string.Join(",", teamCarCategories
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value));
            if (_modelCache.TryGetValue(key, out var cached) && cached.Stamp == lastWriteTimeUtc)
            {
                return cached.Model;
            }
            SessionReportModel? model = null;
            using (FileStream stream = File.OpenRead(jsonPath))
            {
                SessionSnapshot? snapshot = JsonSerializer.Deserialize<SessionSnapshot>(stream, ContractInfo.Json);
                if (snapshot != null && SessionReportWriter.HoldsLaps(snapshot))
                {
                    model = SessionReportModel.Build(TeamCarScope.Narrow(snapshot, teamCarCategories, _catalog), _catalog, notes);
                }
            }
            // A null model is cached too, under the same write time.
            _modelCache[key] = (lastWriteTimeUtc, model);
            return model;
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fingerprints what a report shows: each final row's fields, every car's laps in ordinal car
    /// order, then the points source and driver totals, written with separators in invariant
    /// culture and hashed with SHA-256. The first 16 hex characters are kept. The same data always
    /// gives the same hash, but a change in the order of Final rows changes it.
    /// </summary>
    public static string ContentHash(SessionReportModel m)
    {
        StringBuilder stringBuilder = new StringBuilder();
        foreach (FinalRow row in m.Data.Final)
        {
            stringBuilder.Append(CultureInfo.InvariantCulture, $"{row.Number}|{row.Pos}|{row.PosStatus}|{row.Laps}|{row.GapLead}|{row.GapLeadLaps}|{row.FastTime}|{row.PointsMeeting}|{row.Grid}\n");
        }
        foreach (var (car, laps) in m.Data.Laps.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            stringBuilder.Append(car).Append(':');
            foreach (LapData lap in laps)
            {
                stringBuilder.Append(CultureInfo.InvariantCulture, $"{lap.Lap},{lap.Time},{lap.Invalid},{lap.PitIn};");
            }
            stringBuilder.Append('\n');
        }
        PointsView? points = m.Session.Points;
        if (points != null)
        {
            stringBuilder.Append(points.Source);
            foreach (PointsDriverView driver in points.Drivers)
            {
                stringBuilder.Append(CultureInfo.InvariantCulture, $"{driver.Driver}|{driver.Total}|{driver.ThisRace};");
            }
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stringBuilder.ToString()))).Substring(0, 16);
    }

    public static string? WeekendReportPath(string meetingDir, string category)
    {
        // The current weekend name is tried before the older one.
        foreach (string file in new[] { ReportNaming.WeekendFile(category), ReportNaming.LegacyWeekendFile(category) })
        {
            string path = Path.Combine(meetingDir, category, file + ".html");
            if (File.Exists(path))
            {
                return path;
            }
        }
        return null;
    }

    /// <summary>Creates the state folder and ticks its hidden bit.</summary>
    public static string StateDirOf(string folder)
    {
        string path = Path.Combine(folder, StateFolder);
        // Hiding is best effort and applied only when the folder is first created.
        if (!Directory.Exists(path))
        {
            DirectoryInfo directoryInfo = Directory.CreateDirectory(path);
            try
            {
                directoryInfo.Attributes |= FileAttributes.Hidden;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException)
            {
            }
        }
        return path;
    }

    /// <summary>The run log, one level in so the meeting folder's own listing stays tidy.</summary>
    public static string RunLogPath(string meetingDir)
    {
        return Path.Combine(meetingDir, StateFolder, RunLog);
    }

    private static string StatePathOf(string categoryDir, string key)
    {
        // Key R1 in category folder D gives D/.state/R1.json, with the key made file-safe first.
        return Path.Combine(categoryDir, StateFolder, SafeName(key) + ".json");
    }

    private static ReportState ReadState(string path)
    {
        try
        {
            // A missing, unreadable or null state file reads as an empty state.
            return (!File.Exists(path)) ? new ReportState() : JsonSerializer.Deserialize<ReportState>(File.ReadAllText(path), ContractInfo.Json) ?? new ReportState();
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
        {
            return new ReportState();
        }
    }

    private static void WriteState(string path, ReportState state)
    {
        // The grandparent of a state path is the category folder, whose state folder is created
        // and hidden before writing.
        StateDirOf(Path.GetDirectoryName(Path.GetDirectoryName(path))!);
        WriteAtomic(path, JsonSerializer.Serialize(state, ContractInfo.JsonIndented));
    }

    /// <summary>Deletes a file that is there.</summary>
    private static void DeleteQuietly(string path)
    {
        try
        {
            // File.Delete doesn't throw for a missing file; I/O and access failures are ignored.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Prefixes every line with the local time of nowUtc, or of now, as yyyy-MM-dd HH:mm:ss and two
    /// spaces, and appends UTF-8 without a byte order mark. I/O and access failures are swallowed
    /// so logging doesn't fail a build.
    /// </summary>
    public static void AppendLog(string meetingDir, IReadOnlyList<string> lines, DateTime? nowUtc)
    {
        try
        {
            Directory.CreateDirectory(meetingDir);
            StateDirOf(meetingDir);
            string stamp = (nowUtc ?? DateTime.UtcNow).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            File.AppendAllLines(RunLogPath(meetingDir), lines.Select(l => stamp + "  " + l), new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Overwrites a file, by writing a sibling and moving it into place.</summary>
    private static void WriteAtomic(string path, string contents)
    {
        // The temporary file sits beside the target, so a partly written file never has the
        // target's name.
        string temp = path + ".tmp";
        File.WriteAllText(temp, contents, new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// The facts naming needs from a session, so names can be derived alike from models, snapshots
    /// or stored state.
    /// </summary>
    public readonly record struct NameFacts(string Label, string Code, string Kind, string Date);

    /// <summary>A report in the library and the meeting folder it is in.</summary>
    private sealed record StoredEntry(string MeetingDir, string Key, string Json, string? StatePath, ReportState State, bool Legacy)
    {
        /// <summary>
        /// The category folder under a meeting. Only for a current one; null for a legacy one.
        /// </summary>
        public string? CategoryDir
        {
            get
            {
                // A current state file sits in the category's state folder, so its grandparent
                // folder is the category folder.
                if (!Legacy && StatePath is not null)
                {
                    return Path.GetDirectoryName(Path.GetDirectoryName(StatePath));
                }
                return null;
            }
        }
    }

    /// <summary>
    /// What was built and what it is called, kept beside every session's JSON.
    /// </summary>
    private sealed record ReportState
    {
        /// <summary>
        /// ContentHash of the model at the last build.
        /// </summary>
        public string? Hash { get; init; }

        /// <summary>
        /// Time of day shown as the update stamp; empty means not updated.
        /// </summary>
        public string Updated { get; init; } = "";

        /// <summary>
        /// Notes applied to the model on every load.
        /// </summary>
        public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

        public string? Category { get; init; }

        public string? Kind { get; init; }

        public string? Label { get; init; }

        public string? Date { get; init; }

        public int? Start { get; init; }

        public string? Code { get; init; }

        /// <summary>
        /// Error text of the last failed print; cleared by a later successful print.
        /// </summary>
        public string? PdfError { get; init; }

        /// <summary>
        /// Stem of the JSON, HTML and PDF in the category folder; StoredIn ignores a state whose
        /// File is empty or names a JSON that doesn't exist.
        /// </summary>
        public string? File { get; init; }

        public string? Key { get; init; }
    }
}

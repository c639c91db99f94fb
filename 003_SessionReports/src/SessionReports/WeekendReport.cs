/*
 * Turns several categories' timed sessions into one HTML weekend report, keeping every figure
 * inside the session it came from. The constructor reads each session once into a cache keyed by
 * session code and collects the team cars in first-seen order. It then builds every section
 * straight away and keeps only those whose builder returns something. The weekend summary comes
 * first, then results, pace matrix, figures, pit loss and championship for each category, each
 * tagged with that category's slug. BuildHeader draws on the same cached session data and on the
 * delegates passed in, which are called each time a figure needs them.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using WeldeRex.Contracts.State;
using WeldeRex.Reports;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;
using WeldeRex.Reports.Templates;
using static SessionReports.ChartHtml;

namespace SessionReports;

/// <summary>
/// The weekend report: every session of the categories shown on one page. Its sections are the ones that
/// compare sessions; each session's own pages stay in its own report. Nothing is averaged across sessions.
/// </summary>
internal sealed partial class WeekendReport
{
    public const string SectionIdRoot = "W";
    /// <summary>
    /// Per-category sections append a slug to these ids in AddSection. For a category whose short
    /// name is "GT 4", the results id becomes "W3-gt-4"; the weekend section keeps the bare id.
    /// </summary>
    public const string SectionIdWeekend = "W2";
    public const string SectionIdResults = "W3";
    public const string SectionIdPaceMatrix = "W4";
    public const string SectionIdFigures = "W5";
    public const string SectionIdPitLoss = "W6";
    public const string SectionIdChampionship = "W7";

    /// <summary>
    /// Sets how many rows the results table shows per session. OursBelowTop also uses it as the
    /// cut-off below which team cars get extra rows.
    /// </summary>
    const int TopCount = 10;

    /// <summary>
    /// Invariant culture, so numbers and dates format the same way whatever the machine's locale
    /// is.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    readonly IReadOnlyList<WeekendModel> categories;
    readonly ReportOptions options;
    /// <summary>
    /// The delegates are called on demand and their answers are not stored. The one exception is
    /// map, whose result is kept inside the cached view model built by DataFor.
    /// </summary>
    readonly Func<SessionReportModel, TrackMapView?> map;
    readonly Func<SessionReportModel, string> link;
    readonly Func<SessionReportModel, string?> updated;
    readonly Func<WeekendModel, IReadOnlyList<string>> missing;
    readonly IReadOnlyList<CategoryInfo> leftOut;

    /// <summary>
    /// Each session is read once, keyed by its code with ordinal comparison. A second session with
    /// the same code gets the first one's view model back.
    /// </summary>
    readonly Dictionary<string, SessionReportViewModel> sessionDatas = new(StringComparer.Ordinal);
    /// <summary>
    /// Session report builders, cached by the same code so each builder wraps the view model
    /// already in sessionDatas.
    /// </summary>
    readonly Dictionary<string, ReportBuilder> reports = new(StringComparer.Ordinal);

    /// <param name="categories">One entry per category shown, in the order given.</param>
    /// <param name="options">Groups and the cars' names, as for the session report.</param>
    /// <param name="map">Opens a session's map; a map that will not read leaves the session without one.</param>
    /// <param name="link">The file holding a session's own pages, relative to the page being built.</param>
    /// <param name="updated">A session's update time, for its column header; null before any update.</param>
    /// <param name="missing">A category's sessions that have no column, for the report's introduction.</param>
    /// <param name="leftOut">Categories the event has that this report leaves out.</param>
    public WeekendReport(
        IReadOnlyList<WeekendModel> categories,
        ReportOptions options,
        Func<SessionReportModel, TrackMapView?> map,
        Func<SessionReportModel, string> link,
        Func<SessionReportModel, string?> updated,
        Func<WeekendModel, IReadOnlyList<string>> missing,
        IReadOnlyList<CategoryInfo> leftOut)
    {
        this.categories = categories;
        this.options = options;
        this.map = map;
        this.link = link;
        this.updated = updated;
        this.missing = missing;
        this.leftOut = leftOut;

        // Team must be filled before any section is built, because WeekendSection, TeamClass and
        // TeamCars all read it. Cars keep their first-seen order across categories and sessions:
        // team lists [7, 12] then [12, 33] give [7, 12, 33].
        var team = new List<string>();
        foreach (var session in categories.SelectMany(w => w.Sessions))
            foreach (var n in DataFor(session).Team.Where(n => !team.Contains(n)))
                team.Add(n);
        Team = team;

        // The weekend section comes once, ahead of all categories. Each category's results section
        // then starts a new page and is followed by that category's other four sections.
        var sections = new List<SectionEntry>();
        AddSection(sections, SectionIdWeekend, "", "Weekend", WeekendSection, false);
        foreach (var w in categories)
        {
            var cat = w.Category.Short;
            var slug = Slugify(cat);
            // AddSection calls the lambda at once, inside the capture scope for that id. Each
            // section is therefore built here, during construction, and not when the page is
            // written.
            AddSection(sections, SectionIdResults, cat, cat, () => ResultsSection(w), true, slug);
            AddSection(sections, SectionIdPaceMatrix, cat, cat, () => PaceMatrixSection(w), false, slug);
            AddSection(sections, SectionIdFigures, cat, cat, () => FiguresSection(w), false, slug);
            AddSection(sections, SectionIdPitLoss, cat, cat, () => PitLossSection(w), false, slug);
            AddSection(sections, SectionIdChampionship, cat, cat, () => ChampionshipSection(w), false, slug);
        }
        Sections = sections;
    }

    /// <summary>
    /// Fixed once the constructor returns; sections whose builder returned null are not in it.
    /// </summary>
    public IReadOnlyList<SectionEntry> Sections { get; }

    public IReadOnlyList<string> Team { get; }

    public IReadOnlyList<WeekendModel> Categories => categories;

    /// <summary>
    /// The latest session across all categories: date compared as an ordinal string, then start. It
    /// is null when no category has a session, and it is recomputed on every read.
    /// </summary>
    SessionReportModel? Last => categories.SelectMany(w => w.Sessions)
        .OrderBy(s => s.SortKey.Date, StringComparer.Ordinal).ThenBy(s => s.SortKey.Start).LastOrDefault();

    /// <summary>
    /// Empty when there are no sessions; BuildHeader then falls back to Title.
    /// </summary>
    public string Meeting => Last?.Session.Meeting.Description ?? "";

    /// <summary>
    /// One category uses the naming helper. Two or three list their short names, as in "Weekend
    /// report · GT, TC". Four or more give only the count, as in "Weekend report · 5 categories".
    /// </summary>
    public string Title => categories.Count == 1
        ? ReportNaming.WeekendTitle(categories[0].Category.Short)
        : "Weekend report · " + (categories.Count <= 3 ? string.Join(", ", categories.Select(c => c.Category.Short)) : $"{categories.Count} categories");

    public string Status
    {
        get
        {
            // A category counts as open when the missing delegate lists any session for it.
            var open = categories.Where(Incomplete).ToList();
            if (open.Count == 0) return "Complete";
            // With exactly one open category that has sessions, the text names its last session,
            // for example "after Qualifying". The category's short name goes in front only when
            // the page shows more than one category. Any other case, including one open category
            // with no sessions, gives "Sessions missing".
            if (open.Count == 1 && open[0].Sessions.LastOrDefault() is { } last)
                return (categories.Count > 1 ? open[0].Category.Short + " " : "") + "after " + last.Label;
            return "Sessions missing";
        }
    }

    /// <summary>Every category on this page has all its sessions.</summary>
    public bool StatusComplete => categories.All(Complete);

    /// <summary>
    /// Filters with UsedIn, so practice drops out unless the option keeps it.
    /// </summary>
    IEnumerable<SessionReportModel> UsedSessions(WeekendModel w) => w.Sessions.Where(UsedIn);

    internal SessionReportViewModel DataFor(SessionReportModel session)
    {
        // The first call for a code reads the map and builds the view model; every later call
        // returns the cached one.
        if (!sessionDatas.TryGetValue(session.Code, out var data))
        {
            TrackMapView? source;
            try
            {
                // Only I/O, access and JSON errors are swallowed here. Any other exception from
                // the map delegate still propagates out of DataFor and therefore out of the
                // constructor.
                source = map(session);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                // A map that will not read is not a reason to lose the timing table.
                source = null;
            }
            // The template comes from the session's own data, and the reference cars come from the
            // options.
            data = new SessionReportViewModel(session, ReportTemplates.For(session.Data), source, options.Templates.ReferenceCars);
            sessionDatas[session.Code] = data;
        }
        return data;
    }

    /// <summary>The session's own report, fed what was just read rather than read a second time.</summary>
    ReportBuilder ReportFor(SessionReportModel session)
    {
        if (!reports.TryGetValue(session.Code, out var report))
        {
            // Built from the cached view model, so the session's files are not read a second time.
            report = new ReportBuilder(DataFor(session), null);
            reports[session.Code] = report;
        }
        return report;
    }

    void AddSection(List<SectionEntry> sections, string id, string category, string navTitle, Func<ReportSection?> build, bool newPage, string? slug = null)
    {
        // The capture scope opens with the section id before the builder runs, so anything the
        // builder captures is tied to that id. The using declaration closes it on every path out,
        // including the early return.
        using var scope = CaptureContext.BeginCapture(id);
        var captured = CaptureContext.Current;
        var section = build();
        // A null section adds no entry, so it gets no navigation item and no page.
        if (section is null) return;
        // Leaders are looked up by the bare id, so every category's copy of a section shares one
        // leader. An empty leader turns off the flag passed to SectionContent.
        var leader = SectionLeaders.GetValueOrDefault(id, "");
        var info = new ReportSectionInfo(id, section.Title, navTitle, false, false, leader) { NewPage = newPage };
        // The entry id is the bare id for the weekend section, or the id plus "-" plus the
        // category slug for the rest.
        sections.Add(new SectionEntry(new SectionContent(section, info, false, leader.Length > 0, captured), slug is null ? id : id + "-" + slug, category));
    }

    internal static string Slugify(string text)
    {
        // Lowercases the text, collapses each run of characters outside a–z and 0–9 into one
        // hyphen, then trims hyphens from both ends. "GT 4" gives "gt-4"; a name with no letters
        // or digits gives "category".
        var slug = NonAlphanumeric().Replace(text.ToLowerInvariant(), "-").Trim('-');
        return slug.Length > 0 ? slug : "category";
    }

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NonAlphanumeric();

    /// <summary>
    /// Captures the shortest text before whitespace, the word Race and a trailing number, so some
    /// prefix is required.
    /// </summary>
    [GeneratedRegex(@"^(.+?)\s+Race\s+(\d+)$")]
    private static partial Regex RaceNumber();

    /// <summary>A session's label without its driver-group suffix, "Race 2" shortened to "R2".</summary>
    internal static string NormalizeSessionLabel(string label)
    {
        // The driver-group suffix is removed without regard to case. "GT Race 2 (Co-Drivers)"
        // becomes "GT Race 2", which RaceNumber turns into "GT R2". A bare "Race 2" has no prefix,
        // so it stays as it is.
        var text = Regex.Replace(label, @"\s*\((All Drivers|Co-Drivers)\)$", "", RegexOptions.IgnoreCase).Trim();
        var match = RaceNumber().Match(text);
        return match.Success ? match.Groups[1].Value + " R" + match.Groups[2].Value : text;
    }

    static string DayTimeText(SessionReportModel session)
    {
        var t = session.DayTime;
        // Only an eight-character value is reshaped: characters 0–2, then 4–5 and 6–7 joined by a
        // colon, with character 3 dropped. "Sat 1430" becomes "Sat 14:30"; any other length passes
        // through unchanged.
        return t.Length == 8 ? $"{t[..3]} {t.Substring(4, 2)}:{t[6..]}" : t;
    }

    /// <summary>A session's column title: its label linked to its report, its day and time beneath.</summary>
    string SessionColumnHead(SessionReportModel session)
    {
        var when = DayTimeText(session);
        // The update stamp is added to the small line only when the delegate returns one.
        var stamp = updated(session);
        var small = when + (stamp is not null ? " · updated " + stamp : "");
        // The shortened label is what shows, while the full label goes in the tooltip. Every piece
        // is HTML-encoded before it goes into the markup.
        return $"<a href='{HtmlEncode(link(session))}' title='{HtmlEncode(session.Label)}: open its session report'>{HtmlEncode(NormalizeSessionLabel(session.Label))}</a><small>{HtmlEncode(small)}</small>";
    }

    string SessionLink(SessionReportModel session) => $"<a href='{HtmlEncode(link(session))}'>{HtmlEncode(session.Label)}</a>";

    // --- Section helpers ---

    static string? PlaceText(SessionReportViewModel data, string n)
    {
        // The checks run in order. A car absent from the session gives null. In a race, a car that
        // RacedMore flags gives DNF. Next comes its own positive Pos, and last its place in Order.
        // A car with no Pos at index 4 of Order reads "P5".
        if (!data.Cars.TryGetValue(n, out var car)) return null;
        if (data.Model.Kind == "R" && RacedMore(data, n)) return "DNF";
        if (car.Pos > 0) return "P" + car.Pos.ToString(C);
        var i = data.Order.ToList().IndexOf(n);
        return i < 0 ? null : "P" + (i + 1).ToString(C);
    }

    static int PosSort(SessionReportViewModel data, string n)
    {
        // Gives the same place as PlaceText but never DNF. 999 marks a car with no place, and
        // callers filter on below 999.
        if (data.Cars.TryGetValue(n, out var car) && car.Pos > 0) return car.Pos;
        var i = data.Order.ToList().IndexOf(n);
        return i < 0 ? 999 : i + 1;
    }

    /// <summary>Out, stopped or given a status, and more than three laps behind the leader.</summary>
    static bool RacedMore(SessionReportViewModel data, string n)
    {
        // An empty order or an unknown car counts as not retired. The leader is read through Cars
        // using Order[0].
        if (data.Order.Count == 0 || !data.Cars.TryGetValue(n, out var c)) return false;
        var lead = data.Cars[data.Order[0]];
        // Needs a stop or status flag and more than three laps lost. With the leader on 30 laps,
        // an out car on 26 counts (26 < 27), while one on 27 does not.
        return (c.Out || c.Stopped || c.PosStatus.Length > 0) && c.LapsDone < lead.LapsDone - 3;
    }

    static ReportCell Lead(SessionReportViewModel data, string n)
    {
        // A car missing from the session, or a session with no order, shows a dash.
        if (!data.Cars.TryGetValue(n, out var c) || data.Order.Count == 0) return (ReportCell)"–";
        if (data.Model.Kind == "R")
        {
            if (n == data.Order[0]) return new ReportCell("—", "", "", 0.0);
            // DNF rows sort after every laps-down row. With sort value 1e7 minus laps done, a car
            // that retired earlier sorts lower down.
            if (RacedMore(data, n)) return new ReportCell($"DNF ({c.LapsDone} laps)", "", "", 1e7 - c.LapsDone);

            // A lapped car reads as laps down, not as seconds.
            if (c.GapLeadLaps is > 0)
                return new ReportCell($"+{c.GapLeadLaps} lap{(c.GapLeadLaps > 1 ? "s" : "")}", "", "", 1e5 * c.GapLeadLaps.Value);
            return c.GapLead is { } lead ? new ReportCell("+" + FormatNumber(lead, "0.000"), "", "", lead) : (ReportCell)"–";
        }
        // Takes the fastest positive best lap in the session. DefaultIfEmpty(0) makes a session
        // with no timed lap give 0, which the next check turns into a dash.
        var fastest = data.Cars.Keys.Select(data.BestLapTime).Where(b => b is > 0).Select(b => b!.Value).DefaultIfEmpty(0).Min();
        var own = data.BestLapTime(n);
        if (own is not { } mine || fastest <= 0) return (ReportCell)"–";
        var gap = mine - fastest;
        // Gaps under half a millisecond show as a dash-line, as for the fastest car. Otherwise the
        // gap shows with three decimals: best 90.500 against fastest 90.123 gives "+0.377".
        return gap < 0.0005 ? new ReportCell("—", "", "", 0.0) : new ReportCell("+" + FormatNumber(gap, "0.000"), "", "", gap);
    }

    /// <summary>The car's best lap and its place among the session's best laps.</summary>
    static ReportCell BestLap(SessionReportViewModel data, string n)
    {
        if (!data.Cars.ContainsKey(n) || data.BestLapTime(n) is not { } own) return (ReportCell)"–";
        var fastest = SessionReportViewModel.MinPositive(data.Cars.Keys.Select(data.BestLapTime));
        // Counts the laps strictly faster than this one, with a 1e-9 tolerance, so tied cars share
        // a rank. With laps 90.1, 90.1 and 90.4, both 90.1 laps are P1 and 90.4 is P3.
        var rank = data.Cars.Keys.Select(data.BestLapTime).Count(x => x is { } v && v < own - 1e-9) + 1;
        var text = $"{FormatTime(own)}<small class='rk'>P{rank}</small>";
        // The "sb" class marks the car whose best lap equals the session's fastest to within a
        // microsecond.
        return new ReportCell(text, fastest is { } f && Math.Abs(own - f) < 1e-6 ? "sb" : "", "", own);
    }

    static ReportCell Race70(SessionReportViewModel data, string n)
    {
        // Only race sessions with lap statistics for the car produce a cell.
        if (data.Model.Kind != "R" || !data.Cars.ContainsKey(n) || data.LapStats(n) is not { } stats) return (ReportCell)"–";
        // Ranks F70 against every car with statistics, using the same strict-less count as
        // BestLap, so ties share a rank. Rank 1 gets "sb".
        var rank = data.Cars.Keys.Select(data.LapStats).Where(x => x is not null).Select(x => x!.F70).ToList().Count(v => v < stats.F70 - 1e-9) + 1;
        return new ReportCell($"{FormatTime(stats.F70)}<small class='rk'>P{rank}</small>", rank == 1 ? "sb" : "", "", stats.F70);
    }

    /// <summary>
    /// Callers pass only sessions whose Order is not empty, because both branches index Order[0].
    /// </summary>
    static ReportCell ResultCell(SessionReportViewModel data, string n, bool withPlace = false)
    {
        string shown;
        double? sort;
        if (data.Model.Kind == "R")
        {
            var gap = Lead(data, n);
            // The race winner shows its lap count; everyone else shows Lead's text, and the cell
            // sorts by Lead's value.
            shown = n == data.Order[0] ? $"{data.Cars[n].LapsDone} laps" : gap.V;
            sort = gap.Sv;
        }
        else
        {
            var best = data.BestLapTime(n);
            var gap = Lead(data, n);
            // In other sessions the fastest car, or any car level with it, shows its lap time and
            // the rest show the gap. The cell sorts by best lap either way.
            shown = n == data.Order[0] || gap.V == "—" ? FormatTime(best) : gap.V;
            sort = best;
        }
        // When PlaceText gives null the prefix is just a space.
        var place = withPlace ? PlaceText(data, n) + " " : "";
        var ours = data.IsTeamMember(n);
        return new ReportCell(
            $"<span data-car='{HtmlEncode(n)}'>{place}<b>#{HtmlEncode(n)}</b> {HtmlEncode(data.DisplayName(n))}</span><small class='rv'>{shown}</small>",
            ours ? "ours" : "",
            ours ? "background:var(--team-tint);box-shadow:inset 3px 0 0 " + data.TeamColour(n) : "",
            sort);
    }

    static ReportCell MatrixCell(PaceMatrix matrix, double v, string k)
    {
        // Zero or less means the driver has no figure in that session; a missing matrix cell reads
        // as 0 through GetValueOrDefault.
        if (v <= 0) return (ReportCell)"–";
        var gap = v - matrix.Best[k];
        // The shading fades linearly over 1.6 s of gap. Gap 0 gives alpha 0.42, gap 0.8 gives
        // 0.21, and any gap of 1.6 or more gives 0.
        var share = Math.Max(0, Math.Min(1, gap / 1.6));
        return new ReportCell(FormatTime(v) + " <small class='rk'>" + HtmlFormat.Gap(gap, true) + "</small>", gap < 0.0005 ? "best" : "",
            "background:rgba(105,50,255," + (0.42 * (1 - share)).ToString("0.00", C) + ")", v);
    }

    /// <summary>
    /// One decimal place and the "est" class; null shows a dash.
    /// </summary>
    internal static ReportCell PitLossCell(double? v) => v is { } s ? new ReportCell(FormatNumber(s, "0.0"), "est", "", s) : (ReportCell)"–";

    string TeamClass(string n)
    {
        // The class follows the car's place in Team, so the third team car gets "team o o3" in
        // every table. Cars outside the team get an empty class.
        var i = Team.ToList().IndexOf(n);
        return i < 0 ? "" : "team o o" + (i + 1).ToString(C);
    }

    string DriverName(WeekendModel w, string n)
    {
        // Takes the name from the category's last session that holds the car; the result is empty
        // when no session does.
        var last = w.Sessions.LastOrDefault(x => DataFor(x).Cars.ContainsKey(n));
        return last is null ? "" : DataFor(last).DisplayName(n);
    }

    /// <summary>
    /// Lowercasing first matters because TextInfo.ToTitleCase leaves all-capital words unchanged:
    /// "SAMPLE PARK" becomes "Sample Park".
    /// </summary>
    static string TitleCase(string? name) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase((name ?? "").ToLowerInvariant());

    static string DateRange(IReadOnlyList<string> dates)
    {
        // Dates that do not parse as yyyy-MM-dd are dropped, and with none left the range is
        // empty.
        var days = dates.Select(x => DateOnly.TryParseExact(x, "yyyy-MM-dd", C, DateTimeStyles.None, out var d) ? d : (DateOnly?)null)
            .Where(x => x.HasValue).Select(x => x!.Value).ToList();
        if (days.Count == 0) return "";
        var first = days.Min();
        var last = days.Max();
        // One day gives a full day-month-year date. Two days in the same month give "first
        // day–full last date". Otherwise both ends show an abbreviated month, with the year on the
        // last only.
        return first == last ? first.ToString("d MMMM yyyy", C)
            : first.Month == last.Month ? $"{first.Day}–{last.ToString("d MMMM yyyy", C)}"
            : first.ToString("d MMM", C) + " – " + last.ToString("d MMM yyyy", C);
    }

    /// <summary>
    /// Both helpers call the missing delegate afresh each time.
    /// </summary>
    bool Incomplete(WeekendModel w) => missing(w).Count > 0;

    bool Complete(WeekendModel w) => missing(w).Count == 0;

    /// <summary>Qualifying and races in, practice out unless the setting says otherwise.</summary>
    bool UsedIn(SessionReportModel session)
        => session.Kind != "P" || options.PracticeInWeekend;

    /// <summary>
    /// Follows Team order and keeps the cars that are team members in at least one session of the
    /// category, whether or not that session is used.
    /// </summary>
    IEnumerable<(WeekendModel cat, string n)> TeamCars(WeekendModel w)
        => Team.Where(n => w.Sessions.Any(s => DataFor(s).IsTeamMember(n)))
               .Select(n => (cat: w, n));

    /// <summary>
    /// Guards every caller that reads Order[0].
    /// </summary>
    bool HasOrder(SessionReportModel session) => DataFor(session).Order.Count > 0;

    string WinnerLine(SessionReportModel session)
    {
        var data = DataFor(session);
        // The short label with the winner's number in bold, for the header list.
        return $"{HtmlEncode(NormalizeSessionLabel(session.Label))} <b>#{HtmlEncode(data.Order[0])}</b> {HtmlEncode(data.DisplayName(data.Order[0]))}";
    }

    string WinnerText(SessionReportModel session)
    {
        var data = DataFor(session);
        // The full label in plain text, for the results section's lead sentence.
        return $"{HtmlEncode(session.Label)}: #{HtmlEncode(data.Order[0])} {HtmlEncode(data.DisplayName(data.Order[0]))}";
    }

    List<string> OursBelowTop(SessionReportModel session)
        => DataFor(session).Order.Skip(TopCount).Where(n => DataFor(session).IsTeamMember(n)).ToList();

    string MeasuredPitLoss((string cat, SessionReportModel race) x)
        => $"{(categories.Count > 1 ? HtmlEncode(x.cat) + " " : "")}{HtmlEncode(NormalizeSessionLabel(x.race.Label))} <b>{FormatNumber(x.race.PitLoss!.FieldMedianS!.Value, "0.0")} s</b>";

    /// <summary>Each race a team car finished, with its place.</summary>
    IEnumerable<(string n, SessionReportModel race, int pos)> RaceFinishes(string n)
        => categories.SelectMany(w => w.Races)
            .Where(r => DataFor(r).Cars.ContainsKey(n) && !RacedMore(DataFor(r), n) && PosSort(DataFor(r), n) < 999)
            .Select(r => (n, race: r, pos: PosSort(DataFor(r), n)));

    /// <summary>The track file's pit entry + exit loss, from the first session whose map has one.</summary>
    double? TrackPitLoss()
        => categories.SelectMany(w => w.Sessions).Select(s => DataFor(s).Map?.PitEntryExitLossS).FirstOrDefault(v => v is > 0);

    // --- The header ---

    public string BuildHeader(bool trial)
    {
        // Distinct, non-empty scheduled dates across every session in ordinal order, which
        // DateRange turns into the eyebrow text.
        var dates = categories.SelectMany(w => w.Sessions).ToList().Select(s => s.Session.ScheduledDate)
            .Where(d => d.Length > 0).Distinct().Order(StringComparer.Ordinal).ToList();
        // Track details come from the latest session found by Last.
        var track = Last?.Session.Track;
        // Empty parts are skipped, so a missing track name or date range leaves no stray
        // separator.
        var eyebrow = string.Join(" · ", new[] { TitleCase(track?.Name ?? ""), DateRange(dates) }.Where(x => x.Length > 0));

        var sb = new StringBuilder("<header class='hdr wk'><div class='hl'>");
        sb.Append("<div class='eyebrow'>").Append(HtmlEncode(eyebrow)).Append("</div>");
        sb.Append("<h1>").Append(HtmlEncode(Meeting.Length > 0 ? Meeting : Title)).Append("</h1>");
        // The badge gets the "upd" class only when every category has all its sessions.
        sb.Append("<div class='hmeta'><span class='tplname'>Weekend report</span><span class='stc").Append(StatusComplete ? " upd" : "").Append("'>").Append(HtmlEncode(Status)).Append("</span>");
        if (trial)
            sb.Append("<span class='stc trial' data-trial='1' title='").Append("TRIAL: made with a WeldeRex trial licence").Append("'>Trial</span>");
        sb.Append("</div><div class='tiles'>");
        // Meta has already encoded its labels, so values and labels are appended as they are.
        foreach (var (value, label) in Meta())
            sb.Append("<div><b>").Append(value).Append("</b><span>").Append(label).Append("</span></div>");
        sb.Append("</div>");

        var headline = new List<string>();
        foreach (var (w, n) in categories.SelectMany(c => TeamCars(c)))
        {
            // Lists a car's place in each used qualifying or race session it appears in; practice
            // never shows here.
            var results = UsedSessions(w).Where(s => s.Kind != "P" && DataFor(s).Cars.ContainsKey(n))
                .Select(s => HtmlEncode(NormalizeSessionLabel(s.Label)) + " <b>" + HtmlEncode(PlaceText(DataFor(s), n) ?? "–") + "</b>").ToList();
            // First cannot fail here, because TeamCars yields only cars that are team members in
            // some session of this category.
            var first = DataFor(w.Sessions.First(s => DataFor(s).IsTeamMember(n)));
            headline.Add($"<li data-car='{HtmlEncode(n)}'><b style='color:{first.TeamColour(n)}'>#{HtmlEncode(n)}</b> {HtmlEncode(DriverName(w, n))}{(categories.Count > 1 ? " <small>" + HtmlEncode(w.Category.Short) + "</small>" : "")}: "
                + (results.Count > 0 ? string.Join(" · ", results) : "no qualifying or race timed yet") + "</li>");
        }

        sb.Append("<div class='wkc'>");
        // With no team car in any category, a list of race winners per category takes the place of
        // team results. Races with no order are left out.
        if (headline.Count > 0)
            sb.Append("<h3 class='h3'>Our headline results</h3><ul class='wkl'>").Append(string.Concat(headline)).Append("</ul>");
        else
        {
            var winners = new List<string>();
            foreach (var w in categories)
            {
                var races = w.Races.Where(HasOrder).Select(WinnerLine).ToList();
                if (races.Count > 0)
                    winners.Add($"<li><b>{HtmlEncode(w.Category.Short)}</b>: {string.Join(" · ", races)}</li>");
            }
            sb.Append("<p class='note'>No team car is in ").Append(categories.Count == 1 ? "this category" : "these categories").Append(" (Setup sets the team cars).</p>");
            if (winners.Count > 0)
                sb.Append("<h3 class='h3'>Race winners</h3><ul class='wkl'>").Append(string.Concat(winners)).Append("</ul>");
        }

        sb.Append("<h3 class='h3'>Categories in this report</h3><ul class='wkl'>");
        foreach (var w in categories)
        {
            var used = UsedSessions(w).Count();
            var practice = w.Sessions.Count(s => s.Kind == "P");
            var notes = new List<string> { $"{w.Sessions.Count} session{(w.Sessions.Count == 1 ? "" : "s")} timed" };
            // The practice note appears only when practice is kept out of the weekend report.
            if (practice > 0 && !options.PracticeInWeekend)
                notes.Add($"{practice} practice in {(practice == 1 ? "its" : "their")} session report{(practice == 1 ? "" : "s")}");
            var absent = missing(w);
            if (absent is { Count: > 0 })
                notes.Add("not timed here: " + string.Join(", ", absent));
            // Every session this category has is practice and practice is excluded, so it gets no
            // columns.
            if (used == 0)
                notes.Add("nothing but practice yet");
            // The anchor's slug comes from the same Slugify used for the section ids.
            sb.Append($"<li><a href='#cat-{Slugify(w.Category.Short)}'><b>{HtmlEncode(w.Category.Short)}</b></a> · {HtmlEncode(string.Join(" · ", notes))}</li>");
        }
        sb.Append("</ul>");
        // Names the event's other categories that this report does not show.
        if (leftOut.Count > 0)
            sb.Append("<p class='note'>Also at this event, each in its own weekend report: ").Append(HtmlEncode(string.Join(", ", leftOut.Select(c => c.Short)))).Append(". Reports &amp; Replay › Templates › Weekend report: <i>All categories</i> puts every category in one report.</p>");
        sb.Append("</div></div>");

        sb.Append("<div class='hm'>");
        // RenderMap may return null; then the map is left out while the track text below still
        // shows.
        var mapSession = MostRevealing();
        if (mapSession is not null && TrackMapSvg.RenderMap(DataFor(mapSession), null, null, null, 420, 300, null) is { } svg)
            sb.Append(svg);
        sb.Append("<div class='trk'>");
        if (mapSession is not null)
        {
            var data = DataFor(mapSession);
            var t = data.Session.Track;
            sb.Append("<b>").Append(HtmlEncode(TitleCase(t.Name))).Append("</b>");
            // The track length is divided by 1000 and shown as kilometres to three decimals.
            if (data.TrackLength > 0)
                sb.Append(" · ").Append(FormatNumber(data.TrackLength / 1000, "0.000")).Append(" km");
            var direction = TrackMapSvg.GetMapDirection(data);
            if (!string.IsNullOrEmpty(direction))
                sb.Append(" · ").Append(HtmlEncode(direction));
            var pit = new List<string>();
            if (ReportBuilder.PitLaneLength(data) is { } lane)
                pit.Add("pit lane " + FormatNumber(lane, "0") + " m");
            // The "(measured)" note appears only when the helper reports "measured" as its source.
            var (limit, source) = ReportBuilder.PitSpeedLimit(data);
            if (limit is { } kmh)
                pit.Add("limit " + FormatNumber(kmh, "0") + " km/h" + (source == "measured" ? " (measured)" : ""));
            if (pit.Count > 0)
                sb.Append("<br>").Append(string.Join(" · ", pit));
        }
        // RecordLines gives one line per category whose sessions carry a record, taken from the
        // last such session. The category name is added only when there are several.
        foreach (var (cat, record) in RecordLines())
        {
            sb.Append("<br>Lap record").Append(categories.Count > 1 ? " (" + HtmlEncode(cat) + ")" : "").Append(' ').Append(FormatTime(record.Time)).Append(' ')
              .Append(HtmlEncode(SessionReportViewModel.AbbreviateName(SessionData.Name(record.Driver))));
            if (record.Vehicle.Length > 0)
                sb.Append(", ").Append(HtmlEncode(record.Vehicle));
        }
        // TrackPitLoss returns the first positive map figure found across all sessions, walking
        // the categories in order.
        if (TrackPitLoss() is { } loss)
            sb.Append("<br>Pit entry + exit loss <b>").Append(FormatNumber(loss, "0.0")).Append(" s</b> (the track file's measured figure, what Pit option starts from)");
        // Every race in every category with a measured field median gets its own entry.
        var measured = categories.SelectMany(w => w.Races.Where(r => r.PitLoss?.FieldMedianS is not null).Select(r => (w.Category.Short, r))).ToList();
        if (measured.Count > 0)
            sb.Append("<br>Measured this weekend (field median, entry + exit road, est.): ").Append(string.Join(" · ", measured.Select(MeasuredPitLoss)));
        sb.Append("</div></div></header>");
        return sb.ToString();
    }

    /// <summary>The header tiles: categories, sessions and races, the lap record, the pit loss and our best
    /// finish (or, with none, who won the last race).</summary>
    IReadOnlyList<(string v, string l)> Meta()
    {
        // Tiles follow a fixed order: categories, sessions, races, then the optional record, pit
        // loss and finish tiles.
        var all = categories.SelectMany(w => w.Sessions).ToList();
        var races = all.Count(s => s.Kind == "R");
        var cells = new List<(string v, string l)>
        {
            (categories.Count.ToString(C), categories.Count == 1 ? HtmlEncode(categories[0].Category.Short) : "categories"),
            (all.Count.ToString(C), all.Count == 1 ? "session timed" : "sessions timed"),
            (races.ToString(C), races == 1 ? "race" : "races"),
        };
        // The first category that has a record; without one, the default tuple's null rec skips
        // the tile.
        var record = RecordLines().FirstOrDefault();
        if (record.rec is not null)
            cells.Add((FormatTime(record.rec.Time), "lap record" + (categories.Count > 1 ? " · " + HtmlEncode(record.cat) : "") + " · " + HtmlEncode(SessionReportViewModel.AbbreviateName(SessionData.Name(record.rec.Driver)))));
        // The track file's figure comes first. Otherwise the last race with a positive field
        // median is used, searching the categories in order and then each category's races.
        if (TrackPitLoss() is { } loss)
            cells.Add((FormatNumber(loss, "0.0") + " s", "pit entry + exit loss · track file"));
        else if (categories.SelectMany(w => w.Races).LastOrDefault(r => r.PitLoss?.FieldMedianS is > 0) is { } last)
            cells.Add((FormatNumber(last.PitLoss!.FieldMedianS!.Value, "0.0") + " s", "pit loss measured · " + HtmlEncode(NormalizeSessionLabel(last.Label)) + " (est.)"));
        // RaceFinishes covers every classified race finish by team cars. The lowest place wins,
        // and ties go to the earliest race by date string then start: P3 in one race beats P5 in
        // another.
        var bestFinish = Team.SelectMany(n => RaceFinishes(n)).OrderBy(x => x.pos)
            .ThenBy(x => x.race.SortKey.Date, StringComparer.Ordinal).ThenBy(x => x.race.SortKey.Start).FirstOrDefault();
        if (bestFinish.race is not null)
            cells.Add(($"P{bestFinish.pos}", $"our best finish · #{HtmlEncode(bestFinish.n)} {HtmlEncode(DataFor(bestFinish.race).DisplayName(bestFinish.n))} · {HtmlEncode(NormalizeSessionLabel(bestFinish.race.Label))}"));
        else
        {
            // With no team finish, the tile names the winner of the latest race that has an order.
            var race = categories.SelectMany(w => w.Races).Where(HasOrder)
                .OrderBy(s => s.SortKey.Date, StringComparer.Ordinal).ThenBy(s => s.SortKey.Start).LastOrDefault();
            if (race is not null)
            {
                var n = DataFor(race).Order[0];
                cells.Add(("#" + HtmlEncode(n), HtmlEncode(DataFor(race).DisplayName(n)) + " · won " + HtmlEncode(NormalizeSessionLabel(race.Label))));
            }
        }
        // Caps the tiles at six.
        return [.. cells.Take(6)];
    }

    /// <summary>The session whose map shows the most: one with a track outline and the most segments.</summary>
    SessionReportModel? MostRevealing()
    {
        var all = categories.SelectMany(w => w.Sessions).ToList();
        // Sessions with a track outline are preferred, most segments first, ties going to the
        // earlier session. Without any outline the first session is used, so the result is null
        // only when there are no sessions.
        return all.Where(s => TrackMapSvg.HasTrackOutline(DataFor(s))).OrderByDescending(s => DataFor(s).Nseg).ThenBy(s => all.IndexOf(s)).FirstOrDefault()
            ?? all.FirstOrDefault();
    }

    /// <summary>The lap record per category, from its last session that carries one.</summary>
    IReadOnlyList<(string cat, LapRecordView rec)> RecordLines()
        => [.. categories.Select(w => (cat: w.Category.Short, rec: w.Sessions.LastOrDefault(s => s.Session.Track.LapRecord.Time > 0)?.Session.Track.LapRecord))
            .Where(x => x.rec is not null).Select(x => (x.cat, x.rec!))];

    // --- The sections ---

    /// <summary>Each team car through the weekend, one column per session: place, best lap, gap and race pace.</summary>
    ReportSection? WeekendSection()
    {
        // Without team cars the weekend section is dropped from Sections.
        if (Team.Count == 0) return null;
        var html = new StringBuilder();
        var leads = new List<string>();
        foreach (var w in categories)
        {
            var used = UsedSessions(w).ToList();
            var cars = Team.Where(n => w.Sessions.Any(s => DataFor(s).IsTeamMember(n))).ToList();
            // A category with no team car, or with nothing but excluded practice, adds no table.
            if (cars.Count == 0 || used.Count == 0) continue;
            var head = new List<string> { "Car and figure" };
            head.AddRange(used.Select(SessionColumnHead));
            var rows = new List<ReportRow>();
            foreach (var n in cars)
            {
                var cls = TeamClass(n);
                // The car's header row has an empty cell for each session column, so every row has
                // the same width.
                rows.Add(new ReportRow(n, (cls + " carh").Trim(), [(ReportCell)("<b>#" + HtmlEncode(n) + "</b> " + HtmlEncode(DriverName(w, n))), .. used.Select(_ => (ReportCell)"")]));
                rows.Add(new ReportRow(n, cls, [(ReportCell)"Place", .. used.Select(s => PlaceText(DataFor(s), n) is { } place ? new ReportCell(place, "", "", PosSort(DataFor(s), n)) : (ReportCell)"–")]));
                rows.Add(new ReportRow(n, cls, [(ReportCell)"Best lap", .. used.Select(s => BestLap(DataFor(s), n))]));
                rows.Add(new ReportRow(n, cls, [(ReportCell)"Gap <small class='fn'>to the fastest; races to the winner</small>", .. used.Select(s => Lead(DataFor(s), n))]));
                // The race-pace row appears only when at least one used session is a race.
                if (used.Any(s => s.Kind == "R"))
                    rows.Add(new ReportRow(n, cls, [(ReportCell)"Race pace <small class='fn'>fastest 70 %</small>", .. used.Select(s => Race70(DataFor(s), n))]));
                // Classified race finishes, leaving out DNFs and unplaced cars. MinBy keeps the
                // first of equal places, so the earliest used session wins a tie.
                var finishes = used.Where(s => s.Kind == "R" && DataFor(s).Cars.ContainsKey(n) && !RacedMore(DataFor(s), n))
                    .Select(s => (s, pos: PosSort(DataFor(s), n))).Where(x => x.pos < 999).ToList();
                if (finishes.Count > 0)
                {
                    var best = finishes.MinBy(x => x.pos);
                    leads.Add($"#{HtmlEncode(n)}{(categories.Count > 1 ? " (" + HtmlEncode(w.Category.Short) + ")" : "")} best finish P{best.pos} in {HtmlEncode(best.s.Label)}.");
                }
            }
            if (categories.Count > 1)
                html.Append("<h3 class='h3'>").Append(HtmlEncode(w.Category.Short)).Append("</h3>");
            // The title is set just before rendering, so the capture for this table carries the
            // category name.
            CaptureContext.SetNextTitle(w.Category.Short);
            html.Append(RenderTableColumns(head, rows, 1, "nosort wkt", null, -1, -1, 1));
        }
        // The section is dropped when no category produced a table.
        if (html.Length == 0) return null;
        var practice = options.PracticeInWeekend ? "" : " · practice is in its session reports (the setting puts it here)";
        return new ReportSection(SectionIdWeekend, sectionTitle[SectionIdWeekend], "each column one session, its figures from that session alone · click a session to open its report" + practice, html.ToString(), string.Join(" ", leads));
    }

    /// <summary>The top ten of every session side by side, then our cars that finished lower.</summary>
    ReportSection? ResultsSection(WeekendModel w)
    {
        // Only sessions with a finishing order get a column, since ResultCell reads Order[0].
        var sessions = UsedSessions(w).Where(HasOrder).ToList();
        if (sessions.Count == 0) return null;
        var head = new List<string> { "Pos" };
        head.AddRange(sessions.Select(SessionColumnHead));
        var rows = new List<ReportRow>();
        // Rows go as deep as the longest order, capped at ten. Orders of 8 and 25 give ten rows,
        // and the shorter session shows dashes from P9.
        var depth = Math.Min(TopCount, sessions.Max(s => DataFor(s).Order.Count));
        for (var i = 0; i < depth; i++)
        {
            var cells = new List<ReportCell> { new ReportCell($"P{i + 1}", "", "", i + 1) };
            foreach (var s in sessions)
            {
                var data = DataFor(s);
                cells.Add(i < data.Order.Count ? ResultCell(data, data.Order[i]) : (ReportCell)"–");
            }
            rows.Add(new ReportRow(null, "", cells));
        }
        var ours = sessions.Select(OursBelowTop).ToList();
        // Extra rows match the session with the most team cars below the top ten; shorter columns
        // are padded with empty cells.
        var extra = ours.Count > 0 ? ours.Max(b => b.Count) : 0;
        for (var i = 0; i < extra; i++)
        {
            // Only the first extra row carries the "Ours" label, and these cells show the car's
            // place as well.
            var cells = new List<ReportCell> { new ReportCell(i == 0 ? "Ours" : "", "bc", "", null) };
            for (var j = 0; j < sessions.Count; j++)
                cells.Add(i < ours[j].Count ? ResultCell(DataFor(sessions[j]), ours[j][i], true) : (ReportCell)"");
            rows.Add(new ReportRow(null, "medrow", cells));
        }
        var notes = new List<string> { "each column one session · our cars shaded · qualifying and practice: best lap, then the gap to the fastest · races: laps, then the gap to the winner" };
        var practice = w.Sessions.Where(s => s.Kind == "P").ToList();
        if (practice.Count > 0 && !options.PracticeInWeekend)
            notes.Add("practice reports: " + string.Join(", ", practice.Select(SessionLink)));
        var absent = missing(w);
        if (absent is { Count: > 0 })
            notes.Add("not timed by this laptop: " + HtmlEncode(string.Join(", ", absent)) + " (replay its Natsoft file to add it)");
        // One race gives "Winner, …."; several give "Winners: … · …."; none gives an empty lead.
        var winners = sessions.Where(s => s.Kind == "R").Select(WinnerText).ToList();
        return new ReportSection(SectionIdResults, sectionTitle[SectionIdResults], string.Join(" · ", notes),
            RenderTableColumns(head, rows, 1, "nosort wkr", null, -1, -1, 1),
            winners.Count > 0 ? (winners.Count == 1 ? "Winner, " : "Winners: ") + string.Join(" · ", winners) + "." : "");
    }

    /// <summary>The pace matrix for one category's weekend: every driver's figure in every qualifying and every
    /// race session, ranked by the average of their gaps to the session's own best.</summary>
    ReportSection? PaceMatrixSection(WeekendModel w)
    {
        var matrix = w.Matrix;
        // Needs at least one row and at least two session codes, because with a single session
        // there is nothing to compare.
        if (matrix is null || matrix.Rows.Count == 0 || matrix.Codes.Count < 2) return null;
        // Keyed by session code, so a category's sessions must have distinct codes; ToDictionary
        // throws on a duplicate key.
        var names = w.Sessions.ToDictionary(s => s.Code);
        var team = new HashSet<string>(Team, StringComparer.Ordinal);
        // The class column shows only when rows carry more than one distinct non-empty class.
        var multiClass = matrix.Rows.Select(r => r.Class).Where(c => c.Length > 0).Distinct().Count() > 1;

        var head = new List<string> { "Rank", "Car", "Driver" };
        if (multiClass) head.Add("Class");
        foreach (var k in matrix.Codes)
        {
            // A code that matches one of this category's sessions becomes a link. Otherwise the
            // head uses the matrix's own label, or the bare code.
            var label = names.TryGetValue(k, out var s) ? $"<a href='{HtmlEncode(link(s))}'>{HtmlEncode(NormalizeSessionLabel(s.Label))}</a>" : HtmlEncode(matrix.Labels.GetValueOrDefault(k, k));
            // Qualifying codes show the best-lap measure and the others the top-25 % measure, each
            // with its session's best figure.
            head.Add($"{label}<small>{(matrix.QCodes.Contains(k) ? "best lap" : "top 25 %")} · best {FormatTime(matrix.Best[k])}</small>");
        }
        head.AddRange(["Avg gap", "Sessions"]);

        var rows = new List<ReportRow>();
        var rank = 0;
        foreach (var r in matrix.Rows)
        {
            var cells = new List<ReportCell>();
            // The rank counter advances only for ranked rows, so NR rows take no number and sort
            // after the rest on 999. The ranks follow the order of matrix.Rows.
            cells.Add(r.Ranked ? new ReportCell((++rank).ToString(C), "", "", rank) : new ReportCell("NR", "", "", 999));
            cells.Add((ReportCell)("#" + HtmlEncode(r.Number)));
            cells.Add((ReportCell)HtmlEncode(r.Driver));
            if (multiClass) cells.Add((ReportCell)HtmlEncode(r.Class));
            cells.AddRange(matrix.Codes.Select(k => MatrixCell(matrix, r.Cells.GetValueOrDefault(k), k)));
            cells.Add(r.Ranked ? new ReportCell(HtmlFormat.Gap(r.AvgGap, true), "best", "", r.AvgGap) : (ReportCell)"–");
            cells.Add((ReportCell)r.SampleCount);
            rows.Add(new ReportRow(r.Number, team.Contains(r.Number) ? TeamClass(r.Number) : "", cells));
        }
        // The lead names the first ranked row and its average gap.
        var first = matrix.Rows.FirstOrDefault(r => r.Ranked);
        var lead = first is null ? "" : $"#{HtmlEncode(first.Number)} {HtmlEncode(first.Driver)} was closest to the best across the weekend, {HtmlFormat.Gap(first.AvgGap, true)} s on average.";
        var ours = matrix.Rows.Where(r => r.Ranked && team.Contains(r.Number))
                      .Select(r => $"#{HtmlEncode(r.Number)} ranked {matrix.Rows.Where(x => x.Ranked).ToList().IndexOf(r) + 1}").ToList();
        if (ours.Count > 0) lead += " " + string.Join(", ", ours) + ".";

        return new ReportSection(SectionIdPaceMatrix, sectionTitle[SectionIdPaceMatrix],
            $"every driver, every qualifying and race session · each cell the driver's figure in that session alone and its gap to that session's best (darker = closer) · ranked on the average gap; a driver needs {matrix.Need} of {matrix.Codes.Count} sessions (NR = not ranked) · races without green-flag laps left out",
            RenderTableColumns(head, rows, 3, "", (0, "asc"), -1, -1, 1), lead.Trim());
    }

    /// <summary>Each session's useful figures side by side: the field's median, then each team and reference car.</summary>
    ReportSection? FiguresSection(WeekendModel w)
    {
        var sessions = UsedSessions(w).ToList();
        if (sessions.Count == 0) return null;
        // Team and reference cars from every used session, first-seen order, each once.
        var cars = new List<string>();
        foreach (var n in sessions.SelectMany(s => DataFor(s).Team.Concat(DataFor(s).Reference)))
            if (!cars.Contains(n)) cars.Add(n);
        // Each used session's own figure rows for those cars, from its cached report builder.
        var per = sessions.Select(s => ReportFor(s).BuildCarRows(cars)).ToList();
        // The section is dropped when every session has fewer than three non-track rows.
        if (per.All(p => p.Count(l => !l.Track) < 3)) return null;

        // One row order for every session: a figure first seen after another of its group goes right after it.
        var order = new List<(string, string)>();
        // Merges the sessions' row lists into one order. A new row goes after the row last matched
        // in the same session, or else after the last row of its group. With order
        // (A,x),(A,y),(B,z) and a session giving (A,x),(A,w), the w row lands between x and y. A
        // new first row whose group is not yet present goes to the front.
        foreach (var lines in per)
        {
            var at = -1;
            foreach (var l in lines)
            {
                var key = (l.Group, l.Label);
                var i = order.IndexOf(key);
                if (i >= 0) at = i;
                else
                {
                    var after = at >= 0 ? at : order.FindLastIndex(o => o.Item1 == l.Group);
                    order.Insert(after + 1, key);
                    at = after + 1;
                }
            }
        }
        var head = new List<string> { "Figure" };
        head.AddRange(sessions.Select(SessionColumnHead));

        string Table(string title, Func<ReportBuilder.CarRow, ReportCell?> pick, bool withTrack)
        {
            var rows = new List<ReportRow>();
            string? group = null;
            foreach (var (g, label) in order)
            {
                // Takes the matching row from each session. Track rows count only when withTrack
                // is set, and a session without the row gives null.
                var cells = per.Select(lines => lines.FirstOrDefault(l => l.Group == g && l.Label == label) is { } line && (withTrack || !line.Track) ? pick(line) : null).ToList();
                // A figure missing from every session gets no row, and a group heading is added
                // only when a row of a new group follows.
                if (cells.All(c => c is null)) continue;
                if (g != group)
                {
                    group = g;
                    rows.Add(new ReportRow(null, "grp", [(ReportCell)("<b>" + HtmlEncode(g) + "</b>"), .. Enumerable.Repeat((ReportCell)"", sessions.Count)]));
                }
                rows.Add(new ReportRow(null, "", [(ReportCell)label, .. cells.Select(c => c ?? (ReportCell)"–")]));
            }
            // Returns empty when only group headings would remain, so callers can skip the car.
            if (rows.Count(r => r.Cls != "grp") == 0) return "";
            CaptureContext.SetNextTitle(title);
            return RenderTableColumns(head, rows, 1, "uf nosort", null, -1, -1, 1);
        }

        var html = new StringBuilder();
        html.Append("<h3 class='h3'>Field median <small>over every car with the figure; track rows are the session's own</small></h3>");
        // The field-median table is the only one that keeps the sessions' track rows.
        html.Append(Table("Field median", l => l.Median, true));
        foreach (var n in cars)
        {
            var first = sessions.FirstOrDefault(s => DataFor(s).Cars.ContainsKey(n));
            if (first is null) continue;
            var data = DataFor(first);
            // The per-car table picks each line's cell for this car and leaves out track rows.
            var table = Table("#" + n, l => l.Cars.TryGetValue(n, out var c) ? c : null, false);
            if (table.Length == 0) continue;
            // The heading colour comes from the first used session holding the car, and reference
            // cars are labelled as such.
            html.Append($"<h3 class='h3' data-car='{HtmlEncode(n)}'><b style='color:{data.ColourFor(n)}'>#{HtmlEncode(n)}</b> {HtmlEncode(DriverName(w, n))}{(data.IsReferenceCar(n) ? " <small>reference car</small>" : "")}</h3>").Append(table);
        }
        return new ReportSection(SectionIdFigures, sectionTitle[SectionIdFigures],
            "each session's Useful figures (A4) in its own column, never averaged across sessions · in lap = control line to pit entry line, out lap = pit exit line to control line · green-flag stops only for the pit figures · grey = fewer than 3 samples · est. = estimated",
            html.ToString(), "");
    }

    /// <summary>Pit loss by race, one row per race: the field's median over the green-flag stops and each
    /// team car's own, in seconds.</summary>
    ReportSection? PitLossSection(WeekendModel w)
    {
        // Only races with a measured field median get a row; with none, the section is dropped.
        var races = w.Races.Where(r => r.PitLoss?.FieldMedianS is not null).ToList();
        if (races.Count == 0) return null;
        // A team car gets a column only if at least one of these races has a median for it.
        var cars = Team.Where(n => races.Any(r => r.PitLoss!.CarMedianS(n).HasValue)).ToList();
        var head = new List<string> { "Race", "Stops<small>in the medians</small>", "Entry<small>s, est.</small>", "Exit road<small>s, est.</small>", "Entry + exit road<small>field median, s, est.</small>" };
        head.AddRange(cars.Select(n => "#" + HtmlEncode(n) + "<small>median, s, est.</small>"));
        head.Add("Exit road ends");
        var body = new List<ReportRow>();
        foreach (var race in races)
        {
            var pl = race.PitLoss!;
            var cells = new List<ReportCell> { (ReportCell)SessionLink(race) };
            // Counts the stops that are not flagged as outliers.
            cells.Add((ReportCell)pl.Stops.Count(x => !x.Outlier));
            cells.Add(PitLossCell(pl.FieldEntryMedianS));
            cells.Add(PitLossCell(pl.FieldExitMedianS));
            // The combined field median is marked "best est"; the caller's filter guarantees it
            // has a value.
            cells.Add(new ReportCell(FormatNumber(pl.FieldMedianS!.Value, "0.0"), "best est", "", pl.FieldMedianS));
            cells.AddRange(cars.Select(n => PitLossCell(pl.CarMedianS(n))));
            cells.Add((ReportCell)$"loop at {pl.LoopAfterExitM} m, {pl.ExitRoadM} m past the pit exit");
            body.Add(new ReportRow(null, "", cells));
        }
        // The first positive map figure among this category's sessions, shown in the footnote when
        // one exists.
        double? whole = categories.Count > 0 ? w.Sessions.Select(s => DataFor(s).Map?.PitEntryExitLossS).FirstOrDefault(v => v is > 0) : null;
        var foot = "each race on its own row, measured from the loop before the pit entry to the loop after the pit exit against the car's own pace · green-flag stops only" +
            (whole is { } loss ? " · the track file's figure, what Pit option starts from: " + FormatNumber(loss, "0.0") + " s" : "");
        return new ReportSection(SectionIdPitLoss, sectionTitle[SectionIdPitLoss], foot, RenderTableColumns(head, body, 1, "nosort", null, -1, -1, 1), "");
    }

    /// <summary>The championship table after the round, or the meeting points when the feed carries no table.</summary>
    ReportSection? ChampionshipSection(WeekendModel w) => w.Championship.Count == 0 ? RoundPointsSection(w)
        : ChampionshipTableSection(w);

    /// <summary>Round-points fallback: each race's points per driver and the summed total for the weekend.</summary>
    ReportSection? RoundPointsSection(WeekendModel w)
    {
        // Dropped when there are no round points or every driver's total is zero.
        if (w.RoundPoints.Count == 0 || w.RoundPoints.All(p => p.Points == 0)) return null;
        var team = new HashSet<string>(Team, StringComparer.Ordinal);
        var head = new List<string> { "Pos", "Car", "Driver" };
        head.AddRange(w.Races.Select(r => HtmlEncode(NormalizeSessionLabel(r.Label))));
        head.Add("Weekend");
        // Pos is the row's place in the RoundPoints list, counting from 1; a race with no points
        // for the driver shows a dash.
        var rows = w.RoundPoints.Select((p, idx) => new ReportRow(p.Number, team.Contains(p.Number) ? TeamClass(p.Number) : "",
            [
                (ReportCell)(idx + 1), (ReportCell)("#" + HtmlEncode(p.Number)), (ReportCell)HtmlEncode(p.Driver),
                .. p.Races.Select(x => x is { } v ? (ReportCell)v : (ReportCell)"–"),
                new ReportCell(p.Points.ToString(C), "best", "", p.Points),
            ])).ToList();
        return new ReportSection(SectionIdChampionship, "Meeting points", "the feed carries no series table for this category, only each car's meeting points · each race's points (meeting points at its flag minus those after the race before) and the total",
            RenderTableColumns(head, rows, 3, "", (0, "asc"), -1, -1, 1), "");
    }

    ReportSection? ChampionshipTableSection(WeekendModel w)
    {
        var races = w.Races.ToList();
        var team = new HashSet<string>(Team, StringComparer.Ordinal);
        // Drivers without points are left out, and the section is dropped when none remain.
        var rows = w.Championship.Where(c => c.Total > 0).ToList();
        if (rows.Count == 0) return null;

        // "Adj." is the feed's own adjustment: the total less what came in and the race points. The column
        // shows only when some driver has one.
        var adjust = rows.Any(c => c.Adjust != 0);
        var head = new List<string> { "Pos", "±", "Driver", "Car", "Before" };
        head.AddRange(races.Select(r => HtmlEncode(NormalizeSessionLabel(r.Label))));
        if (adjust) head.Add("Adj.<small>Natsoft</small>");
        head.AddRange(["Total", "Gap"]);
        // The gap column measures each row against the first kept row's total.
        var lead = rows[0].Total;
        var body = new List<ReportRow>();
        foreach (var c in rows)
        {
            var cells = new List<ReportCell> { (ReportCell)c.Pos };
            cells.Add(new ReportCell(HtmlFormat.Gap(c.Move), "", "", c.Move));
            cells.Add((ReportCell)HtmlEncode(c.Driver));
            cells.Add((ReportCell)(c.Number.Length > 0 ? "#" + HtmlEncode(c.Number) : ""));
            cells.Add(c.Before is { } bf ? (ReportCell)bf : (ReportCell)"–");
            // Zero and missing race points both show as a dash, and positive points carry a plus
            // sign.
            cells.AddRange(c.Races.Select(x => x is { } v && v != 0 ? new ReportCell("+" + v.ToString(C), "", "", v) : (ReportCell)"–"));
            if (adjust) cells.Add(c.Adjust != 0 ? new ReportCell((c.Adjust > 0 ? "+" : "") + c.Adjust.ToString(C), "", "", c.Adjust) : (ReportCell)"");
            cells.Add(new ReportCell(c.Total.ToString(C), "best", "", c.Total));
            // The leader shows a dash-line and the others show their deficit: a leader on 120 and
            // a car on 95 give "−25".
            cells.Add(c.Pos == 1 ? new ReportCell("—", "", "", 0.0) : new ReportCell("−" + (lead - c.Total).ToString(C), "", "", lead - c.Total));
            // A row with no car number gets no key and no team shading.
            body.Add(new ReportRow(c.Number.Length > 0 ? c.Number : null, c.Number.Length > 0 && team.Contains(c.Number) ? TeamClass(c.Number) : "", cells));
        }
        // The note names the category's last race, or "the round" when it has none.
        var round = races.LastOrDefault()?.Label ?? "the round";
        // The note calls the table official or provisional according to ChampionshipOfficial,
        // which also decides the "(provisional)" suffix on the title.
        var note = "drivers' championship after " + HtmlEncode(round) + " · <i>Before</i> = points coming into the meeting · each race column = the car's points in that race" + (adjust ? " · <i>Adj.</i> = Natsoft's total less the points before and the race points (penalties, corrections)" : "") + " · " + (w.ChampionshipOfficial ? "Natsoft's end-of-session table" : "provisional: Natsoft's end-of-session table has not arrived");
        // Each team car gets a summary, for example "#7 … P3 (95 points, up 2)"; the movement is
        // left out when it is zero or missing.
        var es = rows.Where(c => team.Contains(c.Number))
            .Select(c => $"#{HtmlEncode(c.Number)} {HtmlEncode(c.Driver)} P{c.Pos} ({c.Total} points{(c.Move is { } m && m != 0 ? $", {(m > 0 ? "up" : "down")} {Math.Abs(m)}" : "")})").ToList();
        return new ReportSection(SectionIdChampionship, sectionTitle[SectionIdChampionship] + (w.ChampionshipOfficial ? "" : " (provisional)"), note,
            RenderTableColumns(head, body, 4, "", (0, "asc"), -1, -1, 1),
            es.Count > 0 ? string.Join(" · ", es) + "." : "");
    }

    /// <summary>
    /// Keyed by the same strings as the section id constants. AddSection reads it by bare id, and a
    /// missing key gives an empty leader.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> SectionLeaders = new Dictionary<string, string>
    {
        ["W2"] = "Each of our cars through the weekend: its place, best lap, gap and race pace in every session, one column per session. Every figure comes from that session alone. Click a session's name to open its report.",
        ["W3"] = "The top ten of every session side by side, our cars shaded (and listed under the ten when they finished lower). Qualifying and practice show the best lap and the gap to the fastest; races show the gap to the winner.",
        ["W4"] = "The one table that sets sessions against each other. Each cell is a driver's figure in one session (best lap in qualifying, the fastest 25 % of race laps in a race) and its gap to that session's best; the average of those gaps ranks the drivers for the weekend.",
        ["W5"] = "The Useful figures of each session report, side by side: the field's median, then each of our cars. Nothing is averaged across sessions: read along a row to see how a figure moved from session to session.",
        ["W6"] = "What the pit entry and the exit road cost in each race, measured from the timing loops: the field's median over the green-flag stops and our cars' own median. Pit option starts from the track file's figure.",
        ["W7"] = "The drivers' championship after this round, from Natsoft's points: the points coming into the meeting, each race's points and the total.",
    };

    /// <summary>
    /// Every section builder reads its own id through the indexer, which throws on a missing key.
    /// RoundPointsSection sets its own title and does not read this table.
    /// </summary>
    static readonly Dictionary<string, string> sectionTitle = new()
    {
        ["W2"] = "Our weekend",
        ["W3"] = "Results",
        ["W4"] = "Weekend pace matrix",
        ["W5"] = "Useful figures by session",
        ["W6"] = "Pit loss by race",
        ["W7"] = "Championship after the round",
    };
}

/*
 * Builds the HTML report pages for one timing session from its analysis model. BuildPages always
 * starts with a summary page, then adds pages chosen by the session kind code ("P", "Q", "S" or
 * "R"), then shared pages, and optionally team car pages and a definitions page. Small derived
 * properties turn session info and competitor data into header text, a one-line facts summary,
 * class columns and per-row car attributes, and the summary page reuses them. The nullable updated
 * stamp decides whether text reads as provisional or updated.
 */
using System.Globalization;
using System.Text;
using WeldeRex.Contracts.State;
using WeldeRex.Reports;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;

namespace SessionReports;

/// <summary>
/// Assembles the report pages of one session from its analysis model.
/// </summary>
internal sealed partial class SessionPageBuilder
{
    /// <summary>
    /// The constructor stores these unchanged; a null updatedStamp marks the report as provisional,
    /// and Status, Facts and the summary text all branch on it.
    /// </summary>
    private readonly SessionReportModel sessionReport;
    private readonly WeekendModel weekendModel;
    private readonly ReportOptions reportOptions;
    private readonly string? updatedStamp;

    /// <summary>
    /// LapCharts returns this same dictionary as a read-only view, so callers see any entries added
    /// after they take it.
    /// </summary>
    private readonly Dictionary<string, ChartData> chartCache = new();

    /// <summary>
    /// Stores the arguments as given; none is checked here.
    /// </summary>
    public SessionPageBuilder(SessionReportModel model, WeekendModel weekend, ReportOptions options, string? updated)
    {
        this.sessionReport = model;
        this.weekendModel = weekend;
        this.reportOptions = options;
        this.updatedStamp = updated;
    }

    private SessionInfo S => sessionReport.Session;
    private string Short => sessionReport.Category.Short;
    /// <summary>
    /// True only when at least two distinct non-empty class codes appear. For example, classes "A",
    /// "A" and "" give one distinct code, so the result is false. It is recomputed on every read,
    /// so each class cell rescans the competitors.
    /// </summary>
    private bool MultiClass => sessionReport.Data.Competitors.Values.Select(c => c.Class).Where(c => c.Length > 0).Distinct().Count() > 1;
    private IReadOnlyDictionary<string, string> ClassNames => S.Classes;
    /// <summary>
    /// A new set is built on each access, so CarRowAttributes rebuilds it for every row.
    /// </summary>
    private HashSet<string> Team => new(sessionReport.Data.Snapshot.Team.Cars);

    public IReadOnlyDictionary<string, ChartData> LapCharts => chartCache;

    /// <summary>
    /// Gives empty text when the scheduled date is not in yyyy-MM-dd form, and Header then drops
    /// it.
    /// </summary>
    public string Day => DateOnly.TryParseExact(S.ScheduledDate, "yyyy-MM-dd", culture, DateTimeStyles.None, out var d)
        ? d.ToString("ddd d MMM yyyy", culture) : "";
    /// <summary>
    /// The start is an HHMM integer, so 930 gives "09:30" and 1415 gives "14:15". Zero, negative or
    /// unparsable values give empty text.
    /// </summary>
    public string Start => int.TryParse(S.ScheduledStart, NumberStyles.Integer, culture, out var p) && p > 0
        ? $"{p / 100:00}:{p % 100:00}" : "";

    public string Title => ReportNaming.SessionTitle(Short, sessionReport.Label);
    /// <summary>
    /// The series name is kept only when it differs from the short category name. Empty parts are
    /// then filtered out so a missing date or start leaves no blank entry.
    /// </summary>
    public IReadOnlyList<string> Header => Enumerable.Where<string>(new[]
    {
        CategoryCatalog.SeriesName(S.Description) is var s && s != Short ? s : "",
        S.Track.Name, Day, Start,
    }, x => x.Length > 0).ToList();
    public string Status => updatedStamp is null ? "Provisional" : "Updated " + updatedStamp;

    /// <summary>
    /// Joins kind-specific facts, the finalised time and any updated stamp with " · ". The shootout
    /// kind adds no kind-specific fact.
    /// </summary>
    public string Facts
    {
        get
        {
            var f = new List<string>();
            if (sessionReport.Kind == "R")
            {
                // Takes counts from the lap-by-lap race model first and falls back to the
                // shared-car race model, then to 0. For example, 1 period gives "1 safety car", 2
                // gives "2 safety cars" and 0 gives "no safety car".
                int laps = sessionReport.Race?.Laps ?? sessionReport.ScRace?.Laps ?? 0;
                int periods = sessionReport.Race?.ScPeriods ?? sessionReport.ScRace?.ScPeriods.Count ?? 0;
                f.Add($"{laps} laps");
                f.Add(periods == 0 ? "no safety car" : $"{periods} safety car{(periods == 1 ? "" : "s")}");
            }
            else if (sessionReport.Kind == "P")
            {
                int timed = sessionReport.Practice.Rows.Sum(r => r.Laps);
                f.Add($"{timed} laps timed");
            }
            else if (sessionReport.Kind == "Q")
            {
                // Quali must be set for a "Q" session, or this line throws.
                f.Add($"{sessionReport.Quali!.LapsTotal} laps timed");
            }
            // Prefers the recorded end time and falls back to the last time seen. Slicing to five
            // characters keeps hours and minutes, for example "14:32" from "14:32:07".
            double end = S.EndedTod > 0 ? S.EndedTod : S.LastTod;
            if (end > 0)
            {
                f.Add("finalised " + Formatting.LocalTime(end)[..5]);
            }
            if (updatedStamp is not null)
            {
                f.Add("updated " + updatedStamp);
            }
            return string.Join(" · ", f);
        }
    }
    /// <summary>
    /// The whole line is escaped once, so titles or meeting names that contain markup characters
    /// are safe to embed.
    /// </summary>
    public string Source =>
    $"{HtmlFormat.Esc(S.Meeting.Description + " · " + Title + " · Natsoft timing data · Allavel session report")}";
    /// <summary>
    /// firstTrend drops the team car and definitions pages. An unknown kind yields only the summary
    /// and shared pages. The final filter removes null pages that the helper sequences may return.
    /// </summary>
    public List<PageSpec> BuildPages(bool firstTrend = false)
    {
        var pages = new List<PageSpec> { BuildSummaryPage() };
        switch (sessionReport.Kind)
        {
            case "P":
                pages.AddRange(EnumerateSummaryPages());
                break;
            case "Q":
                pages.AddRange(EnumerateQualiPages());
                break;
            case "S":
                pages.AddRange(BuildShootoutPage());
                break;
            case "R":
                // A race with the shared-car model gets its own page set; otherwise the lap-by-lap
                // race pages are used.
                if (sessionReport.ScRace != null)
                {
                    pages.AddRange(YieldPages());
                }
                else
                {
                    pages.AddRange(BuildRacePages());
                }
                break;
        }
        pages.AddRange(EnumerateSharedPages());
        if (!firstTrend)
        {
            if (reportOptions.TeamCarPages)
            {
                pages.AddRange(Pages());
            }
            pages.Add(BuildDefinitionsPage());
        }
        return pages.Where(p => p != null).ToList();
    }

    /// <summary>
    /// Returns empty text for a number that is not a known competitor. Callers here only pass
    /// non-null numbers.
    /// </summary>
    private string DriverName(string? id)
    {
        return sessionReport.Data.Competitors.TryGetValue(id!, out var c) ? c.Driver : "";
    }

    private string DriverNames(string id)
    {
        // Lists every driver of a car, for example "A / B", which suits cars driven in turns.
        return sessionReport.Data.Competitors.TryGetValue(id, out var c) ? string.Join(" / ", c.Drivers.Select(d => d.Name)) : "";
    }
    /// <summary>
    /// Header and cell appear together only in multi-class sessions, so table columns stay aligned.
    /// </summary>
    private string ClassHeader => MultiClass ? "<th class='c'>Class</th>" : "";
    private string ClassCell(string? cls) => MultiClass ? "<td class='c'>" + HtmlFormat.ClassName(cls, ClassNames) + "</td>" : "";

    /// <summary>
    /// For a winning team car "7" in class "A" in a multi-class session, this gives "class='winner
    /// team' data-car='7' data-cls='A'". For a plain car in a single-class session it gives only
    /// "data-car='7'".
    /// </summary>
    private string CarRowAttributes(string id, bool winner)
    {
        string am = string.Join(' ', new[] { winner ? "winner" : "", Team.Contains(id) ? "team" : "" }.Where(x => x.Length > 0));
        string bk = sessionReport.Data.Competitors.TryGetValue(id, out var c) ? c.Class : "";
        return (am.Length > 0 ? "class='" + am + "' " : "") + "data-car='" + HtmlFormat.Esc(id) + "'" + (MultiClass && bk.Length > 0 ? " data-cls='" + HtmlFormat.Esc(bk) + "'" : "");
    }

    private PageSpec BuildSummaryPage()
    {
        var b = new StringBuilder();
        var kpis = new List<(string, string, string)>();
        switch (sessionReport.Kind)
        {
            case "R":
            {
                var race = sessionReport.Race;
                if (race != null)
                {
                    // Rows are read in classification order: the first row is the winner and the
                    // second row gives the margin.
                    var winner = race.Rows.FirstOrDefault();
                    var second = race.Rows.Skip(1).FirstOrDefault();
                    // Pole is the number of the car that started from grid slot 1. It is null when
                    // no row has that slot, and the card then shows "–".
                    var pole = race.Rows.Where(x => x.Grid == 1).Select(x => x.Number).FirstOrDefault();
                    kpis.Add(("Winner", winner == null ? "–" : "#" + HtmlFormat.Esc(winner.Number), winner == null ? "" : HtmlFormat.Esc(winner.Driver)));
                    kpis.Add(("Margin", second == null ? "–" : HtmlFormat.GapOrLaps(second.Gap, second.GapLaps, false), second == null ? "" : "to #" + HtmlFormat.Esc(second.Number)));
                    kpis.Add(("Pole", pole == null ? "–" : "#" + HtmlFormat.Esc(pole), pole == null ? "" : HtmlFormat.Esc(DriverName(pole))));
                    kpis.Add(("Fastest lap", HtmlFormat.LapTime(race.Fastest?.Time), race.Fastest == null ? "" : $"#{HtmlFormat.Esc(race.Fastest.Value.Number)} · lap {race.Fastest.Value.Lap}"));
                    kpis.Add(("Safety cars", HtmlFormat.Int(race.ScPeriods), race.RedFlag ? "red flag" : ""));
                    kpis.Add(("Lead changes", HtmlFormat.Int(race.LeadChanges), $"{race.Classified} classified"));
                }
                else if (sessionReport.ScRace != null)
                {
                    var c = sessionReport.ScRace;
                    var win = c.Rows.FirstOrDefault();
                    var sec = c.Rows.Skip(1).FirstOrDefault();
                    var pole = c.Rows.Where(x => x.Grid == 1).Select(x => x.Number).FirstOrDefault();
                    kpis.Add(("Winner", win == null ? "–" : "#" + HtmlFormat.Esc(win.Number), win == null ? "" : HtmlFormat.Esc(DriverNames(win.Number))));
                    kpis.Add(("Margin", sec == null ? "–" : HtmlFormat.GapOrLaps(sec.Gap, sec.GapLaps, false), sec == null ? "" : "to #" + HtmlFormat.Esc(sec.Number)));
                    kpis.Add(("Pole", pole == null ? "–" : "#" + HtmlFormat.Esc(pole), pole == null ? "" : HtmlFormat.Esc(DriverNames(pole))));
                    kpis.Add(("Fastest lap", HtmlFormat.LapTime(c.Fastest?.Time), c.Fastest == null ? "" : $"#{HtmlFormat.Esc(c.Fastest.Value.Number)} · lap {c.Fastest.Value.Lap}"));
                    // Each safety car period is written as a lap range, so A=3 and B=5 give
                    // "L3–5". An empty list shows "none".
                    kpis.Add(("Safety cars", HtmlFormat.Int(c.ScPeriods.Count), string.Join(", ", c.ScPeriods.Select(p => $"L{p.A}–{p.B}")) is string bm && bm.Length > 0 ? bm : "none"));
                    kpis.Add(("Lead changes", HtmlFormat.Int(c.LeadChanges), $"{c.Classified} classified"));
                }
                break;
            }
            case "Q":
            case "P":
            case "S":
            {
                if (sessionReport.Kind == "S")
                {
                    var sh = sessionReport.Shootout!;
                    // Takes the smallest positive time for sector k across all drivers, or 0 when
                    // no driver has one.
                    double MinValidSector(int k) => sh.Rows.Select(r => r.Sector(k) > 0 ? r.Sector(k) : (double?)null).Min() ?? 0;
                    var pole2 = sh.Rows.FirstOrDefault();
                    kpis.Add(("Pole", HtmlFormat.LapTime(pole2?.Best), pole2 == null ? "" : "#" + HtmlFormat.Esc(pole2.Number) + " " + HtmlFormat.Esc(pole2.Driver)));
                    kpis.Add(("Second", sh.Rows.Count > 1 ? HtmlFormat.Delta(sh.Rows[1].Gap, true) : "–", sh.Rows.Count > 1 ? "#" + HtmlFormat.Esc(sh.Rows[1].Number) + " " + HtmlFormat.Esc(sh.Rows[1].Short) : ""));
                    // Adds the best sectors k=0..2. For example, 29.8 + 31.2 + 28.9 gives 89.9. A
                    // total of 0 is passed as null so the card shows no time.
                    double ideal = Enumerable.Sum(Enumerable.Range(0, 3), MinValidSector);
                    kpis.Add(("Ideal lap", HtmlFormat.LapTime(ideal > 0 ? ideal : null), "best S1+S2+S3"));
                    kpis.Add(("Drivers", HtmlFormat.Int(sh.Rows.Count), "one lap each"));
                }
                else
                {
                    // Qualifying uses its own model; practice falls back to its sector analysis.
                    // Rows without a positive best lap are left out, so "Cars timed" can be below
                    // the number entered.
                    var qs = sessionReport.Quali ?? sessionReport.Practice.Sectors;
                    var order = qs.Rows.Where(x => x.Best > 0).ToList();
                    var pole2 = order.FirstOrDefault();
                    kpis.Add((sessionReport.Kind == "Q" ? "Pole" : "Fastest", HtmlFormat.LapTime(pole2?.Best), pole2 == null ? "" : "#" + HtmlFormat.Esc(pole2.Number) + " " + HtmlFormat.Esc(pole2.Driver)));
                    kpis.Add(("Second", order.Count > 1 ? HtmlFormat.Delta(order[1].Gap, true) : "–", order.Count > 1 ? "#" + HtmlFormat.Esc(order[1].Number) + " " + HtmlFormat.Esc(order[1].Short) : ""));
                    // The subtitle gives the pole minus the ideal, so 90.500 − 90.120 gives "0.380
                    // s under the best".
                    kpis.Add(("Field ideal lap", HtmlFormat.LapTime(qs.Ideal > 0 ? qs.Ideal : null), qs.Ideal > 0 && qs.Pole > 0 ? HtmlFormat.Fixed(qs.Pole - qs.Ideal, "0.000") + " s under the best" : "best S1+S2+S3"));
                    kpis.Add(("Cars timed", HtmlFormat.Int(order.Count), $"of {qs.Rows.Count} entered"));
                    kpis.Add(("Laps", HtmlFormat.Int(qs.LapsTotal), "every lap timed"));
                }
                break;
            }
        }
        // Order on the page: the KPI cards, then the data-quality note, then the explanatory
        // paragraph. The updated stamp is escaped before it is embedded.
        b.Append(HtmlFormat.KpiRow(kpis));
        b.Append(DataQualityNote());
        b.Append("<div class='read'><b>About this report.</b> Built automatically by WeldeRex when the session was finalised, from the Natsoft timing feed as the laptop timed it (every lap, sector, loop crossing, pit passing and race-control message). " + (updatedStamp == null ? "Provisional: written at the flag, before official results and any penalties." : "Updated at " + HtmlFormat.Esc(updatedStamp) + ": Natsoft changed the session after the flag (a penalty, a corrected classification or the end-of-session points); this is the newest version.") + " Estimated (est.) and inferred (†) values are marked where they appear. Tap a car number to highlight that car in every table and chart; tap a column heading to sort.</div>");
        // Any kind other than R, Q or S is titled as practice. Facts is escaped here because it
        // contains raw names.
        return new PageSpec { Title = sessionReport.Kind == "R" ? "Race summary" : sessionReport.Kind == "Q" ? "Qualifying summary" : sessionReport.Kind == "S" ? "Shootout summary" : "Practice summary", Sub = HtmlFormat.Esc(Facts), Body = b.ToString(), Metrics = new[] { 93, 94, 98 } };
    }

    /// <summary>
    /// With no issues it shows a single confirmation, and races add a clause about pace and points.
    /// Otherwise each issue is escaped into its own list item.
    /// </summary>
    private string DataQualityNote()
    {
        var issues = sessionReport.DataQuality;
        if (issues.Count == 0)
        {
            return "<div class='dq ok'><b>Data quality.</b> No issues found: no recording gaps, every car's laps captured from its first lap" + (sessionReport.Kind == "R" ? ", lap-by-lap pace and meeting points in the feed." : ".") + "</div>";
        }
        return "<div class='dq'><b>Data quality.</b><ul>" + string.Concat(Enumerable.Select(issues, n => "<li>" + HtmlFormat.Esc(n) + "</li>")) + "</ul></div>";
    }
}

/*
 * Assembles one category's weekend report as HTML page specs. BuildPages runs the whole flow: a
 * summary page covering every session, then each included session's own pages built by
 * SessionPageBuilder under a group label, then the championship and pace-matrix pages when they
 * have data. As a side effect it merges each session builder's lap charts into LapCharts, so that
 * dictionary is filled only after BuildPages has run. Header, Status, Title and Source are
 * separate read-only views over the same WeekendModel, the missing-session names and the options.
 * The updated callback gives each session's update note to the summary and to the session
 * builders.
 */
namespace SessionReports;

using System.Text;
using WeldeRex.Reports;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;

/// <summary>One category's weekend report, built whatever stage its sessions have reached. A page of
/// every included session (practice only when the options ask for it), the team's view of each, plus
/// the two pages that are about the weekend rather than a session: the championship after it and the
/// pace matrix. The header holds the series name, the track and the weekend's dates.</summary>
internal sealed class WeekendReportBuilder(WeekendModel wk, ReportOptions options, IReadOnlyList<string> missing, Func<SessionReportModel, string?> updated) {
    /// <summary>
    /// The invariant culture keeps date parsing fixed to the yyyy-MM-dd form. It also makes the
    /// cell opacities print with a dot decimal, which the CSS rgba() value needs under any locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Empty until BuildPages runs. If two sessions produce the same chart key, the later session's
    /// entry replaces the earlier one.
    /// </summary>
    public Dictionary<string, ChartData> LapCharts { get; } = [];
    /// <summary>
    /// Practice sessions (Kind "P") are dropped unless the options ask for practice in the weekend
    /// report; every other kind always passes.
    /// </summary>
    private IEnumerable<SessionReportModel> Included => wk.Sessions.Where(IsIncluded);
    /// <summary>
    /// The last session in wk.Sessions order, or null when there are none, in which case Meeting
    /// becomes an empty string.
    /// </summary>
    private SessionReportModel? Last => wk.Sessions.LastOrDefault();
    private string Meeting => Last?.Session.Meeting.Description ?? "";
    private string Short => wk.Category.Short;
    /// <summary>
    /// Non-empty only when some sessions are missing and at least one session exists. Status falls
    /// back to "Complete" otherwise.
    /// </summary>
    public string AfterLabel => missing.Count > 0 && Last is { } last ? "after " + last.Label : "";
    /// <summary>
    /// Rebuilt on every access as the union of each session snapshot's team cars, so a car listed
    /// in several sessions appears once.
    /// </summary>
    private HashSet<string> Team {
        get {
            var t = new HashSet<string>();
            foreach (var c in wk.Sessions.SelectMany(s => s.Data.Snapshot.Team.Cars)) { t.Add(c); }
            return t;
        }
    }

    /// <summary>
    /// Example: a winning team car "7" gets class='winner team' data-car='7'. A non-winning,
    /// non-team car gets only data-car='7', because the class attribute is left out when both flags
    /// are empty.
    /// </summary>
    private string CarAttributes(string n, bool won) => (won || Team.Contains(n) ? $"class='{string.Join(' ', new[] { won ? "winner" : "", Team.Contains(n) ? "team" : "" }.Where(x => x.Length > 0))}' " : "") + $"data-car='{HtmlFormat.Esc(n)}'";
    public string Title => ReportNaming.WeekendTitle(Short);
    public IReadOnlyList<string> Header {
        get {
            // Blank scheduled dates are skipped and duplicates removed. FormatDateRange takes the
            // minimum and maximum itself, so this ordering does not change the result.
            List<string> dates = [.. wk.Sessions.Select(s => s.Session.ScheduledDate).Where(d => d.Length > 0).Distinct().Order()];
            // The series name is dropped when it equals the category's short code, and any empty
            // part is removed so the header carries no blank lines.
            string series = CategoryCatalog.SeriesName(Last?.Session.Description ?? "");
            return new[] {
                series != Short ? series : "",
                Last?.Session.Track.Name ?? "",
                FormatDateRange(dates),
            }.Where(x => x.Length > 0).ToList();
        }
    }
    public string Status => AfterLabel.Length > 0 ? AfterLabel : "Complete";
    public string Source => HtmlFormat.Esc($"{Meeting} · {Title} · Natsoft timing data · Allavel weekend report");

    /// <summary>
    /// Page order is fixed: summary, then each included session in wk.Sessions order, then the
    /// weekend-wide pages. Championship or FastLaps may return null, and OfType drops those.
    /// </summary>
    public List<PageSpec> BuildPages() {
        List<PageSpec> pages = [Summary() with { Group = "Weekend" }];
        foreach (var s in Included) {
            // The group joins the session label with the first three characters of DayTime plus
            // the builder's start. A DayTime of one or two characters would make the range slice
            // throw.
            var b = new SessionPageBuilder(s, wk, options, updated(s)); string group = string.Join(" · ", new[] { s.Label, s.DayTime is { Length: > 0 } d ? d[..3] + " " + b.Start : "" }.Where(x => x.Length > 0));
            pages.AddRange(b.BuildPages(true).Select(p => p with { Group = group }));
            foreach (var (k, v) in b.LapCharts) { LapCharts[k] = v; }
        }
        var weekend = new List<PageSpec?> { Championship(), FastLaps() };
        pages.AddRange(weekend.OfType<PageSpec>().Select(p => p with { Group = "Across the weekend" }));
        return pages;
    }

    /// <summary>
    /// Lists every session, including practice that is left out of the report's pages, and adds a
    /// placeholder row for each missing name. Pit-loss and points tables follow only when there is
    /// data for them.
    /// </summary>
    private PageSpec Summary() {
        var b = new StringBuilder("<h3>Sessions</h3><table><tr><th class='l'>When</th><th class='l'>Session</th><th class='c'>Laps</th><th class='l'>Winner / fastest</th><th>Time</th><th class='l'>Note</th></tr>");
        foreach (var s in wk.Sessions) {
            // A race with neither Race nor ScRace falls through to the practice arm. For a
            // shootout the laps column holds the row count; for practice it holds the sum of laps
            // over all rows. A session with no rows yields blanks and zero.
            var (winner, time, laps) = s.Kind switch {
                "R" when s.Race is { } r => (r.Rows.Count > 0 ? $"#{r.Rows[0].Number} {r.Rows[0].Driver}" : "", r.Fastest?.Time, r.Laps),
                "R" when s.ScRace is { } r => (r.Rows.Count > 0 ? $"#{r.Rows[0].Number} {string.Join(" / ", r.Rows[0].Drivers.Select(d => d.Name))}" : "", r.Fastest?.Time, r.Laps),
                "Q" => (s.Quali.Rows.FirstOrDefault() is { } q ? $"#{q.Number} {q.Driver}" : "", s.Quali.Pole, s.Quali.LapsTotal),
                "S" => (s.Shootout.Rows.FirstOrDefault() is { } sh ? $"#{sh.Number} {sh.Driver}" : "", s.Shootout.Rows.FirstOrDefault()?.Best, s.Shootout.Rows.Count),
                _ when s.Practice.Rows.FirstOrDefault() is { } p => ($"#{p.Number} {p.Driver}", s.Practice.Rows.FirstOrDefault()?.Best, s.Practice.Rows.Sum(x => x.Laps)),
                _ => ("", null, 0),
            };
            // Excluded practice gets a pointer to its own report. Otherwise the note is the update
            // text if the callback returns one, else the first data-quality message, else nothing.
            string? note = !(s.Kind == "P" && !options.PracticeInWeekend) ? updated(s) is { } _u ? "updated " + _u : s.DataQuality.Count > 0 ? s.DataQuality[0] : "" : "practice: in its session report";
            b.Append($"<tr><td class='l'>{HtmlFormat.Esc(s.DayTime)}</td><td class='l'>{HtmlFormat.Esc(s.Label)}</td><td class='c'>{laps}</td><td class='drv'>{HtmlFormat.Esc(winner)}</td><td>{HtmlFormat.LapTime(time)}</td><td class='l dim' style='white-space:normal;min-width:200px'>{HtmlFormat.Esc(note)}</td></tr>");
        }
        foreach (var n in missing) { b.Append($"<tr><td class='l dim'>–</td><td class='l'>{HtmlFormat.Esc(n)}</td><td class='c dim'>–</td><td class='l dim' colspan='3'>not timed by this laptop: replay its Natsoft file to add it</td></tr>"); }
        b.Append("</table>");
        // Only sessions whose pit loss has a field median get a row; the table is skipped entirely
        // when none do.
        var withPit = wk.Sessions.Where(s => s.PitLoss?.FieldMedianS is not null).ToList();
        if (withPit.Count > 0) {
            b.Append("<h3>Pit entry and exit-road loss by race</h3><table><tr><th class='l'>Race</th><th class='c'>Stops</th><th class='c'>Entry<small>s, est.</small></th><th class='c'>Exit road<small>s, est.</small></th><th class='c'>Total<small>s, est.</small></th><th class='l'>Exit road ends</th></tr>");
            foreach (var s in withPit) {
                var p = s.PitLoss!;
                // The stops count leaves out stops flagged as outliers. Each median goes through
                // FormatSeconds, so a null prints as a dash.
                b.Append($"<tr><td class='l'>{HtmlFormat.Esc(s.Label)}</td><td class='c'>{p.Stops.Count(x => !x.Outlier)}</td><td class='c'>{FormatSeconds(p.FieldEntryMedianS)}</td><td class='c'>{FormatSeconds(p.FieldExitMedianS)}</td>" +
                    $"<td class='c best'>{FormatSeconds(p.FieldMedianS)}</td><td class='l'>loop {HtmlFormat.Int(p.LoopAfterExitM)} m, {HtmlFormat.Int(p.ExitRoadM)} m past the pit exit</td></tr>");
            }
            b.Append("</table>");
        }
        // Cars on zero points are dropped. Positions and the winner flag come from the remaining
        // list's own order and are not recomputed here.
        List<RoundPointsRow> rp = [.. wk.RoundPoints.Where(p => p.Points > 0)];
        if (rp.Count > 0) {
            var rs = wk.Races.ToList();
            b.Append("<h3>Points this weekend</h3><table><tr><th class='l'>#</th><th class='l'>Car</th><th class='l'>Driver</th>" +
                string.Concat(rs.Select(r => $"<th>{HtmlFormat.Esc(r.Label)}<small>fin · pts</small></th>")) + "<th>Weekend</th></tr>");
            for (int i = 0; i < rp.Count; i++) {
                var p = rp[i];
                b.Append($"<tr {CarAttributes(p.Number, i == 0)}><td class='pos'>{i + 1}</td><td class='no'>#{HtmlFormat.Esc(p.Number)}</td><td class='drv'>{HtmlFormat.Esc(p.Driver)}</td>" +
                    string.Concat(p.Races.Select((x, k) => $"<td>{HtmlFormat.Esc(p.Finish[k] is { Length: > 0 } f ? f : "–")} · {(x is int n ? HtmlFormat.Int(n) : "–")}</td>")) + $"<td class='best'>{p.Points}</td></tr>");
            }
            b.Append("</table>");
        }
        b.Append("<div class='read'><b>About this report.</b> Rebuilt by WeldeRex each time one of this category's sessions is finalised: each session's sections as its own report has them, in running order, then the only two views that cover more than one session — the championship (Natsoft's points) and the weekend pace matrix. " + (options.PracticeInWeekend ? "" : "Practice is in each practice session's own report, not here. ") + (AfterLabel.Length > 0 ? $"This version is {HtmlFormat.Esc(AfterLabel)}; it is replaced when the next session is in. " : "") + "Tap a car number to highlight that car in every session; tap a column heading to sort.</div>");
        return new() { Title = "Weekend summary", Sub = HtmlFormat.Esc($"{wk.Sessions.Count} session{(wk.Sessions.Count == 1 ? "" : "s")} · {Meeting}"), Body = b.ToString(), Metrics = [93, 95] };
    }

    /// <summary>
    /// Strings that do not parse as yyyy-MM-dd are ignored, and no valid date gives an empty
    /// string. A single day prints in full. Days within one month print as "day–day month year". A
    /// span across months prints as "d MMM – d MMM yyyy", and only the end date carries a year.
    /// </summary>
    private static string FormatDateRange(IReadOnlyList<string> dates) {
        DateOnly[] d = [.. dates.Select(x => DateOnly.TryParseExact(x, "yyyy-MM-dd", Inv, System.Globalization.DateTimeStyles.None, out DateOnly v) ? (DateOnly?)v : null).Where(x => x.HasValue).Select(x => x!.Value)];
        if (d.Length == 0) { return ""; }
        var (a, z) = (d.Min(), d.Max());
        return a == z ? a.ToString("d MMMM yyyy", Inv) : a.Month != z.Month ? a.ToString("d MMM", Inv) + " – " + z.ToString("d MMM yyyy", Inv) : $"{a.Day}–{z.ToString("d MMMM yyyy", Inv)}";
    }

    /// <summary>
    /// Returns null only when there is neither a series table nor per-round points. With round
    /// points but no series table, it builds the fallback meeting-points page instead.
    /// </summary>
    private PageSpec? Championship() {
        var rs = wk.Races.ToList();
        if (wk.Championship.Count == 0) {
            if (wk.RoundPoints.Count == 0) { return null; }
            var a = new StringBuilder("<table><tr><th class='l'>Pos</th><th class='l'>Car</th><th class='l'>Driver</th>" + string.Concat(rs.Select(r => $"<th>{HtmlFormat.Esc(r.Label)}</th>")) + "<th>Weekend</th></tr>");
            var p = wk.RoundPoints.ToList();
            for (int i = 0; i < p.Count; i++) { a.Append($"<tr {CarAttributes(p[i].Number, i == 0)}><td class='pos'>{i + 1}</td><td class='no'>#{HtmlFormat.Esc(p[i].Number)}</td><td class='drv'>{HtmlFormat.Esc(p[i].Driver)}</td>" + string.Concat(p[i].Races.Select(x => $"<td>{(x is int n ? HtmlFormat.Int(n) : "–")}</td>")) + $"<td class='best'>{p[i].Points}</td></tr>"); }
            a.Append("</table><div class='read'><b>Reading:</b> the feed carries no series table for this category, only each car's meeting points, so this is the weekend's points table: each race's points (meeting points at its flag minus those after the previous race) and the total.</div>");
            return new() { Title = "Meeting points", Sub = "no series table in the feed · the weekend's points by race", Body = a.ToString(), Metrics = [95] };
        }
        List<ChampionshipRow> rows = [.. wk.Championship.Where(c => c.Total > 0)];
        // The adjustment column appears only if at least one row has a non-zero adjustment, and
        // its header and cells are added under the same flag.
        bool adj = rows.Any(c => c.Adjust != 0);
        var b = new StringBuilder("<table><tr><th class='l'>Pos</th><th class='c'>±</th><th class='l'>Driver</th><th class='l'>Car</th><th>Before</th>" + string.Concat(rs.Select(r => $"<th>{HtmlFormat.Esc(r.Label)}</th>")) +
            (adj ? "<th>Adj.<small>Natsoft</small></th>" : "") + "<th>Total</th><th>Gap</th></tr>");
        // The leader's total is the first row after the zero-total filter. Example: a lead of 120
        // and a total of 95 stores data-v='25' for sorting and shows "−25". A row at position 1
        // shows a dash instead.
        int lead = rows.FirstOrDefault()?.Total ?? 0;
        foreach (var c in rows) {
            // A row with no car number gets no data-car attribute, but the position-1 row still
            // gets the winner class.
            b.Append($"<tr {(c.Number.Length > 0 ? CarAttributes(c.Number, c.Pos == 1) : c.Pos == 1 ? "class='winner'" : "")}><td class='pos'>{c.Pos}</td><td class='c'>{HtmlFormat.IntOrDash(c.Move)}</td><td class='drv'>{HtmlFormat.Esc(c.Driver)}</td><td class='no'>{(c.Number.Length > 0 ? $"#{HtmlFormat.Esc(c.Number)}" : "")}</td>" +
                $"<td>{(c.Before is int fb ? HtmlFormat.Int(fb) : "–")}</td>" + string.Concat(c.Races.Select(x => "<td>" + (x is int n and not 0 ? $"+{HtmlFormat.Int(n)}" : "–") + "</td>")) + (adj ? $"<td>{(c.Adjust != 0 ? (c.Adjust > 0 ? "+" : "") + HtmlFormat.Int(c.Adjust) : "")}</td>" : "") +
                $"<td class='best'>{c.Total}</td><td data-v='{HtmlFormat.Int(lead - c.Total)}'>{(c.Pos == 1 ? "—" : "−" + HtmlFormat.Int(lead - c.Total))}</td></tr>");
        }
        b.Append("</table>");
        string exp = $"<b>Reading:</b> <i>Before</i> = championship points entering this meeting · each race column = the car's race points (Natsoft's meeting points at the flag minus those after the previous race) · {(adj ? "<i>Adj.</i> = Natsoft's own total less the points before and the race points: points penalties and corrections Natsoft applied · " : "")}<i>Total</i> = {(wk.ChampionshipOfficial ? "Natsoft's end-of-session championship table." : "provisional: Natsoft's end-of-session table has not arrived; the live total.")}";
        return new() { Title = "Championship", Sub = $"drivers' championship after {rs.LastOrDefault()?.Label ?? "the weekend"}" + (wk.ChampionshipOfficial ? "" : " · provisional"), Body = b + "<div class='read'>" + exp + "</div>", Metrics = [95, 96] };
    }

    private PageSpec? FastLaps() {
        PaceMatrix? mx = wk.Matrix;
        // Nothing is shown without a matrix, without rows, or with fewer than two session codes,
        // since one session leaves nothing to compare.
        if (mx is null || mx.Rows.Count == 0 || mx.Codes.Count < 2) { return null; }
        // The class column appears only when the rows carry more than one distinct non-empty
        // class.
        bool showClass = mx.Rows.Select(r => r.Class).Where(c => c.Length > 0).Distinct().Count() > 1;
        var b = new StringBuilder("<table><tr><th class='l'>#</th><th class='l'>Car</th><th class='l'>Driver</th>" +
            (showClass ? "<th class='c'>Class</th>" : "") + string.Concat(mx.Codes.Select(k => $"<th>{HtmlFormat.Esc(mx.Labels.GetValueOrDefault(k, k))}{(mx.QCodes.Contains(k) ? "" : " top-25%")}<small>best {HtmlFormat.LapTime(mx.Best[k])}</small></th>")) + "<th>Avg gap</th><th class='c'>Sess.</th></tr>");
        // The position advances only for ranked rows, so unranked rows show NR without using up a
        // number. Ranks follow the order of mx.Rows.
        int position = 0;
        foreach (var r in mx.Rows) {
            b.Append($"<tr {CarAttributes(r.Number, false)}><td class='pos'>{(r.Ranked ? HtmlFormat.Int(++position) : "NR")}</td><td class='no'>#{HtmlFormat.Esc(r.Number)}</td><td class='drv'>{HtmlFormat.Esc(r.Driver)}</td>" +
                (showClass ? $"<td class='c'>{HtmlFormat.ClassName(r.Class, null)}</td>" : "") +
                string.Concat(mx.Codes.Select(k => FormatCell(mx, r.Cells.GetValueOrDefault(k), k))) +
                $"<td class='best'>{(r.Ranked ? HtmlFormat.Delta(r.AvgGap, true) : "–")}</td><td class='c'>{r.SampleCount}</td></tr>");
        }
        b.Append("</table>");
        // The highlighted driver is the first ranked row in list order. If no row is ranked, the
        // hero block is left out.
        PaceMatrixRow? focus = mx.Rows.FirstOrDefault(r => r.Ranked);
        string facts = focus is null ? "" : HtmlFormat.Hero(HtmlFormat.Delta(focus.AvgGap, true), "Average gap to session best", new[] { $"<b>#{HtmlFormat.Esc(focus.Number)} {HtmlFormat.Esc(focus.Driver)}</b> · closest to the benchmark", "Cells: best lap (qualifying) or top-25 % pace (races) + gap" },
            new[] {
                HtmlFormat.Kpi("Sessions", HtmlFormat.Int(mx.Codes.Count), $"{mx.QCodes.Count} qualifying · {mx.RaceCodes.Count} race", ""),
                HtmlFormat.Kpi("Drivers ranked", HtmlFormat.Int(mx.Rows.Count(r => r.Ranked)), $"of {mx.Rows.Count} · needs {mx.Need} of {mx.Codes.Count}", ""),
                HtmlFormat.Kpi("Not ranked", HtmlFormat.Int(mx.Rows.Count(r => !r.Ranked)), "too few sessions", ""),
            });
        string read = $"<b>Reading:</b> one cell per session, each the driver's figure in that session alone and its gap to that session's best (darker = closer). <i>Avg gap</i> = mean of the driver's gaps; " +
            $"a driver needs {mx.Need} of {mx.Codes.Count} sessions to be ranked (NR = not ranked). Races without green-flag laps are left out.";
        return new() { Title = "Weekend pace matrix", Sub = "every driver, every session · qualifying best lap and race top-25 % pace · ranked by average gap", Body = facts + b + "<div class='read'>" + read + "</div>", Metrics = [52, 53] };
    }

    /// <summary>
    /// Shading is 0.42 × (1 − clamp(gap / 1.6, 0, 1)). Example: best 90.0 and lap 90.8 give a gap
    /// of 0.8, a ratio of 0.5 and an opacity of 0.21. A lap equal to the best gets 0.42, and a gap
    /// of 1.6 s or more gets 0. A value of zero or below prints a dim dash.
    /// </summary>
    internal static string FormatCell(PaceMatrix mx, double v, string k) => v <= 0 ? "<td class='dim'>–</td>" : $"<td style='background:rgba(105,50,255,{(0.42 * (1 - Math.Max(0, Math.Min(1, (v - mx.Best[k]) / 1.6)))).ToString("0.00", Inv)})'>{HtmlFormat.LapTime(v)} <small>{HtmlFormat.Delta(v - mx.Best[k], true)}</small></td>";
    private bool IsIncluded(SessionReportModel s) => s.Kind != "P" || options.PracticeInWeekend;
    /// <summary>
    /// A null prints as a dash; any other value prints with two decimals.
    /// </summary>
    internal static string FormatSeconds(double? v) => v is double x ? HtmlFormat.Fixed(x, "0.00") : "–";
}

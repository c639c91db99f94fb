/*
 * Assembles one session report and its HTML header. The constructor picks the template from the
 * session data, builds the view model, and renders each arranged section through ReportBuilder,
 * capturing commentary per section into SectionContent records. BuildStats chooses the header
 * tiles by session kind, template and whether the recording is partial, and CountLeadChanges
 * supplies the race tile that counts changes of leader. RenderHeader combines the eyebrow, title,
 * status, tiles, notes and track panel into one string. All state is set in the constructor and
 * only read afterwards.
 */
using System.Globalization;
using System.Text;
using WeldeRex.Contracts.State;
using WeldeRex.Reports;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;
using WeldeRex.Reports.Templates;
using static SessionReports.CaptureContext;

namespace SessionReports;

/// <summary>The assembled report: the caller's model and options, the analysis, the resolved template, and its
/// sections in order, with Explain turned off where the template's layout says so.</summary>
internal sealed class TemplateInput
{
    /// <summary>
    /// Invariant culture keeps dates, counts and scheduled times formatted the same on every
    /// machine locale.
    /// </summary>
    private static readonly CultureInfo _inv = CultureInfo.InvariantCulture;
    private readonly SessionReportModel _model;
    private readonly ReportOptions _options;
    /// <summary>
    /// Null means no update time is known, which makes Status read "Provisional" and StatusUpdated
    /// false.
    /// </summary>
    private readonly string? _updated;

    public TemplateInput(SessionReportModel model, WeekendModel weekend, ReportOptions options, string? updated,
        TrackMapView? map = null)
    {
        _model = model;
        _options = options;
        _updated = updated;
        // The template id is derived from the session data first, then resolved to its full
        // template info.
        Template = ReportTemplates.Get(ReportTemplates.For(model.Data));
        // Built once here; the renderer, the tiles and the header all read this same view model.
        Session = new SessionReportViewModel(model, Template.Id, map, options.Templates.ReferenceCars);
        ReportBuilder renderer = new(Session, weekend);
        // A template with no layout entry in the options gets null, so nothing is silenced and
        // Arrange receives no layout.
        ReportTemplateLayout? layout = options.Templates.Layouts.TryGetValue(Template.Id, out ReportTemplateLayout? found)
            ? found : null;
        HashSet<string> silenced = new(layout?.NoExplain ?? []);
        List<SectionContent> placed = [];
        // Sections come back in the template's order with their hidden flag; hidden sections are
        // still built and kept, only marked.
        foreach ((ReportSectionInfo info, bool hidden) in ReportTemplates.Arrange(Template, layout))
        {
            // Fixed sections are not placed in the list here.
            if (info.Fixed) continue;
            // Team-only sections are dropped when no team cars are set, which matches the header
            // note shown in that case.
            if (info.TeamOnly && Session.Team.Count is 0) continue;
            using CaptureScope capture = CaptureContext.BeginCapture(info.Code);
            CapturedSection content = CaptureContext.Current;
            // A null result means the builder produced nothing for this code, and the section is
            // left out.
            ReportSection? section = renderer.BuildReport(info.Code);
            // Explain is on only when the template has explanation text and the layout does not
            // list the code under NoExplain; empty text keeps it off even if unlisted.
            if (section is not null)
                placed.Add(new SectionContent(section, info, hidden, info.Explain.Length > 0 && !silenced.Contains(info.Code), content));
        }
        // Sections is the sole holder of the constructor's placed list.
        Sections = placed;
    }

    /// <summary>
    /// The view model shared by every header and tile member below.
    /// </summary>
    public SessionReportViewModel Session { get; }

    /// <summary>The resolved template.</summary>
    public ReportTemplateInfo Template { get; }

    /// <summary>The sections in the template's order, each with its template title and Explain switch.</summary>
    public IReadOnlyList<SectionContent> Sections { get; }

    /// <summary>
    /// Also the h1 fallback when the session description is empty.
    /// </summary>
    public string Title => ReportNaming.SessionTitle(_model.Category.Short, _model.Label);

    /// <summary>"Updated …" when an update time is given, otherwise "Provisional".</summary>
    public string Status => _updated is null ? "Provisional" : $"Updated {_updated}";

    /// <summary>Whether <see cref="Status"/> is a timestamp ("Provisional" is not).</summary>
    public bool StatusUpdated => _updated is not null;

    /// <summary>The meeting's description.</summary>
    public string Meeting => Session.Session.Meeting.Description;

    /// <summary>The template's name as shown in the header.</summary>
    public string TemplateName => Template.Title;

    /// <summary>The session's scheduled day, "Thu 9 May 2026"; empty when the feed carries no date.</summary>
    private string Day => DateOnly.TryParseExact(Session.Session.ScheduledDate, "yyyy-MM-dd", _inv, DateTimeStyles.None, out DateOnly date)
        ? date.ToString("ddd d MMM yyyy", _inv) : "";

    /// <summary>The scheduled start, "09:30"; empty when the feed carries none.</summary>
    private string Start => int.TryParse(Session.Session.ScheduledStart, NumberStyles.Integer, _inv, out int s) && s > 0
        ? $"{s / 100:00}:{s % 100:00}" : "";

    /// <summary>The track's name normalised to title case, for the run header.</summary>
    private static string TrackName(string? raw) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase((raw ?? "").ToLowerInvariant());

    /// <summary>The six header tiles, chosen by session kind.</summary>
    public IReadOnlyList<(string Value, string Label)> BuildStats()
    {
        // Encodes the display name so names are safe to append raw into tile HTML.
        string Nm(string n) => ChartHtml.HtmlEncode(Session.DisplayName(n));

        IReadOnlyList<string> order = Session.Order;
        // No classified order means no tiles, and the header's tile row is left empty.
        if (order.Count is 0) return [];
        string kind = Session.Kind;
        // Kind "S": pole is the first car in order with a best lap; the gap tile subtracts pole
        // from the second car's best, e.g. 92.812 − 92.345 gives "+0.467".
        if (kind is "S")
        {
            List<string> classified = order.Where(n => Session.BestLapTime(n) is not null).ToList();
            if (classified.Count is 0) return [];
            // The null-forgiving access holds because classified keeps only cars with a best lap.
            double pole = Session.BestLapTime(classified[0])!.Value;
            return
            [
                ("#" + ChartHtml.HtmlEncode(classified[0]), Nm(classified[0]) + " · pole"),
                (ChartHtml.FormatLapTime(pole), "pole time"),
                (classified.Count > 1 ? "+" + ChartHtml.FormatNumber(Session.BestLapTime(classified[1])!.Value - pole, "0.000") : "–", classified.Count > 1 ? "to #" + ChartHtml.HtmlEncode(classified[1]) : "one car"),
                (classified.Count.ToString(_inv), "cars"),
                ("1", "lap each"),
                (Session.Red.Count > 0 ? "Red flag" : "Green", Session.Red.Count > 0 ? $"{Session.Red.Count} stoppage{(Session.Red.Count == 1 ? "" : "s")}" : "no stoppages"),
            ];
        }
        else if (kind is "P" or "Q")
        {
            // Practice and qualifying: the fastest car is the first timed car in order, and the
            // lap total sums valid laps over every car, not only the timed ones.
            List<string> timed = order.Where(n => Session.BestLapTime(n) is not null).ToList();
            if (timed.Count is 0) return [];
            string fast = timed[0];
            int total = Session.Cars.Keys.Sum(n => Session.ValidLaps(n).Count());
            return
            [
                ("#" + ChartHtml.HtmlEncode(fast), Nm(fast) + " · fastest"),
                (ChartHtml.FormatLapTime(Session.BestLapTime(fast)), $"best lap · L{Session.BestLapNumber(fast)}"),
                (timed.Count > 1 ? "+" + ChartHtml.FormatNumber(Session.BestLapTime(timed[1])!.Value - Session.BestLapTime(fast)!.Value, "0.000") : "–", timed.Count > 1 ? "to #" + ChartHtml.HtmlEncode(timed[1]) + " " + Nm(timed[1]) : "one car"),
                (Session.Cars.Count.ToString(_inv), "cars"),
                (total.ToString(_inv), "timed laps"),
                (Session.Red.Count > 0 ? "Red flag" : "Green", Session.Red.Count > 0 ? $"{Session.Red.Count} stoppage{(Session.Red.Count == 1 ? "" : "s")}" : "no stoppages"),
            ];
        }
        // Fastest lap over all cars; equal times fall back to ordinal car-number order, so "12"
        // comes before "7" and the pick is stable.
        string? fastest = Session.Cars.Keys.Where(n => Session.BestLapTime(n) is not null)
                            .OrderBy(n => Session.BestLapTime(n)).ThenBy(n => n, StringComparer.Ordinal).FirstOrDefault();
        int stops = Session.Cars.Values.Sum(c => c.PitStops);
        // The runner-up is the second car in classified order, or null when only one car is
        // present.
        CarView? second = order.Count > 1 ? Session.Cars[order[1]] : null;
        // A lapped runner-up shows laps, e.g. 2 gives "2 laps"; otherwise the time gap, e.g.
        // 3.4567 gives "3.457"; with neither value the tile shows a dash.
        string margin = second is null ? "–"
            : second.GapLeadLaps is > 0 ? $"{second.GapLeadLaps} lap{(second.GapLeadLaps > 1 ? "s" : "")}"
            : second.GapLead is { } g ? ChartHtml.FormatNumber(g, "0.000") : "–";
        // Template "RP" adds pole (the first car with grid 1) and lead changes; when partial, its
        // labels read "at lap N" instead of winner and margin.
        if (Template.Id is "RP") return
        [
            Session.Partial ? ("#" + ChartHtml.HtmlEncode(order[0]), $"{Nm(order[0])} · leading at lap {Session.LastLap}") : ("#" + ChartHtml.HtmlEncode(order[0]), Nm(order[0]) + " · winner" + (Session.Cars[order[0]].Grid > 0 ? $" from grid {Session.Cars[order[0]].Grid}" : "")),
            (margin, Session.Partial ? (order.Count > 1 ? $"gap to #{ChartHtml.HtmlEncode(order[1])} at lap {Session.LastLap}" : "gap") : (order.Count > 1 ? "winning margin to #" + ChartHtml.HtmlEncode(order[1]) : "winning margin")),
            Session.Cars.Keys.FirstOrDefault(n => Session.Cars[n].Grid is 1) is { } polar ? ("#" + ChartHtml.HtmlEncode(polar), Nm(polar) + " · pole") : ("–", "pole"),
            fastest is null ? ("–", "fastest lap") : (ChartHtml.FormatLapTime(Session.BestLapTime(fastest)), "fastest lap · #" + ChartHtml.HtmlEncode(fastest) + " " + Nm(fastest)),
            ($"{Session.SafetyCarRanges.Count} SC", Session.SafetyCarRanges.Count == 1 ? "safety car period" : "safety car periods"),
            (CountLeadChanges().ToString(_inv), Session.Partial ? $"lead changes to lap {Session.LastLap}" : CountLeadChanges() == 1 ? "lead change" : "lead changes"),
        ];
        // Other partial races show the leader at the last recorded lap and progress as "LastLap /
        // LengthLaps".
        if (Session.Partial) return
        [
            ("#" + ChartHtml.HtmlEncode(order[0]), $"{Nm(order[0])} · leading at lap {Session.LastLap}"),
            (margin, order.Count > 1 ? $"gap to #{ChartHtml.HtmlEncode(order[1])} at lap {Session.LastLap}" : "gap"),
            (fastest is null ? ("–", "fastest lap") : (ChartHtml.FormatLapTime(Session.BestLapTime(fastest)), "fastest lap · #" + ChartHtml.HtmlEncode(fastest))),
            ($"{Session.LastLap} / {Session.Session.LengthLaps}", "laps in the recording"),
            ($"{Session.SafetyCarRanges.Count} SC", "safety car periods"), (stops.ToString(_inv), "pit stops so far"),
        ];
        // Completed race: the winner's grid is mentioned only when it is positive, and the lap
        // tile uses the winner's completed laps.
        CarView w = Session.Cars[order[0]];
        return
        [
            ("#" + ChartHtml.HtmlEncode(order[0]), Nm(order[0]) + " · winner" + (w.Grid > 0 ? $" from grid {w.Grid}" : "")),
            (margin, order.Count > 1 ? "winning margin to #" + ChartHtml.HtmlEncode(order[1]) : "winning margin"),
            (fastest is null ? ("–", "fastest lap") : (ChartHtml.FormatLapTime(Session.BestLapTime(fastest)), "fastest lap · #" + ChartHtml.HtmlEncode(fastest))),
            (w.LapsDone.ToString(_inv), "laps"), ($"{Session.SafetyCarRanges.Count} SC", "safety car periods"), (stops.ToString(_inv), "pit stops"),
        ];
    }

    /// <summary>Lead changes over the recording: how often the car in position 1 changes from one lap to the
    /// next.</summary>
    public int CountLeadChanges()
    {
        // Keyed by lap so the leaders are read in lap order; TryAdd keeps the first car found in
        // P1 when two records claim the same lap.
        SortedDictionary<int, string> sd = new();
        foreach ((string car, IReadOnlyList<LapRecord> laps) in Session.Laps)
            foreach (LapRecord l in laps.Where(l => l.Pos is 1))
                sd.TryAdd(l.Lap, car);
        int n = 0; string? prev = null;
        // Each change from one leader to the next counts, e.g. leaders A, A, B, A give 2; laps
        // with no P1 record are skipped rather than breaking the run.
        foreach (string? c in sd.Values) { if (prev is not null && c != prev) n++; prev = c; }
        return n;
    }

    // The run header: who ran, where and when, the tiles, and the track panel.

    public string RenderHeader(bool trial)
    {
        // The trial flag only adds a badge beside the status.
        SessionReportViewModel s = Session;
        TrackView t = s.Session.Track;
        // Empty parts are dropped, so with no date the eyebrow reads "meeting · track · start".
        string eyebrow = string.Join(" · ", new[] { Meeting, TrackName(t.Name), Day, Start }
            .Where(x => x.Length > 0));

        // Strips a leading year prefix from the description; if nothing remains, the h1 uses
        // Title.
        string title = s.Session.Description.Replace("2026 ", "", StringComparison.Ordinal);
        // The team line carries its own markup and is appended unencoded, while its car numbers
        // and names are encoded inside it.
        string teamLine = s.Team.Count > 0
            ? "Team cars: " + string.Join(", ", s.Team.Select(n => $"<b style='color:{s.TeamColour(n)}'>#{ChartHtml.HtmlEncode(n)}</b> {ChartHtml.HtmlEncode(s.DisplayName(n))}")) + "."
            : "No team cars are set (Setup): the full template without the team-only sections.";
        string partialLine = s.Partial
            ? $" <b class='partial'>Recording stops at lap {s.LastLap} of {s.Session.LengthLaps}</b>, so positions, gaps and stints are as they stood at lap {s.LastLap}."
            : "";
        string twoDriverLine = s.Multi
            ? " Two drivers share each car: names show as both surnames, and the Drivers band compares them."
            : "";

        // The header has two blocks: the text column "hl" and the map and track panel "hm".
        StringBuilder h = new("<header class='hdr'><div class='hl'>");
        h.Append("<div class='eyebrow'>").Append(ChartHtml.HtmlEncode(eyebrow)).Append("</div>");
        h.Append("<h1>").Append(ChartHtml.HtmlEncode(title.Length > 0 ? title : Title)).Append("</h1>");
        h.Append("<div class='hmeta'><span class='tplname'>Template: ").Append(ChartHtml.HtmlEncode(TemplateName)).Append("</span>");
        h.Append("<span class='stc").Append(StatusUpdated ? " upd" : "").Append("'>").Append(ChartHtml.HtmlEncode(Status)).Append("</span>");
        if (trial) h.Append("<span class='stc trial' data-trial='1' title='")
            .Append("TRIAL: made with a WeldeRex trial licence").Append("'>Trial</span>");
        h.Append("</div>");
        h.Append("<div class='tiles'>");
        // Values and labels go in as they are, because BuildStats has already encoded the car
        // numbers and names.
        foreach ((string value, string label) in BuildStats())
            h.Append("<div><b>").Append(value).Append("</b><span>").Append(label).Append("</span></div>");
        h.Append("</div>");
        h.Append("<p class='note'>").Append(teamLine).Append(partialLine).Append(twoDriverLine).Append("</p></div>");

        // Bounds must hold at least Nseg + 1 edges; segment k spans b[k] to b[k + 1], e.g. 0 and
        // 350 give "MS1: 0–350 m (350 m)".
        IReadOnlyList<double> b = s.Bounds;
        IEnumerable<string> segs = Enumerable.Range(0, s.Nseg).Select(k => $"{s.TimingModeName}{k + 1}: {ChartHtml.FormatNumber(b[k], "0")}–{ChartHtml.FormatNumber(b[k + 1], "0")} m ({ChartHtml.FormatNumber(b[k + 1] - b[k], "0")} m)");
        // With splits 8 and 16 over 24 micro-sectors this reads "S1 = MS1–8 · S2 = MS9–16 · S3 =
        // MS17–24".
        string segNote = s.TimingModeName == "MS" ? $"S1 = MS1–{s.FirstSplit} · S2 = MS{s.FirstSplit + 1}–{s.SecondSplit} · S3 = MS{s.SecondSplit + 1}–{s.Nseg}"
            : "No micro-sector splits are sent in this session, so the three sectors stand in for micro-sectors";
        string direction = TrackMapSvg.GetMapDirection(s);
        List<string> ioDetail = [];
        // The pit lane, limit and entry details are collected first so the speed-trap line appears
        // only if at least one is known.
        if (ReportBuilder.PitLaneEntry(s) is { } le) ioDetail.Add("pit lane " + ChartHtml.FormatNumber(le, "0") + " m");
        (double? limit, string limSrc) = ReportBuilder.PitLimit(s);
        // The limit is marked "(measured)" only when its source reports it as measured.
        if (limit is { } lim) ioDetail.Add("limit " + ChartHtml.FormatNumber(lim, "0") + " km/h" + (limSrc is "measured" ? " (measured)" : ""));
        if (t.PitEntryFromMain is { } pl) ioDetail.Add($"pit entry {pl} m" + (t.PitExitFromMain is { } px ? $", exit {px} m from the line" : " from the line"));
        h.Append("<div class='hm'>");
        // The map is appended only when rendering returns a non-empty string.
        if (TrackMapSvg.RenderMap(s, null, null, null, 420d, 300d, null) is { Length: > 0 } hmap) h.Append(hmap);
        // The track length is converted from metres to kilometres with three decimals, e.g. 5412
        // becomes "5.412 km".
        h.Append("<div class='trk'><b>").Append(ChartHtml.HtmlEncode(TrackName(t.Name))).Append("</b> · ").Append(ChartHtml.FormatNumber(s.TrackLength / 1000d, "0.000")).Append(" km");
        if (direction.Length > 0) h.Append(" · ").Append(ChartHtml.HtmlEncode(direction));
        h.Append(" · ").Append(s.Nseg).Append(s.TimingModeName == "MS" ? " micro-sectors" : " sectors (no micro splits sent)")
            .Append("<br>").Append(segNote).Append("<br>").Append(string.Join(" · ", segs));
        if (ioDetail.Count > 0) h.Append("<br>Speed trap on the main straight · ").Append(string.Join(" · ", ioDetail));
        // The lap record line appears only when the record time is positive.
        if (t.LapRecord.Time > 0d) h.Append("<br>Lap record ").Append(ChartHtml.FormatLapTime(t.LapRecord.Time))
            .Append(' ').Append(ChartHtml.HtmlEncode(SessionReportViewModel.AbbreviateName(SessionData.Name(t.LapRecord.Driver))));
        h.Append("</div></div></header>");
        return h.ToString();
    }
}

/// <summary>One section, in the place its template gave it.</summary>
/// <param name="Sec">The section's generated block.</param>
/// <param name="Info">Its template title, summary and Explain text.</param>
/// <param name="Hidden">Whether the template's layout hides the section.</param>
/// <param name="Explain">Show the section's explanation beside it.</param>
/// <param name="Content">The commentary captured while the section was built.</param>
internal sealed record SectionContent(ReportSection Sec, ReportSectionInfo Info, bool Hidden, bool Explain, CapturedSection? Content = null);

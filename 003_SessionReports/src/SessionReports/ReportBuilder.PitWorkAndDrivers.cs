/*
 * Turns the session's pit stops and lap records into three report sections: a per-driver pit-work
 * table with a per-stop list, a pit-stop timeline chart, and a chart of which driver drove each
 * lap. The pit-work table ranks each (car, driver) pair by summed entry and exit-road losses. Both
 * charts are SVG strings built row by row in session order. Each chart is also registered with
 * CaptureContext. The two-driver list from GetCarDrivers decides both the Main/Co role column and
 * the lap colours.
 */
using System.Text;
using WeldeRex.Contracts.State;

namespace SessionReports;

internal sealed partial class ReportBuilder
{
    /// <summary>
    /// Returns null when no car has a green-flag stop. Otherwise every such stop is split between
    /// two drivers: the in-lap driver is credited with the in-lap and entry losses, and the out-lap
    /// driver with the out-lap and exit-road losses.
    /// </summary>
    private ReportSection BuildPitWorkReport()
    {
        // (car, driver) → (in-lap losses, entry losses, out-lap losses, exit-road losses)
        Dictionary<(string, string), (List<double>, List<double>, List<double>, List<double>)> lapsByPair = new();
        List<(double, ReportRow)> stops = [];                            // TOD, row
        // With team cars defined, the per-stop list shows only team and reference cars; otherwise
        // every car. Buckets and rankings still cover the whole field.
        List<string> shown = session.Team.Count > 0 ? [.. session.Team, .. session.Reference] : session.Order.ToList();
        foreach (string no in session.Order)
            foreach (PitStop p in Stops[no].Where(e => !e.SafetyCarPeriod))
            {
                // Each loss is measured against the pace of the driver who drove that lap, so in
                // and out laps use different drivers' paces after a change.
                double? entry = DriverPace(no, p.DriverIn);
                double? exit = DriverPace(no, p.DriverOut);
                double? itLoss = InLapLossFor(no, p, entry);
                double? otLoss = OutLapLossFor(no, p, exit);
                (List<double> s0, List<double> el, _, _) = GetOrAddSectorBuckets(no, p.DriverIn);
                (_, _, List<double> dOt, List<double> dXl) = GetOrAddSectorBuckets(no, p.DriverOut);
                if (itLoss is { } il) s0.Add(il);
                if (p.EntryLoss is { } e1) el.Add(e1);
                if (otLoss is { } ol) dOt.Add(ol);
                if (p.ExitLoss is { } x1) dXl.Add(x1);
                if (shown.Contains(no))
                    stops.Add((p.TimeOfDay, CreateRow(session, no, [
                        CarLabel(no),
                        ChartHtml.HtmlEncode(SessionReportViewModel.AbbreviateName(session.DriverDisplayName(no, p.DriverIn))),
                        p.DriverOut != p.DriverIn ? ChartHtml.HtmlEncode(SessionReportViewModel.AbbreviateName(session.DriverDisplayName(no, p.DriverOut))) : "same",
                        new ReportCell("L" + p.Lap, "", "", p.Lap),
                        MakeCell(itLoss, false, false, ""), MakeCell(p.EntryLoss, false, false, ""), MakeCell(p.Lane, false, false, ""),
                        MakeCell(p.ExitLoss, false, false, ""), MakeCell(otLoss, false, false, "")])));
            }
        // Every counted stop creates buckets even when all its losses are null, so this is null
        // only when there are no green-flag stops.
        if (lapsByPair.Count == 0) return null;

        // Pairs are ordered by average entry loss plus average exit-road loss, ascending. For
        // example, 2.0 s + 1.5 s gives 3.5. Pairs missing either list go last, then more in and
        // out laps come first, then car number decides.
        List<(string, string, (List<double>, List<double>, List<double>, List<double>), double?)> drvs =
            [.. lapsByPair.Select(static kv => (kv.Key.Item1, kv.Key.Item2, kv.Value,
                    kv.Value.Item2.Count > 0 && kv.Value.Item4.Count > 0 ? kv.Value.Item2.Average() + kv.Value.Item4.Average() : (double?)null))
                .OrderBy(static x => x.Item4 ?? double.MaxValue)
                .ThenBy(static x => -(x.Value.Item1.Count + x.Value.Item3.Count))
                .ThenBy(static x => x.Item1, StringComparer.Ordinal)];
        List<ReportRow> trows = [];
        // Only pairs with a total get a rank. Because they sort first, ranks run 1..n with no
        // gaps.
        int rank = 0;
        foreach ((string no, string drv, (List<double> s0, List<double> el, List<double> ot, List<double> xl), double? pct) in drvs)
        {
            // A driver outside the first two known drivers, or not found, gets "–".
            string role = GetCarDrivers(no).IndexOf(drv) switch { 0 => "Main", 1 => "Co", _ => "–" };
            trows.Add(CreateRow(session, no, [
                pct is { } ? ++rank : "–", CarLabel(no),
                ChartHtml.HtmlEncode(SessionReportViewModel.AbbreviateName(session.DriverDisplayName(no, drv))),
                session.Multi ? role : "",
                s0.Count + ot.Count == 0 ? "–" : s0.Count,
                AverageCell(s0), AverageCell(el),
                ot.Count,
                AverageCell(ot), AverageCell(xl),
                pct is { } v ? new ReportCell(ChartHtml.FormatNumber(v, "0.0"), "", "", v) : "–"]));
        }
        string tb = ChartHtml.RenderTableColumns(
            ["Rank", "Car", "Driver", session.Multi ? "Main/Co" : "", "In laps", "In-lap loss<small>s, avg</small>",
             "Entry loss<small>s, est.</small>", "Out laps", "Out-lap loss<small>s, avg</small>", "Exit-road loss<small>s, est.</small>",
             "Entry + exit<small>s, est.</small>"],
            trows, 3, "", (10, "asc"), -1, -1, 1);

        if (stops.Count > 0)
        {
            // Set before the second table is rendered, so that table gets this capture title.
            CaptureContext.SetNextTitle("Every stop");
            tb += "<h3 class='h3'>Every green-flag stop" + (session.Team.Count > 0 ? ", our cars" + (session.Reference.Count > 0 ? " and the reference cars" : "") : "") + "</h3>" +
                ChartHtml.RenderTableColumns(["Car", "In-lap driver", "Out-lap driver", "Lap", "In-lap loss", "Entry loss<small>est.</small>", "Pit lane", "Exit-road loss<small>est.</small>", "Out-lap loss"],
                    stops.OrderBy(static x => x.Item1).Select(static x => x.Item2), 3, "", null, -1, -1, 1);
        }

        (string f, string d, (List<double>, List<double>, List<double>, List<double>) l, double? b) first = drvs.FirstOrDefault(x => x.Item4 != null);
        // Since drvs is sorted ascending with null totals last, the first non-null total is the
        // lowest. If there is none, f stays null and the summary line is empty.
        string meth = first.f != null
            ? $"Best on the pit roads: {ChartHtml.HtmlEncode(SessionReportViewModel.AbbreviateName(session.DriverDisplayName(first.f, first.d)))} (#{ChartHtml.HtmlEncode(first.f)}), {ChartHtml.FormatNumber(first.b!.Value, "0.0")} s entry + exit-road loss a stop."
            : "";
        return new ReportSection("E2", "Pit work by driver",
            "green-flag stops · in-lap loss = control line to the pit entry line, out-lap loss = pit exit line to the control line, each against the driver's own race pace (fastest 70 %) over that distance · entry and exit-road loss measured from the timing loops · the in-lap driver owns the in lap and the entry, the out-lap driver the out lap and the exit road · grey = fewer than 3 stops",
            tb, meth) { Long = true };

        (List<double>, List<double>, List<double>, List<double>) GetOrAddSectorBuckets(string car, string driver)
        {
            // Creates the four empty lists on first use of a pair, so later stops for the same
            // pair add to the same lists.
            if (!lapsByPair.TryGetValue((car, driver), out (List<double>, List<double>, List<double>, List<double>) buckets))
                lapsByPair[(car, driver)] = buckets = (new(), new(), new(), new());
            return buckets;
        }
    }

    private ReportSection BuildPitTimelineReport()
    {
        // Unlike the pit-work report, this chart keeps safety-car stops and flags them in each
        // tooltip.
        if (session.Cars.Keys.All(e => Stops[e].Count == 0)) return null;
        // The axis end is chosen in order: recorded end, then last seen time, then the latest stop
        // plus 300 s.
        double end = session.Session.EndedTod > 0 ? session.Session.EndedTod : session.Session.LastTod > 0 ? session.Session.LastTod
            : Stops.Values.SelectMany(x => x).Max(x => x.TimeOfDay) + 300;    // no runtime evidence of end: a fallback axis for display
        // The 60 s floor keeps ScaleToChart from dividing by zero or stretching a very short axis.
        double tmax = Math.Max(60, end - session.SessionStartTod);
        // Each car takes a 13-unit row, plus 22 units for the tick labels.
        double H = session.Order.Count * 13 + 22;
        StringBuilder s = new();
        // Safety-car bands span every car row. The height stops above the tick labels, and the
        // width is at least 1 unit so short periods stay visible.
        foreach ((double a, double b) in session.SafetyCarRanges)
            s.Append($"<rect x='{(ChartHtml.FormatCoordinate(ScaleToChart(a - session.SessionStartTod)))}' y='0' width='{ChartHtml.FormatCoordinate(Math.Max(1, ScaleToChart(b - session.SessionStartTod) - ScaleToChart(a - session.SessionStartTod)))}' height='{ChartHtml.FormatCoordinate(H - 18)}' fill='#f3d36b' opacity='.55'/>");
        for (int r = 0; r < session.Order.Count; r++)
        {
            string no = session.Order[r];
            double y = 2 + r * 13;
            // Team and reference cars get the label class "lb". Cars without a position show "–".
            s.Append($"<g data-car='{ChartHtml.HtmlEncode(no)}'><text x='4' y='{(ChartHtml.FormatCoordinate(y + 9))}' class='{(session.IsTeamOrReference(no) ? "lb" : "ax")}'>{(session.Cars[no].Pos > 0 ? session.Cars[no].Pos.ToString(culture) : "–")}. #{ChartHtml.HtmlEncode(no)}</text><line x1='{(ChartHtml.FormatCoordinate(70))}' x2='{(ChartHtml.FormatCoordinate(750))}' y1='{(ChartHtml.FormatCoordinate(y + 5))}' y2='{(ChartHtml.FormatCoordinate(y + 5))}' stroke='#ece9f2'/>");
            // The width is the pit-lane time on the time scale, with a floor of 3. For example, a
            // 36 s lane on a 3600 s axis gives 36/3600×680 = 6.8.
            foreach (PitStop p in Stops[no])
                s.Append($"<rect class='cc' x='{(ChartHtml.FormatCoordinate(ScaleToChart(p.TimeOfDay - session.SessionStartTod)))}' y='{(ChartHtml.FormatCoordinate(y))}' width='{(ChartHtml.FormatCoordinate(Math.Max(3, ScaleToChart(p.TimeOfDay - session.SessionStartTod + p.Lane) - ScaleToChart(p.TimeOfDay - session.SessionStartTod))))}' height='{(ChartHtml.FormatCoordinate(10))}' fill='{(session.IsTeamOrReference(no) ? session.ColourFor(no) : "#55607a")}'><title>#{ChartHtml.HtmlEncode(no)} lap {p.Lap}, pit lane {ChartHtml.FormatNumber(p.Lane, "0.0")} s{(p.SafetyCarPeriod ? ", safety car" : "")}</title></rect>");
            s.Append("</g>");
        }
        // Eleven ticks split the axis into tenths, labelled in min:s from the start.
        for (int k = 0; k <= 10; k++)
            s.Append($"<text x='{(ChartHtml.FormatCoordinate(ScaleToChart(tmax * k / 10)))}' y='{(ChartHtml.FormatCoordinate(H - 4))}' text-anchor='middle' class='ax'>{(ChartHtml.FormatMinutesSeconds(tmax * k / 10))}</text>");
        string svg = ChartHtml.RenderSvgFrame(760, H, s.ToString(), "ch");
        CaptureContext.AddImage("Pit stop timeline", svg, 760, H);
        return new ReportSection("E9", "Pit stop timeline", "every stop against the race clock (min:s from the start), cars in finishing order · safety car shaded",
            svg + "<div class='lg'><span><i style='background:#f3d36b'></i>safety car</span><span><i style='background:#55607a'></i>a stop (width = pit lane time)</span></div>", "");

        // Maps seconds from the start onto x 70..750. For example, 1800 s of 3600 s gives 70 +
        // 0.5×680 = 410.
        double ScaleToChart(double t) => 70 + t / tmax * 680;
    }

    /// <summary>
    /// Roster drivers come first, each by Id, or by Name when Id is empty. Drivers seen only in
    /// laps are appended in lap order. Only the first two are kept, so lap-only drivers appear only
    /// when the roster has fewer than two.
    /// </summary>
    private List<string> GetCarDrivers(string no)
    {
        List<string> list = [.. session.Cars[no].Drivers.Select(e => e.Id.Length > 0 ? e.Id : e.Name)];
        foreach (LapRecord l in session.Laps[no])
            if (l.Driver.Length > 0 && !list.Contains(l.Driver)) list.Add(l.Driver);
        return [.. list.Take(2)];
    }
    /// <summary>
    /// Needs two known drivers and at least two distinct non-empty driver ids across the car's
    /// laps.
    /// </summary>
    private bool HasMultipleDrivers(string no) => GetCarDrivers(no).Count >= 2 &&
        session.Laps[no].Select(static l => l.Driver).Where(static d => d.Length > 0).Distinct().Count() >= 2;
    private ReportSection BuildWhoDroveWhenReport()
    {
        if (!session.Multi) return null;
        int mx = session.MaxLap;
        // Each lap gets an equal slot in the 684-wide plot. For example, MaxLap 120 gives 5.7, and
        // lap 10 starts at 70 + 9×5.7 = 121.3.
        double lw = 684 / (double)mx, H = session.Order.Count * 13 + 22;
        string[] col = ["#3d3a52", "#b3add0"];
        StringBuilder s = new();
        for (int i = 0; i < session.Order.Count; i++)
        {
            string no = session.Order[i];
            double y = 2 + i * 13;
            List<string> do_ = GetCarDrivers(no);
            // The label class and the 4-wide colour strip at x 64 depend on team membership only,
            // not on reference status.
            s.Append($"<g data-car='{ChartHtml.HtmlEncode(no)}'><text x='4' y='{(ChartHtml.FormatCoordinate(y + 9))}' class='{(session.IsTeamMember(no) ? "lb" : "ax")}'>{(session.Cars[no].Pos > 0 ? session.Cars[no].Pos.ToString(culture) : "–")}. #{ChartHtml.HtmlEncode(no)}</text><rect class='cc fs' x='{(ChartHtml.FormatCoordinate(64))}' y='{(ChartHtml.FormatCoordinate(y))}' width='4' height='{(ChartHtml.FormatCoordinate(11))}' fill='{(session.IsTeamMember(no) ? session.TeamColour(no) : "none")}'/>");
            foreach (LapRecord l in session.Laps[no])
            {
                // A lap driver not in the two-driver list gives -1, which the clamp turns into the
                // main-driver colour.
                int j = Math.Max(0, do_.IndexOf(l.Driver));
                s.Append($"<rect x='{(ChartHtml.FormatCoordinate(70 + (l.Lap - 1) * lw))}' y='{(ChartHtml.FormatCoordinate(y))}' width='{(ChartHtml.FormatCoordinate(Math.Max(1, lw - 0.6)))}' height='{(ChartHtml.FormatCoordinate(11))}' fill='{col[Math.Min(j, 1)]}'/>");
                // The in-lap marker is centred in the lap slot: offset 0.3 of the slot, width 0.4.
                if (l.InLap) s.Append($"<rect x='{(ChartHtml.FormatCoordinate(70 + (l.Lap - 1) * lw + lw * 0.3))}' y='{(ChartHtml.FormatCoordinate(y + 3))}' width='{(ChartHtml.FormatCoordinate(Math.Max(1, lw * 0.4)))}' height='{(ChartHtml.FormatCoordinate(5))}' fill='#f3d36b'/>");
            }
            s.Append("</g>");
        }
        for (int k = 0; k <= 10; k++)
        {
            // Ticks fall on tenths of the lap count, with banker's rounding and a minimum of lap
            // 1. For example, with 25 laps, 2.5 becomes 2 and 7.5 becomes 8. Each label sits at
            // the centre of its lap.
            int lp = Math.Max(1, (int)Math.Round(mx * k / 10.0, MidpointRounding.ToEven));
            s.Append($"<text x='{(ChartHtml.FormatCoordinate(70 + (lp - 0.5) * lw))}' y='{(ChartHtml.FormatCoordinate(H - 4))}' text-anchor='middle' class='ax'>{lp}</text>");
        }
        string svg = ChartHtml.RenderSvgFrame(760, H, s.ToString(), "ch");
        CaptureContext.AddImage("Who drove when", svg, 760, H);
        string lg = "<div class='lg'><span><i style='background:#3d3a52'></i>main driver</span><span><i style='background:#b3add0'></i>co-driver</span><span><i style='background:#f3d36b'></i>in lap (pit stop)</span></div>";
        return new ReportSection("F1", "Who drove when", "every lap coloured by the driver in the car, in race order · yellow mark = in lap", svg + lg, "");
    }
}

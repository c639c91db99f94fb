/*
 * Builds the pit-stop section of the session report as one table, or returns nothing when no car
 * has stops. Cars with stops are ordered by pit-lane time, and each gets a row of summary cells
 * followed by an in-lap, pit-lane and out-lap cell for every stop. Shorter rows are padded to the
 * car with the most stops, and a closing row holds field medians. Column headers, a legend and a
 * note naming the quickest car and the team's stop-cost gaps complete the section. Everything is
 * read from the shared session and the Stops lookup, keyed by car id; the driver-pace helper only
 * reads session lap data.
 */
using Spreadsheet;

namespace SessionReports;

internal sealed partial class ReportBuilder
{
    /// <summary>
    /// The pit pane as a table. A pit stop has three slices: the lap in (control line to the pit
    /// entry line), the pit lane itself (entry line to exit line, the stop included), and the lap out
    /// (exit line to the control line). Italic: the field's median loss stood in. An under-SC stop
    /// is shaded, because a stop under the safety car costs much less.
    ///
    /// Ordered by total pit-lane time ascending, the fastest first.
    /// </summary>
    private ReportSection? BuildReport()
    {
        // Ties on pit-lane time fall back to ordinal car id, so the row order is stable between
        // runs.
        var order = session.Order.Where(HasStops).OrderBy(so => SumLanes(so)).ThenBy(so => so, StringComparer.Ordinal).ToList();
        if (order.Count == 0) return null;
        // The widest car fixes how many stop triplets every row and the header carry.
        var max = order.Max(so => CountStops(so));

        var rows = new List<ReportRow>();
        var green = new List<double>();
        var totals = order.Select(so => LaneTotal(so)).ToList();
        var due = order.Select(so => AverageLane(so)).Order().ToList();
        var lo = due[0];
        // The colour scale for the per-stop average runs from the lowest average to at most the
        // median plus 15 s, so one very slow car cannot stretch it. With averages 25, 26 and 60,
        // the median is 26 and hi is min(60, 41) = 41, so a car averaging 33 is shaded at
        // Interp(8, 16).
        var hi = Math.Min(due[^1], Stats.Median(due) + 15);
        foreach (var so in order)
        {
            var ss = Stops[so];
            var tot = ss.Sum(t => t.Lane);
            var gs = ss.Where(t => !t.SafetyCarPeriod).ToList();
            // A total cost is shown only when every stop was green. Summing nullable costs skips
            // nulls, so a stop without a cost adds nothing rather than voiding the total.
            double? leanTotal = gs.Count == ss.Count ? gs.Sum(t => t.Cost) : null;
            // Collects the cost of every stop that has one, safety-car stops included, for the
            // field median below.
            green.AddRange(ss.Where(t => t.Cost.HasValue).Select(t => t.Cost!.Value));
            var lo70 = ss.Min(t => t.Lane);
            var hi70 = ss.Max(t => t.Lane);
            var cells = new List<ReportCell>
            {
                HashedCarId(so),
                DriverName(so),
                session.Cars[so].Pos > 0 ? (ReportCell)session.Cars[so].Pos : "–",
                ss.Count,
                new ReportCell(ChartHtml.FormatNumber(tot, "0.0"), "", "", tot),
                new ReportCell(ChartHtml.FormatNumber(tot / ss.Count, "0.0"), "", ChartHtml.Interp(tot / ss.Count - lo, hi - lo), tot / ss.Count),
                new ReportCell(ChartHtml.FormatNumber(lo70, "0.0"), "", "", lo70),
                new ReportCell(ChartHtml.FormatNumber(hi70, "0.0"), "", "", hi70),
                ss.Count(t => t.SafetyCarPeriod),
                leanTotal.HasValue ? new ReportCell(ChartHtml.FormatNumber(leanTotal.Value, "0.0"), gs.Any(t => t.CostEstimated) ? "est" : "", "", leanTotal) : "–"
            };
            // The three slices partition each pit lap, so together they make up the pit lane
            // time above.
            foreach (var stop in ss)
            {
                // A driver change is flagged only when the outgoing driver is known and differs
                // from the incoming one.
                var ofTip = $"lap {stop.Lap}{(stop.SafetyCarPeriod ? ", safety car" : "")}{(stop.DriverIn != stop.DriverOut && stop.DriverOut.Length > 0 ? ", driver change" : "")}";
                cells.Add(MakeCell(stop.Entry, stop.SafetyCarPeriod, false, ofTip));
                cells.Add(MakeCell(stop.Lane, stop.SafetyCarPeriod, false, ofTip));
                cells.Add(MakeCell(stop.OutPart, stop.SafetyCarPeriod, false, ofTip));
            }
            // Each missing stop adds three empty cells, keeping every row at 10 + 3 × max cells to
            // match the headers.
            for (var i = ss.Count; i < max; i++) cells.AddRange([(ReportCell)"", (ReportCell)"", (ReportCell)""]);
            rows.Add(CreateRow(session, so, cells));
        }

        // Cross-car context, as the narrative header gives it.
        var medRow = new List<ReportCell>
        {
            "", "Field median", "",
            new ReportCell(ChartHtml.FormatNumber(MedianOf(order.Select(so => StopTally(so))), "0.#"), "", "", null),
            new ReportCell(ChartHtml.FormatNumber(MedianOf(totals), "0.0"), "", "", MedianOf(totals)),
            new ReportCell(ChartHtml.FormatNumber(MedianOf(order.Select(so => MeanLane(so))), "0.0"), "", "", null),
            new ReportCell(ChartHtml.FormatNumber(MedianOf(order.Select(so => MinLane(so))), "0.0"), "", "", null),
            new ReportCell(ChartHtml.FormatNumber(MedianOf(order.Select(so => MaxLane(so))), "0.0"), "", "", null),
            "",
            green.Count > 0 ? new ReportCell(ChartHtml.FormatNumber(MedianOf(green), "0.0"), "", "", MedianOf(green)) : "–"
        };
        // Stop i's medians use only cars with at least i + 1 stops and a value for that slice.
        // With no values the cell reads "–".
        for (var i = 0; i < max; i++)
        {
            // The slice order must match the cells added per stop above and the header triplets
            // below.
            var slices = new Func<PitStop, double?>[] { t => t.Entry, t => t.Lane, t => t.OutPart };
            foreach (var get in slices)
            {
                var vals = order.Where(so => Stops[so].Count > i).Select(so => get(Stops[so][i])).Where(v => v.HasValue).Select(v => v!.Value).ToList();
                medRow.Add(vals.Count > 0 ? new ReportCell(ChartHtml.FormatNumber(Stats.Median(vals), "0.0"), "", "", Stats.Median(vals)) : "–");
            }
        }
        // The median row carries no car key, so it is kept apart from car rows.
        rows.Add(new ReportRow(null, "medrow", medRow));

        // These ten fixed headers line up with the ten summary cells built per car.
        var cols = new List<string> { "Car", "Driver", "Fin", "Stops", "Pit lane<small>total s</small>",
            "Avg<small>per stop</small>", "Best", "Worst", "Under SC", "Stop cost<small>total, est.</small>" };
        for (var i = 1; i <= max; i++)
            cols.AddRange([$"Stop {i}<small>in lap</small>", $"Stop {i}<small>pit lane</small>", $"Stop {i}<small>out lap</small>"]);

        // With no known lane length, the legend simply omits the race-pace clause.
        var laneLength = PitLaneDistance();
        var parts = new List<string>
        {
            "least total pit-lane time first · seconds · each stop: in lap = control line to the pit entry line · pit lane = entry line to exit line, the stop included · out lap = pit exit line to the control line · yellow = under the safety car · stop cost = entry loss + pit lane + exit-road loss",
            laneLength.HasValue ? $" minus the car's race pace over the {ChartHtml.FormatNumber(laneLength.Value, "0")} m the lane bypasses" : "",
            " · italic = the field's median entry or exit-road loss stands in"
        };
        // order[0] is the car with the least pit-lane time, and totals[0] belongs to that same
        // car.
        var note = $"Least total time in the pit lane: #{ChartHtml.HtmlEncode(order[0])} {DriverName(order[0])}, {ChartHtml.FormatNumber(totals[0], "0.0")} s over {Stops[order[0]].Count} stop{(Stops[order[0]].Count == 1 ? "" : "s")}.";
        if (green.Count > 0) note += $" Field median green-flag stop cost {ChartHtml.FormatNumber(Stats.Median(green), "0.0")} s.";
        // Team cars are visited in team order, and only those with stops. A line is added only
        // when the car and the field both have costed stops.
        foreach (var so in session.Team.Where(order.Contains))
        {
            var ts = Stops[so].Where(t => t.Cost.HasValue).Select(t => t.Cost!.Value).ToList();
            if (ts.Count > 0 && green.Count > 0)
                note += $" #{ChartHtml.HtmlEncode(so)} {ChartHtml.FormatSigned(ts.Average() - Stats.Median(green), 1)} s a stop against it ({ts.Count} green stop{(ts.Count == 1 ? "" : "s")}).";
        }
        // The sort hint is column index 4, counting from zero, which is the pit-lane total,
        // ascending to match the row order.
        return new ReportSection("E1", "Pit stops per car", string.Concat(parts), ChartHtml.RenderTableColumns(cols, rows, 2, "", (4, "asc"), 2, 10, 3), note) { Long = true };
    }

    /// <summary>The driver's F70 pace over the car's green laps they drove, or the car's own when the driver's laps give none.</summary>
    private double? DriverPace(string so, string driver)
    {
        var best = BestLapInfo.Best(session.GreenLaps(so).Where(l => l.Driver == driver).Select(l => l.Time!.Value).ToList(), 5);
        // Falls back to the car's overall F70 when the driver's green laps yield no best-lap
        // figure; that fallback can itself be null.
        if (best is null) return session.LapStats(so)?.F70;
        return best.F70;
    }
}

/*
 * Builds optional report sections from the shared session: a lap-time timeline scatter, a per-car
 * run-plan bar chart, per-run improvement and long-run pace tables, and a starting-grid section.
 * Each builder returns null when there is nothing to show, so callers must accept a missing
 * section. The two charts take their time axis from GetSessionEnd and measure x as seconds after
 * SessionStartTod. They scale coordinates through a helper (LabelLayout or RunCountChart) whose
 * Owner and tmax are set first. Markup is collected in StringBuilders and wrapped by ChartHtml
 * helpers.
 */
using System.Linq;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Templates;
using Containers = System.Collections.Generic;
using Texts = System.Text;

namespace SessionReports
{
    internal sealed partial class ReportBuilder
    {
        /// <summary>
        /// Plots each valid lap that is neither an out-lap nor an in-lap and has a positive start
        /// time. The y value is the lap time and the x value is when the lap ended. Owner and tmax
        /// go on the layout before any ScaleX call uses them.
        /// </summary>
        private ReportSection BuildTimelineChart()
        {
            double tmax = this.GetSessionEnd();
            var layout = new LabelLayout();
            layout.Owner = this;
            layout.tmax = tmax;
            var dots = new Containers.List<(double X, double Y, string Car, bool Pb)>();
            foreach (var car in this.session.Cars.Keys)
            {
                var best = this.session.BestLapNumber(car);
                foreach (var l in this.session.ValidLaps(car).Where(l => !l.OutLap && !l.InLap && l.TodStart > 0))
                {
                    // The x value is the lap end relative to session start: a lap starting at 1000
                    // with time 95 in a session that started at 900 gives X = 195. Pb is true when
                    // the lap number equals the car's best lap number.
                    dots.Add((l.TodStart + l.Time!.Value - this.session.SessionStartTod, l.Time!.Value, car, l.Lap == best));
                }
            }
            // With fewer than two points, or a session length of zero or less, there is no chart
            // and the section is omitted.
            if (dots.Count < 2 || tmax <= 0)
            {
                return null;
            }

            var ys = dots.Select(p => p.Y).OrderBy(x => x).ToList();
            layout.y0 = ys[0] - 0.2;
            // The y range runs from 0.2 s below the fastest lap to 0.6 s above roughly the
            // 80th-percentile time. For 10 sorted times the index is min(9, 8) = 8, so the ninth
            // value is used. Slower points fall outside this range and are skipped when the dots
            // are drawn.
            layout.y1 = ys[System.Math.Min(ys.Count - 1, (int)(ys.Count * 0.8))] + 0.6;
            var g = new Texts::StringBuilder();
            // Each red-flag interval is shaded across the plot height, at least 1 px wide even
            // when the interval is very short.
            foreach (var (id, iff) in this.session.Red)
            {
                g.Append($"<rect x='{(ChartHtml.FormatCoordinate(layout.ScaleX(id - this.session.SessionStartTod)))}' y='{(ChartHtml.FormatCoordinate(8))}' width='{(ChartHtml.FormatCoordinate(System.Math.Max(1, layout.ScaleX(iff - this.session.SessionStartTod) - layout.ScaleX(id - this.session.SessionStartTod))))}' height='{(ChartHtml.FormatCoordinate(266))}' fill='#f2b8b5' opacity='.6'/><text x='{(ChartHtml.FormatCoordinate(layout.ScaleX(id - this.session.SessionStartTod) + 3))}' y='{(ChartHtml.FormatCoordinate(18))}' class='ax'>red flag</text>");
            }

            // Six gridlines split y0..y1 into five equal steps, each labelled as a lap time.
            for (int k = 0; k < 6; k++)
            {
                double val = layout.y0 + (layout.y1 - layout.y0) * k / 5;
                g.Append($"<line x1='{(ChartHtml.FormatCoordinate(52))}' x2='{(ChartHtml.FormatCoordinate(750))}' y1='{(ChartHtml.FormatCoordinate(layout.ScaleYClamped(val)))}' y2='{(ChartHtml.FormatCoordinate(layout.ScaleYClamped(val)))}' class='grid'/><text x='{(ChartHtml.FormatCoordinate(48))}' y='{(ChartHtml.FormatCoordinate(layout.ScaleYClamped(val) + 3))}' text-anchor='end' class='ax'>{(ChartHtml.FormatLapTime(val))}</text>");
            }

            // Eleven ticks mark 0, tmax/10, … tmax on the time axis.
            for (int k = 0; k <= 10; k++)
            {
                g.Append($"<text x='{(ChartHtml.FormatCoordinate(layout.ScaleX(tmax * k / 10.0)))}' y='{(ChartHtml.FormatCoordinate(287))}' text-anchor='middle' class='ax'>{(ChartHtml.FormatMinutesSeconds(tmax * k / 10.0))}</text>");
            }

            g.Append(ChartHtml.RenderAxes(760, 300, 52, 26, 8, 10));
            // Points are emitted in layout.IsLabelled order, then by time, so later points paint
            // over earlier ones.
            foreach (var (x, y, nm, od) in dots.OrderBy(layout.IsLabelled).ThenBy(p => p.X))
            {
                if (y > layout.y1)
                {
                    continue;
                }

                // Team members get larger, fully opaque dots. A car's best lap also gets a ring,
                // in the team colour for team members and purple otherwise.
                bool on = this.session.IsTeamMember(nm);
                g.Append($"<circle data-car='{(ChartHtml.HtmlEncode(nm))}' class='cc' cx='{(ChartHtml.FormatCoordinate(layout.ScaleX(x)))}' cy='{(ChartHtml.FormatCoordinate(layout.ScaleYClamped(y)))}' r='{(on ? "3.2" : "2")}' fill='{(this.session.ColourFor(nm))}' opacity='{(on ? "1" : ".7")}'/>");
                if (od)
                {
                    g.Append($"<circle data-car='{(ChartHtml.HtmlEncode(nm))}' cx='{(ChartHtml.FormatCoordinate(layout.ScaleX(x)))}' cy='{(ChartHtml.FormatCoordinate(layout.ScaleYClamped(y)))}' r='5' fill='none' stroke='{(on ? this.session.TeamColour(nm) : "#b81fd6")}' stroke-width='1.3'/>");
                }
            }

            // Draws the field-best-so-far step line. Points are walked in time order, and each new
            // minimum adds a horizontal run at the old best and then a drop. For example, 92 s at
            // x = 100 followed by 91 s at x = 300 gives M100,92 L300,92 L300,91 in scaled
            // coordinates.
            double by = double.MaxValue;
            var path = new Texts::StringBuilder();
            foreach (var (x, y, _, _) in dots.OrderBy(p => p.X))
            {
                if (y < by)
                {
                    if (path.Length > 0)
                    {
                        path.Append($"L{(ChartHtml.FormatCoordinate(layout.ScaleX(x)))},{(ChartHtml.FormatCoordinate(layout.ScaleYClamped(by)))}");
                    }

                    path.Append(path.Length > 0 ? 'L' : 'M').Append($"{(ChartHtml.FormatCoordinate(layout.ScaleX(x)))},{(ChartHtml.FormatCoordinate(layout.ScaleYClamped(y)))}");
                    by = y;
                }
            }

            // The last best is carried flat to the end of the session.
            path.Append($"L{(ChartHtml.FormatCoordinate(layout.ScaleX(tmax)))},{(ChartHtml.FormatCoordinate(layout.ScaleYClamped(by)))}");
            g.Append($"<path d='{path}' fill='none' stroke='#b81fd6' stroke-width='1.5'/>");
            var cars = dots.Select(p => p.Car).Distinct().ToList();
            // The labelled set is assigned here, before the label pass below picks which points to
            // label and in what order.
            layout.labelled = ChartHtml.SelectLabelledCars(this.session, cars);
            var drawn = new Containers.List<(double X0, double Y0, double X1, double Y1)>();
            foreach (var (x, y, nm, od) in dots.Where(layout.ShouldLabel).OrderBy(layout.GetLabelPriority).ThenBy(p => p.Y))
            {
                // Labels sit 6 px right of the point and 4 px above it. They flip to the left when
                // they would pass the 750 px right edge.
                double wdt = MapLabels.TextWidth("#" + nm, 9.5);
                double tx = layout.ScaleX(x) + 6, pr = layout.ScaleYClamped(y) - 4;
                if (tx + wdt > 750)
                {
                    tx = layout.ScaleX(x) - 6 - wdt;
                }

                // Tries vertical offsets moving outward up to ±40 px. The first position that
                // stays inside the 8..274 band and overlaps no placed label box wins. If none
                // fits, the label keeps offset 0.
                foreach (double sb in new[] { 0, -10, 10, -20, 20, -30, 30, -40, 40 })
                {
                    double a0 = pr + sb - 8, ax0 = pr + sb + 1;
                    if (a0 >= 8 && ax0 <= 274 && !drawn.Any(bx => bx.X0 < tx + wdt && tx < bx.X1 && bx.Y0 < ax0 && a0 < bx.Y1))
                    {
                        pr += sb;
                        break;
                    }
                }

                // The recorded box spans from 8 px above the baseline to 1 px below it, matching
                // the test in the loop above.
                drawn.Add((tx, pr - 8, tx + wdt, pr + 1));
                // Team and reference cars are drawn in their own colour with the bold class; other
                // cars are grey.
                string tone = this.session.IsTeamOrReference(nm) ? this.session.ColourFor(nm) : "#6f6a85";
                g.Append($"<text data-car='{(ChartHtml.HtmlEncode(nm))}' x='{(ChartHtml.FormatCoordinate(tx))}' y='{(ChartHtml.FormatCoordinate(pr))}' class='cn ci{(this.session.IsTeamOrReference(nm) ? " cnb" : "")}' fill='{tone}'>#{(ChartHtml.HtmlEncode(nm))}</text>");
            }

            g.Append($"<text x='{(ChartHtml.FormatCoordinate(750))}' y='{(ChartHtml.FormatCoordinate(298))}' text-anchor='end' class='ax'>time into session (min:s)</text>");
            return new ReportSection("C2", "Best-lap timeline", "every timed lap by time into the session · fastest at the bottom · rings mark each car's best · purple line = field best so far", ChartHtml.RenderCarPicker(this.session, cars, ChartHtml.RenderSvgFrame(760, 300, g.ToString(), "ch") + ChartHtml.RenderCarLegend(this.session, cars, layout.labelled, "<span><i style='background:#b81fd6'></i>field best so far</span>")), "");
        }

        /// <summary>
        /// Draws one 15 px row per car in session order, so the height is rows × 15 + 26. The
        /// section is omitted when the session length is zero or less or when every car has no
        /// runs.
        /// </summary>
        private ReportSection BuildRunPlanChart()
        {
            double tmax = this.GetSessionEnd();
            var chart = new RunCountChart();
            chart.Owner = this;
            chart.tmax = tmax;
            if (tmax <= 0 || this.session.Cars.Keys.All(chart.HasNoRuns))
            {
                return null;
            }

            double h = this.session.Order.Count * 15 + 26;
            var g = new Texts::StringBuilder();
            foreach (var (x, y) in this.session.Red)
            {
                g.Append($"<rect x='{(ChartHtml.FormatCoordinate(chart.ScaleX(x - this.session.SessionStartTod)))}' y='0' width='{(ChartHtml.FormatCoordinate(System.Math.Max(1, chart.ScaleX(y - this.session.SessionStartTod) - chart.ScaleX(x - this.session.SessionStartTod))))}' height='{(ChartHtml.FormatCoordinate(h - 20))}' fill='#f2b8b5' opacity='.5'/>");
            }

            for (int r = 0; r < this.session.Order.Count; r++)
            {
                string car = this.session.Order[r];
                double y = 2 + r * 15;
                // Shows only the part of the abbreviated name after the last ". ", cut to 8
                // characters.
                var word = SessionReportViewModel.AbbreviateName(this.session.DisplayName(car)).Split(". ").Last();
                g.Append($"<g data-car='{(ChartHtml.HtmlEncode(car))}'><text x='4' y='{(ChartHtml.FormatCoordinate(y + 10))}' class='{(this.session.IsTeamMember(car) ? "lb" : "ax")}'>#{(ChartHtml.HtmlEncode(car))} {(ChartHtml.HtmlEncode(word.Length > 8 ? word[..8] : word))}</text>");
                foreach (var run in this.GetRuns(car))
                {
                    // Only laps with a positive start time can be placed on the clock. A run with
                    // none of these is skipped.
                    var laps = this.session.Laps[car].Where(x => run.StartLap <= x.Lap && x.Lap <= run.EndLap && x.TodStart > 0).ToList();
                    if (laps.Count == 0)
                    {
                        continue;
                    }

                    // A bar runs from the first lap's start to the last lap's end. When the last
                    // lap has no time, 90 s is assumed.
                    double s0 = laps[0].TodStart - this.session.SessionStartTod, e0 = laps[^1].TodStart + (laps[^1].Time ?? 90) - this.session.SessionStartTod;
                    g.Append($"<rect class='cc' x='{(ChartHtml.FormatCoordinate(chart.ScaleX(s0)))}' y='{(ChartHtml.FormatCoordinate(y + 1))}' width='{(ChartHtml.FormatCoordinate(System.Math.Max(2, chart.ScaleX(e0) - chart.ScaleX(s0))))}' height='{(ChartHtml.FormatCoordinate(11))}' rx='2' fill='{(this.session.IsTeamMember(car) ? this.session.TeamColour(car) : "#8f89a6")}'/>");
                    // The lap count is written only when the bar is wider than 26 px, so the text
                    // fits inside it.
                    if (chart.ScaleX(e0) - chart.ScaleX(s0) > 26)
                    {
                        g.Append($"<text x='{(ChartHtml.FormatCoordinate(chart.ScaleX(s0) + 3))}' y='{(ChartHtml.FormatCoordinate(y + 10))}' class='wt'>{ run.LapCount }L</text>");
                    }
                }

                g.Append("</g>");
            }

            for (int k = 0; k <= 10; k++)
            {
                g.Append($"<text x='{(ChartHtml.FormatCoordinate(chart.ScaleX(tmax * k / 10.0)))}' y='{(ChartHtml.FormatCoordinate(h - 6))}' text-anchor='middle' class='ax'>{(ChartHtml.FormatMinutesSeconds(tmax * k / 10.0))}</text>");
            }

            return new ReportSection("C3", "Run plan", "each car's runs against the session clock (min:s) · number = laps in the run", ChartHtml.RenderSvgFrame(760, h, g.ToString(), "ch"), "");
        }

        /// <summary>
        /// Builds one row per car from the best lap of each of its runs; a best of zero or less
        /// counts as missing. Cars without any valid run best are left out.
        /// </summary>
        private ReportSection BuildImprovementReport()
        {
            var rows = new Containers.List<(double Key, ReportRow Cells)>();
            foreach (string nm in this.session.Order)
            {
                var best = this.GetRuns(nm).Select(r => r.Best > 0 ? r.Best : (double?)null).ToList();
                var got = best.Where(x => x.HasValue).Select(x => x!.Value).ToList();
                if (got.Count == 0)
                {
                    continue;
                }

                // The reference is the car's session best lap, falling back to the fastest run
                // best. A run cell is marked pb when it is within 1e-6 of that reference.
                double bl = this.session.BestLapTime(nm) ?? got.Min();
                var gc = new Containers.List<ReportCell> { (ReportCell)this.HashedCarId(nm), (ReportCell)this.DriverName(nm) };
                gc.AddRange(best.Take(5).Select(x => x.HasValue ? new ReportCell(ChartHtml.FormatTime(x), System.Math.Abs(x.Value - bl) < 1e-06 ? "pb" : "", "", x) : (ReportCell)"–"));
                // Pads to exactly five run columns: three runs add two empty cells, and seven runs
                // are cut to five with no padding.
                gc.AddRange(Enumerable.Repeat<ReportCell>((ReportCell)"", 5 - System.Math.Min(5, best.Count)));
                // Found is the first valid run best minus the fastest run best, and a dash when
                // only one run has a best. For example, 93.2 − 92.1 = 1.100.
                gc.Add(got.Count > 1 ? new ReportCell(ChartHtml.FormatNumber(got[0] - got.Min(), "0.000"), "", "", got[0] - got.Min()) : (ReportCell)"–");
                gc.Add(new ReportCell(ChartHtml.FormatTime(got.Min()), "", "", got.Min()));
                // Rows are keyed by the car's fastest run best and sorted ascending on it.
                rows.Add((got.Min(), CreateRow(this.session, nm, gc)));
            }

            return rows.Count == 0 ? null : new ReportSection("C5", "Improvement per run", "best lap of each run · green = car's best · found = first run's best minus the car's best", ChartHtml.RenderTableColumns(new[] { "Car", "Driver", "Run 1", "Run 2", "Run 3", "Run 4", "Run 5", "Found", "Best" }, rows.OrderBy(r => r.Key).Select(r => r.Cells), 2, "", (8, "asc"), -1, -1, 1), "");
        }

        /// <summary>
        /// Builds one row per run from that run's green laps. BestLapInfo.From receives 8 as its
        /// second argument, and runs for which it returns null are skipped.
        /// </summary>
        private ReportSection BuildLongRunReport()
        {
            var rows = new Containers.List<(double Key, ReportRow Cells)>();
            foreach (string nm in this.session.Order)
            {
                foreach (var run in this.GetRuns(nm))
                {
                    var span = this.session.GreenLaps(nm).Where(l => run.StartLap <= l.Lap && l.Lap <= run.EndLap).ToList();
                    var p = BestLapInfo.From(span.Select(l => l.Time!.Value), 8);
                    if (p is null)
                    {
                        continue;
                    }

                    // Rows are keyed by the fastest-70 % value so the table sorts by that figure.
                    rows.Add((p.F70, CreateRow(this.session, nm, new ReportCell[] { (ReportCell)this.HashedCarId(nm), (ReportCell)this.DriverName(nm), (ReportCell)run.N, (ReportCell)p.N, new ReportCell(ChartHtml.FormatTime(p.F20), "", "", p.F20), new ReportCell(ChartHtml.FormatTime(p.F70), "", "", p.F70), new ReportCell(ChartHtml.FormatTime(p.S30), "", "", p.S30), p.Spread is { } sp ? new ReportCell(ChartHtml.FormatNumber(sp, "0.00"), "", "", sp) : (ReportCell)"–", new ReportCell(ChartHtml.FormatNumber(run.Deg, "0.000"), "", "", run.Deg) })));
                }
            }

            return rows.Count == 0 ? null : new ReportSection("C4", "Long-run pace", "runs with 8 or more green laps · fastest 20 %, fastest 70 %, slowest 30 % · spread = slowest 30 % minus fastest 70 % · deg = s/lap trend through the run", ChartHtml.RenderTableColumns(new[] { "Car", "Driver", "Run", "Green laps", "Fastest 20 %", "Fastest 70 %", "Slowest 30 %", "Spread", "Deg s/lap" }, rows.OrderBy(r => r.Key).Select(r => r.Cells), 2, "", (5, "asc"), -1, -1, 1), "");
        }

        /// <summary>
        /// Sessions with two grids hand off to BuildGridSummary(false). Otherwise the grid is the
        /// cars in session order that have a best lap.
        /// </summary>
        private ReportSection BuildGridReport()
        {
            if (this.session.TwoGrids)
            {
                return this.BuildGridSummary(false);
            }

            var top = this.session.Order.Where(this.HasBestLap).ToList();
            if (top.Count == 0)
            {
                return null;
            }

            // Sessions of kind "S" get a "Top N grid" title, where N is the number of cars placed.
            string title = this.session.Kind == "S" ? $"Top {top.Count} grid" : "Grid this session sets";
            var slots = new Containers.List<(string, string)>();
            slots.AddRange(top.Select(n => (n, "")));
            // DrawStartSvg returns the grid markup and which side pole is on, which goes into the
            // caption.
            var (grid, poleSide) = this.DrawStartSvg(slots);
            // AddGridTable runs for its side effect before the section is returned, using each
            // placed car's driver summary.
            this.AddGridTable(top.Select(this.GetDriverSummary).ToList());
            return new ReportSection("C6", title, "grid drawn as the cars line up behind the start line, two by two, pole at the front · pole on the " + poleSide, grid, "");
        }
    }
}

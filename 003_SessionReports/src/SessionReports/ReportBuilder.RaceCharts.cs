/*
 * Builds the race-analysis sections of a session report from the shared session data: a lap-by-lap
 * position chart, a coloured lap strip, running pace averages, start gains, per-lap overtakes and
 * the timing of each car's best lap. Each builder reads the session's cars, finishing order and
 * lap records, turns them into chart series or table rows, and hands them to ChartHtml for
 * rendering into a ReportSection. A builder returns null when it finds nothing to show, such as no
 * laps or no qualifying cars. The table builders pair each row with a sort key, order the rows by
 * it, and pass the index and direction of that key's column for the table's default sort.
 */
using global::SessionReports;
using WeldeRex.Contracts.State;

namespace SessionReports
{
    sealed partial class ReportBuilder
    {
        ReportSection BuildPositionChart()
        {
            // Series are keyed by car number; the check below treats a null y as a lap with no
            // known position, so the chart is dropped when no car has any position at all.
            var positions = session.Cars.Keys.ToDictionary(n => n, this.GetPositionPoints);

            if (positions.Values.All((List<(double x, double? y)> p) => p.All(x => !x.y.HasValue)))
            {
                return null;
            }

            // Kept at least 2 so that carCount - 1, passed as the tick count, stays at least 1
            // even with a single car; with 25 cars it would be 24 and is capped at 10.
            var carCount = Math.Max(2, session.Cars.Count);

            return new ReportSection("D7", "Position chart", "race position at the end of each lap · lap 0 = grid", ChartHtml.RenderLapChart(session, positions, session.MaxLap, 1, carCount, "position", "lap", false, null, 760.0, 340.0, null, (double v) => "P" + ChartHtml.FormatNumber(v, "0"), Math.Min(carCount - 1, 10), 0.0, "pos"), "");
        }

        ReportSection BuildLapStripChart()
        {
            var maxLap = session.MaxLap;
            // Filtered times from every car are used to set raceBest; if none survive the filter,
            // or the race has fewer than two laps, there is no strip to draw.
            var times = session.Cars.Keys.SelectMany(GetFilteredTimes).ToList();

            if (times.Count == 0 || maxLap < 2)
            {
                return null;
            }

            var raceBest = times.Min();
            // The 684 px of strip width is split evenly across laps after a 70 px label gutter:
            // with 20 laps each lap gets 34.2 px, so lap 3 starts at 70 + 2 × 34.2 = 138.4 and is
            // drawn 33.2 wide, leaving a 1 px gap. Math.Max keeps blocks at least 1 px wide when
            // there are many laps.
            var lapWidth = 684.0 / maxLap;
            // Each row is 13 px (an 11 px block plus 2 px spacing) and starts 2 px down, so the
            // rows fill Order.Count × 13 plus a small margin.
            var height = session.Order.Count * 13.0 + 6.0;
            var svg = new System.Text.StringBuilder();

            for (var index = 0; index < session.Order.Count; index++)
            {
                var car = session.Order[index];
                var y = 2.0 + index * 13;

                // The label shows the finishing position, or a dash when Pos is not positive; team
                // cars take the lb class instead of ax.
                svg.Append($"<g data-car='{ChartHtml.HtmlEncode(car)}'><text x='4' y='{ChartHtml.FormatCoordinate(y + 9)}' class='{(session.IsTeamMember(car) ? "lb" : "ax")}'>{(session.Cars[car].Pos > 0 ? session.Cars[car].Pos.ToString(culture) : "–")}. #{ChartHtml.HtmlEncode(car)}</text><rect class='cc fs' x='{ChartHtml.FormatCoordinate(64)}' y='{ChartHtml.FormatCoordinate(y)}' width='4' height='{ChartHtml.FormatCoordinate(11)}' fill='none'/>");

                var carBest = session.BestLapTime(car);

                foreach (var lap in session.Laps[car])
                {
                    // The checks run from weakest to strongest and each one overwrites fill, so a
                    // best lap beats an in or out lap, which in turn beats a safety car lap.
                    string fill = "#e9e7ef";

                    if (lap.Sc)
                    {
                        fill = "#f3d36b";
                    }

                    if (lap.InLap || lap.OutLap)
                    {
                        fill = "#55607a";
                    }

                    // Times are matched within 1e-6 s rather than by exact equality. The car's
                    // best takes the race-best colour when it also equals the minimum filtered
                    // time across all cars.
                    if (lap.Time is { } time && carBest is { } best && Math.Abs(time - best) < 1e-6)
                    {
                        fill = Math.Abs(best - raceBest) < 1e-6 ? "#b81fd6" : "#23894d";
                    }

                    svg.Append($"<rect x='{ChartHtml.FormatCoordinate(70 + (lap.Lap - 1) * lapWidth)}' y='{ChartHtml.FormatCoordinate(y)}' width='{ChartHtml.FormatCoordinate(Math.Max(1, lapWidth - 1))}' height='{ChartHtml.FormatCoordinate(11)}' fill='{fill}'/>");
                }

                if (session.IsTeamMember(car))
                {
                    // Team cars get a 2 px marker in the team colour at x 67 to 69, between the
                    // label and the first lap block.
                    svg.Append($"<rect x='{ChartHtml.FormatCoordinate(67)}' y='{ChartHtml.FormatCoordinate(y)}' width='2' height='{ChartHtml.FormatCoordinate(11)}' fill='{session.TeamColour(car)}'/>");
                }

                svg.Append("</g>");
            }

            var legend = "<div class='lg'><span><i style='background:#f3d36b'></i>safety car</span><span><i style='background:#55607a'></i>in or out lap</span><span><i style='background:#23894d'></i>car's best</span><span><i style='background:#b81fd6'></i>race best</span></div>";

            return new ReportSection("D8", "Lap strip", "the whole race at a glance, one block per lap, in finishing order", ChartHtml.RenderSvgFrame(760, height, svg.ToString(), "ch") + legend, "");
        }

        ReportSection BuildRacingAverageChart()
        {
            var series = new Dictionary<string, List<(double, double?)>>();
            var minAverage = double.MaxValue;
            var maxAverage = 0.0;
            var maxCount = 0.0;

            foreach (var car in session.Cars.Keys)
            {
                // Cars with no lap stats are left out of the chart entirely.
                var stats = session.LapStats(car);

                if (stats == null)
                {
                    continue;
                }

                double sum = 0;
                var points = new List<(double, double?)>();

                // Point i holds the mean of the first i + 1 values, so laps of 90, 91 and 93 s
                // give 90, 90.5 and 91.33.
                for (int i = 0; i < stats.Laps.Count; i++)
                {
                    sum += stats.Laps[i];
                    points.Add((i + 1, sum / (i + 1)));
                }

                series[car] = points;
                // The range takes each car's first and last points as its low and high, which are
                // its extremes when stats.Laps runs from fastest to slowest. The bounds are padded
                // by 0.05 below and 0.1 above when passed on.
                minAverage = Math.Min(minAverage, points[0].Item2.Value);
                maxAverage = Math.Max(maxAverage, points[points.Count - 1].Item2.Value);
                maxCount = Math.Max(maxCount, stats.Laps.Count);
            }

            if (series.Count == 0)
            {
                return null;
            }

            return new ReportSection("D5", "Raising average", "average of each car's N fastest green laps · read across at any N to compare pace · fastest at the bottom", ChartHtml.RenderLapChart(session, series, maxCount, minAverage - 0.05, maxAverage + 0.1, "average lap", "N fastest laps", true, null, 760.0, 300.0, null, null, 5, 1.0), "");
        }

        ReportSection BuildStartChart()
        {
            var rows = new List<(int, ReportRow)>();

            foreach (var car in session.Order)
            {
                // A car counts only when it has a lap 1 record with a position and a known grid
                // slot; other cars get no row.
                var firstLap = session.Laps[car].FirstOrDefault(l => l.Lap == 1);
                int grid = session.Cars[car].Grid;

                if (firstLap != null && firstLap.Pos > 0 && grid > 0)
                {
                    // Lower positions are better, so grid 8 to P5 at the end of lap 1 gives +3,
                    // styled pb; a loss is styled dim.
                    int gained = grid - firstLap.Pos;
                    var finish = session.Cars[car].Pos;

                    // The last column compares the end of lap 1 with the finish, so P5 to P2 gives
                    // +3; it shows a dash when the car has no finishing position.
                    rows.Add((gained, CreateRow(session, car, new ReadOnlyArray<ReportCell>(this.HashedCarId(car), this.DriverName(car), grid, firstLap.Pos, new ReportCell(gained != 0 ? ChartHtml.FormatSigned(gained, 0) : "0", gained > 0 ? "pb" : gained < 0 ? "dim" : "", "", gained), finish > 0 ? finish : "–", finish > 0 ? new ReportCell(ChartHtml.FormatSigned(firstLap.Pos - finish, 0), "", "", firstLap.Pos - finish) : "–"))));
                }
            }

            if (rows.Count == 0)
            {
                return null;
            }

            // Rows are sorted by places gained on lap 1, which matches the default descending sort
            // on column 4, Lap 1.
            return new ReportSection("D10", "Start and places gained", "grid → end of lap 1 → finish", ChartHtml.RenderTableColumns(new ReadOnlyArray<string>("Car", "Driver", "Grid", "End L1", "Lap 1", "Finish", "After lap 1"), rows.OrderByDescending(r => r.Item1).Select(r => r.Item2), 2, "", (4, "desc")), "");
        }

        ReportSection BuildOvertakesChart()
        {
            var pitLaps = session.Cars.Keys.ToDictionary(n => n, this.GetPitLaps);
            // When no car has any pit laps, every change counts as on track and the Pit cycle
            // column is dropped.
            bool hasPitData = pitLaps.Values.Any(p => p.Count > 0);
            var positions = session.Cars.Keys.ToDictionary(n => n, this.GetLapPositions);
            var rows = new List<(int, ReportRow)>();

            foreach (var car in session.Order)
            {
                var own = positions[car];

                // Counting starts from the end of lap 1, so a car without a lap 1 position gets no
                // row.
                if (!own.TryGetValue(1, out int lap1Position))
                {
                    continue;
                }

                int made = 0, lost = 0, pitCycle = 0;

                foreach (int lap in own.Keys.Where(k => k > 1).Order())
                {
                    // Each lap is compared only with the one before it; a gap in a car's position
                    // record skips that step.
                    if (!own.TryGetValue(lap - 1, out int before))
                    {
                        continue;
                    }

                    int after = own[lap];

                    foreach (var (other, otherPositions) in positions)
                    {
                        if (other == car || !otherPositions.TryGetValue(lap - 1, out int otherBefore) || !otherPositions.TryGetValue(lap, out int otherAfter))
                        {
                            continue;
                        }

                        // Smaller numbers are further ahead. If the other car was P4 and this car
                        // P5 on lap 9 and they swap on lap 10, this car made a pass (+1); the
                        // reverse swap is -1. Every other car with positions on both laps is
                        // checked, so passing three cars in one lap counts three.
                        int change = otherBefore < before && otherAfter > after ? 1 : otherBefore > before && otherAfter < after ? -1 : 0;

                        if (change == 0)
                        {
                            continue;
                        }

                        // A swap on a lap that is a pit lap for either car goes into pitCycle with
                        // its sign, rather than into made or lost.
                        if (hasPitData && (pitLaps[car].Contains(lap) || pitLaps[other].Contains(lap)))
                        {
                            pitCycle += change;
                        }
                        else if (change > 0)
                        {
                            made++;
                        }
                        else
                        {
                            lost++;
                        }
                    }
                }

                // Net sums every swap: 4 made, 1 lost and a pit cycle of -2 give +1.
                int net = made - lost + pitCycle;
                var cells = new List<ReportCell> { this.HashedCarId(car), this.DriverName(car), lap1Position, new ReportCell(made > 0 ? "+" + made : "0", made > 0 ? "pb" : "", "", made), new ReportCell(lost > 0 ? "-" + lost : "0", lost > 0 ? "dim" : "", "", -lost), new ReportCell(ChartHtml.FormatSigned(made - lost, 0), "", "", made - lost) };

                // The Pit cycle cell is added under the same condition as its header, which keeps
                // cells and headers in the same columns.
                if (hasPitData)
                {
                    cells.Add(new ReportCell(ChartHtml.FormatSigned(pitCycle, 0), pitCycle > 0 ? "pb" : pitCycle < 0 ? "dim" : "", "", pitCycle));
                }

                cells.Add(new ReportCell(ChartHtml.FormatSigned(net, 0), "", "", net));
                cells.Add(session.Cars[car].Pos > 0 ? session.Cars[car].Pos : "–");
                rows.Add((net, CreateRow(session, car, cells)));
            }

            if (rows.Count == 0)
            {
                return null;
            }

            var headers = new List<string> { "Car", "Driver", "End L1", "Made", "Lost", "On track" };
            if (hasPitData)
            {
                headers.Add("Pit cycle");
            }
            // Net always sits second from last, which is the column index passed for the default
            // sort and the key the rows are ordered by.
            headers.AddRange(new ReadOnlyArray<string>("Net", "Finish"));

            var ordered = rows.OrderByDescending(r => r.Item1).Select(r => r.Item2).ToList();

            return new ReportSection("D11", "Overtakes and net position", "places from the end of lap 1, lap by lap, one for each car passed or passed by · on track = made and lost at the line" + (hasPitData ? " · pit cycle = places that changed on a lap either car was on an in or out lap" : ""), ChartHtml.RenderTableColumns(headers, ordered, 2, "", (headers.Count - 2, "desc")), "");
        }

        IReadOnlyList<RunView> GetRuns(string car)
        {
            // A car with no runs yields an empty list rather than null.
            return session.Cars[car].Runs ?? Array.Empty<RunView>();
        }

        double GetSessionEnd()
        {
            // The end is the latest lap start plus that lap's time (a missing time adds nothing)
            // among laps that have a start time, measured from session start. With no such laps,
            // the fallback SessionStartTod + 1 gives 1.
            return session.Laps.Values.SelectMany(x => x).Where(l => l.TodStart > 0).Select(l => l.TodStart + l.Time.GetValueOrDefault()).DefaultIfEmpty(session.SessionStartTod + 1).Max() - session.SessionStartTod;
        }

        ReportSection BuildPeakLapChart()
        {
            var rows = new List<(double, ReportRow)>();
            var fastest = SessionReportViewModel.MinPositive(session.Cars.Keys.Select(session.BestLapTime));

            foreach (var n in session.Order)
            {
                if (!(session.BestLapTime(n) is { } best))
                {
                    continue;
                }

                // The best lap's record is found by its lap number. Without a start time of day
                // its timing and gap cannot be placed, so the car is skipped.
                var lap = session.Laps[n].FirstOrDefault(l => l.Lap == session.BestLapNumber(n));

                if (lap == null || lap.TodStart <= 0)
                {
                    continue;
                }

                var (ahead, gap) = session.GapSincePreviousCrossing(n, lap.TodStart);
                // Lap of run is this lap's place among the laps sharing its run number, such as 4
                // of 9; when the best lap has no run, the cell is a dash.
                var runLaps = lap.Run > 0 ? session.Laps[n].Where(l => l.Run == lap.Run).Select(l => l.Lap).ToList() : new List<int>();
                // Under 1.5 s is traffic and over 3 s is clear. Between those values, or with no
                // gap, the note stays empty, and TrimEnd then drops the trailing space.
                string note = gap is < 1.5 ? "traffic" : gap > 3 ? "clear" : "";

                // Best is styled sb only on exact equality with the value MinPositive returns over
                // all cars' best laps.
                rows.Add((best, CreateRow(session, n, new ReadOnlyArray<ReportCell>(this.HashedCarId(n), this.DriverName(n), new ReportCell(ChartHtml.FormatLapTime(best), best == fastest ? "sb" : "", "", best), ChartHtml.FormatClockSpan(lap.TodStart + best), new ReportCell(ChartHtml.FormatMinutesSeconds(lap.TodStart + best - session.SessionStartTod), "", "", lap.TodStart + best - session.SessionStartTod), runLaps.Count > 0 ? new ReportCell($"{runLaps.IndexOf(lap.Lap) + 1} of {runLaps.Count}", "", "", runLaps.IndexOf(lap.Lap) + 1) : "–", ahead != null ? "#" + ChartHtml.HtmlEncode(ahead) : "–", gap is { } gapValue ? new ReportCell((ChartHtml.FormatNumber(gapValue, "0.0") + " s " + note).TrimEnd(), note == "traffic" ? "dim" : "", "", gapValue) : "–"))));
            }

            if (rows.Count == 0)
            {
                return null;
            }

            // Index 7 is the Gap ahead cell, and dim is set there only for traffic, so the
            // footnote count depends on this cell order.
            var trafficCount = rows.Count(r => r.Item2.Cells[7].CssClass == "dim");

            // Rows are sorted fastest first, which matches the default ascending sort on column 2,
            // Best.
            return new ReportSection("C1", "Peak lap timing and traffic", "when each car set its best lap, which lap of its run, and the car ahead on the road as it started that lap", ChartHtml.RenderTableColumns(new ReadOnlyArray<string>("Car", "Driver", "Best", "Done at", "Into session", "Lap of run", "Car ahead", "Gap ahead"), rows.OrderBy(r => r.Item1).Select(r => r.Item2), 2, "", (2, "asc")), $"Gap ahead is measured at the control line as the lap starts. Under 1.5 s is marked traffic ({trafficCount} of {rows.Count} best laps).");
        }
    }
}

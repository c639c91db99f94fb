/*
 * Turns one session's timing data into report sections, each as HTML tables or cards with the
 * team's row styling. BuildReport maps a section key to one builder and returns null for an
 * unknown key or when that builder finds nothing to show. The builders read the session view model
 * directly and share the private helpers for rows, car ids and driver names. The race flag comes
 * from the session's template id and decides which classification runs and which race-only facts
 * appear.
 */
using System.Collections.Generic;
using System.Linq;
using WeldeRex.Reports.Analysis;

namespace SessionReports;

/// <summary>builds the report sections of one session</summary>
internal sealed partial class ReportBuilder(SessionReportViewModel session, WeekendModel weekend)
{
    private readonly SessionReportViewModel session = session;
    private readonly WeekendModel weekendModel = weekend;

    private Dictionary<string, List<PitStop>>? stopsByCar;

    private Dictionary<string, List<StintFigure>>? sectorsByCar;

    /// <summary>
    /// True for the "R" and "RP" templates; A3 handles "RP" before it checks this flag, so there
    /// this only separates "R" from every other template.
    /// </summary>
    private bool Race
    {
        get
        {
            var templateId = session.TemplateId;
            return templateId is "R" or "RP";
        }
    }

    /// <summary>the section at <paramref name="k" /> built from the one session, or null when it has nothing to say</summary>
    public ReportSection? BuildReport(string k)
    {
        // Keys are matched exactly and the default branch returns null, so a key spelt
        // differently, such as "a2", gets no section.
        switch (k)
        {
            case "A2":
                return BuildGlance();
            case "A4":
                return BuildUsefulFiguresSection();
            case "A3":
                // Three-way choice: "RP" goes to its own table, "R" to the race result, and any
                // other template (qualifying or practice, for example) to the best-lap table with
                // the optional Race 2 grid.
                return session.TemplateId == "RP" ? BuildRpClassification() : (Race ? BuildClassification() : BuildTwoGridClassification());
            case "B1":
                return BuildBestLapRanking();
            case "B2":
                return BuildSectorBoard();
            case "B3":
                return BuildPaceBoard(false);
            case "B4":
                return BuildLossChart(Race);
            case "B5":
                return BuildSectionB5(Race);
            case "B7":
                return BuildSectionB7();
            case "B8":
                return BuildSectionB8();
            case "C1":
                return BuildPeakLapChart();
            case "C2":
                return BuildTimelineChart();
            case "C3":
                return BuildRunPlanChart();
            case "C4":
                return BuildLongRunReport();
            case "C5":
                return BuildImprovementReport();
            case "C6":
                return BuildGridReport();
            case "C7":
                return BuildShootoutReport();
            case "C8":
                return BuildRunningOrderReport();
            case "C9":
                return BuildGridSummary(true);
            case "D1":
                return BuildRacePaceSection();
            case "D2":
                return BuildPaceBoard(true);
            case "D3":
                return BuildLapTimeSpread();
            case "D4":
                return BuildLapTimes();
            case "D5":
                return BuildRacingAverageChart();
            case "D6":
                return BuildGapToLeader();
            case "D7":
                return BuildPositionChart();
            case "D8":
                return BuildLapStripChart();
            case "D9":
                return BuildStintMatrix();
            case "D10":
                return BuildStartChart();
            case "D11":
                return BuildOvertakesChart();
            case "D12":
                return BuildStintSpread();
            case "E1":
                return BuildReport();
            case "E2":
                return BuildPitWorkReport();
            case "E9":
                return BuildPitTimelineReport();
            case "F1":
                return BuildWhoDroveWhenReport();
            case "F2":
                return BuildRacePace();
            case "F3":
                return BuildDrivingTime();
            case "F4":
                return BuildMainVsCoDriver();
            case "G1":
                return BuildRaceControl();
            case "G2":
                return BuildKerbHopsSection();
            case "G4":
                return BuildStintLapsSection();
            case "G3":
                return BuildTeamLapsSection();
            case "G6":
                return BuildDataQualitySection();
            case "G5":
                return BuildDefinitionsSection();
            default:
                return null;
        }
    }

    /// <summary>one table row of a car: its cells, with the team's style</summary>
    private static ReportRow CreateRow(SessionReportViewModel session, string car, IEnumerable<ReportCell> cells)
    {
        // Enumerates the cells once into the row's own collection, so the caller can pass a lazy
        // sequence.
        return new ReportRow(car, session.TeamCssClass(car), [.. cells]);
    }

    private string HashedCarId(string n)
    {
        // HTML-encodes the car id and prefixes "#", e.g. "7" becomes "#7".
        return "#" + ChartHtml.HtmlEncode(n);
    }

    private string DriverName(string n)
    {
        return ChartHtml.HtmlEncode(session.DisplayName(n));
    }

    /// <summary>the team cars at a glance: position, best lap, and where they lose most</summary>
    private ReportSection? BuildGlance()
    {
        // With no team cars the card would be empty, so the section is dropped.
        if (session.Team.Count == 0) {
            return null;
        }
        // Positive best laps of the cars in running order, sorted ascending, so IndexOf + 1 is a
        // car's rank by best lap and list[0] is the field's fastest.
        var list = session.Order.Select(session.BestLapTime).Where(static t => t is > 0).Select(static t => t!.Value).Order().ToList();
        if (list.Count == 0) {
            return null;
        }
        var ms = list[0];
        // Half a millisecond: differences below this count as equal, so a car level with the best
        // shows "fastest" instead of "+0.000".
        const double tol = 0.0005;
        var fieldBest = Enumerable.Range(0, session.Nseg).Select(s => SectorBest(s)).ToArray();
        // Race only: every car's fastest-70% figure, sorted ascending so IndexOf + 1 ranks a team
        // car against the whole field.
        var tw = Race ? session.Cars.Keys.Select(session.LapStats).Where(static c => c is not null).Select(static c => c!.F70).Order().ToList() : [];
        var card = new System.Text.StringBuilder("<div class='glance'>");
        foreach (var n in session.Team) {
            var c = session.Cars[n];
            var best = session.BestLapTime(n);
            var mine = session.MicroBestTimes(n);
            // Per-segment time lost to the field's best; nullable arithmetic leaves a segment null
            // when either time is missing, e.g. 30.120 against 30.000 gives 0.120.
            var loss = Enumerable.Range(0, session.Nseg).Select(s => mine[s] - fieldBest[s]).ToArray();
            var facts = new System.Text.StringBuilder("<b>P" + (c.Pos > 0 ? c.Pos.ToString(culture) : "–") + "</b>");
            if (Race) {
                if (c.Grid > 0 && c.Pos > 0) {
                    // Places gained is grid minus finish, e.g. grid 8 and P5 give +3.
                    facts.Append($" from grid {c.Grid} ({ChartHtml.FormatSigned(c.Grid - c.Pos, 0)})");
                }
                if (session.LapStats(n) is { } ca) {
                    facts.Append($" · fastest 70 % {ChartHtml.FormatLapTime(ca.F70)} (P{tw.IndexOf(ca.F70) + 1})");
                    if (ca.Spread is { } sp) {
                        facts.Append($" · spread {ChartHtml.FormatNumber(sp, "0.00")} s");
                    }
                }
                facts.Append($" · {c.PitStops} stop{(c.PitStops != 1 ? "s" : "")}");
            }
            if (best is { } v) {
                facts.Append($" · best {ChartHtml.FormatLapTime(v)} (P{list.IndexOf(v) + 1}, {(v - ms < tol ? "fastest" : "+" + ChartHtml.FormatNumber(v - ms, "0.000"))})");
            }
            if (loss.Any(static d => d.HasValue)) {
                // Only segments with a value take part: lost is the segment with the largest loss
                // and k the one with the smallest, and both are shown one-based.
                var lost = Enumerable.Range(0, session.Nseg).Where(s => loss[s].HasValue).MaxBy(s => loss[s]!.Value);
                var k = Enumerable.Range(0, session.Nseg).Where(s => loss[s].HasValue).MinBy(s => loss[s]!.Value);
                string seg = session.TimingModeName == "MS" ? "micro" : "sector";
                facts.Append($"<br>Best {seg} {session.TimingModeName}{k + 1} ({(loss[k] < tol ? "fastest" : "+" + ChartHtml.FormatNumber(loss[k]!.Value, "0.000"))}) · loses most in {session.TimingModeName}{lost + 1} (+{ChartHtml.FormatNumber(loss[lost]!.Value, "0.000")} s)");
                // In MS mode a positive ideal-micro lap is used as is; otherwise the ideal is the
                // sum of the car's sector bests, and only when every sector best is positive, else
                // null.
                var sectors = session.TimingModeName == "MS" && c.IdealMicro is > 0 ? null : session.SectorBestTimes(n);
                var id = sectors is null ? c.IdealMicro : sectors.All(static d => d is > 0) ? sectors.Sum(static d => d!.Value) : null;
                facts.Append($" · ideal lap {ChartHtml.FormatLapTime(id)}");
            }
            card.Append($"<div class='gr' data-team-car='{ChartHtml.HtmlEncode(n)}'><div class='no' style='background:{session.TeamColour(n)}'>{ChartHtml.HtmlEncode(n)}</div><div class='facts'><b>{DriverName(n)}</b> · {facts}</div></div>");
        }
        card.Append("</div>");
        return new ReportSection("A2", "Our cars at a glance", "the team cars in one place", card.ToString(), "");
    }

    /// <summary>every car by best lap, with the Race 2 grid from the second-fastest lap where the category has two grids</summary>
    private ReportSection? BuildTwoGridClassification()
    {
        var rows = new List<ReportRow>();
        // Set from the first car in running order that has a best lap, so every gap and gap % is
        // measured against that car.
        double? first = null;
        // Built only when the category runs two grids; a null list leaves out the three Race 2
        // columns in both the rows and the headers.
        var cars = session.TwoGrids ? session.BuildGridRows(true).ToList() : null;
        // The time on the first Race 2 grid row, used as the reference for the "to Race 2 pole"
        // gap.
        var pole = cars?.FirstOrDefault().Time;
        const double tol = 0.0005;
        foreach (var n in session.Order) {
            if (session.BestLapTime(n) is not { } v) {
                continue;
            }
            first ??= v;
            var lap = session.BestLapNumber(n);
            var l = session.Laps[n].FirstOrDefault(x => x.Lap == lap);
            string done = "–";
            // Lap-of-run: the best lap's place among the laps of the same run, e.g. laps 12, 13
            // and 14 with 13 the best give "2 of 3"; laps without a positive run number show "–".
            if (l is not null && l.Run > 0) {
                var xs = session.Laps[n].Where(x => x.Run == l.Run).Select(static x => x.Lap).ToList();
                done = $"{xs.IndexOf(l.Lap) + 1} of {xs.Count}";
            }
            var gap = v - first.Value;
            var pos = session.Cars[n].Pos;
            // Gap % divides the gap by the reference lap, e.g. 90.900 against 90.000 gives 1.00;
            // "Done at" adds the lap time to its start time of day to get when the lap ended.
            var row = new List<ReportCell> { pos > 0 ? pos : "–", HashedCarId(n), DriverName(n), new ReportCell(ChartHtml.FormatLapTime(v), gap < tol ? "sb" : "", "", v), gap < tol ? "—" : new ReportCell(ChartHtml.FormatNumber(gap, "0.000"), "", "", gap), gap < tol ? "—" : new ReportCell(ChartHtml.FormatNumber(gap / first.Value * 100, "0.00"), "", "", gap / first.Value * 100), session.ValidLaps(n).Count(), lap > 0 ? "L" + lap.ToString(culture) : "–", done, l?.Time is { } lt && l.TodStart > 0 ? ChartHtml.FormatClockSpan(l.TodStart + lt) : "–" };
            if (cars is not null) {
                var idx = cars.FindIndex(x => x.Car == n);
                var cse = session.SecondBestLap(n);
                // The second-best lap is highlighted only for the car on Race 2 pole (index 0 of
                // the grid rows).
                row.Add(cse is { } t ? new ReportCell(ChartHtml.FormatLapTime(t.Time), idx == 0 ? "sb" : "", "", t.Time) : "–");
                // The pole car with a second-best lap shows "—"; every other car shows its
                // second-best minus the pole time, or "–" when either time is missing.
                row.Add(idx != 0 || cse is null ? (cse is { } e && pole is { } p ? new ReportCell(ChartHtml.FormatNumber(e.Time - p, "0.000"), "", "", e.Time - p) : "–") : "—");
                // Race 2 grid place is one-based and carries the grid row's note in small print
                // when there is one; a car missing from the grid rows gets "–".
                row.Add(idx >= 0 ? new ReportCell(cars[idx].Note.Length > 0 ? $"{idx + 1} <small>{ChartHtml.HtmlEncode(cars[idx].Note)}</small>" : (idx + 1).ToString(culture), "", "", idx + 1) : "–");
            }
            rows.Add(CreateRow(session, n, row));
        }
        if (rows.Count == 0) {
            return null;
        }
        var cols = new List<string>() { "Pos", "Car", "Driver", "Best", "Gap", "Gap %", "Laps", "Lap", "Lap of run", "Done at" };
        var by = "best lap · gap · laps · when the best lap was set";
        if (cars is not null) {
            // These three headers pair with the three cells added per row above, so both must
            // change together.
            cols.AddRange(["2nd best<small>second-fastest lap</small>", "Gap<small>to Race 2 pole</small>", "Race 2 grid"]);
            by = "Pos = Race 1 grid (fastest lap) · " + by + " · this category's Race 2 grid comes from each car's second-fastest lap: click Race 2 grid to order by it";
        }
        return new ReportSection("A3", "Classification", by, ChartHtml.RenderTableColumns(cols, rows, 3, "", (0, "asc"), -1, -1, 1), "");
    }

    /// <summary>the race result: finishing order, gap to the winner, best lap, grid and places gained</summary>
    private ReportSection? BuildClassification()
    {
        if (session.Order.Count == 0) {
            return null;
        }
        // The first car in running order is the winner, and every gap and the DNF lap threshold
        // are measured against it.
        var leader = session.Order[0];
        var fastest = SessionReportViewModel.MinPositive(session.Cars.Keys.Select(session.BestLapTime));
        // These flags are computed over all cars so each row gets the same optional cells as the
        // headers added below.
        var hasStops = session.Cars.Values.Any(static c => c.PitStops > 0);
        var hasPoints = session.Cars.Values.Any(static c => c.PointsMeeting is > 0);
        var rows = new List<ReportRow>();
        foreach (var n in session.Order) {
            var c = session.Cars[n];
            ReportCell gap;
            if (n == leader) {
                gap = "—";
            }
            else if (c.GapLeadLaps is > 0) {
                // The sort value for lapped cars is 100000 s per lap, e.g. 1 lap is 100000 and 2
                // laps 200000, which places them after every car on a time gap.
                gap = new ReportCell($"{c.GapLeadLaps} lap{(c.GapLeadLaps > 1 ? "s" : "")}", "", "", 100000d * c.GapLeadLaps.Value);
            }
            else {
                gap = c.GapLead is { } g ? new ReportCell(ChartHtml.FormatNumber(g, "0.000"), "", "", g) : "–";
            }
            // A car is called DNF only if it is out, stopped or has a status and is more than
            // three laps behind the winner; a car within three laps keeps its normal gap.
            if ((c.Out || c.Stopped || c.PosStatus.Length > 0) && c.LapsDone < session.Cars[leader].LapsDone - 3) {
                // Sort value 1e7 minus laps puts retirements after lapped cars, with longer runs
                // first: 40 laps give 9999960, 12 laps 9999988.
                gap = new ReportCell($"DNF ({c.LapsDone} laps)", "", "", 1e7 - c.LapsDone);
            }
            var best = session.BestLapTime(n);
            var row = new List<ReportCell>
            {
                c.Pos <= 0 ? new ReportCell(c.PosStatus.Length > 0 ? ChartHtml.HtmlEncode(c.PosStatus) : "DNF", "", "", 999) : new ReportCell(c.Pos.ToString(culture), "", "", null),
                HashedCarId(n),
                DriverName(n),
                c.LapsDone,
                gap,
                new ReportCell(ChartHtml.FormatLapTime(best), best is { } b && fastest is { } f && System.Math.Abs(b - f) < 1e-6 ? "sb" : "", "", best),
                c.Grid > 0 ? c.Grid : "–",
                c.Grid > 0 && c.Pos > 0 ? new ReportCell(ChartHtml.FormatSigned(c.Grid - c.Pos, 0), "", "", c.Grid - c.Pos) : "–",
            };
            if (hasStops) {
                row.Add(c.PitStops);
                row.Add(c.PitLaneTotalS is > 0 ? new ReportCell(ChartHtml.FormatClockSpan(c.PitLaneTotalS.Value), "", "", c.PitLaneTotalS) : "–");
            }
            if (hasPoints) {
                row.Add(c.PointsMeeting is { } pts ? pts : "–");
            }
            rows.Add(CreateRow(session, n, row));
        }
        var cols = new List<string>() { "Pos", "Car", "Driver", "Laps", "Gap", "Best", "Grid", "±" };
        if (hasStops) {
            cols.AddRange(["Stops", "Pit lane"]);
        }
        if (hasPoints) {
            cols.Add("Pts");
        }
        var by = "finishing order · gap to the winner · best lap · grid and places gained" + (hasStops ? " · stops and total pit-lane time" : "") + (hasPoints ? " · points this meeting" : "");
        // For a partial recording the description is replaced by one naming the last lap; it does
        // not mention points even when the points column is present.
        if (session.Partial) {
            by = $"order at lap {session.LastLap} (the recording stops there) · gap to the leader · best lap · grid and places gained" + (hasStops ? " · stops and total pit-lane time" : "");
        }
        return new ReportSection("A3", "Classification", by, ChartHtml.RenderTableColumns(cols, rows, 3, "", (0, "asc"), -1, -1, 1), "");
    }

    /// <summary>every car's best lap: gap to the fastest, which lap of which run, and the time of day</summary>
    private ReportSection? BuildBestLapRanking()
    {
        // Only cars with a best lap, ordered by GetStintBest and then by car id in ordinal order,
        // so ties get a stable order.
        var cars = session.Cars.Keys.Where(HasBestLap).OrderBy(GetStintBest).ThenBy(static n => n, System.StringComparer.Ordinal).ToList();
        if (cars.Count == 0) {
            return null;
        }
        // Gaps are measured against the best lap of the first car in that order; it is non-null
        // because HasBestLap filtered the list.
        var fastest = session.BestLapTime(cars[0])!.Value;
        const double tol = 0.0005;
        var rows = new List<ReportRow>();
        var pos = 0;
        foreach (var n in cars) {
            var v = session.BestLapTime(n)!.Value;
            var lap = session.BestLapNumber(n);
            var l = session.Laps[n].FirstOrDefault(x => x.Lap == lap);
            // Laps of the same run as the best lap; empty when the best lap is not found or has no
            // positive run, which shows "–" below.
            var xs = l is not null && l.Run > 0 ? session.Laps[n].Where(x => x.Run == l.Run).Select(static x => x.Lap).ToList() : new List<int>();
            var gap = v - fastest;
            rows.Add(CreateRow(session, n, new ReportCell[]
            {
                ++pos,
                HashedCarId(n),
                DriverName(n),
                new ReportCell(ChartHtml.FormatLapTime(v), gap < tol ? "sb" : "", "", v),
                gap < tol ? "—" : new ReportCell("+" + ChartHtml.FormatNumber(gap, "0.000"), "", "", gap),
                gap < tol ? "—" : new ReportCell(ChartHtml.FormatNumber(gap / fastest * 100, "0.00"), "", "", gap / fastest * 100),
                lap > 0 ? "L" + lap.ToString(culture) : "–",
                l is { Run: > 0 } ? new ReportCell($"Run {l.Run}", "", "", l.Run) : "–",
                xs.Count > 0 ? $"{xs.IndexOf(l!.Lap) + 1} of {xs.Count}" : "–",
                l?.Time is { } lt && l.TodStart > 0 ? ChartHtml.FormatClockSpan(l.TodStart + lt) : "–",
            }));
        }
        return new ReportSection("B1", "Best lap ranking", "every car's best lap · gap to the fastest · which lap of which run · time of day", ChartHtml.RenderTableColumns(["Pos", "Car", "Driver", "Best", "Gap", "Gap %", "Lap", "Run", "Lap of run", "Clock"], rows, 3, "", (3, "asc"), -1, -1, 1), "");
    }
}

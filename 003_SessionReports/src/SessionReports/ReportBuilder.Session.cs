/*
 * Builds several report sections for a session and holds per-car helpers over laps, pit stops and
 * sector times. For a two-grid race it draws each race's starting grid as SVG, captures the same
 * order as a table, and returns a ReportSection with a note and footer. It compares each shootout
 * lap with the car's best lap from the latest earlier qualifying session in the weekend, and lists
 * the running order by when each car's first timed lap began. Every section builder returns null
 * when there is nothing to show. The remaining members are small summaries, such as estimates,
 * averages and medians, built from the session's lap data and the Stops and StintFigs tables.
 */
using System.Globalization;
using System.Text;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;

namespace SessionReports;

internal sealed partial class ReportBuilder
{
    private static readonly CultureInfo culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// The grid this weekend's format gave the session, only on a two-grid race. Race 1's grid
    /// runs off the fastest lap, Race 2's off the second-fastest.
    /// </summary>
    private ReportSection? BuildGridSummary(bool race2)
    {
        // Single-grid formats get no grid section at all, and an empty grid order gives none
        // either.
        if (!session.TwoGrids) return null;
        var order = session.BuildGridRows(race2);
        if (order.Count == 0) return null;

        var rows = new List<(string, string)>();
        rows.AddRange(order.Select(p => (p.Car, p.Note)));

        // The drawing only needs each car's number and note; the side it returns ends the section
        // note.
        var (svg, side) = DrawStartSvg(new ReadOnlyList<(string, string)>(rows));
        // The table is captured here as a side effect, before the section is returned, so every
        // grid section also leaves its table in the capture.
        AddGridTable(new ReadOnlyArray<(string, double?, string)>(order.ToArray()));
        var marked = order.Where(p => !string.IsNullOrEmpty(p.Note)).ToList();
        // Notes are listed only for cars that have one, encoded for HTML; with no notes the footer
        // is empty.
        var footer = marked.Count == 0 ? "" : "Marked *: " + string.Join("; ", marked.Select(p => "#" + ChartHtml.HtmlEncode(p.Car) + " " + ChartHtml.HtmlEncode(p.Note))) + ".";
        var kind = race2 ? "second-fastest" : "fastest";
        var id = race2 ? "C9" : "C6";
        var title = race2 ? "Race 2 grid (second-fastest lap)" : "Race 1 grid (fastest lap)";
        // The pole is the first row that has a time. If no row has one, the default tuple has a
        // null Car, so the pole text is left out.
        var pole = order.FirstOrDefault(p => p.Time.HasValue);
        var poleNote = pole.Car is not null ? $" · pole #{ChartHtml.HtmlEncode(pole.Car)} {DriverName(pole.Car)} {ChartHtml.FormatTime(pole.Time)}" : "";
        var note = $"this category sets Race {(race2 ? 2 : 1)}'s grid from each car's {kind} valid lap · " +
                   "ties: who set the lap first · cars without it start behind, by their best lap" +
                   poleNote + $" · pole on the {side}";
        return new ReportSection(id, title, note, svg, footer);
    }

    /// <summary>The grid as a table for the captured report, with each car's gap to the pole lap.</summary>
    private void AddGridTable(IReadOnlyList<(string, double?, string)> order)
    {
        // Gaps are measured from the first timed row. For example, with a pole of 90.000 and a lap
        // of 90.250, the gap shows +0.250; rows without a time, or a grid with no timed row, show
        // a dash.
        var pole = order.FirstOrDefault(p => p.Item2.HasValue).Item2;
        CaptureContext.AddTable(new ReadOnlyArray<string>(["Grid", "Car", "Driver", "Lap time", "Gap", "Note"]),
            order.Select((row, i) => CreateRow(session, row.Item1, new ReadOnlyArray<ReportCell>([
                i + 1, HashedCarId(row.Item1), DriverName(row.Item1),
                row.Item2 is { } time ? new ReportCell(ChartHtml.FormatTime(time), "", "", time) : (ReportCell)"–",
                row.Item2 is { } lap && pole is { } leader ? new ReportCell(ChartHtml.FormatSigned(lap - leader, 3), "", "", lap - leader) : (ReportCell)"–",
                ChartHtml.HtmlEncode(row.Item3)]))).ToList(), null);
    }

    /// <summary>
    /// The grid drawn for the eye: the line, the travel arrow, and the cars either side of it in grid places
    /// down the page. Returns the markup and which side the pole is on.
    /// </summary>
    private (string Svg, string Side) DrawStartSvg(IReadOnlyList<(string Number, string Note)> cars)
    {
        var first = session.Session.Grid?.PoleSide;
        // The pole is on the left unless PoleSide starts with R in either case; a null or missing
        // grid also gives the left.
        var poleSide = first is not null && first.StartsWith("R", StringComparison.OrdinalIgnoreCase) ? "R" : "L";
        // Two cars share each row. For example, 5 cars give 3 rows and a height of 30 + 3×34 + 6 =
        // 138.
        int rows = (int)Math.Ceiling(cars.Count / 2d);
        double height = 30 + rows * 34 + 6;
        var sb = new StringBuilder();

        // The direction of travel first, so the pole is read against it rather than left to be guessed.
        sb.Append($"<text x='{ChartHtml.FormatCoordinate(380)}' y='11' text-anchor='middle' class='lb'>START LINE · direction of travel ▲</text>" +
                  $"<line x1='{ChartHtml.FormatCoordinate(90)}' x2='{ChartHtml.FormatCoordinate(670)}' y1='20' y2='20' stroke='#1d1b2a' stroke-width='3' stroke-dasharray='8 5'/>");

        // The line between the two columns, drawn from the start line down.
        sb.Append($"<line x1='{ChartHtml.FormatCoordinate(380)}' x2='{ChartHtml.FormatCoordinate(380)}' y1='{ChartHtml.FormatCoordinate(30)}' y2='{ChartHtml.FormatCoordinate(height)}' stroke='#dcd8e6' stroke-dasharray='4 4'/>");
        for (int i = 0; i < cars.Count; i++)
        {
            var (num, note) = cars[i];
            int rowIdx = i / 2;
            // Even indexes (places 1, 3, 5 and so on) go in the pole column, which is x=130 when
            // the pole is on the left and 410 otherwise; odd indexes go in the other column.
            double x = (i % 2 == 0) == (poleSide == "L") ? 130 : 410;
            // The second car of each row sits 14 lower, to show the staggered start. For example,
            // i=3 gives row 1 and y = 30 + 34 + 14 = 78.
            double y = 30 + rowIdx * 34 + (i % 2 == 0 ? 0 : 14);
            // Team cars are filled with their team colour and white text; all other cars are white
            // with dark text.
            bool team = session.IsTeamMember(num);
            string fill = team ? session.TeamColour(num) : "#ffffff", ink = team ? "#ffffff" : "#1b1828";
            // A note becomes a hover title on the car's group and an asterisk after its name,
            // which matches the footer's "Marked *".
            var titleNote = note.Length > 0 ? $"<title>{ChartHtml.HtmlEncode(note)}</title>" : "";
            sb.Append($"<g data-car='{ChartHtml.HtmlEncode(num)}'>{titleNote}" +
                $"<rect class='cc' x='{ChartHtml.FormatCoordinate(x)}' y='{ChartHtml.FormatCoordinate(y)}' width='220' height='24' rx='3' fill='{fill}' stroke='#1b1828' stroke-width='1'/>" +
                $"<text x='{ChartHtml.FormatCoordinate(x + 8)}' y='{ChartHtml.FormatCoordinate(y + 16)}' style='fill:{ink};font-weight:700;font-size:12px'>{i + 1}</text>" +
                $"<text x='{ChartHtml.FormatCoordinate(x + 32)}' y='{ChartHtml.FormatCoordinate(y + 16)}' style='fill:{ink};font-size:12px'>#{ChartHtml.HtmlEncode(num)} {DriverName(num)}{(note.Length > 0 ? " *" : "")}</text></g>");
        }

        var svg = ChartHtml.RenderSvgFrame(760, height, sb.ToString(), "ch");
        return (svg, poleSide is "L" ? "left" : "right");
    }

    /// <summary>The last session of the weekend that qualifies as the shootout's qualifying session.</summary>
    private SessionReportModel? FindLastSession()
    {
        // Without a weekend model there is no qualifying session to compare with, and the shootout
        // note says so.
        if (weekendModel is null) return null;
        return weekendModel.Sessions
            .Where(IsQualifyingBefore)
            .LastOrDefault();
    }

    /// <summary>
    /// The shootout lap against the qualifying lap, car by car and sector by sector.
    /// </summary>
    private ReportSection? BuildShootoutReport()
    {
        // Only cars with a valid lap appear, and with none the section is left out.
        var shoot = session.Order.Where(HasValidLap).ToList();
        if (shoot.Count == 0) return null;

        var qualifying = FindLastSession();
        Dictionary<string, LapView> qualBest = [];
        // Each car's best qualifying lap is its quickest lap with a positive time that is not
        // invalid. Cars without one are absent from qualBest, so their comparison cells show
        // dashes.
        if (qualifying is not null)
            foreach (var cv in qualifying.Data.Snapshot.Cars.Values.Where(c => c.Laps is { Count: > 0 }))
                if (cv.Laps!.Where(l => l.Time > 0 && !l.Invalid).MinBy(l => l.Time) is { } best)
                    qualBest[cv.Number] = best;

        // Gaps are measured from the best lap of the first car in session.Order that passed the
        // filter.
        var lead = session.BestLapTime(shoot[0])!.Value;
        var rows = new List<ReportRow>();
        foreach (var car in shoot)
        {
            // This is the car's quickest valid lap with a positive time. First() relies on the
            // HasValidLap filter above to leave at least one such lap.
            var mine = session.Laps[car].Where(x => x.Time > 0 && !x.Invalid).OrderBy(x => x.Time).First();
            var time = mine.Time!.Value;
            qualBest.TryGetValue(car, out var q);
            var cells = new List<ReportCell>
            {
                session.Cars[car].Pos > 0 ? (ReportCell)session.Cars[car].Pos : (ReportCell)"–",
                (ReportCell)HashedCarId(car),
                (ReportCell)DriverName(car)
            };
            // A time within 1e-6 of that lead is marked "sb", and its gap shows an em dash instead
            // of a number.
            cells.Add(new ReportCell(ChartHtml.FormatTime(time), Math.Abs(time - lead) < 1e-06 ? "sb" : "", "", time));
            cells.Add(Math.Abs(time - lead) < 1e-06 ? (ReportCell)"—" : new ReportCell("+" + ChartHtml.FormatNumber(time - lead, "0.000"), "", "", time - lead));
            cells.Add(q?.Time is { } qualTime ? new ReportCell(ChartHtml.FormatTime(qualTime), "", "", qualTime) : (ReportCell)"–");
            // Negative means the shootout was quicker. For example, 89.800 against 90.100 shows
            // -0.300 and is marked "pb".
            cells.Add(q?.Time is { } qualLap ? new ReportCell(ChartHtml.FormatSigned(time - qualLap, 3), time < qualLap ? "pb" : "", "", time - qualLap) : (ReportCell)"–");
            // Sectors one to three are compared with the qualifying lap's S1 to S3. A missing or
            // non-positive time on either side gives a dash, because a lifted comparison with null
            // is false.
            for (int i = 0; i < 3; i++)
            {
                var own = mine.SectorTime(i);
                var theirs = i switch { 0 => q?.S1, 1 => q?.S2, _ => q?.S3 };
                cells.Add(own > 0 && theirs > 0
                    ? new ReportCell(ChartHtml.FormatSigned(own.Value - theirs.Value, 3), "", "", own.Value - theirs.Value)
                    : (ReportCell)"–");
            }
            rows.Add(CreateRow(session, car, cells));
        }
        return new ReportSection("C7", "Shootout lap against the qualifying lap",
            qualifying is null ? "each car's one lap · the qualifying session before it is not in this weekend's reports, so no comparison"
                               : "each car's one lap against its own best lap in " + ChartHtml.HtmlEncode(qualifying.Label) + ", by sector (negative = quicker)",
            ChartHtml.RenderTableColumns(new ReadOnlyArray<string>(["Pos", "Car", "Driver", "Shootout", "Gap", "Qualifying", "vs Q", "S1", "S2", "S3"]), rows, 3, "", (0, "asc"),
                -1, -1, 1), "");
    }

    /// <summary>
    /// The order the cars ran, one row each, with the clock as each car's first timed lap started.
    /// </summary>
    private ReportSection? BuildRunningOrderReport()
    {
        var ran = session.Order.Where(HasTimedLaps).ToList();
        if (ran.Count == 0) return null;
        // Cars are sorted by the clock at the start of their first timed lap, and each row gets
        // its place in that order.
        var rows = ran.OrderBy(GetFirstTimedLapStart).ToList().Select((car, i) => BuildTableRow(car, i));
        return new ReportSection("C8", "Running order",
            "the order cars ran, with the clock as the lap started · read with the result to see if running order mattered",
            ChartHtml.RenderTableColumns(new ReadOnlyArray<string>(["Out", "Car", "Driver", "Lap started", "Lap", "Result"]), rows, 3, "", (0, "asc"),
                -1, -1, 1), "");
    }

    private double? GetStintBest(string car) => session.BestLapTime(car);

    /// <summary>A car's clean race laps: no safety car, in-lap or out-lap, valid, after lap 1.</summary>
    private IEnumerable<double> CleanRaceLapTimes(string car) =>
        session.Laps[car].Where(l => !l.Sc && !l.InLap && !l.OutLap && l.Time > 0 && !l.Invalid && l.Lap > 1)
            .Select(l => l.Time!.Value);

    /// <summary>
    /// The best lap is wrapped as an estimate with a count of one; a car with no best lap gives
    /// null.
    /// </summary>
    private Estimate? GetRaceSummary(string car) =>
        session.BestLapTime(car) is { } best ? new Estimate(best, 1) : null;

    private Estimate? GetWeightedSummary(string car) =>
        WeightedLapTime(car) is { } weighted ? new Estimate(weighted, 1) : null;

    /// <summary>
    /// Only stint figures that have a Drop value are summarised.
    /// </summary>
    private Estimate? GetStintSummary(string car) =>
        Summarize(StintFigs[car].Where(f => f.Drop.HasValue).Select(f => f.Drop!.Value));

    /// <summary>
    /// Stops made during a safety-car period are left out of every regular-stop figure.
    /// </summary>
    private IEnumerable<PitStop> GetRegularStops(string car) => Stops[car].Where(x => !x.SafetyCarPeriod);

    /// <summary>
    /// With no regular stops this returns null; otherwise the estimate is the shortest lane time,
    /// with the number of regular stops as its count.
    /// </summary>
    private Estimate? GetStopSpanSummary(string car)
    {
        if (!GetRegularStops(car).Any()) return null;
        return new Estimate(GetRegularStops(car).Min(x => x.Lane), GetRegularStops(car).Count());
    }

    private Estimate? GetStopLaneSummary(string car) => Summarize(GetRegularStops(car).Select(x => x.Lane));

    /// <summary>
    /// Only stops with both entry and exit losses count, and each stop's value is their sum.
    /// </summary>
    private Estimate? GetFilteredStopSummary(string car) =>
        Summarize(GetRegularStops(car).Where(x => x.EntryLoss.HasValue && x.ExitLoss.HasValue).Select(x => x.EntryLoss!.Value + x.ExitLoss!.Value));

    private string CarLabel(string car) =>
        $"#{ChartHtml.HtmlEncode(car)}<small>{ChartHtml.HtmlEncode(session.DisplayName(car))}{(session.IsReferenceCar(car) ? " · reference" : "")}</small>";

    private bool HasSummary(string car) => session.LapStats(car) is not null;

    /// <summary>
    /// This expects HasSummary(car) to be true, since a null LapStats cannot give F70.
    /// </summary>
    private double GetSummaryValue(string car) => session.LapStats(car).F70;

    private bool HasStops(string car) => Stops[car].Count > 0;

    private double SumLanes(string car) => Stops[car].Sum(x => x.Lane);

    private int CountStops(string car) => Stops[car].Count;

    private double LaneTotal(string car) => Stops[car].Sum(x => x.Lane);

    /// <summary>
    /// With no stops this is 0.0/0, which is NaN, so HasStops should be checked first.
    /// </summary>
    private double AverageLane(string car) => Stops[car].Sum(x => x.Lane) / Stops[car].Count;

    /// <summary>
    /// The values are copied into a list, and the median comes from Spreadsheet.Stats.Median.
    /// </summary>
    internal static double MedianOf(IEnumerable<double> values)
    {
        var list = new List<double>();
        list.AddRange(values);
        return Spreadsheet.Stats.Median(new ReadOnlyList<double>(list));
    }

    private double StopTally(string car) => Stops[car].Count;

    private double MeanLane(string car) => Stops[car].Sum(x => x.Lane) / Stops[car].Count;

    /// <summary>
    /// Min and Max over an empty stop list throw, so both expect at least one stop.
    /// </summary>
    private double MinLane(string car) => Stops[car].Min(x => x.Lane);

    private double MaxLane(string car) => Stops[car].Max(x => x.Lane);

    /// <summary>
    /// The first request for an ordered pair creates four empty lists and stores them; later
    /// requests return the same lists, so callers add to them in place. (a, b) and (b, a) are
    /// different keys.
    /// </summary>
    private static (List<double>, List<double>, List<double>, List<double>) GetOrAddSectorBuckets(
        string first, string second, Dictionary<(string, string), (List<double>, List<double>, List<double>, List<double>)> lapsByPair)
    {
        if (!lapsByPair.TryGetValue((first, second), out var buckets))
        {
            buckets = (new List<double>(), new List<double>(), new List<double>(), new List<double>());
            lapsByPair[(first, second)] = buckets;
        }
        return buckets;
    }

    internal static double? AverageOrNull(List<double> values) =>
        values.Count <= 0 ? null : values.Average();

    internal static ReportCell AverageCell(List<double> values)
    {
        if (AverageOrNull(values) is not { } average) return "–";
        // The average is shown to one decimal and marked "few" when it rests on fewer than three
        // values.
        return new ReportCell(ChartHtml.FormatNumber(average, "0.0"), values.Count < 3 ? "few" : "", "", average);
    }

    /// <summary>
    /// Each micro-sector's average over the quickest 70% of a driver's green laps; null where fewer than three.
    /// </summary>
    private double?[] BestSectorAverages(string car, string driver)
    {
        // Only this driver's green laps count, so co-drivers in the same car are kept apart.
        var laps = session.GreenLaps(car).Where(l => l.Driver == driver).ToList();
        var result = new double?[session.Nseg];
        for (int i = 0; i < session.Nseg; i++)
        {
            // Positive micro-sector times are sorted ascending, so Take keeps the quickest.
            var times = laps.Where(l => l.Micro[i] > 0).Select(l => l.Micro[i]!.Value).Order().ToList();
            // The count kept is 70% rounded to even: 10 times keep 7, 3 times keep 2, and 5 times
            // give 3.5, which rounds to 4.
            if (times.Count >= 3)
                result[i] = times.Take(Math.Max(1, (int)Math.Round(times.Count * 0.7, MidpointRounding.ToEven))).Average();
        }
        return result;
    }

    private double? FastestLapForDriver(string driver, string car) =>
        session.Laps[car].Where(l => l.Driver == driver && l.Time > 0 && !l.Invalid).Min(l => l.Time);

    /// <summary>
    /// The index is zero-based, so index 0 gives the mode name followed by 1.
    /// </summary>
    private string LapLabel(int index) => $"{session.TimingModeName}{index + 1}";

    /// <summary>The co-driver's race pace against the main driver's, as a sentence.</summary>
    private string DescribeRacePace(string car)
    {
        // The first listed driver is taken as the main driver and the second as the co-driver, so
        // the car needs at least two drivers.
        var drivers = GetCarDrivers(car);
        string main = drivers[0], co = drivers[1];
        var mainPace = BestLapInfo.From(session.GreenLaps(car).Where(l => l.Driver == main).Select(l => l.Time!.Value), 5);
        var coPace = BestLapInfo.From(session.GreenLaps(car).Where(l => l.Driver == co).Select(l => l.Time!.Value), 5);
        // For example, a co-driver F70 of 91.200 against 90.900 reads "0.300 s slower". If either
        // driver has no pace figure, the result is an empty string.
        if (mainPace is not null && coPace is not null)
            return $"#{ChartHtml.HtmlEncode(car)}: {ChartHtml.HtmlEncode(SessionReportViewModel.AbbreviateName(session.DriverDisplayName(car, co)))} " +
                   $"{(coPace.F70 >= mainPace.F70 ? ChartHtml.FormatNumber(coPace.F70 - mainPace.F70, "0.000") + " s slower" : ChartHtml.FormatNumber(mainPace.F70 - coPace.F70, "0.000") + " s quicker")} " +
                   $"than {ChartHtml.HtmlEncode(SessionReportViewModel.AbbreviateName(session.DriverDisplayName(car, main)))} on race pace.";
        return "";
    }

    /// <summary>
    /// The car's driver is blank when the car is not in session.Cars. Item3's numbers each get an
    /// "L" prefix, and Item4's strings are joined and encoded.
    /// </summary>
    private ReportRow BuildTimingRow(KeyValuePair<string, (int, int, SortedSet<int>, SortedSet<string>)> entry) =>
        CreateRow(session, entry.Key, new ReadOnlyArray<ReportCell>([
            HashedCarId(entry.Key),
            session.Cars.ContainsKey(entry.Key) ? DriverName(entry.Key) : "",
            entry.Value.Item1,
            entry.Value.Item2,
            string.Join(", ", entry.Value.Item3.Select(x => "L" + x)),
            ChartHtml.HtmlEncode(string.Join(", ", entry.Value.Item4))]));

    /// <summary>
    /// The sector's best is the smallest positive best time for that sector across all cars.
    /// </summary>
    private double? SectorBest(int sector) =>
        SessionReportViewModel.MinPositive(session.Cars.Keys.Select(car => session.SectorBestTimes(car)[sector]));
}

/*
 * Builds the ordered report pages for a race session as a lazy iterator: the classification page
 * is assembled here from the race summary rows, and the later pages come from other builder
 * methods. Several of those pages depend on conditions: a builder returning a non-null page, some
 * car having stopped, or the race being in endurance format. Because the pages are yielded, each
 * one is built only when the caller enumerates that far. A separate iterator lists the cars still
 * in the session, taking final order first and then competitor order.
 */
using System.Text;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;
using Spreadsheet;

namespace SessionReports;

internal sealed partial class SessionPageBuilder
{
    /// <summary>
    /// Race report pages in order: classification and race points, fastest laps, lap times, gap traces, first lap,
    /// the pit and stint pages when any car stopped, driver attribution for endurance races, and the safety-car page.
    /// </summary>
    private IEnumerable<PageSpec> YieldPages()
    {
        ScRace Race = sessionReport.ScRace;
        // With no rows the iterator ends before yielding anything, so Rows[0] below is never read
        // from an empty list.
        if (Race.Rows.Count == 0)
            yield break;
        bool IsEndurance = Race.Format == "endurance";
        // The header and every row test this same flag, so the Pts column is added to both or to
        // neither and the column counts always match.
        bool Points = Race.Rows.Any(C => C.Points != null);

        StringBuilder Table = new("<table><tr><th class='l'>Pos</th><th class='l'>Car</th><th class='l'>Drivers</th><th>Best lap</th><th>Gap</th><th class='c'>Stops</th><th>Stop cost</th><th class='c'>Grid</th><th class='c'>Net</th><th class='c'>L1</th><th>Sustained</th><th>vs field</th><th>Top 25%</th><th>Consist.</th>"
            + (Points ? "<th>Pts</th>" : "") + "</tr>");
        foreach (CarSummary C in Race.Rows)
        {
            // A position of 999 or more marks a car with no classified place. Its gap cell shows
            // the lap count, dimmed, so Pos 999 after 12 laps reads "12 laps".
            bool None = C.Pos >= 999;
            string G = C.Pos == 1 ? "—" : None ? $"{C.Laps} laps" : HtmlFormat.GapOrLaps(C.Gap, C.GapLaps, false);
            // Takes the first element of the Fastest tuple as the car number. Only that car's
            // best-lap cell gets the 'sb' class, and when Fastest does not match the pattern no
            // cell is marked.
            bool V = Race.Fastest is (var Fl, _, _) && Fl == C.Number;
            Table.Append($"<tr {CarRowAttributes(C.Number, C.Pos == 1)}><td class='pos'>{HtmlFormat.Esc(C.PosDisplay)}</td><td class='no'>#{HtmlFormat.Esc(C.Number)}</td>"
                + $"<td class='drv'>{HtmlFormat.Esc(string.Join(" / ", C.Drivers.Select(D => D.Name)))}</td><td class='{(V ? "sb" : "")}'>{HtmlFormat.LapTime(C.Best)} <small>L{C.BestLapNo}</small></td><td class='{(None ? "dim" : "")}'>{G}</td>"
                + $"<td class='c'>{C.Stops}</td><td>{(C.AvgCost is double Cost ? HtmlFormat.Fixed(Cost, "0.0") : "–")}</td>"
                + $"<td class='c'>{FormatGridSlot(C.Grid, C.Laps)}</td><td class='c'>{HtmlFormat.IntOrDash(C.PosGain)}</td><td class='c'>{HtmlFormat.IntOrDash(C.StartGain)}</td>"
                + $"<td class='best'>{HtmlFormat.LapTime(C.Sust)}</td><td>{HtmlFormat.Delta(C.SustDelta, true)}</td><td>{HtmlFormat.LapTime(C.Top25)}</td><td>{HtmlFormat.Fixed(C.Sd, "0.000")}</td>"
                + (Points ? "<td class='best'>" + (C.Points is int Pts ? HtmlFormat.Int(Pts) : "–") + "</td>" : "") + "</tr>");
        }
        Table.Append("</table>");

        // The first row is taken as the winner, and the second row's gap becomes the winning
        // margin shown in the headline.
        CarSummary Winner = Race.Rows[0];
        CarSummary Ahead = Race.Rows.Count > 1 ? Race.Rows[1] : null;
        // These use only cars with a value, so each pick is null when no car qualifies, and the
        // KPI cards below check for that null.
        CarSummary Total = Race.Rows.Where(C => C.Top25Delta != null).MinBy(C => C.Top25Delta);
        CarSummary Lead = Race.Rows.Where(C => C.AvgCost != null).MinBy(C => C.AvgCost);
        // Only positive gains count, so Gain stays null when nobody gained a place and the card
        // shows a dash.
        CarSummary Gain = Race.Rows.Where(C => C.PosGain > 0).MaxBy(C => C.PosGain);

        string SafetyCar = Race.ScPeriods.Count > 0
            ? $"{Race.ScPeriods.Count} safety-car period{(Race.ScPeriods.Count != 1 ? "s" : "")} ({Race.ScLaps.Count} laps)"
            : "no safety car";
        // A lapped runner-up gets lap text from GapOrLaps with no time. Otherwise the time gap is
        // shown to three decimals, so a gap of 2.5 gives "+2.500 s".
        string Margin = Ahead is null ? "–"
            : Ahead.GapLaps > 0 ? HtmlFormat.GapOrLaps(null, Ahead.GapLaps, false)
            : Ahead.Gap is double Gap ? "+" + HtmlFormat.Fixed(Gap, "0.000") + "<small> s</small>" : "–";
        IEnumerable<string> Lines =
        [
            $"<b>#{HtmlFormat.Esc(Winner.Number)} {HtmlFormat.Esc(DriverNames(Winner.Number))}</b> from grid {Winner.Grid} · led {Race.LapsLed.GetValueOrDefault(Winner.Number)} of {Race.Laps} laps",
            $"{Race.LeadChanges} lead changes at the line · {SafetyCar}",
        ];
        IEnumerable<(string, string, string, string)> Cards =
        [
            HtmlFormat.Kpi("Best top-25% pace", HtmlFormat.Delta(Total?.Top25Delta, true),
                Total is null ? "" : "#" + HtmlFormat.Esc(Total.Number) + " " + HtmlFormat.Esc(string.Join(" / ", Total.Drivers.Select(D => D.Name))), "vs field, same lap"),
            HtmlFormat.Kpi("Cheapest pit cycle", Lead is null ? "–" : HtmlFormat.Fixed(Lead.AvgCost.Value, "0.0") + " s",
                Lead is null ? "" : $"#{HtmlFormat.Esc(Lead.Number)} · {Lead.Stops} stops", "typical in + out-lap loss"),
            HtmlFormat.Kpi("Biggest mover", Gain?.PosGain > 0 ? $"▲{Gain.PosGain}" : "–",
                Gain is null ? "" : "#" + HtmlFormat.Esc(Gain.Number) + " " + HtmlFormat.Esc(string.Join(" / ", Gain.Drivers.Select(D => D.Name))),
                Gain is null ? "" : $"grid {Gain.Grid} → P{Gain.Pos}"),
        ];
        string Headline = HtmlFormat.Hero(Margin, "Winning margin", Lines, Cards);
        string Reading = "<b>Reading:</b> <i>Net</i> = places gained grid→flag · <i>L1</i> = places gained on lap 1 · <i>Sustained</i> = average of the car's fastest 50 % of green laps (lap 1, safety-car, in/out laps excluded) · <i>vs field</i> = sustained pace against the field median at the same point of the race · <i>Stop cost</i> = typical time lost per stop (in-lap S3 + out-lap S1 vs the car's own green pace)."
            + (Points ? " <i>Pts</i> = race points: Natsoft's meeting points at the flag minus those after the previous race." : "");
        string Championship = BuildChampionshipTable();
        yield return new PageSpec
        {
            Title   = "Classification and race points",
            Sub     = HtmlFormat.Esc($"{Race.Laps} laps · {Race.Classified} classified · {Race.GreenLapsField} green laps timed · official classification"),
            Body    = string.Concat(Headline, Table.ToString(), "<div class='read'>", Reading, "</div>", Championship),
            Metrics = [93, 52, 53, 82, 95],
        };

        yield return BuildFastestLapsPage(Race);

        // Gives the chart the safety-car laps as a set and the per-lap field medians as a
        // reference series labelled "field median". The gap-trace page reads this chart.
        LapStore LapChart = new([.. Race.Rows.Select(C => C.ToResult())], Race.Laps, Race.ScLaps.ToHashSet(), Race.FieldMedByLap, "field median");
        List<double> Medians = Race.FieldMedByLap.OrderBy(P => P.Key).Select(P => P.Value).ToList();
        // The trend needs at least 20 laps of medians ordered by lap. It subtracts the median of
        // the last 15 laps from the median of the first 15, so with 20 laps the two windows share
        // 10 laps. For example, 92.4 early and 91.9 late give Change 0.5, which reads "0.50 s/lap
        // faster".
        double? I = Medians.Count < 20
            ? null
            : Stats.Median(Medians.Take(15).ToList()) - Stats.Median(Medians.Skip(Medians.Count - 15).ToList());
        PageSpec LapTimes = BuildLapChartPage("Lap times across the race", $"every timed lap · Lap or Time of day · safety car shaded · {Race.Laps} laps",
            I is double Change ? $" The field's median lap got <b>{HtmlFormat.Fixed(Math.Abs(Change), "0.00")} s/lap</b> {(Change > 0 ? "faster" : "slower")} from the first 15 laps to the last 15." : "",
            [8, 11, 18]);
        // Page builders can return null when they have nothing to show, and those pages are
        // skipped instead of being yielded.
        if (LapTimes != null)
            yield return LapTimes;

        PageSpec GapTrace = BuildGapTracePage(LapChart);
        if (GapTrace != null)
            yield return GapTrace;
        PageSpec GapPage = GapChartBuilder.BuildGapPage(sessionReport);
        if (GapPage != null)
            yield return GapPage;

        yield return BuildFirstLapPage(Race);

        // The pit, stint and stint-matrix pages appear only when at least one car made a stop.
        if (Race.Rows.Any(C => C.Stops > 0))
        {
            PageSpec CarTotals = BuildCarTotalsPage(Race);
            if (CarTotals != null)
                yield return CarTotals;
            PageSpec PitWork = BuildDriverPitWorkPage(Race);
            if (PitWork != null)
                yield return PitWork;
            PageSpec PitLoss = BuildPitLossPage();
            if (PitLoss != null)
                yield return PitLoss;

            // The chart is drawn 992 wide, with team colours taken from the snapshot. An empty
            // string means nothing was drawn, and then the page is left out.
            string Gfx = ChartBuilder.RenderStintChart(Race.Rows, Race.Rows, IsEndurance, 992, TeamColours.BuildColourMap(sessionReport.Data.Snapshot.Team));
            if (Gfx.Length > 0)
                yield return new PageSpec
                {
                    Title   = "Stint spread",
                    Sub     = "every stint of every car · fastest, median and slowest green lap · finishing order",
                    Body    = "<div class='gfx'>" + Gfx + "</div><div class='read'><b>Reading:</b> one row per car, one block per stint (out-lap to in-lap). The bar runs from the stint's fastest to its slowest green lap, the black tick is the median green lap and ◆ the fastest lap, on one lap-time scale (higher = faster). A short bar with the tick near the diamond = a tight, consistent stint. Stints of fewer than three green laps show the lap count only.</div>",
                    Metrics = [43, 44, 47, 55],
                };

            // The stint matrix is added only if some car has a top-25% pace value.
            if (Race.Rows.Any(C => C.Top25 is not null))
                yield return BuildCarStintMatrix(Race);
        }

        // Driver attribution is produced only for races whose format is exactly "endurance".
        if (IsEndurance)
            yield return BuildDriverAttribution(Race);

        yield return BuildSafetyCarPage(Race);
    }

    /// <summary>Cars still in the session, in final order first and then in competitor order, each once.</summary>
    private IEnumerable<CarView> CarsInSessionOrder()
    {
        // Done.Add returns false for a number already seen, so a car that is in both lists is
        // yielded once, at its final-order position. Numbers missing from the snapshot, or whose
        // car is no longer InSession, are skipped.
        SessionSnapshot Snapshot = sessionReport.Data.Snapshot;
        HashSet<string> Done = [];
        foreach (string Number in sessionReport.Data.Final.Select(F => F.Number).Concat(sessionReport.Data.Competitors.Keys))
            if (Done.Add(Number) && Snapshot.Cars.TryGetValue(Number, out CarView View) && View.InSession)
                yield return View;
    }
}

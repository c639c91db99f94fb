/*
 * Builds the HTML pages for a session report, plus helpers that read tagged lap data. Two helpers
 * work on the laps of every car: one marks the laps run under the safety car, and the other
 * averages the green laps for each lap number. The gap-trace page draws a chart from a lap store.
 * The fastest-quarter and first-lap pages each turn a support race's rows into a table with a
 * reading note. The pages that use team colours build the colour map from the shared sessionReport
 * snapshot. Each page is returned as a PageSpec holding a title, a subtitle, the HTML body and
 * metric ids.
 */
using System.Text;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;
using Spreadsheet;

namespace SessionReports;

internal sealed partial class SessionPageBuilder
{
  /// <summary>Laps run mostly behind the safety car: at least half of the timed crossings on that lap are
  /// tagged "sc" (start crossings and untimed laps ignored).</summary>
  private static HashSet<int> FindSafetyCarLaps(IEnumerable<IReadOnlyList<TaggedLap>> cars)
  {
    // Flattens every car's laps, drops untimed crossings (Time of zero or less) and start
    // crossings, and groups what is left by lap number.
    var byLap = cars.SelectMany(x => x).Where(l => l.Time > 0 && l.Tag != "start").GroupBy(l => l.Lap);
    // A lap counts when the "sc" crossings are at least half of the lap's crossings. Doubling the
    // count keeps the test in integer maths, and a tie counts as a safety-car lap. With 4
    // crossings, 2 "sc" gives 4 >= 4 and the lap is kept; 1 "sc" gives 2 < 4 and it is not.
    return [.. byLap.Where(g => g.Count(l => l.Tag == "sc") * 2 >= g.Count()).Select(g => g.Key)];
  }

  /// <summary>Mean green-lap time per lap number, for laps with at least three green crossings.</summary>
  private static Dictionary<int, double> AverageGreenLaps(IEnumerable<IReadOnlyList<TaggedLap>> cars) =>
      cars.SelectMany(x => x).Where(l => l.Tag == "green").GroupBy(l => l.Lap)
          .Where(g => g.Count() >= 3).ToDictionary(g => g.Key, g => g.Average(l => l.Time));

  /// <summary>Copy of the store with every car passed through ApplyRaceTime.</summary>
  private LapStore CopySessionWithCars(LapStore store)
  {
    // The copy gets a new Cars list built from the source store's cars through ApplyRaceTime, so
    // the source's Cars property is not reassigned.
    LapStore copy = store.Copy();
    copy.Cars = [.. store.Cars.Select(ApplyRaceTime)];
    return copy;
  }

  /// <summary>Gap trace of every car against the winner's average pace; null when there is no chart.</summary>
  private PageSpec? BuildGapTracePage(LapStore store)
  {
    // An empty SVG string means there is nothing to chart, and the page is then dropped by
    // returning null.
    string svg = ChartBuilder.RenderGapChart(store, 992, 760, TeamColours.BuildColourMap(sessionReport.Data.Snapshot.Team));
    if (svg.Length == 0)
      return null;
    // The first car in the store is taken as the winner for the reference pace.
    CarEntry leader = store.Cars[0];
    // The reference lap is the winner's race time divided by laps done, so 3000 s over 25 laps
    // gives 120 s. Math.Max keeps a zero lap count from dividing by zero; the race time is then
    // used as it stands.
    double refLap = leader.RaceTime / Math.Max(1, leader.LapsDone);
    return new PageSpec
    {
      Title = "Gap trace",
      Sub = "every car against the winner's average pace · top six coloured · safety car shaded",
      Body = $"<div class='gfx'>{svg}</div><div class='read'><b>Reading:</b> each line is a car's elapsed time against " +
        $"a reference car lapping at the winner's average pace, stops included ({HtmlFormat.LapTime(refLap)}): the line climbs " +
        "when a car laps quicker than that and falls when slower; a pit stop is a drop of about one stop-cycle. " +
        "The vertical order at any lap is the running order. Lap 1 is backed out of the official race time " +
        "(the feed has no lap-1 time from a standing start).</div>",
      Metrics = [72, 73],
    };
  }

  /// <summary>Fastest-25 % ranking of a race, loss coloured against the spread between the fastest and slowest
  /// driver.</summary>
  private PageSpec BuildFastestQuarterPage(SupportRace race)
  {
    // Keeps only drivers with a positive Top25 and sorts them fastest first, so rows[0] is the
    // benchmark and rows[^1] is the slowest.
    var rows = race.Rows.Where(x => x.Top25 > 0).OrderBy(x => x.Top25).ToList();
    // Top25 values of 90.2, 90.5 and 91.4 give bestTop 90.2 and span 1.2. With no rows, both are
    // 0.
    double bestTop = rows.Count > 0 ? rows[0].Top25 : 0, span = rows.Count > 0 ? rows[^1].Top25 - bestTop : 0;
    var laps = rows.SelectMany(x => x.LapTimes.Where(l => l.Tag == "green").Select(l => l.Time)).ToList();
    // Every driver's strip shares one axis. It runs from 0.3 s under the fastest green lap of the
    // whole field to 2.2 s over the field median. With no green laps, the axis falls back to 0 to
    // 1.
    double lo = laps.Count > 0 ? laps.Min() - 0.3 : 0, hi = laps.Count > 0 ? Stats.Median(laps) + 2.2 : 1;
    var teamMap = TeamColours.BuildColourMap(sessionReport.Data.Snapshot.Team);
    var sb = new StringBuilder("<table><tr><th class='l'>#</th><th class='l'>Driver</th><th class='l'>Car</th>" +
        "<th class='c'>Green laps</th><th>Top-25%<small>avg</small></th><th class='c'>Loss</th>" +
        "<th>Top-25%<small>vs field</small></th><th>Best</th><th>Pace<small>mean</small></th>" +
        "<th class='c'>Green</th><th class='c'>Fin.</th></tr>");
    for (int i = 0; i < rows.Count; i++)
    {
      var r = rows[i];
      var vals = r.LapTimes.Where(l => l.Tag == "green").Select(l => l.Time).ToList<double>();
      var lane = ChartBuilder.RenderDistribution(vals, lo, hi, 170, 18, teamMap.GetValueOrDefault(r.Number));
      // The Loss cell is shaded on a scale from 0 to span. With the values above, the 91.4 driver
      // shows +1.200 at the far end and the leader shows +0.000.
      sb.Append($"<tr {CarRowAttributes(r.Number, i == 0)}><td class='pos'>{i + 1}</td>" +
          $"<td class='drv'>{HtmlFormat.Bold(r.Driver)}</td><td class='no'>#{HtmlFormat.Esc(r.Number)}</td><td class='c'>{lane}</td>" +
          $"<td class='best'>{HtmlFormat.LapTime(r.Top25)}</td>" +
          HtmlFormat.ShadedCell(r.Top25 - bestTop, 0, span, "+" + HtmlFormat.Fixed(r.Top25 - bestTop, "0.000"), true) +
          $"<td>{HtmlFormat.Delta(r.Top25Delta, true)}</td><td>{HtmlFormat.LapTime(r.Best)}</td><td>{HtmlFormat.LapTime(r.Pace)}</td>" +
          $"<td class='c'>{r.NGreen}</td><td class='c'>{HtmlFormat.Esc(r.PosDisplay)}</td></tr>");
    }
    sb.Append("</table>");
    // The legend explains the columns built by the loop above, so it must change whenever those
    // columns change.
    const string formula = "<b>Reading:</b> <i>Top-25%</i> = average of the driver's fastest quarter of green " +
        "laps · <i>Loss</i> = gap to the fastest driver (blue = close, red = far) · <i>vs field</i> = against " +
        "the field median green lap · strip: every green lap (dots, fastest quarter solid), fastest lap (◆), " +
        "top-25 % average (bar).";
    return new PageSpec
    {
      Title = "Fastest 25 % of race laps",
      Sub = $"ranked on the average of each driver's fastest quarter of green laps · all {rows.Count} drivers with green laps",
      Body = $"{sb}<div class='read'>{formula}</div>",
      Metrics = [53, 29, 47],
    };
  }

  /// <summary>The grid slot when there is one, "PL" (pit-lane start) when there is none but a start order,
  /// "–" otherwise.</summary>
  private static string FormatGridSlot(int grid, int start) => grid > 0 ? HtmlFormat.Int(grid)
      : (start > 0 ? $"<span title='no grid slot: pit-lane start'>PL</span>" : "–");

  /// <summary>Grid → lap-1 → flag table: each car's grid slot, position at the end of lap 1, places gained on
  /// lap 1 and over the whole race, ordered by finishing position.</summary>
  private PageSpec BuildFirstLapPage(SupportRace race)
  {
    // Only classified finishers (Pos > 0) are listed, ordered by finishing position. Grid is
    // printed as a raw number here, not through FormatGridSlot.
    var rows = race.Rows.Where(x => x.Pos > 0).OrderBy(x => x.Pos).ToList();
    var sb = new StringBuilder("<table><tr><th class='l'>Grid</th><th class='l'>Car</th><th class='l'>Driver</th>" +
        "<th class='c'>Lap 1</th><th class='c'>L1 places</th><th class='c'>Finish</th><th class='c'>Net</th></tr>");
    // A Lap1Pos of zero shows as a dash. Both gain columns go through IntOrDash.
    foreach (var r in rows)
      sb.Append($"<tr {CarRowAttributes(r.Number, false)}><td class='pos'>{r.Grid}</td>" +
        $"<td class='no'>#{HtmlFormat.Esc(r.Number)}</td><td class='drv'>{HtmlFormat.Esc(r.Driver)}</td>" +
        $"<td class='c'>{(r.Lap1Pos > 0 ? "P" + r.Lap1Pos : "–")}</td>" +
        $"<td class='c'>{HtmlFormat.IntOrDash(r.StartGain)}</td><td class='c'>{HtmlFormat.Esc(r.PosDisplay)}</td>" +
        $"<td class='c'>{HtmlFormat.IntOrDash(r.PosGain)}</td></tr>");
    sb.Append("</table>");
    // MaxBy returns null when no car gained places, and the callouts below then fall back to "–"
    // and empty text. Although it is named worst, the second variable holds the car with the most
    // places gained from the grid to the flag.
    var best = rows.Where(x => x.StartGain > 0).MaxBy(x => x.StartGain);
    var worst = rows.Where(x => x.PosGain > 0).MaxBy(x => x.PosGain);
    // The hero shows the largest lap-1 gain. The KPIs show the largest gain from grid to flag and
    // count the cars that gained or lost places on lap 1. Cars with a StartGain of zero fall into
    // neither count.
    string callouts = HtmlFormat.Hero(best?.StartGain > 0 ? $"▲{best.StartGain}" : "–", "Most places on lap 1",
        new[]
        { best == null ? "" : $"<b>#{HtmlFormat.Esc(best.Number)} {HtmlFormat.Esc(best.Driver)}</b> · grid {best.Grid} → P{best.Lap1Pos} at the end of lap 1",
          "positions at the line, from the timing feed" },
        new[] { HtmlFormat.Kpi("Most places, grid → flag", worst?.PosGain > 0 ? $"▲{worst.PosGain}" : "–",
            worst == null ? "" : $"#{HtmlFormat.Esc(worst.Number)} {HtmlFormat.Esc(worst.Short)}", ""),
          HtmlFormat.Kpi("Gained on lap 1", HtmlFormat.Int(rows.Count(x => x.StartGain > 0)), "cars", ""),
          HtmlFormat.Kpi("Lost on lap 1", HtmlFormat.Int(rows.Count(x => x.StartGain < 0)), "cars", "") });
    return new PageSpec
    {
      Title = "First lap and places gained",
      Sub = "grid → end of lap 1 → flag, every starter",
      Body = callouts + sb.ToString() +
        "<div class='read'><b>Reading:</b> grid slot, position at the end of lap 1 (the line), places gained on lap 1 and from " +
        "the grid to the flag. The tool takes lap 1 from the first green lap when Natsoft marks lap 1 invalid " +
        "(every standing start: lap 1 has no time); here lap 1 is lap 1.</div>",
      Metrics = [64, 70],
    };
  }
}

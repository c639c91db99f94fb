/*
 * Builds two pit-stop report pages from a race: a per-car table of total pit-lane time and a
 * per-driver table of time lost around stops. Each method filters its rows, sorts them ascending
 * so index 0 is the best, and writes an HTML table with a StringBuilder. It then places a hero
 * block with KPI tiles above the table and a reading note below it, all inside a PageSpec. Each
 * method returns null when no row qualifies, so callers must allow for a missing page.
 */
using System.Linq;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;
using Spreadsheet;

namespace SessionReports;

internal sealed partial class SessionPageBuilder
{
    // ---------- pit lane — total time per car --------------------

    private PageSpec BuildCarTotalsPage(ScRace race)
    {
        // Only cars with at least one lane stop are kept, sorted by LaneTotal ascending, so the
        // first car has the least pit-lane time.
        var cars = race.Rows.Where(c => c.LaneN > 0).OrderBy(c => c.LaneTotal).ToList();
        if (cars.Count == 0)
        {
            // No car made a lane stop, so there is no page to build.
            return null;
        }
        // Because the list is sorted, its ends give the shading range; for totals 150, 180 and 240
        // s, min is 150 and max is 240.
        double minTotal = cars[0].LaneTotal;
        double maxTotal = cars[cars.Count - 1].LaneTotal;
        var table = new System.Text.StringBuilder(
            "<table><tr><th class='l'>#</th><th class='l'>Car</th><th class='l'>Drivers</th>" +
            "<th class='c'>Fin.</th><th class='c'>Stops</th>" +
            "<th class='c'>Total<small>pit lane</small></th>" +
            "<th>Avg<small>per stop</small></th><th>Best</th><th>Worst</th>" +
            "<th class='c'>Est.</th><th class='c'>Under<small>SC</small></th>" +
            "<th class='l'>Every stop (lap · seconds)</th></tr>");
        for (int i = 0;i<cars.Count;i++)
        {
            CarSummary car = cars[i];
            // LaneTime is nullable, and the is-double test skips stops without a value, so only
            // timed or estimated stops feed the Best and Worst columns.
            var stops = car.StopRows.Where(s => s.LaneTime is double).Select(s => s.LaneTime.Value).ToList();
            // Each stop becomes lap plus seconds with optional flags; lap 12 at 64.27 s,
            // estimated, under safety car, reads "L12 64.3 est. SC".
            string stopList = string.Join(" · ", car.StopRows.Where(s => s.LaneTime is double).Select(s =>
                "L" + s.Lap + " " + s.LaneTime.Value.ToString("0.0") +
                    (s.LaneEst ? " est." : "") + (s.UnderSc ? " SC" : "")));
            // The rank column is the position in this sorted list (i + 1), not the finishing
            // position, which is shown from PosDisplay; the i == 0 flag marks the first row.
            table.Append("<tr ").Append(CarRowAttributes(car.Number, i == 0)).Append(">")
              .Append("<td class='pos'>").Append(i + 1).Append("</td>")
              .Append("<td class='no'>#").Append(HtmlFormat.Esc(car.Number)).Append("</td>")
              .Append("<td class='drv'>").Append(HtmlFormat.Esc(string.Join(" / ", car.Drivers.Select(d => d.Name)))).Append("</td>")
              .Append("<td class='c'>").Append(HtmlFormat.Esc(car.PosDisplay)).Append("</td>")
              .Append("<td class='c'>").Append(car.LaneN).Append("</td>" +
              HtmlFormat.ShadedCell(car.LaneTotal, minTotal, maxTotal, HtmlFormat.Fixed(car.LaneTotal, "0.0") + " s", true) + (
              "<td>" + HtmlFormat.Fixed(car.LaneAvg, "0.0") + " s" + "</td>" +
              "<td>" + HtmlFormat.Fixed(stops.Min(), "0.0") + " s" + "</td>" +
              "<td>" + HtmlFormat.Fixed(stops.Max(), "0.0") + " s" + "</td>" +
              "<td class='c'>" + (car.LaneNEst > 0 ? HtmlFormat.Int(car.LaneNEst) : "") + "</td>") +
              "<td class='c'>" + (car.LaneSc > 0 ? HtmlFormat.Int(car.LaneSc) : "") + "</td>" +
              "<td class='l' style='font-size:7.6px'>" + stopList + "</td></tr>");
        }
        // The table is closed only after every car row has been appended.
        table.Append("</table>");

        // The leader here is the car with the lowest lane total, not the race winner.
        CarSummary leader = cars[0];
        // Every timed stop of every car is flattened into a (car, stop) pair, so the quickest
        // single stop can be reported together with the car that made it.
        var best = cars.SelectMany(c => c.StopRows.Where(s => s.LaneTime is double).Select(s => (Car: c, Stop: s)))
                     .MinBy(p => p.Stop.LaneTime.Value);
        // The median KPI uses Stats.Median over all listed cars, both for totals and for stop
        // counts, each rounded to whole numbers.
        string heroValue = HtmlFormat.Fixed(leader.LaneTotal, "0.0") + "<small> s</small>",
               heroLabel = "Least total time in the pit lane",
               quickLabel = "Quickest measured stop",
               quickValue = best.Car is null
                   ? "–"
                   : HtmlFormat.Fixed(best.Stop.LaneTime.Value, "0.0") + " s",
               quickNote = best.Car is null
                   ? ""
                   : "#" + HtmlFormat.Esc(best.Car.Number) + " · lap " + best.Stop.Lap,
               medianLabel = "Field median total", quickSpan = "pit entry → pit exit",
               medianValue = HtmlFormat.Fixed(Stats.Median(cars.Select(c => c.LaneTotal).ToList()), "0") + " s",
               medianStops = "over " + HtmlFormat.Fixed(Stats.Median(cars.Select(c => (double)c.LaneN).ToList()), "0") + " stops";
        // The last car in the ascending list has the most lane time, so its total and stop count
        // fill the worst KPI.
        string worstLabel = "Most time in the lane",
               worstValue = HtmlFormat.Fixed(cars[cars.Count - 1].LaneTotal, "0") + " s",
               worstNote = "#" + HtmlFormat.Esc(cars[cars.Count - 1].Number) + " · " + cars[cars.Count - 1].LaneN + " stops";
        var page = new PageSpec
        {
            Title = "Pit lane — total time per car",
            Sub = "pit entry → pit exit, every stop summed · lower is better",
            Body = string.Concat(
      HtmlFormat.Hero(heroValue, heroLabel, ["<b>#" + HtmlFormat.Esc(leader.Number) + "</b> " + HtmlFormat.Esc(DriverNames(leader.Number)), leader.LaneN + " stop" +
              (leader.LaneN == 1 ? "" : "s") + " · " + HtmlFormat.Fixed(leader.LaneAvg, "0.0") + " s per stop"], [HtmlFormat.Kpi(quickLabel, quickValue, quickNote, quickSpan), HtmlFormat.Kpi(medianLabel, medianValue, medianStops, ""), HtmlFormat.Kpi(worstLabel, worstValue, worstNote, "")]),
      table.ToString(),
      "<div class='read'>" +
  "<b>Reading:</b> total time between the pit-entry and pit-exit timing lines over every stop " +
  "(lower is better), timed by the loops. A stop the loops missed is estimated from the in-lap S3 and " +
  "out-lap S1 loss, scaled by the car's own measured stops (<i>Est.</i>; \"est.\" in the stop list). " +
  "<i>Under SC</i> = stops made with the safety car out." +
      "</div>"),
            Metrics = [102, 79, 83, 84]
        };
        return page;
    }

    // ---------- pit work by driver -------------------------------

    private PageSpec BuildDriverPitWorkPage(ScRace race)
    {
        // KpiIn, KpiEntry and KpiOut are all checked for null before they are summed. Rows are
        // ranked ascending, so index 0 is the least time lost.
        var rows = race.Drivers.Where(d => d.KpiOut is not null && d.KpiIn is not null && d.KpiEntry is not null).Select(d => (Driver: d, KpiT: d.KpiIn!.Value + d.KpiEntry!.Value + d.KpiOut!.Value)).OrderBy(t => t.KpiT).ToList();
        // No driver has all three KPI values, so there is no page to build.
        if (rows.Count == 0)
        {
            return null;
        }
        // Each column's shading range is read through MinMaxRange, with a selector for the column
        // and the shared state passed by ref; Item1 and Item2 of each result bound the shading.
        var state = new DriverGainState { Rows = rows };
        var inRange = MinMaxRange(d => d.KpiIn, ref state);
        var entryRange = MinMaxRange(d => d.KpiEntry, ref state);
        var outRange = MinMaxRange(d => d.KpiOut, ref state);
        // The total range comes from the summed KpiT values; for totals 4.10, 5.00 and 6.30 it is
        // (4.10, 6.30).
        var totalRange = (rows.Min(t => t.KpiT), rows.Max(t => t.KpiT));
        var table = new System.Text.StringBuilder(
            "<table><tr><th class='l'>#</th><th class='l'>Driver</th><th class='l'>Car</th>" +
            "<th class='c'>In-laps</th><th class='c'>In lap<small>S1+S2 loss</small></th>" +
            "<th class='c'>Pit entry<small>S3 loss</small></th>" +
            "<th class='c'>Out lap<small>S2+S3 loss</small></th>" +
            "<th class='c'>Out-laps</th><th class='c'>Total<small>s per stop</small></th></tr>");
        for (int i = 0;i<rows.Count;i++)
        {
            // Each row deconstructs into the driver and the summed KpiT.
            var (driver, total) = rows[i];
            table.Append("<tr ").Append(CarRowAttributes(driver.Number, i == 0)).Append(">" +
              "<td class='pos'>").Append(i + 1).Append("</td>" +
              "<td class='drv'>").Append(HtmlFormat.Bold(driver.Name)).Append("</td>" +
              "<td class='no'>#").Append(HtmlFormat.Esc(driver.Number)).Append("</td>" +
              "<td class='c'>").Append(driver.NIn).Append("</td>" +
              HtmlFormat.ShadedCell(driver.KpiIn, inRange.Item1, inRange.Item2, HtmlFormat.Fixed(driver.KpiIn, 2), true) +
              HtmlFormat.ShadedCell(driver.KpiEntry, entryRange.Item1, entryRange.Item2, HtmlFormat.Fixed(driver.KpiEntry, 2), true) +
              HtmlFormat.ShadedCell(driver.KpiOut, outRange.Item1, outRange.Item2, HtmlFormat.Fixed(driver.KpiOut, 2), true) +
              "<td class='c'>").Append(driver.NOut).Append("</td>" +
              HtmlFormat.ShadedCell(total, totalRange.Item1, totalRange.Item2, HtmlFormat.Fixed(total, 2), true) + "</tr>");
        }
        table.Append("</table>");

        // The first row has the lowest sum of in, entry and out loss.
        var (fastest, _) = rows[0];
        // Each KPI winner is picked on its own column over the filtered rows, so the best in lap,
        // best entry and best out lap may be three different drivers, none of them the overall
        // fastest.
        var (bestIn, _) = rows.MinBy(t => t.Driver.KpiIn);
        var (bestEntry, _) = rows.MinBy(t => t.Driver.KpiEntry);
        var (bestOut, _) = rows.MinBy(t => t.Driver.KpiOut!.Value);

        // The hero value is the fastest driver's summed loss, shown with two decimals.
        string heroValue = HtmlFormat.Fixed(rows[0].KpiT, 2) + "<small> s</small>",
               heroLabel = "Least time lost around the stops";
        // The hero block lists the fastest driver with the split of the three losses, and the KPI
        // tiles hold the per-column winners.
        var body = string.Concat(HtmlFormat.Hero(heroValue,
          heroLabel,
          ["<b>" + HtmlFormat.Bold(fastest.Name) + "</b> · #" + HtmlFormat.Esc(fastest.Number), "in " + HtmlFormat.Fixed(fastest.KpiIn, 2) +
              " · entry " + HtmlFormat.Fixed(fastest.KpiEntry, 2) + " · out " + HtmlFormat.Fixed(fastest.KpiOut!.Value, 2)],
          [HtmlFormat.Kpi("Best in lap", HtmlFormat.Fixed(bestIn.KpiIn, 2) + " s", HtmlFormat.Bold(bestIn.Name), ""),
            HtmlFormat.Kpi("Best pit entry", HtmlFormat.Fixed(bestEntry.KpiEntry, 2) + " s", HtmlFormat.Bold(bestEntry.Name), ""),
            HtmlFormat.Kpi("Best out lap", HtmlFormat.Fixed(bestOut.KpiOut!.Value, 2) + " s", HtmlFormat.Bold(bestOut.Name), ""),]),
          table.ToString(),
          "<div class='read'>" +
  "<b>Reading:</b> the driver's part of a stop, against the car's own green-lap medians: <i>In lap</i> = " +
  "in-lap S1+S2 (approach), <i>Pit entry</i> = in-lap S3 (braking to pit speed, to the entry line), " +
  "<i>Out lap</i> = out-lap S2+S3. Averages over the driver's stops; stops next to a safety car are " +
  "excluded. The lane itself is a crew measure (previous page)." +
  "</div>");
        // The page pairs the hero block, table and reading note with a title and subtitle that
        // state lower is better.
        var page = new PageSpec
        {
            Title = "Pit work by driver — in lap, entry, out lap",
            Sub = "time lost against the car's own green pace · lower is better",
            Body = body,
            Metrics = [77, 78, 81]
        };
        return page;
    }
}

/*
 * Builds two session report pages, a speed-trap table and a pit-stop table, each as a PageSpec
 * whose HTML body is a table followed by a short reading note. Both methods read the same car list
 * from EnumerateCars and format rows through the shared helpers CarRowAttributes, ClassHeader,
 * ClassCell, FormatDriverNames and HtmlFormat. Each returns null when no car has data for its
 * page.
 */
using SessionReports;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SessionReports;

internal sealed partial class SessionPageBuilder
{
    private PageSpec BuildSpeedTrapPage()
    {
        List<CarView> all = EnumerateCars().ToList();
        // Keeps only cars with a positive best reading, fastest first, so trapped[0] holds the
        // session's best speed.
        List<CarView> trapped = all
            .Where(c => c.TrapBestKmh is > 0)
            .OrderByDescending(c => c.TrapBestKmh!.Value)
            .ToList();
        // Returns null when no car has a positive reading, which also keeps the trapped[0] read
        // below from running on an empty list.
        if (trapped.Count == 0) return null;
        double bestSpeed = trapped[0].TrapBestKmh!.Value;
        StringBuilder body = new(
            $"<table><tr><th class='l'>#</th><th class='l'>Car</th><th class='l'>Driver</th>{ClassHeader}" +
            $"<th>Best<small>km/h</small></th><th class='c'>On lap</th><th>To the fastest<small>km/h</small></th>" +
            $"<th>Average<small>km/h</small></th><th class='c'>Laps<small>in the average</small></th><th class='c'>Readings</th></tr>");
        int pos = 0;
        // Cars without a reading follow the ranked ones in enumeration order; pos only advances
        // for cars with a reading. For example, readings of 250.3 and 248.1 get positions 1 and 2,
        // and a third car with no reading shows "–".
        foreach (CarView c in trapped.Concat(all.Where(c => !(c.TrapBestKmh is > 0))))
        {
            IReadOnlyList<LapView> laps = c.Laps ?? System.Array.Empty<LapView>();
            // Picks the lap with the highest reading; it stays null when no lap has one, and the
            // On lap cell then shows "–".
            LapView best = laps.Where(l => l.TrapKmh is > 0).MaxBy(l => l.TrapKmh!.Value);
            bool has = c.TrapBestKmh is > 0;
            // Only the first ranked row is highlighted. Best speeds within 0.05 of the fastest get
            // the 'sb' class. data-v holds the negated speed, so a lower value means faster. The
            // gap cell shows "—" when the car is within 0.05 of the fastest; otherwise it shows a
            // minus and the gap, so 250.3 against 248.1 gives "−2.2". Math.Max keeps the gap's
            // data-v from going below zero.
            body.Append($"<tr {CarRowAttributes(c.Number, pos == 0 && has)}>" +
                        $"<td class='pos'>{(has ? HtmlFormat.Int(++pos) : "–")}</td><td class='no'>#{HtmlFormat.Esc(c.Number)}</td><td class='drv'>{HtmlFormat.Esc(FormatDriverNames(c))}</td>{ClassCell(c.Class)}" +
                        $"<td class='{(has && Math.Abs(c.TrapBestKmh!.Value - bestSpeed) < 0.05 ? "sb" : "best")}'{(has ? $" data-v='{HtmlFormat.Fixed(-c.TrapBestKmh.Value, "0.0")}'" : "")}>{(has ? HtmlFormat.Fixed(c.TrapBestKmh.Value, "0.0") : "–")}</td>" +
                        $"<td class='c'>{(best is null ? "–" : HtmlFormat.Int(best.Lap))}</td><td{(!has ? "" : $" data-v='{HtmlFormat.Fixed(Math.Max(0, bestSpeed - c.TrapBestKmh!.Value), "0.0")}'")}>{(!has ? "–" : Math.Abs(bestSpeed - c.TrapBestKmh.Value) < 0.05 ? "—" : "−" + HtmlFormat.Fixed(bestSpeed - c.TrapBestKmh.Value, "0.0"))}</td>" +
                        $"<td{(c.TrapAvgKmh is > 0 ? $" data-v='{HtmlFormat.Fixed(-c.TrapAvgKmh.Value, "0.0")}'" : "")}>{(c.TrapAvgKmh is > 0 ? HtmlFormat.Fixed(c.TrapAvgKmh.Value, "0.0") : "–")}</td><td class='c'>{(c.TrapAvgLaps > 0 ? HtmlFormat.Int(c.TrapAvgLaps) : "–")}</td>" +
                        $"<td class='c'>{laps.Count(l => l.TrapKmh is > 0)}</td></tr>");
        }
        body.Append("</table>");
        return new() { Title = "Speed traps", Sub = "every car's best speed-trap reading · the lap it came on · average over its laps", Body = body + "<div class='read'><b>Reading:</b> the speed trap's reading on each lap (km/h, as Natsoft sends it). <i>Best</i> = the car's highest reading (the fastest in purple); <i>Average</i> = the mean over the car's laps with a reading, in-laps, out-laps and neutralised laps left out (count beside it); <i>Readings</i> = laps with a reading.</div>",
            Metrics = new ReadOnlyArray<int>(new[] { 17, 51 }) };
    }

    private PageSpec BuildPitStopPage()
    {
        List<CarView> all = EnumerateCars().ToList();
        // Returns null unless at least one car has a stop count or a recorded pit event.
        if (!all.Any(c => c.PitStops > 0 || (c.PitEvents is { Count: > 0 })))
            return null;
        StringBuilder body = new(
            $"<table><tr><th class='l'>Pos</th><th class='l'>Car</th><th class='l'>Driver</th>{ClassHeader}" +
            $"<th class='c'>Stops</th><th>Pit lane<small>total s</small></th><th>Quickest<small>s</small></th>" +
            $"<th class='l'>Every stop (lap · pit lane s)</th></tr>");
        // Orders cars by most stops, then by least total pit-lane time, with a missing total
        // sorted last through 9e9. Ties go to classified position, and cars without one (Pos 0 or
        // less) come last through 999.
        foreach (CarView c in all.OrderByDescending(c => c.PitStops)
                                  .ThenBy(c => c.PitLaneTotalS ?? 9e9)
                                  .ThenBy(c => c.Pos > 0 ? c.Pos : 999))
        {
            List<PitEventView> evs = (c.PitEvents ?? System.Array.Empty<PitEventView>()).ToList();
            // Only visits with a positive lane time count toward the Quickest column.
            List<double> times = evs.Where(p => p.LaneTime is > 0).Select(p => p.LaneTime!.Value).ToList();
            // Produces entries like "L12 24.3 · L30", where an untimed visit shows its lap only.
            string list = string.Join(" · ", evs.Select(p => $"L{p.Lap}{(p.LaneTime is > 0 ? " " + HtmlFormat.Fixed(p.LaneTime.Value, "0.0") : "")}"));
            // The position cell falls back to the car's status text, then to "–". Rows here are
            // never highlighted.
            body.Append($"<tr {CarRowAttributes(c.Number, false)}><td class='pos'>{(c.Pos > 0 ? HtmlFormat.Int(c.Pos) : HtmlFormat.Esc(c.PosStatus.Length > 0 ? c.PosStatus : "–"))}</td>" +
                        $"<td class='no'>#{HtmlFormat.Esc(c.Number)}</td><td class='drv'>{HtmlFormat.Esc(FormatDriverNames(c))}</td>{ClassCell(c.Class)}" +
                        $"<td class='c'>{c.PitStops}</td><td class='best'>{(c.PitLaneTotalS is > 0 ? HtmlFormat.Fixed(c.PitLaneTotalS.Value, "0.0") : "–")}</td>" +
                        $"<td>{(times.Count > 0 ? HtmlFormat.Fixed(times.Min(), "0.0") : "–")}</td><td class='l' style='white-space:normal;min-width:220px'>{(list.Length > 0 ? HtmlFormat.Esc(list) : "–")}</td></tr>");
        }
        body.Append("</table>");
        return new() { Title = "Pit stops", Sub = "every car · stops · time in the pit lane, entry line to exit line", Body = body + "<div class='read'><b>Reading:</b> <i>Stops</i> = Natsoft's pit-stop count for the car; the pit-lane times are the timing loops' pit-entry to pit-exit times of each visit (a visit the loops did not time shows its lap only). Ordered by stops, then total pit-lane time.</div>",
            Metrics = new ReadOnlyArray<int>(new[] { 79, 102 }) };
    }
}

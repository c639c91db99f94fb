/*
 * Builds three report sections from per-car timing data held on `session`: a three-sector
 * scoreboard with ideal and rolling laps, a scoreboard of every timing segment on either best or
 * race-pace times, and an SVG bar chart of how far the team's cars trail the fastest car in each
 * segment. The scoreboards rank each time by its position in a sorted list of the field's positive
 * times for that column. The pace board and loss chart pick their data source through a `get`
 * delegate chosen by `racePace`. Each builder returns null when there is nothing to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SessionReports;

internal sealed partial class ReportBuilder
{
    ReportSection BuildSectorBoard()
    {
        // One ascending list per sector of every car's positive best time. A time's rank is its
        // index in this list plus one, and element 0 is the field best shown under the heading.
        var cols3 = Enumerable.Range(0, 3).Select(i => session.Cars.Keys.Select(m => session.SectorBestTimes(m)[i]).Where(x => x is > 0).Select(x => x!.Value).Order().ToList()).ToArray();
        if (cols3.All(c => c.Count == 0)) return null;
        var rows = new List<(double t, ReportRow r)>();
        foreach (var m in session.Order)
        {
            var b = session.BestLapTime(m);
            // Cars without a best lap get no row, so the table only lists cars that set a lap
            // time.
            if (b is not { } t) continue;
            var cells   = session.SectorBestTimes(m);
            var flying = new List<double?>();
            // Flattens every lap into a running sequence of sector slots (three per lap). A slot
            // is null for in-laps, invalid laps, or sectors the lap marks in `NoBestSectors`
            // (1-based, hence `i + 1`).
            foreach (var l in session.Laps[m]) for (var i = 0; i < 3; i++) flying.Add(l is { InLap: false, Invalid: false } && !l.NoBestSectors.Contains(i + 1) ? l.SectorTime(i) : null);
            double? roll = null;
            // The rolling lap is the fastest window of three consecutive slots, so it can span the
            // line. For laps of 30,40,35 and 29,39,36 the windows sum to 105, 104, 103 and 104,
            // giving 103. Any window containing a null slot is skipped.
            for (var i = 0; i + 2 < flying.Count; i++) if (flying[i] is { } a && flying[i + 1] is { } c && flying[i + 2] is { } e) roll = roll is null ? a + c + e : Math.Min(roll.Value, a + c + e);
            var ideal = cells.All(x => x is > 0) ? cells.Sum(x => x!.Value) : (double?)null;
            var cells2 = new List<ReportCell> { (ReportCell)HashedCarId(m), (ReportCell)DriverName(m) };
            for (var i = 0; i < 3; i++)
            {
                if (cells[i] is not { } v) { cells2.Add((ReportCell)"–"); continue; }
                // `IndexOf` returns the first match, so tied times share the better rank. With
                // [29.1, 29.1, 29.5], both 29.1 cars rank 1 and the 29.5 car ranks 3.
                var rk = cols3[i].IndexOf(v) + 1;
                cells2.Add(new($"{ChartHtml.FormatLapTime(v)}<small class='rk'>{rk}</small>", ("sg " + ChartHtml.StintClass(rk)).Trim(), "", v));
            }
            cells2.Add(new(ChartHtml.FormatLapTime(t), "", "", t));
            cells2.Add(new(ChartHtml.FormatLapTime(ideal), "", "", ideal));
            cells2.Add(new(ChartHtml.FormatLapTime(roll), "", "", roll));
            // "Left on table" is best lap minus ideal. It shows only when all three best sectors
            // exist.
            cells2.Add(ideal is { } id ? new(ChartHtml.FormatNumber(t - id, "0.000"), "", "", t - id) : (ReportCell)"–");
            rows.Add((t, CreateRow(session, m, cells2)));
        }
        var cols = new List<string> { "Car", "Driver" };
        cols.AddRange(Enumerable.Range(0, 3).Select(i => $"S{i + 1}<small>{(cols3[i].Count > 0 ? ChartHtml.FormatLapTime(cols3[i][0]) : "–")}</small>"));
        cols.AddRange(["Best lap", "Ideal", "Rolling", "Left on table"]);
        // Column index 5 passed below is the "Best lap" column, the same value the rows are
        // ordered by.
        return new("B2", "Sector scoreboard, ideal and rolling lap", "best sector each · small number = rank in that sector · field best under each heading · ideal = best sectors added · rolling = best three sectors in a row, across the line",
            ChartHtml.RenderTableColumns(cols, rows.OrderBy(r => r.t).Select(r => r.r), 2, "sgt", (5, "asc"), -1, -1, 1), "");
    }

    ReportSection BuildPaceBoard(bool racePace)
    {
        // Race pace reads averaged segment times, otherwise each car's best segment times. The
        // rest of the method is the same for both.
        Func<string, double?[]> get = racePace ? session.AverageMicroTimes : session.MicroBestTimes;
        var fb  = Enumerable.Range(0, session.Nseg).Select(i => SessionReportViewModel.MinPositive(session.Cars.Keys.Select(n => get(n)[i]))).ToArray();
        if (fb.All(x => x is null)) return null;
        var cols3 = Enumerable.Range(0, session.Nseg).Select(i => session.Cars.Keys.Select(n => get(n)[i]).Where(x => x is > 0).Select(x => x!.Value).Order().ToList()).ToArray();
        // The largest gap from any car to the field best in any segment, clamped to 0.01–0.5 and
        // used as the shading scale. A 0.8 gap becomes 0.5, and no gaps at all gives 0, which
        // becomes 0.01.
        var max = Math.Min(Math.Max(session.Cars.Keys.SelectMany(n => Enumerable.Range(0, session.Nseg).Where(i => get(n)[i] is > 0 && fb[i] is > 0).Select(i => get(n)[i]!.Value - fb[i]!.Value)).DefaultIfEmpty().Max(), 0.01), 0.5);
        var rows = new List<(double t, ReportRow r)>();
        foreach (var m in session.Order)
        {
            var vals = get(m);
            if (vals.All(x => x is null)) continue;
            var ideal = vals.All(x => x is > 0) ? vals.Sum(x => x!.Value) : (double?)null;
            var cols = new List<ReportCell>
            {
                (ReportCell)HashedCarId(m), (ReportCell)DriverName(m),
                new(ChartHtml.FormatLapTime(ideal), "best", "", ideal),
            };
            if (!racePace)
            {
                var lap = session.BestLapTime(m);
                cols.Add(new(ChartHtml.FormatLapTime(lap), "", "", lap));
                cols.Add(lap is { } b && ideal is { } i ? new(ChartHtml.FormatNumber(b - i, "0.000"), "", "", b - i) : (ReportCell)"–");
            }
            for (var i = 0; i < session.Nseg; i++)
            {
                if (vals[i] is not { } v) { cols.Add((ReportCell)"–"); continue; }
                var rk = cols3[i].IndexOf(v) + 1;
                // Only cells ranked below third get a gap shade, scaled by the segment's distance
                // to the field best against `max`.
                cols.Add(new($"{ChartHtml.FormatLapTime(v)}<small class='rk'>{rk}</small>", ("sg " + ChartHtml.StintClass(rk)).Trim(), rk <= 3 ? "" : ChartHtml.GapShade(v - fb[i]!.Value, max), v));
            }
            // Cars without a complete ideal sort with key 1e9, which places them after every car
            // that has one.
            rows.Add((ideal ?? 1e9, CreateRow(session, m, cols)));
        }
        var hdr = new List<string> { "Car", "Driver", racePace ? "70 % lap" : "Ideal" };
        if (!racePace)
        {
            hdr.AddRange(["Best lap", "Left"]);
        }
        hdr.AddRange(Enumerable.Range(0, session.Nseg).Select(i => $"{session.TimingModeName}{i + 1}<small>{ChartHtml.FormatLapTime(fb[i])}</small>"));
        // Column index 2 is the ideal (or 70 % lap) column that rows are ordered by. Race pace
        // adds the extra `sg70` table class.
        var ch = ChartHtml.RenderTableColumns(hdr, rows.OrderBy(r => r.t).Select(r => r.r), 2, "sgt" + (racePace ? " sg70" : ""), (2, "asc"), -1, -1, 1);
        var scope = session.TimingModeName=="MS"?"micro":"sector";
        return racePace
            ? new("D2", "Race pace by " + scope + "-sector", "average of each car's fastest 70 % of green-lap " + scope + " times · small number = rank in that column · field best under each heading · ranked on the 70 % lap", ch, "")
            : new("B3", session.TimingModeName=="MS"?"Micro-sector scoreboard":"Sector scoreboard", $"each car's best time through every {scope} · small number = rank in that column · field best under each heading · purple = fastest · ranked on the ideal lap (best {scope}s added) · left = best lap minus ideal", ch, "");
    }

    string[] RankCarsBySegment(Func<string, double?[]> get)
    {
        // For each segment, picks the car with the lowest positive time, breaking ties by ordinal
        // car key. The entry is null when no car has a positive time there.
        return Enumerable.Range(0, session.Nseg).Select(i => session.Cars.Keys.Where(m => get(m)[i] is > 0).OrderBy(m => get(m)[i]).ThenBy(m => m, StringComparer.Ordinal).FirstOrDefault()).ToArray();
    }

    // --- B4: Where our cars lose time ------------------------------------------

    ReportSection BuildLossChart(bool racePace)
    {
        // The chart only plots team cars, so there is no section without any.
        if (session.Team.Count == 0) return null;
        Func<string, double?[]> get = racePace ? session.AverageMicroTimes : session.MicroBestTimes;
        var Baseline = Enumerable.Range(0, session.Nseg).Select(i => SessionReportViewModel.MinPositive(session.Cars.Keys.Select(n => get(n)[i]))).ToArray();
        // Per team car and segment: the loss to the field's fastest time. It is null when either
        // the car or the baseline has no time.
        var f   = session.Team.ToDictionary(m => m, m => Enumerable.Range(0, session.Nseg).Select(i => get(m)[i] is { } own && Baseline[i] is { } fastest ? own - fastest : (double?)null).ToArray());
        if (f.Values.All(X => X.All(x => x is null))) return null;
        var best = RankCarsBySegment(get);

        const double pl = 40, pw = 760, top = 12, bot = 166;
        // Horizontal room per segment after the left padding and a 10-unit right margin. With 10
        // segments this is (760 − 40 − 10) / 10 = 71.
        var seg = (pw - pl - 10) / session.Nseg;
        // The top of the scale is the worst positive team loss, at least 0.05, plus 15 % headroom.
        // `y` maps 0 to `bot` and `max` to `top`.
        var max = Math.Max(f.Values.SelectMany(X => X).Where(x => x is > 0).Select(x => x!.Value).DefaultIfEmpty().Max(), 0.05) * 1.15;
        var y = (double s) => bot - (bot - top) * s / max;
        var s = new StringBuilder(ChartHtml.RenderAxes(pw, 200, pl, 34, 8, 8));

        for (var k = 0; k < 5; k++)
        {
            // Five gridlines at 0, ¼, ½, ¾ and the full scale.
            var v = max * k / 4;
            s.Append($"<line x1='{ChartHtml.FormatCoordinate(pl)}' x2='{ChartHtml.FormatCoordinate(pw - 10)}' y1='{ChartHtml.FormatCoordinate(y(v))}' y2='{ChartHtml.FormatCoordinate(y(v))}' class='grid'/><text x='{ChartHtml.FormatCoordinate(pl - 4)}' y='{ChartHtml.FormatCoordinate(y(v) + 3)}' text-anchor='end' class='ax'>{ChartHtml.FormatNumber(v, "0.00")}</text>");
        }

        var n = session.Team.Count;
        for (var Index = 0; Index < session.Nseg; Index++)
        {
            var x0 = pl + Index * seg + 6;
            var order = session.Cars.Keys.Select(m => get(m)[Index]).Where(x => x is > 0).Select(x => x!.Value).Order().ToList();
            for (var j = 0; j < n; j++)
            {
                var m = session.Team[j];
                if (f[m][Index] is not { } v) continue;
                // The label is the car's field rank in this segment, found the same way as the
                // scoreboard ranks.
                var rk = order.IndexOf(get(m)[Index]!.Value) + 1;
                var h  = y(0) - y(v);
                var bx = x0 + j * (seg - 12) / n;
                // Bars are spread across the segment slot in team order. Width and height are held
                // to at least 1, so a team car that is itself fastest (loss 0) still shows a
                // sliver.
                s.Append($"<rect x='{ChartHtml.FormatCoordinate(bx)}' y='{ChartHtml.FormatCoordinate(y(v))}' width='{ChartHtml.FormatCoordinate(Math.Max(1, (seg - 12) / n - 3))}' height='{ChartHtml.FormatCoordinate(Math.Max(1, h))}' fill='{session.TeamColour(m)}'/><text x='{ChartHtml.FormatCoordinate(bx + (seg - 12) / n / 2 - 1)}' y='{ChartHtml.FormatCoordinate(y(v) - 3)}' text-anchor='middle' class='ax'>P{rk}</text>");
            }
            // Field: the other cars, drawn as ticks at their loss to the fastest.
            foreach (var m in session.Cars.Keys.Order(StringComparer.Ordinal))
            {
                if (session.IsTeamMember(m)) continue;
                if (get(m)[Index] is not { } v) continue;
                if (Baseline[Index] is not { } f0) continue;
                // The loss is clamped to `max`, so cars slower than the scale sit at the top line
                // rather than above the plot.
                var d  = Math.Min(v - f0, max);
                var tk = y(d);
                s.Append($"<line data-car='{ChartHtml.HtmlEncode(m)}' class='cc hh' x1='{ChartHtml.FormatCoordinate(x0 - 2)}' x2='{ChartHtml.FormatCoordinate(x0 + seg - 10)}' y1='{ChartHtml.FormatCoordinate(tk)}' y2='{ChartHtml.FormatCoordinate(tk)}' stroke='#1b1828' stroke-width='2.6'/>");
            }
            s.Append($"<text x='{ChartHtml.FormatCoordinate(x0 + (seg - 12) / 2)}' y='{ChartHtml.FormatCoordinate(bot + 13)}' text-anchor='middle' class='lb'>{session.TimingModeName}{Index + 1}</text><text x='{ChartHtml.FormatCoordinate(x0 + (seg - 12) / 2)}' y='{ChartHtml.FormatCoordinate(bot + 26)}' text-anchor='middle' class='ax'>{(best[Index] is { } b ? "best #" + ChartHtml.HtmlEncode(b) : "not timed")}</text>");
        }

        // For each team car with any loss, records its car id and the 1-based segment of its
        // largest loss. Nulls are ignored by `Max`, and the first segment wins on ties. The result
        // is returned as the section's last argument.
        var pur = string.Join(" ", session.Team.Where(m => f[m].Any(x => x is > 0))
            .Select(m => $"{HashedCarId(m)}-seg{Array.IndexOf(f[m], f[m].Max()) + 1}"));
        var col = racePace ? "race pace (fastest 70 %)" : "best";
        return new("B4", "Where our cars lose time", $"loss to the fastest car in each {(session.TimingModeName=="MS"?"micro-sector":"sector")}, on {col} · rank above each bar · ticks = the other cars (shown in head to head)", ChartHtml.RenderSvgFrame(pw, 200, s.ToString(), "ch") + ChartHtml.RenderTeamLegend(session, ""), pur);
    }
}

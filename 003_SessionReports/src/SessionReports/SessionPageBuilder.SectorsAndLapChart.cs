/*
 * Builds the HTML for four report pages (sectors and ideal lap, car stint matrix, driver
 * attribution, lap chart) and returns each as a PageSpec with a title, subtitle, body and metric
 * numbers. The sectors page reads the live session cars through EnumerateCars. The stint and
 * driver pages take the rows of an ScRace passed in by the caller. The lap chart page stores its
 * chart data in the shared chartCache under a hashed id, and its body carries only that id. Each
 * table row goes through CarRowAttributes with the car number, so every page tags rows the same
 * way.
 */
using System.Text;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;
using Spreadsheet;
using static SessionReports.HtmlFormat;

namespace SessionReports;

internal sealed partial class SessionPageBuilder
{
    // ---------- the page: cars each sector / ideal lap --------------------------

    private PageSpec? BuildSectorsPage()
    {
        // Only cars whose first three sector bests are all positive are kept. A car with a missing
        // or zero sector therefore never drags the field-best minimum down to zero or takes a
        // rank. Sectors past the third are ignored.
        var cars = EnumerateCars().Where(c => c.SectorBest.Count >= 3
                                     && c.SectorBest.Take(3).All(v => v > 0)).ToList();
        // With no qualifying car there is no page; callers get null rather than an empty table.
        if (cars.Count == 0) return null;
        // best[k] is the field's fastest time in sector k. The three values can come from three
        // different cars.
        var best = Enumerable.Range(0, 3).Select(k => cars.Min(c => c.SectorBest[k])).ToArray();
        // Ranks are keyed by car number and sector index, with 1 for the fastest. Because OrderBy
        // is stable, equal times get consecutive ranks in EnumerateCars order. A repeated car
        // number would overwrite the earlier entry.
        var rank = new Dictionary<(string, int), int>();
        for (int k = 0; k < 3; k++)
        {
            int ro = 0;
            foreach (var c in cars.OrderBy(c => c.SectorBest[k]))
                rank[(c.Number, k)] = ++ro;
        }
        // A car without a positive ideal lap is given 9e9 so it sorts after every real time
        // instead of first.
        var cs = cars.OrderBy(c => c.Ideal > 0 ? c.Ideal : 9e9).ToList();
        var t = new StringBuilder("<table><tr><th class='l'>#</th><th class='l'>Car</th><th class='l'>Driver</th>"
            + ClassHeader + "<th class='c'>Fin.</th><th>Best lap</th><th>Ideal lap</th><th>Left</th>"
            + string.Concat(Enumerable.Range(0, 3).Select(k =>
                $"<th class='c'>S{k + 1}<small>{Fmt(best[k], "0.000")}</small></th>"))
            + string.Concat(Enumerable.Range(0, 3).Select(k => $"<th>S{k + 1} loss</th>"))
            + "</tr>");
        for (int i = 0; i < cs.Count; i++)
        {
            var c = cs[i];
            // A non-positive best lap becomes null, which makes the Left column below fall back to
            // a dash.
            double? total = c.Best.Time > 0 ? c.Best.Time : null;
            // The first column is the row's place in ideal-lap order (i + 1). The finishing
            // position goes in the Fin. column, which shows the status text or a dash when Pos is
            // not positive.
            t.Append($"<tr {CarRowAttributes(c.Number, i == 0)}><td class='pos'>{i + 1}</td><td class='no'>#{Esc(c.Number)}</td>"
                     + $"<td class='drv'>{Esc(FormatDriverNames(c))}</td>{ClassCell(c.Class)}"
                     + $"<td class='c'>{(c.Pos > 0 ? Esc(c.Pos) : Esc(string.IsNullOrEmpty(c.PosStatus) ? "–" : c.PosStatus))}</td>"
                     + $"<td>{Fmt(total)}</td><td class='best'>{Fmt(c.Ideal > 0 ? c.Ideal : null)}</td>"
                     + $"<td>{(total is { } tt && c.Ideal > 0 ? Fmt(tt - c.Ideal, "0.000") : "–")}</td>"
                     + string.Concat(Enumerable.Range(0, 3).Select(k =>
                         $"{Shade(rank[(c.Number, k)], Fmt(c.SectorBest[k], "0.000"))}"))
                     + string.Concat(Enumerable.Range(0, 3).Select(k =>
                         $"<td>{Shade(c.SectorBest[k] - best[k], true)}</td>"))
                     + "</tr>");
        }
        t.Append("</table>");
        // The field ideal lap adds the three per-sector minima. With bests of 20.1, 30.0 and 25.0
        // it is 75.1, even if no single car set all three.
        var ideal = best.Sum();
        var read = "<b>Reading:</b> each car's best S1, S2 and S3 of the race as Natsoft keeps them (any lap; a sector struck by a kerb hop or shortcut does not count), "
                 + "ranked (field best in purple, 2nd–3rd shaded); <i>Ideal lap</i> = the car's best S1+S2+S3 · <i>Left</i> = best lap minus ideal lap · <i>S loss</i> "
                 + $"= that sector minus the field's best. Stitched together the field's ideal lap is <b>{Fmt(ideal)}</b>.";
        return new PageSpec { Title = "Sectors and ideal lap",
            Sub = "every car's best sectors · ideal lap · where the time goes",
            Body = t + $"<div class='read'>{read}</div>", Metrics = new ReadOnlyArray<int>(new[] { 30, 31 }) };
    }

    // ---------- the page: car stint matrix --------------------------------------

    private PageSpec BuildCarStintMatrix(ScRace r)
    {
        // Cars without Fast25 are dropped entirely. This is what makes Fast25! below non-null, and
        // it guarantees fasts has a value for every row, so fasts.Min() is only reached when the
        // list is non-empty.
        var cars = r.Rows.Where(c => c.Fast25 is not null).ToList();
        var fasts = cars.Where(c => c.Fast25 is not null).Select(c => c.Fast25!.Value).ToList();
        // The spread, drop and degradation lists give each column its own field minimum and
        // maximum for shading. Cars lacking a value get a blank cell instead.
        var spreads = cars.Where(c => c.Spread is not null).Select(c => c.Spread!.Value).ToList();
        var drops = cars.Where(c => c.AvgDrop is not null).Select(c => c.AvgDrop!.Value).ToList();
        var degs = cars.Where(c => c.AvgDeg is not null).Select(c => c.AvgDeg!.Value).ToList();

        // Only the first seven stints get columns. allPeaks and allDrops are built from the same
        // seven, so the colour scale matches the cells shown.
        const int maxStints = 7;
        var allPeaks = cars.SelectMany(c => c.Stints.Take(maxStints)).Where(s => s.Peak is not null)
            .Select(s => s.Peak!.Value).ToList();
        var allDrops = cars.SelectMany(c => c.Stints.Take(maxStints)).Where(s => s.Drop is not null)
            .Select(s => s.Drop!.Value).ToList();

        var t = new StringBuilder("<table><tr><th class='l'>Fin</th><th class='l'>Car</th>"
            + "<th class='c'>Fast<small>25%</small></th><th>Slow<small>25%</small></th>"
            + "<th class='c'>Spread</th><th class='c'>Stops</th>"
            + "<th class='c'>Avg<small>drop</small></th><th class='c'>Avg<small>deg</small></th>"
            + string.Concat(Enumerable.Range(1, maxStints).Select(i =>
                $"<th class='c'>{i}<small>peak</small></th><th class='c'>{i}<small>drop</small></th>"))
            + "</tr>");
        foreach (var c in cars)
        {
            var stintsHtml = new StringBuilder();
            for (int i = 0; i < maxStints; i++)
            {
                // A car with fewer stints gets empty cells, which keeps every row at the same
                // column count.
                var s = i < c.Stints.Count ? c.Stints[i] : null;
                // Peak shading runs from the field's fastest peak up to the median peak plus one
                // second. Drop shading runs from zero up to twice the median drop.
                stintsHtml.Append(s?.Peak is { } pk && allPeaks.Count > 0
                    ? Shade(pk, allPeaks.Min(), Stats.Median(allPeaks) + 1, Fmt(pk, "0.00"), true)
                    : "<td class='c'></td>");
                stintsHtml.Append(s?.Drop is { } dp && allDrops.Count > 0
                    ? Shade(dp, 0, Stats.Median(allDrops) * 2, Fmt(dp, 2), true)
                    : "<td class='c'></td>");
            }
            t.Append($"<tr {CarRowAttributes(c.Number, false)}>"
                + $"<td class='pos'>{Esc(c.PosDisplay)}</td><td class='no'>#{Esc(c.Number)}</td>"
                + Shade(c.Fast25, fasts.Min(), fasts.Max(), Fmt(c.Fast25!.Value, "0.00"), true)
                + "<td>"
                + (c.Slow25 is { } sl ? Fmt(sl, "0.00") : "–")
                + "</td>"
                + (c.Spread is { } sp && spreads.Count > 0
                    ? Shade(sp, spreads.Min(), spreads.Max(), Fmt(sp, "0.00"), true)
                    : "<td></td>")
                + $"<td class='c'>{c.Stops}</td>"
                + (c.AvgDrop is { } ad && drops.Count > 0
                    ? Shade(ad, drops.Min(), drops.Max(), Fmt(ad, 2), true)
                    : "<td></td>")
                + (c.AvgDeg is { } ag && degs.Count > 0
                    ? Shade(ag, degs.Min(), degs.Max(), Fmt(ag, 3), true)
                    : "<td></td>")
                + stintsHtml + "</tr>");
        }
        t.Append("</table>");
        const string read = "<b>Reading:</b> one row per car in finishing order. Fast / Slow 25 % = average of the car's fastest / slowest quarter of green laps (seconds) · "
                 + "Spread = Slow − Fast · per stint: <i>Peak</i> = average of the 3 fastest green laps, <i>Drop</i> = average of the last 3 green laps minus the peak, "
                 + "<i>Deg</i> = slope of lap time through the stint (s/lap). Blue = better than the field, red = worse. Stints beyond the seventh count in the averages.";
        return new PageSpec { Title = "Car stint matrix — pace, drop-off, degradation",
            Sub = "one row per car · fast / slow quartiles · peak and drop-off per stint",
            Body = t + $"<div class='read'>{read}</div>", Metrics = new ReadOnlyArray<int>(new[] { 44, 45, 46 }) };
    }

    // ---------- the page: driver attribution ------------------------------------

    private PageSpec BuildDriverAttribution(ScRace r)
    {
        var t = new StringBuilder("<table><tr><th class='l'>Fin</th><th class='l'>Car</th>"
            + "<th class='l'>Laps per driver</th><th class='l'>Stints (laps · driver)</th></tr>");
        foreach (var c in r.Rows)
        {
            var names = c.Drivers;
            // Stint drivers are 1-based indexes into the car's driver list. An index of 0 or past
            // the end shows as "?".
            string Pick(int d) => d is >= 1 && d <= names.Count
                ? Esc(SupercarsRaceAnalysis.DriverAbbrev(names[d - 1]))
                : "?";
            // LapsByDriver is looked up by the driver's 1-based position in the list. A driver
            // with no entry shows the default value.
            var laps = string.Join(" · ", names.Select((d, i) =>
                $"{Esc(SupercarsRaceAnalysis.DriverAbbrev(d))} {c.LapsByDriver.GetValueOrDefault(i + 1)}"));
            var stints = string.Join(" · ", c.Stints.Select(s =>
                $"{s.From}–{s.To} {Pick(s.Driver)}"));
            t.Append($"<tr {CarRowAttributes(c.Number, false)}><td class='pos'>{Esc(c.PosDisplay)}</td>"
                     + $"<td class='no'>#{Esc(c.Number)}</td><td class='l'>{laps}</td>"
                     + $"<td class='l' style='white-space:normal;line-height:1.3;font-size:7.6px;padding:2px 3px'>{stints}</td></tr>");
        }
        t.Append("</table><div class='read'><b>Method.</b> A driver change can only happen at a stop, so each stint belongs to the driver the timing feed reported in it (the transponder on each lap).</div>");
        return new PageSpec { Title = "Driver attribution", Sub = "who drove every stint · laps per driver",
            Body = t.ToString(), Metrics = new ReadOnlyArray<int>(new[] { 87, 88, 101 }) };
    }

    // ---------- the page: lap chart (lap / time of day) -------------------------

    private PageSpec? BuildLapChartPage(string title, string sub, string extra,
                                        IReadOnlyList<int> metrics)
    {
        // When ChartData has nothing to chart, the page is skipped and null is returned.
        var card = ChartData.LapChart(sessionReport);
        if (card is null) return null;
        // The id depends only on the session key and report code. Rebuilding the same report
        // yields the same id and replaces the earlier cache entry.
        var id = ComputeChartId(sessionReport.Session.Key + "|" + sessionReport.Code);
        // The body holds only a data-chart attribute with this id. The chartCache entry under the
        // same id is the link between them.
        chartCache[id] = card;
        const string read = "<b>Reading:</b> every timed lap of every car, by lap or by the time of day it ended at the line (the switch above the chart); "
                 + "in and out laps hollow, laps slower than the scale as ▲ at the top, safety-car laps or periods shaded amber and red flags red. "
                 + "Pick All cars, Team or a class; tap a car number anywhere in the report to bring that car forward in colour (several to compare). Hover or tap a lap for its time, sectors and time of day.";
        return new PageSpec { Title = title, Sub = sub,
            Body = $"<div class='lc' data-chart='{Esc(id)}'></div><div class='read'>{read}{extra}</div>",
            Metrics = metrics };
    }

    private static string ComputeChartId(string key)
    {
        // This is 32-bit FNV-1a: XOR in each UTF-16 char, then multiply by the FNV prime, with
        // unchecked letting the product wrap.
        uint h = 2166136261;
        foreach (char c in key) h = unchecked((h ^ c) * 16777619);
        var sb = new StringBuilder("lc-");
        // The hash is written as seven base-26 letters, least significant first. Since 26^7 (about
        // 8.0e9) exceeds 2^32, distinct hash values always give distinct ids. Keys that hash alike
        // still share an id.
        for (int i = 0; i < 7; i++) { sb.Append((char)('a' + (h % 26))); h /= 26; }
        return sb.ToString();
    }

    // ---------- helpers ---------------------------------------------------------

    private IEnumerable<CarView> EnumerateCars() =>
        from id in Session.Order
        where Session.Cars.TryGetValue(id, out var c) && c.InSession
        select Session.Cars[id];

    /// <summary>
    /// A car with at least one listed driver shows all of them joined by " / ". Otherwise it falls
    /// back to its single Driver value.
    /// </summary>
    private static string FormatDriverNames(CarView c) =>
        c.Drivers.Count > 0
            ? string.Join(" / ", c.Drivers.Select(d => WeldeRex.Reports.Analysis.SessionData.Name(d.Name)))
            : WeldeRex.Reports.Analysis.SessionData.Name(c.Driver);
}

/*
 * Builds the HTML analysis page for a shootout session, made of a results table, headline metrics,
 * an optional chart comparing sectors with qualifying, and a reading note. It yields no page when
 * the shootout has no rows, and otherwise exactly one PageSpec. Qualifying data comes from an
 * earlier session in the weekend model. When there is none, the qualifying columns, the climber
 * metric and the chart are left out. Because the method is an iterator, none of this work runs
 * until the caller enumerates it.
 */
using System.Text;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;
using WeldeRex.Tracks;

namespace SessionReports;

internal sealed partial class SessionPageBuilder
{
    /// <summary>The shootout analysis page — nothing when there is no shootout.</summary>
    private IEnumerable<PageSpec> BuildShootoutPage()
    {
        var so = sessionReport.Shootout;
        if (so.Rows.Count == 0)
            yield break;

        // Takes the last session, in Sessions order, that sorts before this report and has a
        // qualifying result; q is null when the weekend model is null or no session matches.
        var q = weekendModel?.Sessions.LastOrDefault(s => s.Quali is not null && s.SortKey.CompareTo(sessionReport.SortKey) < 0)?.Quali;
        // Only qualifying rows with a positive best lap are kept, keyed by car number;
        // ToDictionary throws if two kept rows share a number.
        var qpos = (q?.Rows.Where(r => r.Best > 0))?.ToDictionary(r => r.Number) ?? new Dictionary<string, QualiRow>();
        var rows = so.Rows;

        // per-sector ranks within the shootout
        var srank = new Dictionary<(string, int), int>();
        // Rank 1 is the fastest time in each sector, and rows without a positive time get no rank;
        // for example, times of 30.1, 29.8 and 0 give ranks 2, 1 and none.
        for (var k = 0; k < 3; k++)
        {
            var n = 0;
            foreach (var r in rows.Where(r => r.Sector(k) > 0).OrderBy(r => r.Sector(k)))
                srank[(r.Number, k)] = ++n;
        }

        // sp[k] is the fastest positive time in sector k, or 0 when no row has one, and it feeds
        // both the column headers and the ideal lap.
        double[] sp = Enumerable.Range(0, 3).Select(k => rows.Where(r => r.Sector(k) > 0).Select(r => r.Sector(k)).DefaultIfEmpty(0).Min()).ToArray();

        var sb = new StringBuilder(
            "<table><tr><th class='l'>#</th><th class='l'>Car</th><th class='l'>Driver</th><th>Shootout lap</th><th>Gap</th>" +
            (q is null ? "" : "<th>Q lap</th><th>vs Q</th><th class='c'>Q pos</th><th class='c'>±</th>") +
            string.Concat(Enumerable.Range(0, 3).Select(k => $"<th class='c'>S{k + 1}<small>{HtmlFormat.Num(sp[k], "0.000")}</small></th>")) + "</tr>");

        foreach (var r in rows)
        {
            // qq stays null for a car with no usable qualifying lap, which the Q cells below show
            // as a dash.
            qpos.TryGetValue(r.Number, out var qq);
            // The ± column is the qualifying position minus the shootout position, so Q5 to P2
            // gives +3; each sector cell pairs the sector rank with that sector's time.
            sb.Append($"<tr {CarRowAttributes(r.Number, r.Pos == 1)}><td class='pos'>{r.Pos}</td><td class='no'>#{HtmlFormat.Enc(r.Number)}</td><td class='drv'>{HtmlFormat.Enc(r.Driver.ToUpperInvariant())}</td>" +
                $"<td class='best'>{HtmlFormat.Lap(r.Best)}</td><td>{(r.Pos == 1 ? "—" : HtmlFormat.Gap(r.Gap))}</td>" +
                (q is null ? "" : $"<td>{HtmlFormat.Lap(qq?.Best)}</td><td>{(qq is null ? "–" : HtmlFormat.Gap(r.Best - qq.Best))}</td><td class='c'>{(qq is null ? "–" : HtmlFormat.Num(qq.Pos))}</td><td class='c'>{HtmlFormat.Signed(qq?.Pos - r.Pos)}</td>") +
                string.Concat(Enumerable.Range(0, 3).Select(k => $"<td class='c'>{HtmlFormat.Num(srank.TryGetValue((r.Number, k), out var rk) ? rk : null, r.Sector(k) > 0 ? HtmlFormat.Num(r.Sector(k), "0.000") : "–")}</td>")) + "</tr>");
        }

        sb.Append("</table>");

        // the big numbers
        var p = rows[0];
        // Counts the drivers whose shootout lap beat their own best qualifying lap.
        var beats = rows.Count(r => qpos.TryGetValue(r.Number, out var qq) && r.Best < qq.Best);
        // The ideal lap is the sum of the fastest sectors; a sum of 0 is shown as no lap.
        var siege = sp.Sum();
        // The biggest climber is the car with the largest gain from its qualifying position, among
        // cars that have a qualifying entry.
        var climb = q is null ? null : rows.Where(r => qpos.ContainsKey(r.Number)).MaxBy(r => qpos[r.Number].Pos - r.Pos);

        // rows[0] is treated as pole, and the margin shown is rows[1].Gap when a second driver
        // exists.
        var body = HtmlFormat.Metrics(HtmlFormat.Lap(p.Best), "Pole position",
            [
                $"<b>#{HtmlFormat.Enc(p.Number)} {HtmlFormat.Enc(p.Driver)}</b>" + (rows.Count > 1 ? $" · {HtmlFormat.Gap(rows[1].Gap)} over #{HtmlFormat.Enc(rows[1].Number)} {HtmlFormat.Enc(rows[1].Short)}" : ""),
                q is null ? "one lap each" : $"{beats} of {rows.Count} went quicker than their qualifying lap"
            ],
            [
                HtmlFormat.Metric("Q vs shootout", qpos.TryGetValue(p.Number, out var pq) ? HtmlFormat.Gap(p.Best - pq.Best) : "–", "pole lap vs Q lap"),
                climb is null ? HtmlFormat.Metric("Drivers", HtmlFormat.Num(rows.Count), "one lap each") : HtmlFormat.Metric("Biggest climber", HtmlFormat.Signed(qpos[climb.Number].Pos - climb.Pos), $"#{HtmlFormat.Enc(climb.Number)} {HtmlFormat.Enc(climb.Short)} · Q{qpos[climb.Number].Pos} → P{climb.Pos}"),
                HtmlFormat.Metric("Ideal shootout lap", HtmlFormat.Lap(siege > 0 ? siege : null), siege > 0 ? $"{HtmlFormat.Num(p.Best - siege, "0.000")} s under pole" : "", "best S1+S2+S3 in the shootout")
            ]);

        // chart: shootout vs qualifying sectors
        var series = q is null ? null : rows.Where(r => qpos.TryGetValue(r.Number, out var qq) && qq.S1 > 0 && qq.S2 > 0 && qq.S3 > 0 && r.FastS1 > 0 && r.FastS2 > 0 && r.FastS3 > 0)
            .Select(r => ($"{r.Pos}. #{r.Number} {r.Short}", r.Pos <= 3, new[] { r.FastS1 - qpos[r.Number].S1, r.FastS2 - qpos[r.Number].S2, r.FastS3 - qpos[r.Number].S3 }))
            .ToList();
        // Each bar is a fast shootout sector minus the same driver's qualifying sector, so a
        // negative value is time gained; only drivers with all six sector times positive are
        // plotted, and the top three are flagged.
        var chart = series is { Count: > 0 }
            ? "<h3>Shootout lap vs the driver's qualifying sectors</h3><div class='gfx'>" +
              ChartBuilder.RenderSectorBars(series, true, "SECONDS AGAINST THE QUALIFYING SECTOR", 992, TeamColours.BuildColourMap(sessionReport.Data.Snapshot.Team)) + "</div>"
            : "";

        // The note mentions the qualifying columns and the chart only when they were rendered.
        var reading = $"<b>Reading:</b> one flying lap each, run in reverse qualifying order. " +
            (q is null ? "" : "<i>vs Q</i> = shootout lap minus the driver's best qualifying lap · <i>±</i> = grid places gained on the qualifying position. ") +
            "Sector columns = the sectors of the shootout lap, ranked within the shootout." +
            (series is { Count: > 0 } ? " Chart: where each shootout lap gained (left) or lost (right) against the driver's own best qualifying sectors." : "");

        yield return new PageSpec
        {
            Title = sessionReport.Label,
            Sub = HtmlFormat.Enc($"{rows.Count} drivers · one lap each · sets the top {rows.Count} of the grid"),
            Body = body + sb + chart + $"<div class='read'>{reading}</div>",
            Metrics = [29, 39, 41]
        };
    }
}

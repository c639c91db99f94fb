/*
 * Builds the qualifying report pages as HTML held in PageSpec objects from one QualiSession: a
 * classification table with ranked best sectors, a micro-sector scoreboard, an ideal-lap table and
 * a sector-loss bar chart. Each method filters and orders the session rows itself and builds its
 * table by string concatenation. A hero block with KPI tiles is added only when enough qualifying
 * cars exist, and a "Reading" note follows each page. The sector-loss page returns null instead of
 * a page when its data is too thin.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;

namespace SessionReports;

/// <summary>Qualifying pages.</summary>
internal sealed partial class SessionPageBuilder
{
    /// <summary>The qualifying table: every car by best lap, with gap, gap % and ranked best sectors.
    /// Above it is a pole summary, which on a two-class grid also carries the other class's pole.</summary>
    private WeldeRex.Reports.Pages.PageSpec BuildSectorTablePage(WeldeRex.Reports.Analysis.QualiSession qs, string title)
    {
        // Rows keep the session's own order, and the position cell prints r.Pos, so this table
        // never re-sorts.
        var q = qs; var rows = q.Rows;
        // Each S heading carries the field's best time for that sector in small text. ClassHeader
        // is inserted between Driver and Laps, matching ClassCell in each row.
        var columns = $"<table><tr><th class='l'>#</th><th class='l'>Car</th><th class='l'>Driver</th>{ClassHeader}<th class='c'>Laps</th><th>Best lap</th>"
            + $"<th class='c'>On lap</th><th>Gap</th><th>Gap %</th>"
            + $"<th class='c'>S1<small>{HtmlFormat.Fixed(q.BestSectors[0], "0.000")}</small></th><th class='c'>S2<small>{HtmlFormat.Fixed(q.BestSectors[1], "0.000")}</small></th>"
            + $"<th class='c'>S3<small>{HtmlFormat.Fixed(q.BestSectors[2], "0.000")}</small></th></tr>";
        foreach (var r in rows)
        {
            // Three rank cells, one per sector; a sector that is zero or less prints a dash but
            // still passes its rank to RankCell.
            var sector = string.Concat(Enumerable.Range(0, 3).Select(k => HtmlFormat.RankCell(r.SectorRank(k), r.Sector(k) > 0 ? HtmlFormat.Fixed(r.Sector(k), "0.000") : "–")));
            // Cars without a timed best lap show a dash for position. The Pos 1 row is flagged to
            // CarRowAttributes as the leading row, and its gap cell shows an em dash. A null
            // GapPct shows a dash.
            columns += $"<tr {CarRowAttributes(r.Number, r.Pos == 1)}><td class='pos'>{(r.Best > 0 ? HtmlFormat.Int(r.Pos) : "–")}</td><td class='no'>#{HtmlFormat.Esc(r.Number)}</td>"
                + $"<td class='drv'>{HtmlFormat.Esc(r.Driver.ToUpperInvariant())}</td>{ClassCell(r.Class)}<td class='c'>{r.Laps}</td><td class='best'>{HtmlFormat.LapTime(r.Best)}</td><td class='c'>{(r.BestLapNo > 0 ? HtmlFormat.Int(r.BestLapNo) : "–")}</td>"
                + $"<td>{(r.Pos == 1 ? "—" : HtmlFormat.Delta(r.Gap, true))}</td><td>{(r.GapPct is double p ? HtmlFormat.Fixed(p, "0.00") + "%" : "–")}</td>{sector}</tr>";
        }
        columns += "</table>";

        // timed keeps the rows' order, so timed[0] is treated as the pole car and timed[1] as
        // second.
        var timed = rows.Where(r => r.Best > 0).ToList();
        // The same state is passed by ref to every TopSpread and SectorLeaderLabel call below, so
        // they all share it.
        var state = new PageState { timed = timed, Session = q, Rows = rows };
        var es = "";
        // The hero quotes the gap from first to second, so it needs at least two timed cars.
        if (timed.Count >= 2)
        {
            var first = timed[0]; var second = timed[1];
            // By default the third KPI is the top-15 spread; on a two-class grid it is replaced by
            // the other class's pole.
            var poll = TopSpread(15, ref state);
            // Classes are listed in the order they first appear among timed cars, which is
            // classification order.
            var classOrder = timed.Select(r => r.Class).Distinct().ToList();
            if (MultiClass && classOrder.Count == 2)
            {
                // On a two-class grid the other pole shown is class "A" when that class has a
                // timed car and does not hold overall pole, else the second class to appear in
                // classification order.
                var bestOfOther = classOrder.Contains("A") && first.Class != "A" ? "A" : classOrder[1];
                // The first timed car of that class is its best-placed car.
                var oc = timed.FirstOrDefault(r => r.Class == bestOfOther);
                if (oc != null) poll = HtmlFormat.Kpi(ClassNames.GetValueOrDefault(bestOfOther, bestOfOther) + " pole", HtmlFormat.LapTime(oc.Best), "#" + HtmlFormat.Esc(oc.Number) + " " + HtmlFormat.Esc(oc.Short), HtmlFormat.Delta(oc.Gap, true) + " to pole");
            }
            // The big time is q.Pole, while the caption names the first timed row. The KPI tiles
            // are the top-5 spread, the top-10 spread and poll.
            es = HtmlFormat.Hero(HtmlFormat.LapTime(q.Pole), "Pole position", [$"<b>#{HtmlFormat.Esc(first.Number)} {HtmlFormat.Esc(first.Driver)}</b> · lap {first.BestLapNo} of {first.Laps}", $"<b>{HtmlFormat.Delta(second.Gap, true)}</b> to #{HtmlFormat.Esc(second.Number)} {HtmlFormat.Esc(second.Short)}"],
                [TopSpread(5, ref state), TopSpread(10, ref state), poll]);
        }

        // The gap to the ideal lap is pole minus ideal. Example: pole 90.500 and ideal 90.120 give
        // "0.380 s under pole".
        var read = $"<b>Reading:</b> S1/S2/S3 = each driver's best sector from any lap, ranked (field best under the heading; the best in purple, 2nd–3rd shaded). "
            + $"Best S1 {SectorLeaderLabel(0, ref state)}, best S2 {SectorLeaderLabel(1, ref state)}, best S3 {SectorLeaderLabel(2, ref state)}. "
            + $"Stitched together the field's ideal lap is <b>{HtmlFormat.LapTime(q.Ideal)}</b>, {HtmlFormat.Fixed(q.Pole - q.Ideal, "0.000")} s under pole.";
        var body = es + columns + $"<div class='read'>{read}</div>";
        return new PageSpec() { Title = title, Sub = HtmlFormat.Esc($"Every car by best lap · {q.LapsTotal} laps timed · gap to pole · best sector by driver"), Body = body, Metrics = [29, 30, 41] };
    }

    /// <summary>The micro-sector scoreboard: each timed car's own best sector times and the best time
    /// it set in each micro sector between the session's timing loops. Cars are ranked by the ideal
    /// lap that their micro-sector bests make.</summary>
    private WeldeRex.Reports.Pages.PageSpec BuildMicroSectorPage(WeldeRex.Reports.Analysis.QualiSession qs)
    {
        // segments is the number of micro sectors and sets how many M columns follow S1–S3.
        var q = qs; var segments = q.Nseg;
        // Cars with a positive micro ideal come first, fastest first. Cars with a best lap but no
        // micro ideal follow in session order. Cars with neither are dropped.
        var rows = q.Rows.Where(r => r.IdealMicro > 0).OrderBy(r => r.IdealMicro).Concat(q.Rows.Where(r => r.IdealMicro <= 0 && r.Best > 0)).ToList();
        // A micro-sector best of zero or less shows a dash under its heading.
        var bestMicro = q.BestMicro;
        var body = new StringBuilder("<table><tr><th class='l'>#</th><th class='l'>Car</th><th class='l'>Driver</th><th class='c'>Pos</th><th>Best lap</th><th>Ideal 3S</th>"
            + "<th>Ideal µS</th><th>Left</th>"
            + string.Concat(Enumerable.Range(0, 3).Select(k => $"<th class='c'>S{k + 1}<small>{HtmlFormat.Fixed(q.BestSectors[k], "0.000")}</small></th>"))
            + string.Concat(Enumerable.Range(0, segments).Select(k => $"<th class='c'>M{k + 1}<small>{(bestMicro[k] > 0 ? HtmlFormat.Fixed(bestMicro[k], "0.000") : "–")}</small></th>"))
            + "</tr>");
        // Columns 0–2 are S1–S3 and 3 onward are M1…; this matches the header order. Each column
        // is ranked over rows in the same order, so columns[col][row] lines up with the row index
        // used below.
        var columns = Enumerable.Range(0, 3 + segments).Select(col => HtmlFormat.Ranks([.. rows.Select(r => SectorOrMicroTime(r, col))])).ToArray();
        for (var row = 0; row < rows.Count; row++)
        {
            var r = rows[row];
            var cells = new StringBuilder();
            for (var col = 0; col < 3 + segments; col++)
            {
                // value is nullable; a null or non-positive time gives a dimmed dash cell.
                var value = SectorOrMicroTime(r, col);
                var place = SectorOrMicroRank(r, col);
                // Place 1 gets r1 and no heat class. Places 2–3 get r2/r3 plus the heat class.
                // Every other place gets only the heat class. data-v holds the raw time to three
                // decimals.
                cells.Append(value is > 0 ? $"<td class='c sg{(place == 1 ? " r1" : place is 2 or 3 ? $" r{place}" + HtmlFormat.HeatClass(columns[col][row]) : HtmlFormat.HeatClass(columns[col][row]))}' data-v='{HtmlFormat.Fixed(value.Value, "0.000")}'>{HtmlFormat.Fixed(value.Value, "0.000")}<small class='rk'>{(place is int placeValue ? HtmlFormat.Int(placeValue) : "")}</small></td>" : "<td class='c dim'>–</td>");
            }
            // The position is the row's place in this ranking, shown only for cars with a micro
            // ideal. Cars after them show a dash, while the Pos column still shows their
            // classification.
            body.Append($"<tr {CarRowAttributes(r.Number, row == 0)}><td class='pos'>{(r.IdealMicro > 0 ? HtmlFormat.Int(row + 1) : "–")}</td><td class='no'>#{HtmlFormat.Esc(r.Number)}</td>"
                + $"<td class='drv'>{HtmlFormat.Esc(r.Driver)}</td><td class='c'>{r.Pos}</td><td>{HtmlFormat.LapTime(r.Best)}</td><td>{HtmlFormat.LapTime(r.Theo)}</td>"
                + $"<td class='best'>{HtmlFormat.LapTime(r.IdealMicro)}</td>"
                + $"<td><span class='loss'>{(r.IdealMicro > 0 ? HtmlFormat.Fixed(r.LeftMicro, "0.000") : "–")}</span></td>{cells}</tr>");
        }
        body.Append("</table>");

        // Because of the sort above, timed is the leading block of rows, so timed[0] has the best
        // micro ideal.
        var timed = rows.Where(r => r.IdealMicro > 0).ToList();
        var es = "";
        if (timed.Count > 0)
        {
            var top = timed[0];
            // bestIdeal3 is null when no row has a positive Theo; the tile then passes null to
            // LapTime and leaves the car caption empty.
            var bestIdeal3 = rows.Where(r => r.Theo > 0).MinBy(r => r.Theo);
            // most is the car with the largest gap from best lap to micro ideal.
            var most = timed.MaxBy(r => r.LeftMicro)!;
            es = HtmlFormat.Hero(HtmlFormat.LapTime(top.IdealMicro), "Best ideal lap · micro sectors", [$"<b>#{HtmlFormat.Esc(top.Number)} {HtmlFormat.Esc(top.Driver)}</b> · best lap {HtmlFormat.LapTime(top.Best)}, {HtmlFormat.Fixed(top.LeftMicro, "0.000")} s left", $"Pole <b>{HtmlFormat.LapTime(q.Pole)}</b> · the best of each micro sector in purple"],
                [HtmlFormat.Kpi("Best ideal · 3 sectors", HtmlFormat.LapTime(bestIdeal3?.Theo), bestIdeal3 == null ? "" : "#" + HtmlFormat.Esc(bestIdeal3.Number) + " " + HtmlFormat.Esc(bestIdeal3.Short), ""),
                HtmlFormat.Kpi("Field ideal · micro sectors", HtmlFormat.LapTime(q.IdealMicroField), HtmlFormat.Fixed(q.Pole - q.IdealMicroField, "0.000") + " s under pole", $"best M1–M{segments} in the field"),
                HtmlFormat.Kpi("Most left", HtmlFormat.Fixed(most.LeftMicro, "0.000"), "#" + HtmlFormat.Esc(most.Number) + " " + HtmlFormat.Esc(most.Short), "vs ideal " + HtmlFormat.LapTime(most.IdealMicro))]);
        }

        // The loop distances are joined; with no loops the string is empty and the sentence about
        // timing loops is left out.
        var loop = string.Join(" · ", q.LoopMetres.Select(m => HtmlFormat.Int(m)));
        var read = "<b>Reading:</b> <i>Ideal 3S</i> = best S1+S2+S3 · <i>Ideal µS</i> = the best of each micro sector added up · <i>Left</i> = best lap minus Ideal µS. "
            + "S and M columns = each driver's best time in that sector or micro sector, its rank in the field small beside it (field best under each heading and in purple); with Heatmap on, the rest of each column is shaded from the best (green) to the worst (red) by place in the column. "
            + (loop.Length > 0 ? $"Micro sectors M1–M{segments} run between the timing loops at {loop} m from the start line. " : "")
            + "A micro sector counts from any valid lap within 125 % of the driver's best (in-laps excluded; an out lap's first segment, from the pit exit, is not timed).";
        return new PageSpec()
        {
            Title = "Micro-sector scoreboard",
            Sub = "Ranked by ideal lap from micro sectors · every driver's best sector and micro-sector times, ranked",
            Body = es + HtmlFormat.Scroll(body.ToString()) + $"<div class='read'>{read}</div>",
            Metrics = [15, 30, 31, 32, 33],
        };
    }

    /// <summary>Best sectors and ideal lap: drivers ranked by the ideal lap that their best sectors
    /// make, with each sector's rank and the time it loses to the field's best.</summary>
    private WeldeRex.Reports.Pages.PageSpec BuildIdealLapPage(WeldeRex.Reports.Analysis.QualiSession qs, string title)
    {
        var q = qs;
        // Only cars with a positive three-sector ideal are listed, fastest ideal first. The rank
        // i+1 can therefore differ from r.Pos.
        var rows = q.Rows.Where(r => r.Theo > 0).OrderBy(r => r.Theo).ToList();
        var body = new StringBuilder("<table><tr><th class='l'>#</th><th class='l'>Car</th><th class='l'>Driver</th><th class='c'>Pos</th><th>Best lap</th><th>Ideal lap</th><th>Left</th>"
            + string.Concat(Enumerable.Range(0, 3).Select(k => $"<th class='c'>S{k + 1}<small>{HtmlFormat.Fixed(q.BestSectors[k], "0.000")}</small></th>"))
            + "<th>S1 loss</th><th>S2 loss</th><th>S3 loss</th></tr>");
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Each loss cell is that sector minus the field best. Example: 30.412 − 30.250 gives a
            // 0.162 delta.
            body.Append($"<tr {CarRowAttributes(r.Number, i == 0)}><td class='pos'>{i + 1}</td><td class='no'>#{HtmlFormat.Esc(r.Number)}</td><td class='drv'>{HtmlFormat.Esc(r.Driver)}</td>"
                + $"<td class='c'>{r.Pos}</td><td>{HtmlFormat.LapTime(r.Best)}</td><td class='best'>{HtmlFormat.LapTime(r.Theo)}</td><td><span class='loss'>{HtmlFormat.Fixed(r.Left, "0.000")}</span></td>"
                + string.Concat(Enumerable.Range(0, 3).Select(k => HtmlFormat.RankCell(r.SectorRank(k), HtmlFormat.Fixed(r.Sector(k), "0.000"))))
                + string.Concat(Enumerable.Range(0, 3).Select(k => $"<td>{HtmlFormat.Delta(r.Sector(k) - q.BestSectors[k], true)}</td>"))
                + "</tr>");
        }
        body.Append("</table>");

        var es = "";
        // The hero appears whenever at least one car has an ideal lap, and rows[0] is the best
        // one.
        if (rows.Count > 0)
        {
            var best = rows[0];
            // most is the car with the largest Left, the gap from its best lap to its own ideal
            // lap.
            var most = rows.MaxBy(r => r.Left)!;
            es = HtmlFormat.Hero(HtmlFormat.LapTime(best.Theo), "Best ideal lap", [$"<b>#{HtmlFormat.Esc(best.Number)} {HtmlFormat.Esc(best.Driver)}</b> · best lap {HtmlFormat.LapTime(best.Best)}, {HtmlFormat.Fixed(best.Left, "0.000")} s left on the table", $"Fastest lap <b>{HtmlFormat.LapTime(q.Pole)}</b>"],
                [HtmlFormat.Kpi("Field ideal lap", HtmlFormat.LapTime(q.Ideal), HtmlFormat.Fixed(q.Pole - q.Ideal, "0.000") + " s under the best", "best S1+S2+S3 in the field"),
                HtmlFormat.Kpi("Most left", HtmlFormat.Fixed(most.Left, "0.000"), "#" + HtmlFormat.Esc(most.Number) + " " + HtmlFormat.Esc(most.Short), "vs ideal " + HtmlFormat.LapTime(most.Theo)),
                HtmlFormat.Kpi("Drivers", HtmlFormat.Int(rows.Count), "with all three sectors", "")]);
        }

        // The note is added when the report data has zero micro sectors.
        var micro = sessionReport.Data.Nseg == 0 ? " Micro sectors are not in this session's feed." : "";
        var read = "<b>Reading:</b> <i>Ideal lap</i> = the best S1+S2+S3 the driver set · <i>Left</i> = best lap minus ideal lap · rank columns = where each best sector sits in the field · <i>S loss</i> = that sector minus the field's best." + micro;
        return new PageSpec() { Title = title, Sub = "Ranked by ideal lap · best sector by driver · where the time goes", Body = es + body.ToString() + $"<div class='read'>{read}</div>", Metrics = [30, 31] };
    }

    /// <summary>The bars: per driver, the gap to the field's ideal lap, split by how much each of
    /// their best sectors lost to the field's best of that sector, in classification order. Returns
    /// null when fewer than three drivers have all sectors.</summary>
    private WeldeRex.Reports.Pages.PageSpec BuildSectorLossPage(WeldeRex.Reports.Analysis.QualiSession qs)
    {
        var bs = qs.BestSectors;
        // A car needs all three sectors and a best lap to get a bar.
        var rows = qs.Rows.Where(r => r.S1 > 0 && r.S2 > 0 && r.S3 > 0 && r.Best > 0).ToList();
        // Fewer than three such cars, or any field best sector of zero or less, gives null instead
        // of a page. Each bar segment is measured against these bests.
        if (rows.Count < 3 || bs.Any(s => s <= 0)) return null;
        // The leader helper gets a copy of the field bests and the filtered rows, which its
        // BestDeltaLabel calls later use.
        var leaders = new QualiLeaderRows { BestSectors = [.. bs], field = rows };
        var bars = new List<(string, bool, double[])>();
        // One bar tuple per car, built by LeaderRow, in the rows' order, which the reading calls
        // classification order.
        bars.AddRange(rows.Select(leaders.LeaderRow));
        // The chart is rendered 992 wide, with colours mapped from the snapshot's team data.
        var svg = ChartBuilder.RenderSectorBars(bars, false, "SECONDS LOST TO THE FIELD'S BEST SECTORS", 992, TeamColours.BuildColourMap(sessionReport.Data.Snapshot.Team));
        // For each sector, BestDeltaLabel gives the label the text calls "losing most" in that
        // sector.
        var read = $"<b>Reading:</b> each bar is a driver's gap to the field's ideal lap ({HtmlFormat.LapTime(qs.Ideal)}), split by sector: how"
            + $" much slower than the field's best S1, S2 and S3 their own best sectors were. Order = classification. Losing"
            + $" most in each sector: {leaders.BestDeltaLabel(0)} · {leaders.BestDeltaLabel(1)} · {leaders.BestDeltaLabel(2)}.";
        return new PageSpec() { Title = "Sector loss to the best sectors", Sub = "Gap to the field's ideal lap, split by sector · classification order", Body = $"<div class='gfx'>{svg}</div><div class='read'>{read}</div>", Metrics = [30, 31] };
    }
}

/*
 * Builds the race section of a session report as a lazy sequence of pages, all drawn from
 * `sessionReport.Race`. The classification page comes first: it combines a summary hero, the
 * results table, a reading key and the championship table. After it come an optional
 * fastest-quarter page, a lap-time chart, a gap trace over a `LapStore` copy of the session, a
 * supplementary gap page and the first-lap page. Pages whose builders return null are skipped. A
 * small helper gives each car a colour, using the supplied one where present and a cycled fallback
 * palette otherwise.
 */
using System.Text;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;

namespace SessionReports;

internal sealed partial class SessionPageBuilder
{
    private IEnumerable<PageSpec> BuildRacePages()
    {
        var r = sessionReport.Race;
        // An empty race yields no pages at all, which also guarantees that `Rows[0]` below exists.
        if (r.Rows.Count == 0) yield break;
        // The header and every row test this same flag, so the optional points column always lines
        // up.
        bool points = r.Rows.Any(x => x.Points is not null);

        // The header's column order must match the order of cells appended per row in the loop
        // below.
        StringBuilder tab = new(
            "<table><tr><th class='l'>Pos</th><th class='l'>Car</th><th class='l'>Driver</th>" + ClassHeader +
            "<th>Best lap</th><th>Gap</th><th class='c'>Grid</th><th class='c'>Net</th><th class='c'>L1</th>" +
            "<th>Race pace</th><th>vs field</th><th>Top 25%</th><th>Consist.</th><th class='c'>Green</th>" +
            (points ? "<th>Pts</th>" : "") + "</tr>");
        double med = r.FieldMedian;
        foreach (RaceRow x in r.Rows)
        {
            // Rows placed 999 or lower, or with a status other than "OK", get a dimmed gap cell.
            bool ref1 = x.Pos >= 999 || x.Status != "OK";
            // The winner shows "—" and ranked cars show their time or lap gap. A DNF car shows its
            // lap count, such as "12 laps", and any other status shows "–".
            string gap = x.Pos == 1 ? "—" : !ref1 ? HtmlFormat.GapOrLaps(x.Gap, x.GapLaps, false) : x.Status == "DNF" ? $"{x.Laps} laps" : "–";
            // Only the car whose number matches the race's fastest lap gets the highlighted
            // best-lap cell.
            bool bl = r.Fastest is { } f && f.Number == x.Number;
            // A zero `Top25` blanks both the top-25% and consistency cells. "vs field" is shown
            // only when both the car's pace and the median are positive.
            tab.Append($"<tr {CarRowAttributes(x.Number, x.Pos == 1)}><td class='pos'>{HtmlFormat.Esc(x.PosDisplay)}</td><td class='no'>#{HtmlFormat.Esc(x.Number)}</td>" +
                       $"<td class='drv'>{HtmlFormat.Esc(x.Driver)}</td>{ClassCell(x.Class)}" +
                       (x.Best > 0 ? $"<td class='{(bl ? "sb" : "")}'>{HtmlFormat.LapTime(x.Best)} <small>L{x.BestLapNo}</small></td>" : "<td class='dim'>–</td>") +
                       $"<td class='{(ref1 ? "dim" : "")}'>{gap}</td><td class='c'>{FormatGridSlot(x.Grid, x.Laps)}</td>" +
                       $"<td class='c'>{HtmlFormat.IntOrDash(x.PosGain)}</td><td class='c'>{HtmlFormat.IntOrDash(x.StartGain)}</td>" +
                       $"<td>{HtmlFormat.LapTime(x.Pace)}</td><td>{(x.Pace > 0 && med > 0 ? HtmlFormat.Delta(x.Pace - med, signed: true) : "–")}</td>" +
                       (x.Top25 > 0 ? $"<td class='best'>{HtmlFormat.LapTime(x.Top25)}</td><td>{HtmlFormat.Fixed(x.Sd, "0.000")}</td>" : "<td class='dim'>–</td><td class='dim'>–</td>") +
                       $"<td class='c'>{x.NGreen}</td>{(points ? $"<td class='best'>{(x.Points is { } pts ? HtmlFormat.Int(pts) : "–")}</td>" : "")}</tr>");
        }
        tab.Append("</table>");

        // The first row is treated as the winner and the second, if any, as runner-up.
        RaceRow win = r.Rows[0];
        // A one-car field has no runner-up, so the winning margin becomes "–".
        RaceRow? clo = r.Rows.Count > 1 ? r.Rows[1] : null;
        // The gainer with the most places gained; on a tie the highest-finishing of them is kept.
        RaceRow? move = r.Rows.Where(x => x.PosGain is > 0).MaxBy(x => x.PosGain);
        // Among ranked cars, the pace leader has the lowest top-25% pace and the tightest has the
        // lowest deviation among those with at least three green laps; ties keep the higher-placed.
        RaceRow? paceLeader = r.Rows.Where(x => x.Pos < 999 && x.Top25 > 0).MinBy(x => x.Top25);
        // `MinBy` returns null when no row qualifies, which the reading key and KPI tests handle.
        RaceRow? tightest = r.Rows.Where(x => x.Pos < 999 && x.NGreen >= 3).MinBy(x => x.Sd);

        // For example, 1 gives "1 safety-car period", 3 gives "3 safety-car periods" and 0 gives
        // "no safety car".
        string sc = r.ScPeriods > 0 ? $"{r.ScPeriods} safety-car period{(r.ScPeriods != 1 ? "s" : "")}" : "no safety car";
        // A lapped runner-up shows a lap gap. Otherwise the seconds gap is shown with three
        // decimals and a "+" prefix, or "–" when there is none.
        string gapLine = clo is null ? "–" :
                         clo.GapLaps > 0 ? HtmlFormat.GapOrLaps(null, clo.GapLaps, false) :
                         clo.Gap is { } cg ? "+" + HtmlFormat.Fixed(cg, "0.000") + "<small> s</small>" : "–";

        // The full legend needs green-lap pace data. Without it only the Net column is explained,
        // and the race note follows.
        string read = "<b>Reading:</b> " + (r.PaceAvailable
            ? "<i>Net</i> = places gained grid→flag · <i>L1</i> = places gained on lap 1 · " +
              "<i>Race pace</i> = average of green-flag laps (lap 1, safety-car, in/out and invalid laps " +
              "excluded; count in <i>Green</i>) · <i>vs field</i> = race pace minus the field median green " +
              "lap (" + HtmlFormat.LapTime(med) + ") · <i>Top 25%</i> = average of the driver's fastest quarter of green " +
              "laps · <i>Consist.</i> = std. deviation of green laps" +
              (tightest is null ? "" : $", tightest <b>#{HtmlFormat.Esc(tightest.Number)} {HtmlFormat.Esc(tightest.Short)} {HtmlFormat.Fixed(tightest.Sd, "0.000")}</b>") + "." +
              (points ? " <i>Pts</i> = race points: Natsoft's meeting points at the flag minus those after the previous race." : "") +
              (r.Note.Length > 0 ? $" <b>{HtmlFormat.Esc(r.Note)}</b>" : "")
            : $"<i>Net</i> = places gained grid→flag. {HtmlFormat.Esc(r.Note)} Best lap and gaps are from the official classification.");

        // A winner missing from `LapsLed` is reported as leading 0 laps.
        string head = HtmlFormat.Hero(gapLine, "Winning margin",
            [
                $"<b>#{HtmlFormat.Esc(win.Number)} {HtmlFormat.Esc(win.Driver)}</b> from grid {win.Grid} · " +
                $"led {r.LapsLed.GetValueOrDefault(win.Number, 0)} of {r.Laps} laps",
                $"{r.LeadChanges} lead change{(r.LeadChanges != 1 ? "s" : "")} at the line · {sc}",
            ],
            [
                HtmlFormat.Kpi("Fastest lap", HtmlFormat.LapTime(r.Fastest?.Time),
                    r.Fastest is { } ff ? $"#{HtmlFormat.Esc(ff.Number)} {HtmlFormat.Esc(QualifyingAnalysis.ShortName(ff.Driver))} · lap {ff.Lap}" : "", ""),
                HtmlFormat.Kpi("Best top-25% pace", HtmlFormat.LapTime(paceLeader?.Top25),
                    paceLeader is null ? "" : $"#{HtmlFormat.Esc(paceLeader.Number)} {HtmlFormat.Esc(paceLeader.Short)}",
                    paceLeader is null ? "" : $"{HtmlFormat.Delta(paceLeader.Top25 - med, signed: true)} vs field"),
                HtmlFormat.Kpi("Biggest mover", move is { PosGain: > 0 } ? $"▲{move.PosGain}" : "–",
                    move is null ? "" : $"#{HtmlFormat.Esc(move.Number)} {HtmlFormat.Esc(move.Short)} · {move.Grid}→{move.Pos}", ""),
            ]);

        // The classification page is always the first page yielded once any rows exist.
        yield return new PageSpec
        {
            Title = "Classification and race points", Metrics = [93, 52, 53, 56, 64, 95],
            Sub = HtmlFormat.Esc($"{r.Laps} laps · {r.Classified} classified · {r.GreenLapsField} green laps timed across the field · official classification"),
            Body = head + tab + "<div class='read'>" + read + "</div>" + BuildChampionshipTable(),
        };

        if (r.PaceAvailable) yield return BuildFastestQuarterPage(r);

        // The store holds every row's entry, the race lap count, `FindSafetyCarLaps` over all
        // rows' lap times and an `AverageGreenLaps` reference labelled "field mean". Only the gap
        // trace receives it.
        LapStore store = new([.. r.Rows.Select(x => x.Entry)], r.Laps,
            FindSafetyCarLaps(r.Rows.Select(x => x.LapTimes)),
            AverageGreenLaps(r.Rows.Select(x => x.LapTimes)), "field mean");

        PageSpec? main = BuildLapChartPage("Lap times across the race",
            "every timed lap · Lap or Time of day · " + (r.ScPeriods > 0 ? "safety-car laps shaded" : "no safety car"),
            " Lap 1 has no time from a standing start.", [8, 11, 18]);
        // Chart builders may return null, and those pages are then left out.
        if (main is not null) yield return main;

        PageSpec? lend = BuildGapTracePage(CopySessionWithCars(store));
        if (lend is not null) yield return lend;

        PageSpec? supp = GapChartBuilder.BuildGapPage(sessionReport);
        if (supp is not null) yield return supp;

        // The first-lap page is yielded unconditionally, after all other race pages.
        yield return BuildFirstLapPage(r);
    }
}

/// <summary>Colour assignment for the race views.</summary>
internal static class TeamColours
{
    /// <summary>Fallback palette, cycled by car index when no colour is supplied for a car.</summary>
    public static readonly string[] Palette = ["#2f7fe6", "#dd6b00", "#0a93bb", "#a9713a", "#7a8ca3", "#d6589b"];

    /// <summary>
    /// A car's own colour is used when present and non-empty; otherwise the palette is indexed by
    /// position. For example, with eight uncoloured cars, index 6 gets `Palette[0]` and index 7
    /// gets `Palette[1]`. Ordinal keys make the lookup case-sensitive, and a repeated car entry
    /// keeps the colour of its last occurrence.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuildColourMap(TeamInfo t)
    {
        Dictionary<string, string> o = new(StringComparer.Ordinal);
        for (int i = 0; i < t.Cars.Count; i++)
            o[t.Cars[i]] = t.CarColours is { } cc && cc.TryGetValue(t.Cars[i], out string? c) && c.Length > 0
                         ? c : Palette[i % Palette.Length];
        return o;
    }
}

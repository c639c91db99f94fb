/*
 * Builds pages for a session report: a per-car stints or runs table, a fixed definitions page, and
 * helpers that read, rank and format sector or micro-sector splits, gaps and pit figures. Split
 * helpers share one index scheme: 0–2 are the three sectors and 3 onward is micro segment index −
 * 3. Lap helpers filter laps before a split is used. Page builders return a PageSpec whose Body is
 * ready HTML.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;

namespace SessionReports;

internal sealed partial class SessionPageBuilder
{
    private PageSpec BuildLapsPage()
    {
        // A car counts only when its Runs list exists and is non-empty; with no such car no laps
        // page is built and null is returned.
        if (this.EnumerateCars().Where(c => c.Runs is { Count: > 0 }).ToList().Count == 0)
        {
            return null!;
        }

        // The label follows the session type, so race tables say "stint" and other sessions say
        // "run" in the headers, title and reading note.
        var stint = this.Session.IsRace ? "stint" : "run";
        var stintTable = new StringBuilder(
            $"<table><tr><th class='l'>Pos</th><th class='l'>Car</th><th class='l'>Driver</th>{this.ClassHeader}<th class='c'>{(this.Session.IsRace ? "Stints" : "Runs")}</th><th class='c'>Laps</th>" +
            $"<th class='l'>Laps per {stint}</th><th class='l'>Each {stint} (laps · from–to · best)</th></tr>");
        // Cars with laps but no runs are also listed; they show 0 runs and a dash in the detail
        // cell.
        foreach (var c in this.EnumerateCars().Where(c => c.Runs is { Count: > 0 } || c.LapsDone > 0))
        {
            var runs = c.Runs ?? [];
            // Each run becomes its lap count, then its first and last lap, plus its best time only
            // when Best is positive. Runs are joined with " · ", so an empty list gives an empty
            // string.
            var parts = string.Join(" · ", runs.Select(r => $"{r.LapCount} (L{r.StartLap}–{r.EndLap}{(r.Best > 0 ? " " + HtmlFormat.LapTime(r.Best) : "")})"));
            // The position cell falls back from a positive Pos to the PosStatus text, then to a
            // dash when both are missing.
            stintTable.Append($"<tr {this.CarRowAttributes(c.Number, false)}><td class='pos'>{(c.Pos > 0 ? HtmlFormat.Encode(c.Pos) : HtmlFormat.Encode(c.PosStatus.Length > 0 ? c.PosStatus : "–"))}</td><td class='no'>#{HtmlFormat.Encode(c.Number)}</td><td class='drv'>{HtmlFormat.Encode(FormatDriverNames(c))}</td>{this.ClassCell(c.Class)}<td class='c'>{runs.Count}</td><td class='c'>{c.LapsDone}</td><td class='l'>{HtmlFormat.Encode(string.Join("·", runs.Select(r => HtmlFormat.Encode(r.LapCount))))}</td>" +
                              $"<td class='l' style='white-space:normal;min-width:260px'>{(parts.Length > 0 ? HtmlFormat.Encode(parts) : "–")}</td></tr>");
        }
        stintTable.Append("</table>");

        return new PageSpec
        {
            Title = this.Session.IsRace ? "Laps per stint" : "Laps per run",
            Sub = "every car · each " + stint + ", pit exit to pit entry",
            Body = stintTable.ToString() +
                   "<div class='read'><b>Reading:</b> a " + stint + " runs from the pit exit (or the start) to the pit entry (or the flag), as the engine splits the car's laps; each with its number of laps, the laps it covered and its best lap.</div>",
            Metrics = new ReadOnlyArray<int>(new[] { 42, 43 }),
        };
    }

    /// <summary>
    /// Resolves the best time for split index v: 0–2 read sectors, 3 onward read micro segment v −
    /// 3 (v = 4 reads Micro[1]).
    /// </summary>
    private double BestSplit(int v)
    {
        var s = this.Session.Fastest;
        // The session's own fastest split is preferred; a missing entry or a value that isn't
        // positive falls through to the per-car search.
        double sv = v < 3
            ? s.Sectors.Count > v ? s.Sectors[v] : 0
            : s.Micro.Count > v - 3 ? s.Micro[v - 3] : 0;
        if (sv > 0)
        {
            return sv;
        }

        // Fallback: the smallest positive per-car best for that split, or 0 when no car has one.
        return this.EnumerateCars().Select(c => v < 3
                ? c.SectorBest.Count > v ? c.SectorBest[v] : 0
                : c.MicroBest.Count > v - 3 ? c.MicroBest[v - 3] : 0)
            .Where(x => x > 0)
            .DefaultIfEmpty(0).Min();
    }

    private IEnumerable<PageSpec> Pages()
    {
        // The returned object keeps this builder as its owner, so pages it yields can use this
        // builder's session data.
        return new SessionPageEnumerator(-2)
        {
            owner = this,
        };
    }

    /// <summary>The definitions, data sources and definitional choices.</summary>
    private PageSpec BuildDefinitionsPage()
    {
        // Fixed explanatory text; none of it reads session data, so every session gets the same
        // page.
        var txt = new StringBuilder("<div class='txt'>");
        txt.Append(
            "<p><b>Source.</b> The Natsoft timing feed as this laptop timed it: the leaderboard (positions, lap and sector times, pit flags, gaps, meeting points), loop crossings (micro sectors), pit-lane passings, flags and race-control messages. Every figure in this report belongs to this session alone.</p>");
        txt.Append(
            "<p><b>Lap classes.</b> Every race lap is one of: start (lap 1), in (pit-in lap), out (lap after a stop), sc (neutralised: under a safety car or red flag, or, in a Supercars race, inferred from the field when the field-median lap is more than 1.08× the race median), restart, invalid, green. Only green laps feed the pace measures.</p>");
        txt.Append(
            "<p><b>Best lap, gap, gap %</b> (#29). Best valid lap; gap to the session's best; gap as a percentage of it. <b>Best sectors</b> (#30) as Natsoft keeps them: the best of each sector on any lap, except a sector struck by a kerb hop or shortcut. <b>Ideal lap</b> (#31) = the best S1+S2+S3; <b>Left</b> = best lap − ideal lap.</p>");
        txt.Append(
            "<p><b>Micro sectors</b> (#15, #32, #33). The track's timing loops split the lap into segments; the best of each from any valid lap within 125 % of the driver's best, in-laps excluded. The first segment of an out lap starts at the pit exit and is not timed.</p>");
        txt.Append(
            "<p><b>Race pace</b> (support races, #52). Mean of the driver's green laps; <i>vs field</i> = minus the field's median green lap. <b>Sustained</b> (Supercars) = average of the car's fastest 50 % of green laps; <i>vs field</i> = the same laps against the field median on the same lap.</p>");
        txt.Append(
            "<p><b>Top-25 %</b> (#53). Average of the fastest quarter of green laps (support races: at least one lap; Supercars: a quarter of the laps the car completed, at least three). <b>Consistency</b> (#56) = standard deviation of green laps.</p>");
        txt.Append(
            "<p><b>Positions</b> (#64). <i>Net</i> = grid → flag; <i>L1</i> = places on lap 1: the car's slot on Natsoft's grid for this race (its own Grid record, grid penalties included) minus its position at the end of lap 1, although Natsoft marks a standing-start lap 1 invalid (Tamsin, 26 Oct 2026; the report tool takes the first green lap). A car that starts with no grid slot (pit lane) is marked PL and gains no places.</p>");
        txt.Append(
            "<p><b>Stints and pit work</b> (#43–#47, #77–#83, #102). Stint = out-lap to in-lap; Peak = average of its 3 fastest green laps; Drop = last 3 minus peak; Deg = slope (s/lap). Pit lane = pit-entry line → pit-exit line. Stop cost = (in-lap S3 − the car's green median S3) + (out-lap S1 − its green median S1).</p>");
        txt.Append(
            "<p><b>Points</b> (#95). Race points = Natsoft's meeting points at the flag minus the car's meeting points after the previous race (Natsoft's meeting points are cumulative for the meeting). The championship is Natsoft's own table; provisional until Natsoft's end-of-session record.</p>");
        txt.Append(
            "<p><b>Practice</b> (#42, #46–#48). Runs from pit exit to pit entry; flying laps exclude in/out laps and neutralised laps; long run = the best-averaging run of at least five flying laps.</p>");
        txt.Append(
            "<p><b>Honest values.</b> – = not known or not measured; est. = estimated; † = inferred or derived (a time Natsoft blanked, laps before the laptop joined). Metric numbers (#) refer to the Allavel Natsoft metric catalogue.</p>");
        txt.Append("</div>");
        return new PageSpec
        {
            Title = "Definitions and data sources",
            Sub = "how every number in this report is measured",
            Body = txt.ToString(),
        };
    }

    /// <summary>
    /// Invariant culture, so number formatting does not follow the machine's locale settings.
    /// </summary>
    private static readonly CultureInfo culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns a KPI tuple for the gap of the n-th timed car. With fewer than n timed cars the
    /// value is a dash.
    /// </summary>
    private static (string, string, string, string) TopSpread(int n, ref PageState state)
    {
        return state.timed.Count < n
            ? HtmlFormat.Kpi(
                $"Top {n} spread",
                "–",
                "",
                "")
            : HtmlFormat.Kpi(
                $"Top {n} spread",
                HtmlFormat.Gap(state.timed[n - 1].Gap, true),
                HtmlFormat.Number(state.timed[n - 1].Gap!.Value / state.Session.Pole * 100, "0.00") + "% of pole",
                "");
    }

    private static string SectorLeaderLabel(int sector, ref PageState state)
    {
        // The first row ranked 1 in the sector is taken, so a tie shows the earlier row; no leader
        // gives a dash.
        var best = state.Rows.FirstOrDefault(r => r.SectorRank(sector) == 1);
        return best != null
            ? $"#{HtmlFormat.Encode(best.Number)} {HtmlFormat.Encode(best.Short)} (Q{best.Pos})"
            : "–";
    }

    /// <summary>
    /// Returns null rather than 0 for a sector that isn't positive or a micro index past the array,
    /// so callers can tell "no time" from a time.
    /// </summary>
    internal static double? SectorOrMicroTime(QualiRow row, int index)
    {
        return index >= 3
            ? index - 3 < row.Micro.Length
                ? row.Micro[index - 3]
                : null
            : row.Sector(index) > 0
                ? row.Sector(index)
                : null;
    }

    /// <summary>
    /// Micro ranks are bounds-checked like SectorOrMicroTime; sector ranks are passed through from
    /// SectorRank unchanged.
    /// </summary>
    internal static int? SectorOrMicroRank(QualiRow row, int v)
    {
        return v >= 3
            ? v - 3 < row.MicroRank.Length
                ? row.MicroRank[v - 3]
                : null
            : row.SectorRank(v);
    }

    private CarEntry ApplyRaceTime(CarEntry c)
    {
        // The race time is set on the object returned by Copy rather than on c; a car missing from
        // the final classification gets 0.
        var b = c.Copy();
        b.RaceTime = this.sessionReport.Data.Final.FirstOrDefault(f => f.Number == c.Number)?.RaceTime ?? 0;
        return b;
    }

    private static (double, double) MinMaxRange(Func<ScDriver, double?> f, ref DriverGainState state)
    {
        // Rows must be non-empty and f must yield a value for every driver, since Min and Max
        // throw on an empty sequence and .Value throws on null.
        return (state.Rows.Min(x => f(x.Driver)!.Value), state.Rows.Max(x => f(x.Driver)!.Value));
    }

    private static List<double> CollectValues(Func<CarSummary, double?> f, ref CarState state)
    {
        // Null results are dropped and the rest keep the order of the cars.
        return state.cars.Select(f).Where(v => v.HasValue).Select(v => v!.Value).ToList();
    }

    internal static string FormatOneDecimal(double v)
    {
        return HtmlFormat.Number(v, "0.0");
    }

    internal static string FormatTwoDecimals(double v)
    {
        return HtmlFormat.Number(v, "0.00");
    }

    private static string FormatPitLoss(Func<PitLossStop, double> f, ref PitStopState state)
    {
        // Median of the selected figure across all stops, shown to one decimal; no stops gives a
        // dash.
        return state.Stops.Count > 0
            ? FormatOneDecimal(Spreadsheet.Stats.Median(
                state.Stops.Select(f).ToList()))
            : "–";
    }

    internal static string FormatSeconds(double? v)
    {
        // Null shows as a dash; otherwise two decimals and a seconds unit, so 1.234 becomes "1.23
        // s".
        return v == null
            ? "–"
            : FormatTwoDecimals(v.Value) + " s";
    }

    private double BestSplitValue(int v)
    {
        // Thin wrapper; the lookup and fallback live in BestSplit.
        return this.BestSplit(v);
    }

    internal static double? LapSplit(LapView l, int n)
    {
        // Indexes 0–2 map to S1–S3; higher indexes read micro segment n − 3 and give null when
        // micro data is absent or too short.
        return n switch
        {
            0 => l.S1,
            1 => l.S2,
            2 => l.S3,
            _ => l.Micro is { } m && n - 3 < m.Count ? m[n - 3] : null,
        };
    }

    /// <summary>A timed lap counts as incomplete unless it is clean; without a time, the classifier's flags decide.</summary>
    internal static bool IsIncompleteLap(LapView l)
    {
        // A null or non-positive time fails the pattern, so such laps are judged only by their
        // flags.
        return l.Time is > 0 ? !LapRules.IsClean(l) : l.InLap || l.OutLap || l.Invalid || l.Sc || l.Red;
    }

    internal static bool HasStruckOrDerivedSector(LapView l, int i)
    {
        // i is zero-based while the derived and struck lists hold sector numbers from 1, so i = 1
        // checks sector 2. Micro indexes never match.
        return i < 3 && (l.SectorsDerived.Contains(i + 1) || l.StruckSectors.Contains(i + 1));
    }

    internal static double? CleanSplit(LapView l, int i)
    {
        // Yields a split only from a complete lap with an untouched sector; the result can still
        // be null when LapSplit has no value.
        return IsIncompleteLap(l) || HasStruckOrDerivedSector(l, i) ? null : LapSplit(l, i);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;
using static SessionReports.HtmlFormat;
using static SessionReports.ChartDefinition;

namespace SessionReports;

/// <summary>
/// Per-car gap to the leader, lap by lap, with one line per car.
/// The leading six are coloured apart; a pit stop is a ring on the lap it falls in; a safety-car lap is shaded; and
/// where a car is a lap or more down it leaves the seconds scale and goes to a band stepping 1L, 2L… where it
/// loses each lap.
/// </summary>
/// <remarks>
/// Needs at least two cars with a point to draw.
/// </remarks>
internal static class GapChartBuilder
{
    internal static readonly string[] TopSixColours = { "#e0117f", "#ff8a00", "#0f8a5f", "#0077b6", "#b8860b", "#8a889a" };

    private const string FontFamily = "font-family='Inter'";

    // The seconds scale's nice steps, up to an hour.
    private static readonly double[] NiceSteps = { 2, 5, 10, 15, 20, 30, 45, 60, 90, 120, 180, 240, 300, 600, 900, 1200, 1800, 3600 };

    /// <summary>The gap-to-leader chart — every car's gap to the leader, lap by lap — or an empty string where fewer
    /// than two cars have a point.</summary>
    public static string RenderGapChart(SessionReportModel model, int width = 992, int height = 620)
    {
        var snap = model.Data.Snapshot;

        // Only cars raced — the ones with laps recorded; an entry that never went round has no line to draw.
        var team = snap.Team.Cars.ToHashSet();
        // The order is classification first, then any car in the snapshot missing from it.
        // Distinct keeps a car listed in both from appearing twice.
        var ranked = model.Data.Final.Select(f => f.Number)
            .Concat(snap.Cars.Keys)
            .Distinct()
            .Where(n => snap.Cars.TryGetValue(n, out var c) && c.Laps is { Count: > 0 })
            .Select(n => snap.Cars[n]).ToList();
        var leaders = FindLeaderTimes(ranked.Select(c => c.Laps));

        // Lapped cars (1L etc.) leave the seconds scale and take a stepped band below it, per lap.
        var laps = ranked.Select(c => (Car: c, Points: BuildGapItems(c.Laps, leaders))).Where(s => s.Points.Count > 0).ToList();
        // An empty string means no chart, and the page builder turns it into a null page.
        if (laps.Count < 2) return "";
        var all = laps.SelectMany(s => s.Points).ToList();
        var gaps = all.Where(p => p.Gap.HasValue).Select(p => p.Gap!.Value).ToList();
        // The largest gap gets 4 % headroom before it is rounded up to a nice top, so 43.5 s
        // becomes 45.24 and the scale tops at 60. With no seconds gaps at all, the fallback of 10
        // gives a 15 s scale.
        var top = PickTimeStep((gaps.Count > 0 ? gaps.Max() : 10) * 1.04);
        var hasLapped = all.Any(p => p.LapsDown > 0);
        var maxLap = all.Max(p => p.Lap);

        const double left = 66, right = 150;
        // The band for lapped cars takes 30 px from the bottom of the plot only when some car is
        // lapped.
        double lw = width - left - right, lapH = hasLapped ? 30 : 0;
        double top0 = 40, bottomAxis = height - 40 - lapH;
        double ph = bottomAxis - top0;
        // Each lap is centred in its own column: lap 1 sits half a column in from the left edge,
        // and the last lap half a column in from the right.
        double xOf(double lap) => left + ((lap - 0.5) / Math.Max(1, maxLap)) * lw;
        // Gaps are clamped into 0…top, so nothing draws outside the plot.
        double yOf(double g) => top0 + (Math.Min(Math.Max(g, 0), top) / top) * ph;

        // Top six (coloured): the first six cars in classification order.
        var top6 = laps.Take(6).Select(s => s.Car.Number).ToList();
        var sb = new StringBuilder($"<svg width='{width}' height='{height}' viewBox='0 0 {width} {height}' data-chart='gap-to-leader'>");
        sb.Append($"<rect x='{Num(left)}' y='{Num(top0)}' width='{Num(lw)}' height='{Num(ph)}' fill='#fff' stroke='#e3e2ee'/>");
        // Safety-car and red laps, shaded behind the lines.
        var band = new SortedDictionary<int, string>();
        foreach (var lap in ranked.SelectMany(c => c.Laps))
        {
            // A red flag outranks a safety car on the same lap, whichever car's lap reported it
            // first.
            if (lap.Red) band[lap.Lap] = "red";
            else if (lap.Sc && !band.ContainsKey(lap.Lap)) band[lap.Lap] = "sc";
        }

        foreach (var (lap, kind) in band)
        {
            // Each shaded band is one lap column wide, centred on the lap.
            sb.Append($"<rect data-band='{kind}' data-lap='{lap}' x='{Num(xOf(lap) - lw / maxLap / 2)}' y='{Num(top0)}' width='{Num(lw / maxLap)}' height='{Num(ph)}' fill='{(kind == "red" ? "#d86b6b" : "#ffb45c")}' fill-opacity='.22'/>");
        }

        // Ticks follow the zoom: the smallest nice interval that gives at most eight.
        double step = new[] { 1d }.Prepend(1).Concat(NiceSteps).First(s => top / s <= 8);
        for (double g = 0; g <= top + 1e-9; g += step)
        {
            sb.Append($"<line x1='{Num(left)}' x2='{Num(left + lw)}' y1='{Num(yOf(g))}' y2='{Num(yOf(g))}' stroke='{(g == 0 ? "#6b6880" : "#ecebf3")}'/>");
            sb.Append($"<text x='{Num(left - 8)}' y='{Num(yOf(g) + 4)}' text-anchor='end' {FontFamily} font-size='11' fill='#6b6880'>{(g == 0 ? "Leader" : "+" + g.ToString("0.#") + "s")}</text>");
        }

        if (hasLapped) {
            var lappedTop = top0 + ph + 6;
            sb.Append($"<rect x='{Num(left)}' y='{Num(lappedTop)}' width='{Num(lw)}' height='24' fill='#f2f1f8' stroke='#e3e2ee'/>");
            sb.Append($"<text x='{Num(left - 8)}' y='{Num(lappedTop + 12 + 4)}' text-anchor='end' {FontFamily} font-size='11' fill='#6b6880'>Lapped</text>");
        }

        // Lap ticks thin with the race.
        int every = maxLap <= 24 ? 2 : maxLap <= 50 ? 5 : 10;
        for (int l = every; l <= maxLap; l += every)
            sb.Append($"<text x='{Num(xOf(l))}' y='{Num(height - 40 + 16)}' text-anchor='middle' {FontFamily} font-size='11' fill='#6b6880'>{l}</text>");
        sb.Append($"<text x='{Num(left + lw / 2)}' y='{height - 4}' text-anchor='middle' {FontFamily} font-size='10' fill='#8a889a' letter-spacing='.1em'>LAP</text>");

        // Lines drawn in rank order: the field first, then the top six, team cars over them.
        var teamColours = TeamColours.BuildColourMap(snap.Team);
        var labels = new List<(double Y, string Colour, string Text, string Cls)>();
        // The order is stable: the field (0) is drawn first, then the top six (1), then team cars
        // (2), so later groups are painted over earlier ones.
        foreach (var (car, points) in laps.OrderBy(s => TeamKey(s.Car.Number)))
        {
            var colour = ColourOf(car.Number);
            double classWidth = team.Contains(car.Number) ? 2.8 : colour != null ? 2 : 1.0, classOp = colour != null ? 1 : 0.55;
            sb.Append($"<g data-car='{Esc(car.Number)}' style='stroke:{colour ?? "#b9b7c9"};fill:{colour ?? "#b9b7c9"}'>");
            {
                var seg = new List<string>();
                int? lastShared = null;
                int prevStack = 0;
                // A point on the seconds scale joins the line; a lapped point sits in the band below as a small
                // square, stacked by laps down, and breaks the line.
                foreach (var p in points)
                {
                    bool shared = p.Gap is { } g && g <= top + 1e-9;
                    // A line segment ends at a lapped point, at a gap above the scale top, or
                    // where a lap is skipped. This keeps a polyline from bridging missing laps.
                    if (!shared || lastShared is not { } prev || p.Lap != prev + 1) FlushBelow();
                    lastShared = p.Lap;
                    if (shared) seg.Add($"{Num(xOf(p.Lap))},{Num(yOf(p.Gap!.Value))}");
                    // A lapped square sits 7 px into the band and drops 5 px per lap down, capped
                    // at the third row (3L and more share it). An on-scale point uses its gap's
                    // height.
                    double stackY = p.LapsDown > 0 ? top0 + ph + 6 + 7 + Math.Min(2, p.LapsDown - 1) * 5 : yOf(p.Gap!.GetValueOrDefault());

                    if (p.LapsDown > 0)
                    {
                        sb.Append($"<rect x='{Num(xOf(p.Lap) - 1.6)}' y='{Num(stackY - 1.6)}' width='3.2' height='3.2' stroke='none' fill-opacity='{Num(classOp)}'/>");
                        // The count shows only where the stack climbs.
                        if (p.LapsDown > prevStack)
                            sb.Append($"<text x='{Num(xOf(p.Lap))}' y='{Num(top0 + ph + 6 + 24 - 3)}' text-anchor='middle' stroke='none' {FontFamily} font-size='8.5' font-weight='700'>{p.LapsDown}L</text>");
                    }

                    if (p.Pit)
                        sb.Append($"<circle data-pit='{p.Lap}' cx='{Num(xOf(p.Lap))}' cy='{Num(stackY)}' r='{(colour == null ? 2.6 : 4.0)}' fill='#fff' stroke-width='{(colour == null ? 1.0 : 1.8)}' stroke-opacity='{Num(classOp)}'/>");
                    if (p.Derived) sb.Append($"<text x='{Num(xOf(p.Lap) + 3)}' y='{Num(stackY - 3)}' stroke='none' {FontFamily} font-size='9'>†</text>");
                    prevStack = p.LapsDown;
                }
                FlushBelow();
                // Draws the collected run of points as one line.
                void FlushBelow()
                {
                    // A run of a single point draws no line. Only its ring, square or mark shows.
                    if (seg.Count is > 1) sb.Append($"<polyline points='{string.Join(' ', seg)}' fill='none' stroke-width='{Num(classWidth)}'{""} stroke-opacity='{Num(classOp)}' stroke-linejoin='round' stroke-linecap='round'/>");
                    seg.Clear();
                }
            }
            sb.Append("</g>");
            if (colour != null)
            {
                // The number names the line at its right edge — top six and team cars only.
                var finalPoint = points[^1];
                double y = finalPoint.LapsDown > 0
                    ? top0 + ph + 6 + 12
                    : yOf(Math.Min(finalPoint.Gap.GetValueOrDefault(top), top));
                var driver = car.Drivers.Count > 0
                    ? string.Join(" / ", car.Drivers.Select(d => QualifyingAnalysis.ShortName(d.Name)))
                    : QualifyingAnalysis.ShortName(car.Driver);
                labels.Add((y, colour, "#" + car.Number + " " + driver, car.Number));
            }
        }

        // Keep the right-edge labels (top six + team) from stacking on each other.
        labels = labels.OrderBy(l => l.Y).ToList();
        // The labels are walked top-down, and each is pushed to at least 14 px below the one above
        // it. A push can cascade through a cluster, so labels may run below the plot.
        for (int i = 1; i < labels.Count; i++)
        {
            if (labels[i].Y - labels[i - 1].Y < 14)
            {
                var (y, c, t, cl) = labels[i];
                labels[i] = (labels[i - 1].Y + 14, c, t, cl);
            }
        }

        foreach (var (y, c, t, cl) in labels)
            sb.Append($"<text data-car='{Esc(cl)}' data-pick='{Esc(cl)}' style='cursor:pointer;fill:{c}' x='{Num(left + lw + 6)}' y='{Num(y + 4)}' {FontFamily} font-size='11' font-weight='700'>{Esc(t.Length > 22 ? t[..22] + "…" : t)}</text>");

        // Legend.
        double lx = left;
        void Sw(string swatch, string text)
        {
            sb.Append(swatch.Replace("{x}", Num(lx)).Replace("{x4}", Num(lx + 4)).Replace("{x18}", Num(lx + 18)));
            sb.Append($"<text x='{Num(lx + 24)}' y='24' {FontFamily} font-size='12' fill='#3f3d52'>{Esc(text)}</text>");
            // The legend advances by an estimated 6.4 px per character plus the swatch width,
            // since the text is not measured.
            lx += 30 + 6.4 * text.Length;
        }

        // The top-six key takes the colour of the first top-six car that is not a team car,
        // because team cars wear the team colour instead.
        int lapKey = top6.FindIndex(car => !team.Contains(car));
        if (lapKey >= 0) Sw("<line x1='{x}' x2='{x18}' y1='20' y2='20' stroke='" + TopSixColours[lapKey] + "' stroke-width='2.5'/>", "top six");
        // The team-cars key shows only when a team car drew a line on this chart.
        if (team.Count > 0 && laps.Any(s => team.Contains(s.Car.Number)))
        {
            var colTeam = laps.First(s => team.Contains(s.Car.Number)).Car.Number;
            Sw("<line x1='{x}' x2='{x18}' y1='20' y2='20' stroke='" + teamColours[colTeam] + "' stroke-width='2.8'/>", "team cars");
        }
        Sw("<line x1='{x}' x2='{x18}' y1='20' y2='20' stroke='#b9b7c9' stroke-width='1.5'/>", "the field");
        Sw("<circle cx='{x4}' cy='20' r='4' fill='#fff' stroke='#3f3d52' stroke-width='1.8'/>", "pit stop");
        Sw("<rect x='{x}' y='14' width='14' height='12' fill='#ffb45c' fill-opacity='.4'/>", "safety car");
        if (band.ContainsValue("red")) Sw("<rect x='{x}' y='14' width='14' height='12' fill='#d86b6b' fill-opacity='.4'/>", "red flag");
        if (hasLapped)
            Sw("<rect x='{x}' y='14' width='14' height='12' fill='#f2f1f8' stroke='#b9b7c9'/>", "lapped (1L = a lap down)");

        string? ColourOf(string n) => teamColours.TryGetValue(n, out var c) ? c : top6.IndexOf(n) is var i && i >= 0 ? TopSixColours[i] : null;
        int TeamKey(string n) => team.Contains(n) ? 2 : ColourOf(n) != null ? 1 : 0;
        return sb.Append("</svg>").ToString();
    }

    /// <summary>The report page holding the gap chart, or null where there is no chart.</summary>
    public static PageSpec? BuildGapPage(SessionReportModel model)
    {
        var svg = RenderGapChart(model);
        return svg.Length == 0 ? null : new PageSpec
        {
            Title = "Gap to leader",
            Sub = "every car's gap to the leader at the line, lap by lap · top six and team cars coloured · pit stops ringed · safety car shaded",
            Body = "<div class='gfx'>" + svg + "</div><div class='read'><b>Reading:</b> the top line is the leader (0 s); a line falls away as its car loses time to the leader and climbs as it gains. Each point is the gap measured at the control line at the end of that lap (Natsoft's gap to the leader); a ring is a pit stop (the in lap). A car a lap or more down leaves the seconds scale for the <i>Lapped</i> band, marked 1L, 2L … where it loses each lap. † a gap worked out from the line crossings where the lap carried none. Tap a car number to bring its line forward.</div>",
        };
    }

    /// <summary>The leader's crossing time per lap: the earliest end time of day among the laps run in first place.</summary>
    public static Dictionary<int, double> FindLeaderTimes(IEnumerable<IReadOnlyList<LapView>> laps)
    {
        var leaders = new Dictionary<int, double>();
        foreach (var lapsOfCar in laps)
            foreach (var l in lapsOfCar)
                if (l.Pos == 1 && l.TodEnd > 0 && (!leaders.TryGetValue(l.Lap, out var prev) || l.TodEnd < prev))
                    leaders[l.Lap] = l.TodEnd;
        return leaders;
    }

    /// <summary>
    /// One car's per-lap gap-to-leader points; a gap not carried at the control line is re-derived from the
    /// leader's and the car's own crossings, and then marked as a derived reading.
    /// </summary>
    public static List<GapPoint> BuildGapItems(IReadOnlyList<LapView> laps, IReadOnlyDictionary<int, double> leaders)
    {
        var list = new List<GapPoint>();
        foreach (var lap in laps.OrderBy(l => l.Lap).Where(l => l.Lap >= 1))
        {
            int down = lap.GapLeadLaps is > 0 ? lap.GapLeadLaps.Value : 0; // a lapped car leaves the seconds scale
            // A lap run in first place is always the zero line, whatever gap the lap carries.
            if (lap.Pos == 1) list.Add(new GapPoint(lap.Lap, 0, 0, 1, lap.InLap, false));
            else if (down > 0)
                list.Add(new GapPoint(lap.Lap, null, down, lap.Pos, lap.InLap, false));
            else
            {
                // A carried gap is used only when it is non-negative. A negative or missing one
                // falls through to the derived reading.
                if (lap.GapLead is { } g and >= 0) { list.Add(new GapPoint(lap.Lap, g, 0, lap.Pos, lap.InLap, false)); continue; }
                // Derived: the leader's crossing of this lap is the reference; each later leader crossing
                // before the car's own counts as a lap down.
                if (leaders.TryGetValue(lap.Lap, out var leadT) && lap.TodEnd > 0 && lap.TodEnd >= leadT)
                {
                    int n = 0;
                    while (leaders.TryGetValue(lap.Lap + n + 1, out var next) && next <= lap.TodEnd) n++;
                    // The car crossed after the leader's lap ended. Each further leader crossing
                    // at or before the car's own adds a lap down. For example, the leader ends lap
                    // 5 at 1000 and lap 6 at 1090, and the car ends lap 5 at 1095: n is 1 and the
                    // point carries no seconds gap. With n at 0 the gap is the plain difference, 4
                    // dp.
                    list.Add(new GapPoint(lap.Lap, n > 0 ? null : Math.Round(lap.TodEnd - leadT, 4), n, lap.Pos, lap.InLap, true));
                }
            }
        }
        return list;
    }

    public static double PickTimeStep(double v)
    {
        // Picks the smallest nice step at or above the value, never below 2 s. Past an hour it
        // rounds up to a whole ten minutes: 37.4 gives 45, and 4000 gives 4200.
        double step = NiceSteps.FirstOrDefault(n => n >= Math.Max(2, v) - 1e-9, Math.Ceiling(v / 600d) * 600);
        return step;
    }
}

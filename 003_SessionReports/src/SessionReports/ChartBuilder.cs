/*
 * Builds SVG markup as strings for four race-report charts: each car's gap to an even-pace
 * reference, a lap-time strip, sector-time bars and per-stint lap ranges. Each public renderer
 * derives its value range from the input, then appends the frame, grid, shapes, labels and legend
 * to one StringBuilder and closes it with </svg>. Small private scale objects hold each call's
 * ranges and map values to pixels, and they cache their filter and clamp delegates with ??= on
 * first use. Gap-chart lines are cut at missing laps through a PolylineState passed by ref to
 * FlushPolyline. A renderer returns an empty string when its input leaves nothing to plot.
 */
using System.Text;
using System.Text.RegularExpressions;
using WeldeRex.Reports.Analysis;
using Spreadsheet;

namespace SessionReports;

/// <summary>
/// The four report charts as pure string builders: input in, SVG out, no browser.
/// </summary>
static partial class ChartBuilder
{
    /// <summary>Inter font attribute used by every text element.</summary>
    private const string FontAttribute = "font-family='Inter'";

    /// <summary>
    /// Width and height are used for both the size and the viewBox, so one user unit is one pixel
    /// in every chart.
    /// </summary>
    private static StringBuilder BeginSvg(int width, int height)
    {
        return new StringBuilder().Append($"<svg width='{width}' height='{height}' viewBox='0 0 {width} {height}'>");
    }

    /// <summary>
    /// Places the entries left to right on baseline y. The kind picks the marker: dot, line or box,
    /// and any other kind gets a faint small circle.
    /// </summary>
    private static void AppendLegend(StringBuilder svg, double x, double y, IEnumerable<(string kind, string colour, string label)> items)
    {
        double left = x;
        foreach ((string kind, string colour, string label) in items)
        {
            switch (kind)
            {
                case "dot":
                    svg.Append($"<circle cx='{Fmt.Coord(left + 4.0)}' cy='{Fmt.Coord(y)}' r='4' fill='{colour}'/>");
                    break;
                case "line":
                    svg.Append($"<line x1='{Fmt.Coord(left)}' x2='{Fmt.Coord(left + 18.0)}' y1='{Fmt.Coord(y)}' y2='{Fmt.Coord(y)}' stroke='{colour}' stroke-width='2.5'/>");
                    break;
                case "box":
                    svg.Append($"<rect x='{Fmt.Coord(left)}' y='{Fmt.Coord(y - 6.0)}' width='14' height='12' fill='{colour}' fill-opacity='.4'/>");
                    break;
                default:
                    svg.Append($"<circle cx='{Fmt.Coord(left + 4.0)}' cy='{Fmt.Coord(y)}' r='3.2' fill='{colour}' fill-opacity='.25'/>");
                    break;
            }
            // The label starts 24 px after the marker's left edge, and it sits 4 px below the
            // baseline so 12 px text lines up with the marker.
            svg.Append($"<text x='{Fmt.Coord(left + 24.0)}' y='{Fmt.Coord(y + 4.0)}' {"font-family='Inter'"} font-size='12' fill='#3f3d52'>{Fmt.Esc(label)}</text>");
            // The width is estimated at 6.6 px per character plus 30 px for the marker and gap.
            // For example, "S1" moves the next entry 43.2 px to the right.
            left += 30.0 + 6.6 * label.Length;
        }
    }

    /// <summary>
    /// Grid step for a span: the smallest of 0.5, 1, 2, 5 … 120 s that keeps the grid to about
    /// the given number of lines, else 300 s.
    /// </summary>
    private static double PickGridStep(double span, double lines = 6.0)
    {
        // For example, a span of 40 s over 8 lines gives 5 s per line, so the step is 5. A span of
        // 3000 s gives 375 s per line, which misses every step in the list and falls through to
        // 300, so it draws more lines than asked.
        double rough = span / lines;
        foreach (double step in new[] { 0.5, 1.0, 2.0, 5.0, 10.0, 20.0, 30.0, 60.0, 120.0 })
        {
            if (rough <= step)
            {
                return step;
            }
        }
        return 300.0;
    }

    /// <summary>
    /// A shortened axis label: the formatted value loses its last four characters at a pitch
    /// of 1 s or more, and its last two below that.
    /// </summary>
    private static string FormatAxisLabel(double value, double pitch)
    {
        string text = Fmt.LapTime(value);
        // The conditional operator groups to the right: the four-character cut applies only when
        // the pitch is at least 1 and the text is longer than 4. Every other case drops two
        // characters if it can. For example, an 8-character text at pitch 2 keeps 4 characters.
        return (pitch >= 1.0) && text.Length > 4 ? text[..^4] : text.Length > 2 ? text[..^2] : text;
    }

    /// <summary>
    /// Draws one series as one or more polylines. A new polyline starts whenever a lap number does
    /// not follow the previous one, so missing laps show as a break rather than a straight bridge.
    /// </summary>
    private static void AppendPolyline(StringBuilder svg, IEnumerable<(int lap, double value)> points, Func<double, double> toX, Func<double, double> toY, string colour, double width, double opacity, string? car = null)
    {
        // The struct is declared without new, so all six fields must be assigned here before it
        // can be passed by ref.
        PolylineState line;
        line.Output = svg;
        line.CarNumber = car;
        line.col = colour;
        line.width = width;
        line.opacity = opacity;
        line.Segments = [];
        int? previousLap = null;
        foreach ((int lap, double value) in points)
        {
            // For example, laps 3, 4, 6 flush 3–4 as one line. Lap 6 is then left alone, and
            // FlushPolyline drops it because one point is not a line.
            if (previousLap.HasValue && lap != previousLap.Value + 1)
            {
                FlushPolyline(ref line);
            }
            line.Segments.Add(Fmt.Coord(toX(lap)) + "," + Fmt.Coord(toY(value)));
            previousLap = lap;
        }
        // The last run has no following gap to trigger a flush, so it is emitted here.
        FlushPolyline(ref line);
    }

    /// <summary>
    /// Each car's gap to an even-pace reference built from the leader's average lap, lap by lap.
    /// Safety-car laps are shaded; each line ends in its car label, and lines carry
    /// <c>data-car</c> attributes.
    /// </summary>
    public static string RenderGapChart(LapStore store, int width = 992, int height = 640, IReadOnlyDictionary<string, string>? teamColours = null)
    {
        // Collects the plot ranges and the team map. Its mapping methods are only valid after the
        // fields are set further down.
        LapGapScale scale = new();
        // The first car in store.Cars is taken as the leader, and the same order decides which six
        // cars count as the top six.
        CarEntry? leader = store.Cars.FirstOrDefault();
        if (leader == null || leader.LapsDone == 0 || leader.RaceTime <= 0.0)
        {
            return "";
        }
        // Even-pace reference: lap n is expected at n × averageLap. For example, 3600 s over 40
        // laps gives 90 s per lap.
        double averageLap = leader.RaceTime / leader.LapsDone;
        // Adds up only the positive times after lap one, so laps with no time do not count.
        double ReferenceLaps(CarEntry car) =>
            car.Laps.Where(l => l.Lap > 1 && l.Time > 0.0).Sum(l => l.Time);

        // The first six cars get coloured lines; the rest are grey unless they have a team colour.
        List<(CarEntry car, List<(int, double)> points)> series = [];
        foreach (CarEntry car in store.Cars)
        {
            // Lap one is the part of the race time that the later laps do not account for.
            double refSum = ReferenceLaps(car);
            // Example: a race time of 3650 s with later laps summing to 3550 s gives a first lap
            // of 100 s. The value is clamped at zero, and a car without a race time uses the
            // leader's average.
            double firstLap = car.RaceTime > 0.0 ? Math.Max(0.0, car.RaceTime - refSum) : averageLap;
            double elapsed = 0.0;
            List<(int, double)> points = [];
            foreach (TaggedLap l in car.Laps)
            {
                // A lap with no positive time adds nothing, so the line stays flat across it
                // instead of jumping.
                elapsed += l.Lap == 1 ? firstLap : l.Time > 0.0 ? l.Time : 0.0;
                // A positive gap means the car is ahead of even pace. For example, at lap 2 the
                // elapsed time is 100 + 88 = 188 against a reference of 180, giving −8 s.
                points.Add((l.Lap, l.Lap * averageLap - elapsed));
            }
            // A line needs at least two points, so cars with shorter series are left out of both
            // the ranking and the scale.
            if (points.Count > 1)
            {
                series.Add((car, points));
            }
        }
        List<(CarEntry car, List<(int, double)> points)> top = [.. series.Take(6)];
        // Only the top six set the vertical range. Points from other cars are clamped to it when
        // drawn.
        List<double> values = top.SelectMany(s => s.points.Select(p => p.Item2)).ToList();
        if (values.Count == 0)
        {
            return "";
        }
        scale.ValueMin = values.Min();
        scale.ValueMax = values.Max();
        // Pads by 5 % of the range plus half a second. For example, a range of −60 to +4 gives 3.7
        // s of padding on each side.
        double padding = (scale.ValueMax - scale.ValueMin) * 0.05 + 0.5;
        scale.ValueMin -= padding;
        scale.ValueMax += padding;
        // The margins are 66 px on the left and 150 px on the right for the end-of-line labels,
        // and 40 px on top and 46 px below. These same constants are hard-coded in the drawing
        // calls and in LapToX and ValueToY.
        scale.PlotWidth = width - 66.0 - 150.0;
        scale.PlotHeight = height - 40.0 - 46.0;
        scale.FirstLap = 1.0;
        // Using at least 2 keeps LastLap − FirstLap above zero, so LapToX never divides by zero.
        scale.LastLap = Math.Max(store.RaceLaps, 2);
        scale.team = teamColours ?? new Dictionary<string, string>();
        StringBuilder svg = BeginSvg(width, height);
        svg.Append($"<rect x='{Fmt.Coord(66.0)}' y='{Fmt.Coord(40.0)}' width='{Fmt.Coord(scale.PlotWidth)}' height='{Fmt.Coord(scale.PlotHeight)}' fill='#fff' stroke='#e3e2ee'/>");
        double halfLap = scale.PlotWidth / Math.Max(scale.LastLap - scale.FirstLap, 1.0) / 2.0;
        foreach (int scLap in store.ScLaps)
        {
            double left = Math.Max(66.0, scale.LapToX(scLap) - halfLap);
            double right = Math.Min(66.0 + scale.PlotWidth, scale.LapToX(scLap) + halfLap);
            svg.Append($"<rect x='{Fmt.Coord(left)}' y='{Fmt.Coord(40.0)}' width='{Fmt.Coord(right - left)}' height='{Fmt.Coord(scale.PlotHeight)}' fill='#ffb45c' fill-opacity='.22'/>");
        }
        // The gridlines start at the first multiple of the step at or above ValueMin, so they line
        // up on whole values.
        double step = PickGridStep(scale.ValueMax - scale.ValueMin, 8.0);
        for (double value = Math.Ceiling(scale.ValueMin / step) * step; value <= scale.ValueMax; value += step)
        {
            double y = scale.ValueToY(value);
            svg.Append($"<line x1='{Fmt.Coord(66.0)}' x2='{Fmt.Coord(66.0 + scale.PlotWidth)}' y1='{Fmt.Coord(y)}' y2='{Fmt.Coord(y)}' stroke='#ecebf3'/>");
            // The cast cuts toward zero, so a line at −2.5 is labelled "-2s" and one at +0.5 is
            // labelled "+0s".
            svg.Append($"<text x='{Fmt.Coord(58.0)}' y='{Fmt.Coord(y + 4.0)}' text-anchor='end' {"font-family='Inter'"} font-size='11' fill='#6b6880'>{((value >= 0.0) ? "+" : "")}{(int)value}s</text>");
        }
        // The stride of the lap-number labels grows with race length: every 2nd lap up to 24 laps,
        // every 5th up to 50, otherwise every 10th.
        int lapStep = ((store.RaceLaps <= 24) ? 2 : ((store.RaceLaps <= 50) ? 5 : 10));
        for (int lap = lapStep; lap <= store.RaceLaps; lap += lapStep)
        {
            svg.Append($"<text x='{Fmt.Coord(scale.LapToX(lap))}' y='{Fmt.Coord(40.0 + scale.PlotHeight + 16.0)}' text-anchor='middle' {"font-family='Inter'"} font-size='11' fill='#6b6880'>{lap}</text>");
        }
        svg.Append($"<text x='{Fmt.Coord(66.0 + scale.PlotWidth / 2.0)}' y='{height - 4}' text-anchor='middle' {"font-family='Inter'"} font-size='10' fill='#8a889a' letter-spacing='.1em'>LAP</text>");
        string[] palette = GapChartBuilder.TopSixColours;
        // Cars beyond the first six without a team colour go underneath as grey lines.
        foreach ((CarEntry car, List<(int, double)> points) in series.Skip(6).Where(scale.UntaggedCarFilter ??= scale.LacksTeamColour))
        {
            // Grey lines are drawn before the coloured ones so the coloured lines paint over them.
            AppendPolyline(svg, points.Select(scale.LapPointClamp ??= scale.ClampLapPoint), scale.LapToX, scale.ValueToY, "#b9b7c9", 1.0, 0.55, car.Number);
        }
        List<(double y, double x, string colour, string label, string car)> labels = [];
        List<(string, string, string)> legend = [];
        // The top six get ranks 0–5. Team cars outside the top six follow with ranks 6 and up, and
        // they are the only extra cars that get labels and legend entries.
        foreach (((CarEntry car, List<(int, double)> points), int rank) in top.Select((s, i) => (s, i)).Concat(series.Skip(6).Where(scale.HasTeamColour).Select((s, i) => (s, 6 + i))).ToList())
        {
            // A team colour comes first. Otherwise the rank picks a palette colour, and the index
            // is capped at the last entry so high ranks share it.
            string colour = scale.team.TryGetValue(car.Number, out string? teamColour) ? teamColour : palette[Math.Min(rank, palette.Length - 1)];
            // Team cars keep their team colour and get the thickest line.
            AppendPolyline(svg, points.Select(scale.TeamPointClamp ??= scale.ClampTeamPoint), scale.LapToX, scale.ValueToY, colour, scale.team.ContainsKey(car.Number) ? 2.8 : ((rank < 3) ? 2.4 : 1.7), 1.0, car.Number);
            (int lastLap, double lastValue) = points[^1];
            // The label sits 6 px past the last point, at that point's value clamped into the plot
            // range.
            labels.Add((scale.ValueToY(Math.Min(Math.Max(lastValue, scale.ValueMin), scale.ValueMax)), scale.LapToX(lastLap) + 6.0, colour, "#" + car.Number + " " + car.Label, car.Number));
            // Cars with a position of 999 or more show PosDisplay instead of "P" and a number.
            legend.Add((car.Number, ((car.Pos < 999) ? ("P" + car.Pos) : car.PosDisplay), colour));
        }
        // Sorting top to bottom before spacing lets each label be pushed only downward.
        labels = labels.OrderBy((l) => l.y).ToList();
        for (int i = 1; i < labels.Count; i++)
        {
            // Each label is kept at least 14 px below the one above, and the shift carries down
            // the list. For example, heights 100, 105, 110 become 100, 114, 128.
            if (labels[i].y - labels[i - 1].y < 14.0)
            {
                labels[i] = labels[i] with { y = labels[i - 1].y + 14.0 };
            }
        }
        foreach ((double y, double x, string colour, string label, string car) in labels)
        {
            svg.Append($"<text data-car='{Fmt.Esc(car)}' data-pick='{Fmt.Esc(car)}' style='cursor:pointer' x='{Fmt.Coord(x)}' y='{Fmt.Coord(y + 4.0)}' {"font-family='Inter'"} font-size='11.5' font-weight='700' fill='{colour}'>{Fmt.Esc(label)}</text>");
        }
        AppendLegend(svg, 66.0, 20.0, legend.Select(((string, string, string) d) => ("line", d.Item3, "#" + d.Item1 + " " + d.Item2)).Append(("line", "#b9b7c9", "the field")).Append(("box", "#ffb45c", "safety car")));
        return svg.Append("</svg>").ToString();
    }

    /// <summary>
    /// A lap-time strip: the fastest quarter of the laps (at least three) as solid dots, the
    /// rest up to the scale maximum as faint dots, a diamond at the best lap and a bar at the
    /// mean of the fastest quarter.
    /// </summary>
    public static string RenderDistribution(IReadOnlyList<double> times, double min, double max, int width = 170, int height = 18, string? colour = null)
    {
        // RangeScale clamps every value into [min, max] and leaves a 4 px margin at each end.
        RangeScale scale = new();
        scale.MinValue = min;
        scale.MaxValue = max;
        scale.Width = width;
        string fill = colour ?? "#14a39a";
        if (times.Count == 0 || scale.MaxValue <= scale.MinValue)
        {
            return "";
        }
        List<double> sorted = [.. times.Order()];
        // Example: 20 laps give 5 fast laps and 8 laps give 3. Two laps give 3, which is then
        // capped to 2 by the next line.
        int fastCount = Math.Max(3, Stats.RoundToInt(sorted.Count * 0.25));
        fastCount = Math.Min(fastCount, sorted.Count);
        double fastMean = sorted.Take(fastCount).Average();
        StringBuilder svg = new StringBuilder($"<svg width='{scale.Width}' height='{height}' viewBox='0 0 {scale.Width} {height}'>");
        // Slower laps past the scale maximum are not drawn. Fast laps always are, and they are
        // clamped to the edge.
        foreach (double time in sorted.Skip(fastCount).Where(scale.WithinMaxPredicate ??= scale.IsWithinMax))
        {
            // The faint dots go first so the solid fast dots cover them where they overlap.
            svg.Append($"<circle cx='{Fmt.Coord(scale.ValueToX(time))}' cy='{Fmt.Coord(height / 2.0)}' r='2.2' fill='{fill}' fill-opacity='.22'/>");
        }
        foreach (double time in sorted.Take(fastCount))
        {
            svg.Append($"<circle cx='{Fmt.Coord(scale.ValueToX(time))}' cy='{Fmt.Coord(height / 2.0)}' r='2.4' fill='{fill}'/>");
        }
        // The list is sorted ascending, so the first element is the best lap.
        double best = scale.ValueToX(sorted[0]);
        svg.Append($"<path d='M{Fmt.Coord(best - 4.5)},{Fmt.Coord(height / 2.0)} L{Fmt.Coord(best)},{Fmt.Coord(height / 2.0 - 4.5)} L{Fmt.Coord(best + 4.5)},{Fmt.Coord(height / 2.0)} L{Fmt.Coord(best)},{Fmt.Coord(height / 2.0 + 4.5)} Z' fill='#6932ff'/>");
        // A dark bar 2.4 px wide marks the mean of the fast laps, using the same clamped mapping
        // as the dots.
        svg.Append($"<rect x='{Fmt.Coord(scale.ValueToX(fastMean) - 1.2)}' y='2' width='2.4' height='{height - 4}' fill='#15131f'/>");
        return svg.Append("</svg>").ToString();
    }

    /// <summary>
    /// Sector bars per row: the time lost in each sector stacked, or in the split form each
    /// sector's delta drawn around zero (left is quicker). Each row is a <c>data-car</c> group,
    /// and team cars are marked in their team colour.
    /// </summary>
    public static string RenderSectorBars(IReadOnlyList<(string label, bool highlight, double[] sectors)> rows, bool split, string axisTitle, int width = 992, IReadOnlyDictionary<string, string>? teamColours = null)
    {
        if (rows.Count == 0)
        {
            return "";
        }
        // Each row is read at indexes 0 to 2, so every sectors array needs at least three entries.
        string[] sectorColours = ["#6932ff", "#a78bfa", "#d8ccff"];
        // Example: 20 rows would get 38 px and are capped at 34. 40 rows get 19 px, and the height
        // never goes below 16.
        double rowHeight = Math.Max(16.0, Math.Min(34.0, 760.0 / rows.Count));
        // The height is the 36 px top area, the rows, and 44 px below for the tick labels and axis
        // title.
        int height = (int)(36.0 + rowHeight * rows.Count + 44.0);
        // A 190 px column on the left holds the row labels, and 24 px is left free on the right.
        double plotWidth = width - 190.0 - 24.0;
        double plotHeight = rowHeight * rows.Count;
        StringBuilder svg = BeginSvg(width, height);
        svg.Append($"<rect x='{Fmt.Coord(190.0)}' y='{Fmt.Coord(36.0)}' width='{Fmt.Coord(plotWidth)}' height='{Fmt.Coord(plotHeight)}' fill='#fff' stroke='#e3e2ee'/>");
        double maxValue;
        Func<double, double> toX;
        if (split)
        {
            // The span is the largest absolute delta rounded up to a quarter second, with 0.25 as
            // the floor. For example, 0.61 gives 0.75, so the axis runs from −0.75 to +0.75.
            double span = Math.Max(0.25, Math.Ceiling(rows.Max(r => r.sectors.Max(v => Math.Abs(v))) * 4.0) / 4.0);
            // Zero sits in the middle of the plot, and ±span reach its edges.
            toX = ((double v) => 190.0 + (v + span) / (2.0 * span) * plotWidth);
            // The 1E-09 tolerance keeps the +span tick when repeated 0.25 steps land just above
            // it.
            for (double tick = -span; tick <= span + 1E-09; tick += 0.25)
            {
                // The zero line is drawn darker than the other ticks.
                svg.Append($"<line x1='{Fmt.Coord(toX(tick))}' x2='{Fmt.Coord(toX(tick))}' y1='{Fmt.Coord(36.0)}' y2='{Fmt.Coord(36.0 + plotHeight)}' stroke='{((Math.Abs(tick) < 1E-09) ? "#c9c6dd" : "#ecebf3")}'/>");
                svg.Append($"<text x='{Fmt.Coord(toX(tick))}' y='{Fmt.Coord(36.0 + plotHeight + 16.0)}' text-anchor='middle' {"font-family='Inter'"} font-size='11' fill='#6b6880'>{Fmt.Fixed(tick, 2)}</text>");
            }
            maxValue = span;
        }
        else
        {
            // Takes the largest row total of positive sectors, rounds it up to a half second, then
            // adds 0.25. For example, 1.3 gives 1.75.
            maxValue = Math.Ceiling(rows.Max(r => r.sectors.Where(v => v > 0.0).Sum()) * 2.0) / 2.0 + 0.25;
            toX = ((double v) => 190.0 + v / maxValue * plotWidth);
            double tickStep = ((maxValue <= 4.0) ? 0.5 : 1.0);
            for (double tick = 0.0; tick <= maxValue; tick += tickStep)
            {
                svg.Append($"<line x1='{Fmt.Coord(toX(tick))}' x2='{Fmt.Coord(toX(tick))}' y1='{Fmt.Coord(36.0)}' y2='{Fmt.Coord(36.0 + plotHeight)}' stroke='#ecebf3'/>");
                svg.Append($"<text x='{Fmt.Coord(toX(tick))}' y='{Fmt.Coord(36.0 + plotHeight + 18.0)}' text-anchor='middle' {"font-family='Inter'"} font-size='12' fill='#6b6880'>+{Fmt.Coord(tick)}</text>");
            }
        }
        svg.Append($"<text x='{Fmt.Coord(190.0 + plotWidth / 2.0)}' y='{height - 4}' text-anchor='middle' {"font-family='Inter'"} font-size='10' fill='#8a889a' letter-spacing='.1em'>{Fmt.Esc(axisTitle)}</text>");
        for (int i = 0; i < rows.Count; i++)
        {
            (string label, bool highlight, double[] sectors) = rows[i];
            double top = 36.0 + i * rowHeight;
            // The car id is the text after '#' up to the first whitespace. If the label has no
            // '#', it is empty and the group gets no data-car.
            string car = Regex.Match(label, "#(\\S+)").Groups[1].Value;
            svg.Append((car.Length > 0) ? "<g data-car='" + Fmt.Esc(car) + "'>" : "<g>");
            string? teamColour = teamColours != null && teamColours.TryGetValue(car, out string? found) ? found : null;
            if (teamColour != null)
            {
                // Team cars get a strip in their team colour beside the label.
                svg.Append($"<rect x='{Fmt.Coord(184.0)}' y='{Fmt.Coord(top + 3.0)}' width='4' height='{Fmt.Coord(rowHeight - 6.0)}' rx='1' fill='{teamColour}'/>");
            }
            svg.Append($"<text data-pick='{Fmt.Esc(car)}' style='cursor:pointer' x='{Fmt.Coord(180.0)}' y='{Fmt.Coord(top + rowHeight / 2.0 + 4.0)}' text-anchor='end' {"font-family='Inter'"} font-size='12' font-weight='{((highlight || teamColour != null) ? 700 : 500)}' fill='{teamColour ?? "#15131f"}'>{Fmt.Esc(label)}</text>");
            if (split)
            {
                // The row is split into three thin bars, one per sector.
                double barHeight = (rowHeight - 8.0) / 3.0;
                for (int s = 0; s < 3; s++)
                {
                    double zero = toX(0.0);
                    double end = toX(sectors[s]);
                    (double left, double right) = (sectors[s] >= 0.0) ? (zero, end) : (end, zero);
                    // A minimum width of 0.5 px keeps a zero delta visible as a hairline.
                    svg.Append($"<rect x='{Fmt.Coord(left)}' y='{Fmt.Coord(top + 4.0 + s * barHeight)}' width='{Fmt.Coord(Math.Max(0.5, right - left))}' height='{Fmt.Coord(barHeight - 1.0)}' fill='{sectorColours[s]}'/>");
                }
            }
            else
            {
                double x = 190.0;
                for (int s = 0; s < 3; s++)
                {
                    // Sectors with no positive time get no segment and do not move x, so only time
                    // lost is stacked.
                    double barWidth = sectors[s] / maxValue * plotWidth;
                    if (barWidth > 0.0)
                    {
                        svg.Append($"<rect x='{Fmt.Coord(x)}' y='{Fmt.Coord(top + 3.0)}' width='{Fmt.Coord(barWidth)}' height='{Fmt.Coord(rowHeight - 6.0)}' fill='{sectorColours[s]}'/>");
                        x += barWidth;
                    }
                }
                // The total shown after the stack adds only the positive sectors, which matches
                // the bar length.
                svg.Append($"<text x='{Fmt.Coord(x + 6.0)}' y='{Fmt.Coord(top + rowHeight / 2.0 + 4.0)}' {"font-family='Inter'"} font-size='11.5' fill='#3f3d52'>+{Fmt.Fixed(sectors.Where(z => z > 0.0).Sum(), "0.000")}</text>");
            }
            svg.Append("</g>");
        }
        IEnumerable<(string, string, string)> legend;
        if (split)
        {
            legend = new[]
            {
                ("box", sectorColours[0], "S1"),
                ("box", sectorColours[1], "S2"),
                ("box", sectorColours[2], "S3"),
                ("line", "#c9c6dd", "left = quicker")
            };
        }
        else
        {
            legend = new[]
            {
                ("box", sectorColours[0], "Sector 1"),
                ("box", sectorColours[1], "Sector 2"),
                ("box", sectorColours[2], "Sector 3")
            };
        }
        AppendLegend(svg, 190.0, 18.0, legend);
        return svg.Append("</svg>").ToString();
    }

    /// <summary>
    /// Each stint as a range bar from fastest to slowest green lap, with the median line, the
    /// fastest lap, and a triangle where the slowest lap runs past the shared scale. Stints with
    /// fewer than three green laps show only their lap count. Rows carry <c>data-car</c> groups.
    /// </summary>
    public static string RenderStintChart(IReadOnlyList<CarSummary> cars, IReadOnlyList<CarSummary> scaleCars, bool byDriver, int width = 992, IReadOnlyDictionary<string, string>? teamColours = null)
    {
        // Holds the shared lap-time range and row height. TeamColourMap is set only when the
        // legend needs it.
        StintScale scale = new();
        // The range comes from scaleCars, which is a separate list from the rows drawn, so several
        // charts can share one scale. Stints with fewer than three green laps do not count.
        List<ScStint> stints = scaleCars.SelectMany(c => c.Stints).Where(s => s.Green >= 3).ToList();
        if (stints.Count == 0 || cars.Count == 0)
        {
            return "";
        }
        List<double> bests = [.. stints.Select(s => s.Best).Order()];
        double typicalMedian = Stats.Median(stints.Select(s => s.Median).ToList());
        // Uses roughly the 2nd-percentile best lap as the floor, so a few outliers do not stretch
        // the scale. Example: 100 stints pick index 2. If that is 88.37, 88.37 − 0.15 = 88.22 is
        // floored to 88.0.
        scale.MinValue = Math.Floor((bests[Math.Max(0, bests.Count / 50)] - 0.15) * 4.0) / 4.0;
        // Example: a median of stint medians of 90.1 plus 1.25 is 91.35, rounded up to 91.5.
        scale.MaxValue = Math.Ceiling((typicalMedian + 1.25) * 4.0) / 4.0;
        int maxStints = Math.Max(1, cars.Max(c => c.Stints.Count));
        // The height is a 44 px header, 54 px per car row, and a 26 px footer.
        int height = 44 + 54 * cars.Count + 26;
        // The stint columns split the width left after the 196 px label area and a 10 px margin,
        // sized for the car with the most stints.
        double columnWidth = (width - 196 - 10.0) / maxStints;
        // Lap times map into 32 px of the 54 px row, starting 3 px below its top. Faster laps sit
        // higher.
        scale.RowHeight = 32;
        StringBuilder svg = BeginSvg(width, height);
        IEnumerable<(string, string, string)> legend;
        if (!byDriver)
        {
            List<(string, string, string)> entries = [("box", "#6932ff", "stint: fastest to slowest green lap")];
            entries.Add(("line", "#15131f", "median lap"));
            entries.Add(("dot", "#6932ff", "fastest lap"));
            if (teamColours != null && teamColours.Count > 0)
            {
                scale.TeamColourMap = teamColours;
                // The legend shows the colour of the first team car found in cars.
                // HasTeamColourCar relies on TeamColourMap, which is set on the line above.
                if (cars.FirstOrDefault(scale.HasTeamColourCar) is CarSummary teamCar)
                {
                    entries.Add(("box", scale.TeamColourMap[teamCar.Number], "team car"));
                }
            }
            legend = entries;
        }
        else
        {
            legend = new[]
            {
                ("box", "#6932ff", "main driver"),
                ("box", "#e0117f", "co-driver"),
                ("line", "#15131f", "median lap"),
                ("dot", "#6932ff", "fastest lap")
            };
        }
        AppendLegend(svg, 0.0, 18.0, legend);
        svg.Append($"<text x='{width}' y='22' text-anchor='end' {"font-family='Inter'"} font-size='11' fill='#8a889a'>scale {Fmt.LapTime(scale.MinValue)} – {Fmt.LapTime(scale.MaxValue)} · ▼ slowest lap off the scale</text>");
        for (int i = 0; i < cars.Count; i++)
        {
            CarSummary car = cars[i];
            int rowTop = 44 + i * 54;
            svg.Append($"<g data-car='{Fmt.Esc(car.Number)}'>");
            // Every other row gets a light stripe behind it.
            if (i % 2 == 0)
            {
                svg.Append($"<rect x='0' y='{rowTop}' width='{width}' height='{54}' fill='#f4f3fa'/>");
            }
            svg.Append($"<text data-pick='{Fmt.Esc(car.Number)}' style='cursor:pointer' x='4' y='{rowTop + 20}' {"font-family='Inter'"} font-size='14' font-weight='800' fill='{"#15131f"}'>{((car.Pos < 999) ? ("P" + car.PosDisplay) : car.PosDisplay)}  #{Fmt.Esc(car.Number)}</text>");
            svg.Append($"<text x='4' y='{rowTop + 37}' {"font-family='Inter'"} font-size='11.5' fill='#3f3d52'>{Fmt.Esc(string.Join(" / ", car.Drivers.Select(d => Fmt.DriverName(d.Name))))}</text>");
            svg.Append($"<text x='4' y='{rowTop + 51}' {"font-family='Inter'"} font-size='10.5' fill='#8a889a'>{car.Stops} stop{((car.Stops == 1) ? "" : "s")} · fast-25 % {Fmt.LapTime(car.Fast25)}</text>");
            // Draws gridlines every half second inside each row, with whole seconds darker. The
            // tolerance keeps the top line when steps accumulate rounding error.
            for (double value = Math.Ceiling(scale.MinValue * 2.0) / 2.0; value <= scale.MaxValue + 1E-09; value += 0.5)
            {
                double y = scale.ValueToRowY(value, rowTop);
                bool whole = Math.Abs(value - Math.Round(value)) < 1E-09;
                svg.Append($"<line x1='{196}' x2='{width - 6}' y1='{Fmt.Coord(y)}' y2='{Fmt.Coord(y)}' stroke='{(whole ? "#dcd9ea" : "#eeedf5")}' stroke-width='.8'/>");
            }
            for (int s = 0; s < car.Stints.Count; s++)
            {
                ScStint stint = car.Stints[s];
                // The column centre is offset 202 px, just past the 196 px label area.
                double x = 202.0 + s * columnWidth + columnWidth / 2.0;
                // A team colour wins. Otherwise a co-driver stint (Driver 2) is pink only in
                // driver mode, and everything else is purple.
                string colour = ((teamColours != null && teamColours.TryGetValue(car.Number, out string? teamColour)) ? teamColour : (((stint.Driver == 2) && byDriver) ? "#e0117f" : "#6932ff"));
                if (stint.Green < 3)
                {
                    svg.Append($"<text x='{Fmt.Coord(x)}' y='{Fmt.Coord(rowTop + 27.0)}' text-anchor='middle' {"font-family='Inter'"} font-size='10' fill='#a09eb2'>{stint.Laps} lap{((stint.Laps > 1) ? "s" : "")}</text>");
                }
                else
                {
                    double bestY = scale.ValueToRowY(stint.Best, rowTop);
                    double slowestY = scale.ValueToRowY(stint.Slowest, rowTop);
                    // ValueToRowY clamps both ends, so a minimum height of 2 px keeps a stint with
                    // a single lap time visible.
                    svg.Append($"<rect x='{Fmt.Coord(x - 7.0)}' y='{Fmt.Coord(bestY)}' width='14' height='{Fmt.Coord(Math.Max(slowestY - bestY, 2.0))}' rx='2' fill='{colour}' fill-opacity='.38'/>");
                    // The slowest lap has been clamped to the bottom of the scale, so this
                    // triangle shows it actually lies further down.
                    if (stint.Slowest > scale.MaxValue)
                    {
                        svg.Append($"<path d='M{Fmt.Coord(x - 4.0)},{Fmt.Coord(slowestY - 1.0)} L{Fmt.Coord(x + 4.0)},{Fmt.Coord(slowestY - 1.0)} L{Fmt.Coord(x)},{Fmt.Coord(slowestY + 4.0)} Z' fill='{colour}'/>");
                    }
                    double medianY = scale.ValueToRowY(stint.Median, rowTop);
                    svg.Append($"<rect x='{Fmt.Coord(x - 11.0)}' y='{Fmt.Coord(medianY - 1.3)}' width='22' height='2.6' fill='{"#15131f"}'/>");
                    svg.Append($"<path d='M{Fmt.Coord(x - 5.0)},{Fmt.Coord(bestY)} L{Fmt.Coord(x)},{Fmt.Coord(bestY - 5.0)} L{Fmt.Coord(x + 5.0)},{Fmt.Coord(bestY)} L{Fmt.Coord(x)},{Fmt.Coord(bestY + 5.0)} Z' fill='{colour}'/>");
                    svg.Append($"<text x='{Fmt.Coord(x + 14.0)}' y='{Fmt.Coord(medianY + 4.0)}' {"font-family='Inter'"} font-size='10.5' fill='#3f3d52'>{Fmt.LapTime(stint.Median)}</text>");
                }
                // The lap range (From–To) is printed at the bottom of each column, including
                // stints too short to draw.
                svg.Append($"<text x='{Fmt.Coord(x)}' y='{rowTop + 54 - 3}' text-anchor='middle' {"font-family='Inter'"} font-size='9.5' fill='#8a889a'>{stint.From}–{stint.To}</text>");
            }
            svg.Append("</g>");
        }
        return svg.Append("</svg>").ToString();
    }

    /// <summary>
    /// A run of one point or none is dropped. The segments are always cleared so the next run
    /// starts empty.
    /// </summary>
    private static void FlushPolyline(ref PolylineState line)
    {
        if (line.Segments.Count > 1)
        {
            line.Output.Append($"<polyline{((line.CarNumber == null) ? "" : (" data-car='" + Fmt.Esc(line.CarNumber) + "'"))} points='{string.Join(' ', line.Segments)}' fill='none' stroke='{line.col}' stroke-width='{Fmt.Coord(line.width)}' stroke-opacity='{Fmt.Coord(line.opacity)}' stroke-linejoin='round' stroke-linecap='round'/>");
        }
        line.Segments.Clear();
    }

    /// <summary>
    /// Maps laps to x across the plot from FirstLap at 66 px, and values to y with larger gaps
    /// nearer the top.
    /// </summary>
    private sealed class LapGapScale
    {
        public double FirstLap;
        public double LastLap;
        public double PlotWidth;
        public double ValueMax;
        public double ValueMin;
        public double PlotHeight;
        public IReadOnlyDictionary<string, string>? team;
        /// <summary>
        /// This field and the next two are cached delegates, filled on first use with ??= in
        /// RenderGapChart.
        /// </summary>
        public Func<(CarEntry car, List<(int, double)> points), bool>? UntaggedCarFilter;
        public Func<(int, double), (int, double)>? LapPointClamp;
        public Func<(int, double), (int, double)>? TeamPointClamp;
        internal double LapToX(double lap) => 66.0 + (lap - FirstLap) / (LastLap - FirstLap) * PlotWidth;
        internal double ValueToY(double v) => 40.0 + (ValueMax - v) / (ValueMax - ValueMin) * PlotHeight;
        /// <summary>
        /// The null-forgiving team! depends on team being set in RenderGapChart before any filter
        /// runs.
        /// </summary>
        internal bool LacksTeamColour((CarEntry car, List<(int, double)> points) entry) => !team!.ContainsKey(entry.car.Number);
        internal (int, double) ClampLapPoint((int, double) p) => (p.Item1, Math.Min(Math.Max(p.Item2, ValueMin), ValueMax));
        internal bool HasTeamColour((CarEntry car, List<(int, double)> points) entry) => team!.ContainsKey(entry.car.Number);
        internal (int, double) ClampTeamPoint((int, double) p) => (p.Item1, Math.Min(Math.Max(p.Item2, ValueMin), ValueMax));
    }

    private sealed class RangeScale
    {
        public double MinValue;
        public double MaxValue;
        public int Width;
        public Func<double, bool>? WithinMaxPredicate;
        /// <summary>
        /// Example: width 170, range 90–100 and t = 95 give 4 + 0.5 × 162 = 85.
        /// </summary>
        internal double ValueToX(double t) => 4.0 + (Math.Min(Math.Max(t, MinValue), MaxValue) - MinValue) / (MaxValue - MinValue) * (this.Width - 8);
        internal bool IsWithinMax(double t) => t <= MaxValue;
    }

    private sealed class StintScale
    {
        public double MinValue;
        public double MaxValue;
        public int RowHeight;
        public IReadOnlyDictionary<string, string>? TeamColourMap;
        /// <summary>
        /// Example: range 88–91.5, t = 89.75 and row top 44 give 44 + 3 + 0.5 × 32 = 63.
        /// </summary>
        internal double ValueToRowY(double t, double y0) => y0 + 3.0 + (Math.Min(Math.Max(t, MinValue), MaxValue) - MinValue) / (MaxValue - MinValue) * RowHeight;
        internal bool HasTeamColourCar(CarSummary c) => TeamColourMap!.ContainsKey(c.Number);
    }

    /// <summary>
    /// Holds the polyline being built and its style. It is passed by ref so FlushPolyline works on
    /// this instance and not on a copy.
    /// </summary>
    private struct PolylineState
    {
        public List<string> Segments;
        public StringBuilder Output;
        public string? CarNumber;
        public string? col;
        public double width;
        public double opacity;
    }
}

/*
 * Draws a session's measured track outline as one SVG string. Outline entries are scaled to fit a
 * w×h canvas, and each stretch between consecutive session bounds becomes a coloured polyline;
 * boundary ticks, placed labels and a start/finish tick are drawn on top. WrapLapDistance maps lap
 * distances onto outline distance, and PointAtDistance turns an outline distance into a canvas
 * point. ComputeSideOffsets samples PointAtDistance to find the local direction for each tick.
 * RenderMap returns null when the outline or its length is unusable, in line with HasTrackOutline.
 */
namespace SessionReports;

using WeldeRex.Contracts.State;
using WeldeRex.Reports.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>Static SVG track map: the measured outline split into coloured segments, with boundary ticks, labels and the start/finish line.</summary>
internal static class TrackMapSvg
{
    /// <summary>
    /// Tick half-length is this factor times the wider of the two adjoining stroke widths, so 7 and
    /// 4.5 give 11.2; boundary ticks also use it as the width of their dark inner line.
    /// </summary>
    internal const double LabelOffsetFactor = 1.6;

    /// <summary>True when the session has a measured outline with at least two points.</summary>
    public static bool HasTrackOutline(SessionReportViewModel s)
    {
        TrackMapView? map = s.Map;
        // A null outline fails the property pattern, and a single point gives nothing to draw.
        return map is not null && map.HasOutline && map.Outline is { Count: > 1 };
    }

    /// <summary>Endpoints of a line across the track at <paramref name="pos"/>, <paramref name="l"/> either side, perpendicular to the local direction.</summary>
    internal static ((double X, double Y) a, (double X, double Y) b) ComputeSideOffsets(
        Func<double, (double X, double Y)> point,
        double pos,
        double olen,
        double l
    )
    {
        // Folds a distance into [0, olen) so probes before the start or past the end wrap around
        // the lap; with olen 1000, -10 becomes 990. A non-positive olen is returned unchanged
        // because modulo by zero would give NaN.
        double wrap(double b)
        {
            if (olen <= 0)
                return b;
            return ((b % olen) + olen) % olen;
        }

        (double X, double Y) p = point(wrap(pos));
        double dx = 0;
        double dy = 0;
        double len = 0;
        // Takes a chord of ±δ around pos and doubles δ until the chord has length or δ passes
        // max(5% of olen, 40). With olen 2000 it tries δ = 4, 8, 16, 32 and 64, then stops because
        // 128 exceeds 100.
        for (double δ = Math.Max(olen * 0.002, 4); δ <= Math.Max(olen * 0.05, 40) && len < 1e-6; δ *= 2)
        {
            (double X, double Y) a = point(wrap(pos - δ));
            (double X, double Y) b = point(wrap(pos + δ));
            dx = b.X - a.X;
            dy = b.Y - a.Y;
            len = Math.Sqrt(dx * dx + dy * dy);
        }

        if (len < 1e-6)
        {
            // When every probe lands on the same point, it falls back to direction (1, 0), which
            // gives a vertical tick.
            dx = 1;
            len = 1;
            dy = 0;
        }

        dx /= len;
        dy /= len;
        // (-dy, dx) is the unit normal, so the endpoints are p ± l times it and the tick is 2l
        // long, centred on the track.
        return (
            (p.X - dy * l, p.Y + dx * l),
            (p.X + dy * l, p.Y - dx * l)
        );
    }

    /// <summary>
    /// Draws the same line twice, wide white first and narrower dark on top, so the dark line gets
    /// a white edge when w &gt; bk.
    /// </summary>
    private static string RenderTick((double X, double Y) a, (double X, double Y) b, string cls, double w, double bk)
    {
        string t =
            $"x1='{ChartHtml.FormatCoordinate(a.X)}' y1='{ChartHtml.FormatCoordinate(a.Y)}' x2='{ChartHtml.FormatCoordinate(b.X)}' y2='{ChartHtml.FormatCoordinate(b.Y)}'";
        return $"<g class='{cls}'><line {t} stroke='#fff' stroke-width='{ChartHtml.FormatCoordinate(w)}'/><line {t} stroke='#1b1828' stroke-width='{ChartHtml.FormatCoordinate(bk)}'/></g>";
    }

    /// <summary>
    /// Used cyclically through k modulo 6 for segments that have no caller-supplied colour.
    /// </summary>
    private static readonly string[] SegmentColours =
    {
        "#6d5ab8",
        "#9a8fd0",
        "#3f7fb5",
        "#7fb0d8",
        "#3c9a72",
        "#86c9a8",
    };

    /// <summary>
    /// Track outline split into segments at the session bounds, with segment ticks, labels and the S/F line.
    /// <paramref name="colours"/>, <paramref name="labels"/>, <paramref name="thick"/> and <paramref name="carIds"/> are per segment.
    /// null when there is no measured outline.
    /// </summary>
    public static string? RenderMap(
        SessionReportViewModel s,
        IReadOnlyList<string>? colours = null,
        IReadOnlyList<string>? labels = null,
        IReadOnlyList<bool>? thick = null,
        double w = 420,
        double h = 300,
        IReadOnlyList<string>? carIds = null
    )
    {
        TrackMapView? map = s.Map;
        if (map is null || !map.HasOutline || map.Outline.Count < 2)
            return null;

        // Each entry is read as [x, y, cumulative distance]; index 2 drives every distance lookup
        // below.
        IReadOnlyList<double[]> o = map.Outline;
        // Without a measured length, use the outline's last cumulative distance
        double len = map.LengthM > 0 ? map.LengthM : o[o.Count - 1][2];
        if (len <= 0)
            return null;

        double minX = o.Min(static p => p[0]);
        double maxX = o.Max(static p => p[0]);
        double minY = o.Min(static p => p[1]);
        double maxY = o.Max(static p => p[1]);
        // Keeps the aspect ratio by taking the smaller of the two ratios, leaving 140 px
        // horizontal and 50 px vertical margin. With w 420 and a 1000 m wide outline, the ratio is
        // 280/1000 = 0.28. Math.Max(1, …) avoids dividing by zero for a flat outline.
        double sc = Math.Min((w - 140) / Math.Max(1, maxX - minX), (h - 50) / Math.Max(1, maxY - minY));
        // Centres the scaled outline on each axis.
        double ox = (w - (maxX - minX) * sc) / 2;
        double oy = (h - (maxY - minY) * sc) / 2;

        (double X, double Y) ToCanvas(double x, double y) => (ox + (x - minX) * sc, oy + (maxY - y) * sc);
        // Scales a lap distance by len/TrackLength, shifts it by StartFinishD, then folds it into
        // [0, len). With len 2000, TrackLength 4000, StartFinishD 300 and lapM 3800, the result is
        // 1900 + 300 = 2200, which folds to 200.
        double WrapLapDistance(double lapM) => ((lapM * len / Math.Max(1, s.TrackLength) + map.StartFinishD) % len + len) % len;

        (double X, double Y) PointAtDistance(double od)
        {
            // Linear scan for the first pair that brackets od, with linear interpolation between
            // them. A distance no pair brackets maps to the last point.
            for (int i = 0; i + 1 < o.Count; i++)
            {
                if (o[i][2] <= od && od <= o[i + 1][2])
                {
                    double t = (od - o[i][2]) / Math.Max(1e-9, o[i + 1][2] - o[i][2]);
                    return ToCanvas(o[i][0] + (o[i + 1][0] - o[i][0]) * t, o[i][1] + (o[i + 1][1] - o[i][1]) * t);
                }
            }

            return ToCanvas(o[o.Count - 1][0], o[o.Count - 1][1]);
        }

        IEnumerable<(double X, double Y)> PointsBetween(double a, double b)
        {
            // When a > b, the stretch crosses the outline's zero distance, so points after a are
            // followed by points before b.
            return a <= b
                ? o.Where(p => a < p[2] && p[2] < b).Select(p => ToCanvas(p[0], p[1]))
                : o.Where(p => p[2] > a).Select(p => ToCanvas(p[0], p[1]))
                    .Concat(o.Where(p => p[2] < b).Select(p => ToCanvas(p[0], p[1])));
        }

        // The default label is the timing mode name plus the 1-based segment number.
        string LabelFor(int k) => labels != null && k < labels.Count ? labels[k] : $"{s.TimingModeName}{k + 1}";

        // Guards k >= 0 because it is called with k - 1 and Nseg - 1.
        double StrokeWidthFor(int k) =>
            thick != null
            && k >= 0
            && k < thick.Count
            && thick[k]
                ? 7
                : 4.5;

        StringBuilder sb = new();
        // The loop reads b[k + 1], so Bounds must hold at least Nseg + 1 entries.
        IReadOnlyList<double> b = s.Bounds;
        List<string> labs = Enumerable.Range(0, s.Nseg)
            .Select(LabelFor)
            .ToList();
        // If the layout is null, no segment or S/F labels are drawn.
        MapLayout? layout = MapLabels.Layout(map, b, s.TrackLength, labs, w, h);
        for (int k = 0; k < s.Nseg; k++)
        {
            double a = WrapLapDistance(b[k]);
            double c = WrapLapDistance(b[k + 1]);
            // A final bound within 1 m of the full lap is pulled just short of it, so the segment
            // ends before the start/finish point instead of folding onto it.
            if (k == s.Nseg - 1 && Math.Abs(b[k + 1] - s.TrackLength) < 1)
                c = WrapLapDistance(s.TrackLength - 0.01);

            List<(double X, double Y)> pts = new() { PointAtDistance(a) };
            pts.AddRange(PointsBetween(a, c));
            pts.Add(PointAtDistance(c));
            if (pts.Count >= 2)
            {
                string col = colours != null && k < colours.Count ? colours[k] : SegmentColours[k % SegmentColours.Length];
                string dw = thick != null && k < thick.Count && thick[k] ? "7" : "4.5";
                // Attaches the HTML-encoded car id as a data-car attribute; a null entry adds
                // nothing.
                string dv = carIds != null && k < carIds.Count && carIds[k] != null
                    ? " data-car='" + ChartHtml.HtmlEncode(carIds[k]) + "'"
                    : "";
                sb.Append(
                    $"<polyline{dv} points='{string.Join(" ", pts.Select(p => ChartHtml.FormatCoordinate(p.X) + "," + ChartHtml.FormatCoordinate(p.Y)))}' fill='none' stroke='{col}' stroke-width='{dw}' stroke-linecap='round' stroke-linejoin='round'/>"
                );
            }
        }

        /* ticks at the segment boundaries */
        double olen = o[^1][2];
        // Ticks mark interior bounds only; the lap start gets the separate S/F tick below.
        for (int k = 1; k < s.Nseg; k++)
        {
            ((double X, double Y) aa, (double X, double Y) bb) = ComputeSideOffsets(
                PointAtDistance,
                WrapLapDistance(b[k]),
                olen,
                LabelOffsetFactor * Math.Max(StrokeWidthFor(k - 1), StrokeWidthFor(k))
            );
            sb.Append(RenderTick(aa, bb, "tl", 3.4, LabelOffsetFactor));
        }

        foreach (PlacedMapLabel x in layout?.Labels ?? [])
        {
            // Labels with TextX ≤ 0 are not drawn.
            if (x.TextX > 0)
            {
                sb.Append(
                    $"<text x='{ChartHtml.FormatCoordinate(x.TextX)}' y='{ChartHtml.FormatCoordinate(x.TextY)}' text-anchor='middle' class='ml'>{ChartHtml.HtmlEncode(x.Text)}</text>"
                );
            }
        }

        ((double X, double Y) q, (double X, double Y) rr) fl = ComputeSideOffsets(
            PointAtDistance,
            WrapLapDistance(0),
            olen,
            LabelOffsetFactor * Math.Max(StrokeWidthFor(0), StrokeWidthFor(s.Nseg - 1))
        );
        // The start/finish tick is heavier than a boundary tick: 4.6 white under 2.6 dark.
        sb.Append(RenderTick(fl.q, fl.rr, "sf", 4.6, 2.6));
        PlacedMapLabel? sf = layout?.StartFinish;
        if (sf is not null)
        {
            sb.Append(
                $"<text x='{ChartHtml.FormatCoordinate(sf.TextX)}' y='{ChartHtml.FormatCoordinate(sf.TextY)}' text-anchor='middle' class='ml'>S/F</text>"
            );
        }

        return ChartHtml.RenderSvgFrame(w, h, sb.ToString(), "map");
    }

    /// <summary>
    /// Returns an empty string when there is no map or no direction.
    /// </summary>
    public static string GetMapDirection(SessionReportViewModel s) => s.Map?.Direction ?? "";
}

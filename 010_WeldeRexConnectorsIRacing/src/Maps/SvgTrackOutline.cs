/*
 * Derives a closed centreline for a track from SVG map shapes and returns it as a TrackOutline
 * with cumulative distances scaled to the real lap length. Build picks one of three strategies:
 * the midpoint between two closed edge shapes, a midline found inside one thin closed outline
 * (FindMidline), or the longest shape as drawn. It then rotates the loop so the point nearest the
 * start/finish mark is first, and reverses it when a second, arrow-like mark (PrincipalAxis)
 * points the other way. Resample and Smooth treat point lists as rings of equal spacing, and most
 * helpers work in SVG units until the final scaling.
 */
namespace WeldeRex.Connectors.IRacing.Maps;

public static class SvgTrackOutline
{
    private const int OutlinePoints = 1200;

    public static TrackOutline? Build(string activeSvg, string? startFinishSvg, double lengthMetres)
    {
        // Shapes of two points or fewer are dropped, and the longest comes first, so shapes[0] is
        // treated as the main track drawing.
        var shapes = SvgShapes.Read(activeSvg).Where(s => s.Count > 2).OrderByDescending(Length).ToList();
        if (shapes.Count == 0 || lengthMetres <= 0) return null;

        List<Point2D> centre;
        string source;
        // Two closed shapes of similar length (the second at least 60% of the first) are read as
        // the outer and inner edges of the tarmac.
        if (shapes.Count >= 2 && Length(shapes[1]) >= 0.6 * Length(shapes[0]) && Closed(shapes[0]) && Closed(shapes[1]))
        {
            var outer = Resample(shapes[0], OutlinePoints);
            // The inner edge gets twice as many points so the nearest-point match for each of the
            // 1200 outer points lands close to the true opposite edge.
            var inner = Resample(shapes[1], 2400);
            centre = outer.Select(o => (o + Nearest(inner, o).p) * 0.5).ToList();
            // A circular moving average over 7 points (3 each side) removes jitter from the
            // nearest-point pairing.
            centre = Smooth(centre, 3);
            source = "centreline between the edges of iRacing's track map";
        }
        else if (Closed(shapes[0]) && FindMidline(shapes[0]) is { } midline)
        {
            centre = Smooth(midline, 3);
            source = "centreline between the edges of iRacing's track map (one outline)";
        }
        else
        {
            centre = Resample(shapes[0], OutlinePoints);
            source = "iRacing's track map line";
        }

        // A closed input can end where it started, and that duplicate would become a zero-length
        // segment once the loop is closed again below.
        if (Point2D.Dist(centre[0], centre[^1]) < 1e-6) centre.RemoveAt(centre.Count - 1);

        bool directionKnown = false;
        if (startFinishSvg != null)
        {
            var marks = SvgShapes.Read(startFinishSvg).Where(s => s.Count > 1).ToList();
            if (marks.Count > 0)
            {
                // Each mark is ranked by how close its centroid lies to the centreline, so the
                // nearest mark is taken as the start/finish line.
                var byDistance = marks
                    .Select(s => (shape: s, hit: Nearest(centre, Centre(s))))
                    .OrderBy(x => x.hit.d)
                    .ToList();
                int start = byDistance[0].hit.i;
                var rotated = new List<Point2D>();
                rotated.AddRange(centre.Skip(start));
                rotated.AddRange(centre.Take(start));
                centre = rotated;

                // The arrow is the next-nearest mark with at least 5 points, which gives
                // PrincipalAxis enough points for a shape.
                var arrow = byDistance.Skip(1).Where(x => x.shape.Count >= 5).Select(x => x.shape).FirstOrDefault();
                if (arrow != null && PrincipalAxis(arrow) is { } heading)
                {
                    // The direction of travel is the vector to the point 8 samples on, or to the
                    // last point on very short lines, compared with the arrow by dot product.
                    var ahead = centre[Math.Min(8, centre.Count - 1)] - centre[0];
                    if (ahead.X * heading.X + ahead.Y * heading.Y < 0)
                    {
                        // The start point stays at index 0 and only the rest of the ring is
                        // reversed, so the start/finish position is kept.
                        var reversed = new List<Point2D> { centre[0] };
                        reversed.AddRange(centre.Skip(1).Reverse());
                        centre = reversed;
                    }
                    directionKnown = true;
                }
            }
        }
        if (!directionKnown)
            source += "; racing direction not known from the map (check it on the first lap)";

        // The loop is closed so the last distance is the full lap, e.g. a raw perimeter of 800
        // units on a 4000 m track gives a scale of 5 for every distance.
        centre.Add(centre[0]);
        var distances = new double[centre.Count];
        for (int i = 1; i < centre.Count; i++)
            distances[i] = distances[i - 1] + Point2D.Dist(centre[i - 1], centre[i]);
        double scale = lengthMetres / distances[^1];
        for (int i = 0; i < distances.Length; i++)
            distances[i] *= scale;
        return new TrackOutline(centre, distances, directionKnown, source);
    }

    /// <summary>
    /// For each point, the nearest other point at least `span` indices away around the ring; `span`
    /// skips a point's own neighbours. A point with no such partner gets (-1, double.MaxValue). The
    /// scan is quadratic in the point count.
    /// </summary>
    private static (int i, double d)[] Offsets(List<Point2D> pts, int span)
    {
        int n = pts.Count;
        var offsets = new (int i, double d)[n];
        for (int i = 0; i < n; i++)
        {
            int best = -1;
            double bestD = double.MaxValue;
            for (int j = 0; j < n; j++)
            {
                int gap = Math.Abs(i - j); gap = Math.Min(gap, n - gap);
                if (gap < span) continue;
                double d = (pts[i] - pts[j]).Length;
                if (d < bestD) { bestD = d; best = j; }
            }
            offsets[i] = (best, bestD);
        }
        return offsets;
    }

    /// <summary>
    /// Finds the spine of a single closed outline drawn around a thin ribbon: the median gap
    /// between opposite edges gives the half-width, points with no opposite edge nearby mark the
    /// two ends, and the midpoints along one side between those ends form the spine. Returns null
    /// when the shape is too wide, does not have exactly two ends, or gives a spine of 10 points or
    /// fewer.
    /// </summary>
    internal static List<Point2D>? FindMidline(List<Point2D> b)
    {
        var p = Resample(b, 2400);
        int n = p.Count;
        double step = Length(b) / n;
        var xs = p.Select(p => p.X).ToList();
        var ys = p.Select(p => p.Y).ToList();
        double range = Math.Sqrt(Math.Pow(xs.Max() - xs.Min(), 2) + Math.Pow(ys.Max() - ys.Min(), 2));
        // The first pass ignores partners within 1% of the bounding-box diagonal (at least 4
        // samples) so a point does not pair with its own edge.
        var off = Offsets(p, Math.Max(4, (int)(0.01 * range / step)));
        double half = off.Select(o => o.d).Order().ElementAt(n / 2);
        // A median gap above 5% of the diagonal means the outline is not a narrow ribbon.
        if (half > 0.05 * range) return null;
        off = Offsets(p, Math.Max(4, (int)Math.Ceiling(3 * half / step)));
        // Points whose nearest opposite point lies more than 1.6 times the median gap away are
        // "free", which is the case at the ribbon's ends.
        var free = off.Select((o, i) => o.d > 1.6 * half).ToArray();
        var runs = new List<int>();
        for (int i = 0; i < n; i++)
        {
            // Only the first point of each free run starts a count; the run's middle index is
            // kept, e.g. a run from 100 of length 30 gives 115.
            if (!free[i] || free[(i - 1 + n) % n]) continue;
            int j = i, run = 0;
            while (free[j % n] && run < n) { j++; run++; }
            runs.Add((i + run / 2) % n);
        }
        if (runs.Count != 2) return null;
        int from = runs[0], to = runs[1];
        var spine = new List<Point2D>();
        for (int i = from; i != to; i = (i + 1) % n)
            if (!free[i]) spine.Add((p[i] + p[off[i].i]) * 0.5);
        if (spine.Count <= 10) return null;
        return Resample(Enumerable.Append(spine, spine[0]).ToList(), OutlinePoints);
    }

    /// <summary>
    /// Returns the unit direction of a shape's long axis, pointed toward its narrower end: the axis
    /// angle comes from the second moments, and the across-axis spread is compared within 8% of
    /// each end. Null when the shape has no length along the axis or both ends differ in spread by
    /// less than 15%.
    /// </summary>
    internal static Point2D? PrincipalAxis(IReadOnlyList<Point2D> pts)
    {
        var origin = Centre(pts);
        double mxx = 0, myy = 0, mxy = 0;
        foreach (var p in pts) { var d = p - origin; mxx += d.X * d.X; myy += d.Y * d.Y; mxy += d.X * d.Y; }
        double angle = 0.5 * Math.Atan2(2 * mxy, mxx - myy);
        Point2D axis = new(Math.Cos(angle), Math.Sin(angle)), perp = new(-axis.Y, axis.X);
        var along = pts.Select(p => (p - origin).X * axis.X + (p - origin).Y * axis.Y).ToList();
        var across = pts.Select(p => (p - origin).X * perp.X + (p - origin).Y * perp.Y).ToList();
        double max = along.Max(), min = along.Min(), range = max - min;
        if (range <= 0) return null;
        double SpreadNear(Func<double, bool> near)
        {
            var z = along.Select((a, i) => (a, i)).Where(x => near(x.a)).Select(x => across[x.i]).ToList();
            return z.Count == 0 ? 0 : z.Max() - z.Min();
        }
        double high = SpreadNear(a => a > max - 0.08 * range), low = SpreadNear(a => a < min + 0.08 * range);
        if (Math.Abs(high - low) < 0.15 * Math.Max(high, low)) return null;
        // The narrower end is taken as the tip, e.g. a spread of 0 near max against 6 near min
        // returns `axis` as is.
        return high < low ? axis : axis * -1;
    }

    /// <summary>
    /// The allowed end gap grows with length: 2% plus one unit, so a 1000-unit shape counts as
    /// closed with a gap under 21.
    /// </summary>
    private static bool Closed(List<Point2D> b) => Point2D.Dist(b[0], b[^1]) < 0.02 * Length(b) + 1;
    private static double Length(List<Point2D> b) { double l = 0; for (int i = 1; i < b.Count; i++) l += Point2D.Dist(b[i - 1], b[i]); return l; }
    private static Point2D Centre(IReadOnlyList<Point2D> b) => new(b.Average(p => p.X), b.Average(p => p.Y));
    private static (int i, Point2D p, double d) Nearest(IReadOnlyList<Point2D> pts, Point2D q)
    {
        int b = 0; double bd = double.MaxValue;
        for (int i = 0; i < pts.Count; i++)
        { var d = (pts[i] - q).Length; if (d < bd) { bd = d; b = i; } }
        return (b, pts[b], bd);
    }

    // `count` points at equal intervals along the polyline.
    internal static List<Point2D> Resample(List<Point2D> b, int count)
    {
        var total = Length(b);
        var ring = new List<Point2D>(count);
        // A zero-length polyline cannot be divided, so a copy is returned unchanged.
        if (total <= 0) return b.ToList();
        // Points start at b[0] and stop before `total`, e.g. total 100 and count 4 give points at
        // 0, 25, 50 and 75, which keeps a closed ring free of a duplicate end.
        var step = total / count;
        double next = 0, walked = 0;
        for (int i = 1; i < b.Count && ring.Count < count; i++)
        {
            var seg = Point2D.Dist(b[i - 1], b[i]);
            while (seg > 0 && next <= walked + seg && ring.Count < count)
            {
                ring.Add(b[i - 1] + (b[i] - b[i - 1]) * ((next - walked) / seg));
                next += step;
            }
            walked += seg;
        }
        return ring;
    }

    /// <summary>
    /// Circular moving average: each point becomes the mean of itself and `half` neighbours on each
    /// side, with indices wrapping so the first and last points are averaged across the join.
    /// </summary>
    private static List<Point2D> Smooth(List<Point2D> b, int half)
    {
        int n = b.Count;
        var result = new List<Point2D>(n);
        for (int i = 0; i < n; i++)
        {
            double sx = 0, sy = 0;
            for (int o = -half; o <= half; o++)
            {
                var p = b[((i + o) % n + n) % n];
                sx += p.X; sy += p.Y;
            }
            result.Add(new Point2D(sx / (2 * half + 1), sy / (2 * half + 1)));
        }
        return result;
    }
}

using System.Linq;
using WeldeRex.Contracts.State;

namespace WeldeRex.Reports.Templates;

/// <summary>
/// Places labels around a miniature track map: the map's "S/F" (from the recorded start/finish offset) and one name per
/// sector, each anchored beside the outline at a lap distance. Points on the outline are matched by recorded lap distance,
/// counted from the start/finish offset.
/// </summary>
public static class MapLabels
{
    public const double FontSize = 10.5;
    public const double OutlinePad = 4.5;
    /// <summary>A label's box is inflated by this much when testing overlap, keeping labels apart.</summary>
    private const double LabelMargin = 2.0;
    /// <summary>Padding added to a measured text width.</summary>
    private const double LabelGap = 2.0;

    /// <summary>A rough text width from per-character advances, plus a small padding.</summary>
    public static double TextWidth(string text, double size)
    {
        double width = 0;
        foreach (char ch in text)
        {
            width += ch is 'w' or 'm' or 'W' or 'M' ? 0.88
                : ch is 'i' or 'l' or 'I' or '|' or ':' or '.' or ',' or '\'' ? 0.30
                : ch is >= '0' and <= '9' ? 0.62
                : ch == ' ' ? 0.30
                : ch is '/' ? 0.40
                : ch is '#' ? 0.68
                : ch is >= 'A' and <= 'Z' ? 0.70 : 0.58;
        }

        return width * size * 1.06 + LabelGap;
    }

    /// <summary>Lays out the map at the given viewport size, or null if there is no outline to draw.</summary>
    /// <param name="map">The track outline and its start/finish offset.</param>
    /// <param name="bounds">Lap distance at each sector boundary of the shown lap.</param>
    /// <param name="lapM">Distance of one lap in metres; zero or less to use the track length.</param>
    /// <param name="labels">One label per sector, after the S/F label.</param>
    /// <param name="w">Viewport width.</param>
    /// <param name="h">Viewport height.</param>
    public static MapLayout? Layout(TrackMapView? map, IReadOnlyList<double> bounds, double lapM,
        IReadOnlyList<string> labels, double w, double h)
    {
        // Fewer than two points leave no segment to scale or to walk along, so no map is drawn.
        if (map is null || !map.HasOutline || map.Outline.Count < 2) return null;
        IReadOnlyList<double[]> co = map.Outline;
        // The last outline point's third value is its cumulative distance, used as the track
        // length when none is recorded.
        double len = map.LengthM > 0 ? map.LengthM : co[^1][2];
        if (len <= 0 || co[^1][2] <= 0) return null;
        if (lapM <= 0) lapM = len;

        // One scale for both axes keeps the track's shape; the map is centred with a margin left for labels.
        double minX = co.Min(p => p[0]), maxX = co.Max(p => p[0]), minY = co.Min(p => p[1]), maxY = co.Max(p => p[1]);
        // The 140 and 50 reserve room across and down for labels; the max of 1 stops a flat or
        // single-point extent dividing by zero.
        double sc = Math.Min((w - 140) / Math.Max(1, maxX - minX), (h - 50) / Math.Max(1, maxY - minY));
        double ox = (w - (maxX - minX) * sc) / 2, oy = (h - (maxY - minY) * sc) / 2;
        (double X, double Y) Proj(double x, double y) => (ox + (x - minX) * sc, oy + (maxY - y) * sc);

        // The outline's own closed length; Od turns a lap distance into a distance along the outline.
        double olen = co[^1][2];
        // Lap distance is rescaled to outline units and shifted by the start/finish offset, then
        // wrapped twice so negative values land in [0, olen). With olen 1000, lapM 5000 and an
        // offset worth 100, lap 2500 maps to 600.
        double Od(double lap) => (((lap * olen / lapM) + ((map.StartFinishD * olen / len))) % olen + olen) % olen;

        List<(double X, double Y)> proj = co.Select(p => Proj(p[0], p[1])).ToList();
        double sfd = map.StartFinishD * olen / len;
        // The inverse of Od: each outline point's lap distance counted from start/finish, so
        // windows can be tested in lap metres.
        double[] lapAt = co.Select(p => ((p[2] - sfd) % olen + olen) % olen * lapM / olen).ToArray();
        // A sector window is widened by this much either side when testing where a label sits.
        double slack = lapM * 0.015;
        (double X, double Y) Pt(double od)
        {
            // Distances from Along can fall just below zero or past olen, so they are wrapped
            // before the search.
            od = (od % olen + olen) % olen;
            for (int k = 0; k + 1 < co.Count; k++)
                if (co[k][2] <= od && od <= co[k + 1][2])
                {
                    // The floor on the divisor keeps two points at the same distance from
                    // producing an infinite fraction.
                    double f = (od - co[k][2]) / Math.Max(1e-9, co[k + 1][2] - co[k][2]);
                    return Proj(co[k][0] + (co[k + 1][0] - co[k][0]) * f, co[k][1] + (co[k + 1][1] - co[k][1]) * f);
                }
            // Only reached if no segment brackets the distance, such as when the first point's
            // distance is above zero.
            return Proj(co[^1][0], co[^1][1]);
        }

        // Outward normal from the outline at a lap distance: the perpendicular of the local tangent points away from the centroid of the track.
        double cx = proj.Average(p => p.X), cy = proj.Average(p => p.Y);
        var placed = new List<PlacedMapLabel>();
        // The tangent is sampled this far either side, at least 8 units, so tiny outline steps do
        // not give a jittery normal.
        double delta = Math.Max(8, olen * 0.004);
        (double X, double Y, double Nx, double Ny) Along(double od)
        {
            (double X, double Y) a = Pt(od), p = Pt(od - delta), q = Pt(od + delta);
            double tx = q.X - p.X, ty = q.Y - p.Y;
            double l = Math.Sqrt(tx * tx + ty * ty), nx, ny;
            // With no usable tangent, the direction from the centroid stands in for the normal.
            if (l < 1e-6) { nx = a.X - cx; ny = a.Y - cy; }
            else
            {
                nx = -ty / l; ny = tx / l;
                // Flip the perpendicular when it faces the centroid, so outward is away from the
                // track's middle.
                if (nx * (a.X - cx) + ny * (a.Y - cy) < 0) { nx = -nx; ny = -ny; }
            }

            double n = Math.Max(1e-6, Math.Sqrt(nx * nx + ny * ny));
            return (a.X, a.Y, nx / n, ny / n);
        }

        // Each label is tried outside the track first, then inside, at each anchor and at growing distances from the
        // outline; the first spot that is clear of the outline, free of placed labels and in its window wins.
        PlacedMapLabel Place(string text, IReadOnlyList<double> ods, double lo = 0, double hi = 0)
        {
            // Box height is the font size plus 2 units of padding.
            double tw = TextWidth(text, FontSize), th = FontSize + 2;
            PlacedMapLabel? best = null;
            // Starts below any real clearance, so the first free candidate is always taken as
            // best.
            double bestClr = -1;
            foreach (bool inner in new[] { false, true })
            foreach (double od in ods)
            {
                (double X, double Y, double Nx, double Ny) a = Along(od);
                double Nx2 = a.Nx, Ny2 = a.Ny;
                if (inner) { Nx2 = -Nx2; Ny2 = -Ny2; }
                // Half the box's extent along the normal, so the box edge rather than its centre
                // sits step units off the outline.
                double reach = Math.Abs(Nx2) * tw / 2 + Math.Abs(Ny2) * th / 2;
                foreach (double step in new[] { 7, 10, 14, 19, 25, 32, 41, 52 })
                {
                    double px = a.X + Nx2 * (step + reach), py = a.Y + Ny2 * (step + reach);
                    (double ax0, double ay0, double ax1, double ay1) = (px - tw / 2, py - th / 2, px + tw / 2, py + th / 2);
                    // Candidates leaving the viewport, less the margin, are never used.
                    if (ax0 < LabelMargin || ay0 < LabelMargin || ax1 > w - LabelMargin || ay1 > h - LabelMargin) continue;
                    double clr = Clearance(proj, (ax0, ay0, ax1, ay1));
                    // The baseline sits 3.78 below the box centre.
                    var candidate = new PlacedMapLabel(text, ax0, ay0, ax1, ay1, px, py + 3.78, true);
                    bool free = !placed.Any(p => Overlaps(p, (ax0, ay0, ax1, ay1), LabelMargin));
                    // A window (hi > lo) only prefers positions that lie in it but does not refuse the others outright.
                    bool inWindow = InArea(px, py);
                    if (clr >= OutlinePad && free && inWindow) return candidate;
                    // Adding 1000 ranks every usable in-window spot above any out-of-window one;
                    // the modulo below recovers the true clearance.
                    if (inWindow && free && clr >= 3) clr += 1000;
                    if (free && clr > bestClr) { bestClr = clr; best = candidate with { Clear = clr % 1000 >= OutlinePad }; }
                }
            }
            // The best free spot is used even when too close to the outline, with Clear telling
            // the caller.
            if (best is not null) return best;
            // Nothing free anywhere: put it beside the first anchor and mark it as not fitted.
            var (nfx, nfy, nx0, ny0) = Along(ods[0]);
            double lx = nfx + nx0 * (10 + tw / 2), ly = nfy + ny0 * (10 + th / 2);
            return new PlacedMapLabel(text, lx - tw / 2, ly - th / 2, lx + tw / 2, ly + th / 2, lx, ly + 3.78, false);

            // Whether the outline point nearest to a position lies in the label's lap-distance window.
            bool InArea(double px, double py)
            {
                // No window given: every position counts as in it.
                if (hi <= lo) return true;
                int nearest = 0;
                double nearD = double.MaxValue;
                for (int i = 0; i < proj.Count; i++)
                {
                    double d = (proj[i].X - px) * (proj[i].X - px) + (proj[i].Y - py) * (proj[i].Y - py);
                    if (d < nearD) { nearD = d; nearest = i; }
                }
                return InRange(lapAt[nearest], lo - slack, hi + slack, lapM);
            }
        }

        // S/F is placed first so sector labels avoid it.
        PlacedMapLabel s = Place("S/F", [Od(0)]);
        placed.Add(s);
        int sectors = bounds.Count - 1;
        var sectorMarks = new List<PlacedMapLabel>();
        for (int i = 0; i < sectors; i++)
        {
            double a = bounds[i], b = bounds[i + 1];
            // An empty or reversed sector keeps its slot off-screen at -100 so labels stay aligned
            // with sector indexes.
            if (!(b > a)) { sectorMarks.Add(new PlacedMapLabel(i < labels.Count ? labels[i] : "", 0, 0, 0, 0, -100, -100, false)); continue; }
            // Try the middle of the sector first, then points spreading towards its ends.
            double[] steps = { 0.50, 0.40, 0.60, 0.30, 0.70, 0.22, 0.78 };
            // A missing label name falls back to the 1-based sector number.
            PlacedMapLabel m = Place(i < labels.Count ? labels[i] : $"{i + 1}", [.. steps.Select(f => Od(a + (b - a) * f))], a, b);
            placed.Add(m);
            sectorMarks.Add(m);
        }

        return new MapLayout(proj, sectorMarks, s, w, h);
    }

    /// <summary>Whether a lap distance lies in the window [lo, hi] on a lap circuit, testing on either side of the seam.</summary>
    public static bool InRange(double v, double lo, double hi, double lap)
    {
        // A window as long as the lap or longer covers every distance.
        if (hi - lo >= lap) return true;
        double Wrap(double x) => ((x % lap) + lap) % lap;
        (v, lo, hi) = (Wrap(v), Wrap(lo), Wrap(hi));
        // After wrapping, lo above hi means the window crosses the seam, so either side counts.
        return lo <= hi ? v >= lo && v <= hi : v >= lo || v <= hi;
    }

    static bool Overlaps(PlacedMapLabel p, (double X0, double Y0, double X1, double Y1) b, double pad) =>
        p.X0 - pad < b.X1 && b.X0 < p.X1 + pad && p.Y0 - pad < b.Y1 && b.Y0 < p.Y1 + pad;

    /// <summary>The closest the box comes to an outline polyline, which is zero where it crosses it.</summary>
    public static double Clearance(IReadOnlyList<(double X, double Y)> line, (double X0, double Y0, double X1, double Y1) box)
    {
        double d = double.MaxValue;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            d = Math.Min(d, Clearance(line[i], line[i + 1], box));
            // Once the box touches the line nothing can be closer, so the rest is skipped.
            if (d <= 0) return 0;
        }
        return d;
    }

    static double Clearance((double X, double Y) p, (double X, double Y) q, (double X0, double Y0, double X1, double Y1) b)
    {
        // An endpoint inside the box counts as touching.
        if (Inside(p, b) || Inside(q, b)) return 0;
        (double X, double Y)[] c = [(b.X0, b.Y0), (b.X1, b.Y0), (b.X1, b.Y1), (b.X0, b.Y1)];
        for (int i = 0; i < 4; i++)
            if (Cross(p, q, c[i], c[(i + 1) % 4])) return 0;
        double m = double.MaxValue;
        for (int i = 0; i < 4; i++)
        {
            m = Math.Min(m, Seg(c[i], p, q));
            // Endpoint-to-edge distances cover a segment passing beside a box corner or edge; each
            // endpoint is checked against every edge across the loop.
            m = Math.Min(m, Seg(i < 2 ? p : q, c[i], c[(i + 1) % 4]));
            m = Math.Min(m, Seg(i < 2 ? q : p, c[i], c[(i + 1) % 4]));
        }
        return m;
    }

    static double Seg((double X, double Y) a, (double X, double Y) p, (double X, double Y) q)
    {
        double dx = q.X - p.X, dy = q.Y - p.Y, l2 = dx * dx + dy * dy;
        double t = l2 <= 0 ? 0 : Math.Clamp(((a.X - p.X) * dx + (a.Y - p.Y) * dy) / l2, 0, 1);
        double x = p.X + t * dx - a.X, y = p.Y + t * dy - a.Y;
        return Math.Sqrt(x * x + y * y);
    }

    static bool Cross((double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, (double X, double Y) p4)
    {
        double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2), d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
        // Strict signs mean segments that only touch or are collinear do not count as crossing;
        // the distance checks then give zero for touching.
        return (d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0);
    }

    internal static double Cross((double X, double Y) p, (double X, double Y) q, (double X, double Y) r) =>
        (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);

    static bool Inside((double X, double Y) a, (double X0, double Y0, double X1, double Y1) b) =>
        a.X >= b.X0 && a.X <= b.X1 && a.Y >= b.Y0 && a.Y <= b.Y1;
}

namespace WeldeRex.Tracks;

/// <summary>GPS geometry: distances between fixes in a local metre frame, chainages along the trace,
/// monotonic cleanup, decimation, and positions along the polyline.</summary>
public static class Geo
{
    /// <summary>Distance in metres between two fixes at small angles (project b onto a's frame).</summary>
    public static double Distance(GeoPoint a, GeoPoint b)
    {
        // Anchoring at a makes the result exact for b = a and keeps the small-angle error local to
        // the pair.
        var frame = new LocalProjection(a.Lat, a.Lon); // a's own frame, not a shared origin
        var (x, y) = frame.Project(b.Lat, b.Lon);
        return Math.Sqrt(x * x + y * y);
    }

    /// <summary>Cumulative chainage along the trace, in metres, from the first fix.</summary>
    public static List<GeoPoint> WithChainage(IReadOnlyList<GeoPoint> points)
    {
        var result = new List<GeoPoint>(points.Count);
        double d = 0;
        for (var i = 0; i < points.Count; i++)
        {
            // The first fix has chainage 0; each later one adds the straight-line hop from the one
            // before it.
            if (i > 0)
                d += Distance(points[i - 1], points[i]);
            result.Add(points[i] with { D = d });
        }
        return result;
    }

    /// <summary>Running maximum of the chainages, so they never decrease.</summary>
    public static double[] Monotonic(IReadOnlyList<double> d)
    {
        var m = new double[d.Count];
        // Starting at negative infinity keeps the first value as it is, even when negative.
        var max = double.NegativeInfinity;
        for (var i = 0; i < d.Count; i++)
        {
            max = Math.Max(max, d[i]);
            m[i] = max;
        }
        return m;
    }

    /// <summary>Evenly spaced indices across the trace (at most <paramref name="max"/>), first and last
    /// included.</summary>
    public static int[] Decimate(int count, int max)
    {
        // When max ≥ count every index is returned; with max of 1 and count > 1 the divisor is 0,
        // giving NaN.
        if (count <= max)
            return [.. Enumerable.Range(0, count)];
        var indices = new int[max];
        for (var i = 0; i < max; i++)
            indices[i] = (int)Math.Round((double)i * (count - 1) / (max - 1));
        return indices;
    }

    /// <summary>Position and unit tangent at chainage <paramref name="d"/> along the polyline.</summary>
    public static (double X, double Y, double Tx, double Ty) At(
        IReadOnlyList<double> xs,
        IReadOnlyList<double> ys,
        IReadOnlyList<double> ds,
        double d)
    {
        var n = ds.Count;
        if (n < 2)
            throw new ArgumentException("a polyline needs two points");
        // Chainages wrap around the lap, so a negative d or one past the end lands back on the
        // track; a zero-length line leaves d as it is.
        var length = ds[n - 1] - ds[0];
        if (length > 0)
            d = ds[0] + Mod(d - ds[0], length);
        // Locate the segment containing d (ds non-decreasing after Monotonic).
        int i = 0;
        // The scan stops at n − 2, so i + 1 is always a valid index and d past the end
        // extrapolates nothing: t is clamped to 1.
        while (i < n - 2 && ds[i + 1] < d)
            i++;
        // Widen the tangent's segment past coincident points on either side, so a position that lands on
        // a zero-length segment still gets a real direction; the position itself uses segment i.
        var from = i;
        var to = i + 1;
        // The 1e-9 m threshold treats as one point those fixes that projected to the same
        // position.
        while (to < n - 1 && Math.Abs(xs[to] - xs[from]) < 1e-9 && Math.Abs(ys[to] - ys[from]) < 1e-9)
            to++;
        while (from > 0 && Math.Abs(xs[to] - xs[from]) < 1e-9 && Math.Abs(ys[to] - ys[from]) < 1e-9)
            from--;
        var span = ds[i + 1] - ds[i];
        var t = span > 0 ? Math.Clamp((d - ds[i]) / span, 0, 1) : 0;
        var x = xs[i] + (xs[i + 1] - xs[i]) * t;
        var y = ys[i] + (ys[i + 1] - ys[i]) * t;
        var dx = xs[to] - xs[from];
        var dy = ys[to] - ys[from];
        var length2 = Math.Sqrt(dx * dx + dy * dy);
        // If every point coincides, the tangent falls back to +x (east), so callers always get a
        // unit vector.
        return length2 > 0 ? (x, y, dx / length2, dy / length2) : (x, y, 1, 0);
    }

    /// <summary>The two ends of the line of <paramref name="width"/> perpendicular to the lap at
    /// chainage <paramref name="d"/>.</summary>
    public static ((double X, double Y) A, (double X, double Y) B) Perpendicular(
        IReadOnlyList<double> xs,
        IReadOnlyList<double> ys,
        IReadOnlyList<double> ds,
        double d,
        double width)
    {
        var (x, y, tx, ty) = At(xs, ys, ds, d);
        // Rotating the tangent 90° counter-clockwise gives the left-hand normal; A is on the left
        // of the direction of travel, B on the right.
        var nx = -ty;
        var ny = tx;
        var hw = width / 2;
        return ((x + nx * hw, y + ny * hw), (x - nx * hw, y - ny * hw));
    }

    /// <summary>Always-positive remainder (JS-style modulo for negative chainage offsets).</summary>
    public static double Mod(double a, double m) => m <= 0 ? a : (a % m + m) % m;

    /// <summary>Round to one decimal place (half away from zero), for figures written into a track file.</summary>
    public static double Round1(double v) => Math.Round(v, 1, MidpointRounding.AwayFromZero);
}

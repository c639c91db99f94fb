namespace WeldeRex.Tracks;

/// <summary>A local flat-Earth frame for a GPS trace: x east and y north, in metres, anchored at a given
/// latitude/longitude (for a trace on its own, its centroid).</summary>
public sealed class LocalProjection
{
    /// <summary>The Earth's mean radius in metres, used for the equirectangular approximation; metres per
    /// degree of longitude are scaled by cos(latitude).</summary>
    public const double EarthRadiusMetres = 6371008.8;

    /// <summary>degrees -> radians.</summary>
    private const double DegToRad = Math.PI / 180.0;

    /// <summary>
    /// Cached cos(lat0) scales longitude arcs; near the poles it nears 0, and Unproject's x term
    /// then grows without bound.
    /// </summary>
    private readonly double _cos0;

    /// <summary>A frame anchored at latitude/longitude <paramref name="lat0"/>/<paramref name="lon0"/>,
    /// in decimal degrees: x = 0 and y = 0 exactly at that point.</summary>
    public LocalProjection(double lat0, double lon0)
    {
        // Example: one degree of latitude is 6371008.8 × π/180 ≈ 111195 m of y; at lat0 60° a
        // degree of longitude is about half that in x.
        Lat0 = lat0;
        Lon0 = lon0;
        _cos0 = Math.Cos(lat0 * DegToRad);
    }

    /// <summary>The anchor latitude, in decimal degrees.</summary>
    public double Lat0 { get; }

    /// <summary>The anchor longitude, in decimal degrees.</summary>
    public double Lon0 { get; }

    /// <summary>The frame anchored at the centroid (mean) of <paramref name="points"/>' latitude and
    /// longitude. Empty input gives the degenerate (0, 0) frame, so callers can assume a non-null result.</summary>
    public static LocalProjection About(IReadOnlyCollection<GeoPoint> points)
    {
        // The mean is taken on raw degrees, so a trace that crosses ±180° longitude gets its
        // anchor far from the trace.
        if (points.Count == 0)
            return new LocalProjection(0, 0);
        return new LocalProjection(points.Average(p => p.Lat), points.Average(p => p.Lon));
    }

    /// <summary>Latitude/longitude in degrees to a metre position in this frame: EarthRadiusMetres × the
    /// arc in radians, the longitude arc scaled by cos(lat0).</summary>
    public (double X, double Y) Project(double lat, double lon) =>
        ((lon - Lon0) * DegToRad * EarthRadiusMetres * _cos0, (lat - Lat0) * DegToRad * EarthRadiusMetres);

    /// <summary>The exact inverse of <see cref="Project"/>, using the same frame: a metre position back
    /// to latitude/longitude in decimal degrees. Round-tripping (project then unproject) recovers the
    /// original to floating-point precision.</summary>
    public (double Lat, double Lon) Unproject(double x, double y) =>
        (Lat0 + y / (EarthRadiusMetres * DegToRad), Lon0 + x / (EarthRadiusMetres * DegToRad * _cos0));
}

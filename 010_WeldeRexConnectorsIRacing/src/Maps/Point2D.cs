/*
 * Two-dimensional track-map coordinates, added, subtracted and scaled component by component, with
 * straight-line distance between points.
 */
namespace WeldeRex.Connectors.IRacing.Maps;

// A point on the track map.
public readonly record struct Point2D(double X, double Y)
{
    public static Point2D operator +(Point2D a, Point2D b) => new(a.X + b.X, a.Y + b.Y);
    public static Point2D operator -(Point2D a, Point2D b) => new(a.X - b.X, a.Y - b.Y);
    public static Point2D operator *(Point2D a, double k) => new(a.X * k, a.Y * k);
    public double Length => System.Math.Sqrt(X * X + Y * Y);
    /// <summary>
    /// Worked example: (0,0) to (3,4) gives sqrt(9 + 16) = 5.
    /// </summary>
    public static double Dist(Point2D a, Point2D b) => (a - b).Length;
}

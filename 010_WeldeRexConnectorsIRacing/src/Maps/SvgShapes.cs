/*
 * Converts SVG markup into lists of absolute points, one list per drawable shape or subpath, using
 * regular expressions rather than an XML parser. Read finds each shape tag, collects its
 * double-quoted attributes and dispatches on the element name. Path data goes through Tokenize and
 * then Path, which walks the command and number tokens while tracking the current point, the
 * subpath start and the last control points. Curves and arcs are flattened into straight segments
 * as they are read.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace WeldeRex.Connectors.IRacing.Maps;

/// <summary>
/// SVG shape query and path data to absolute polyline conversion. It does not evaluate transforms.
/// </summary>
public static partial class SvgShapes
{
    /// <summary>
    /// Each cubic or quadratic segment is split into this many straight pieces, so one C command
    /// adds 12 points after its start point.
    /// </summary>
    private const int CurveSteps = 12;

    /// <summary>
    /// Group 1 is the element name and group 2 is the raw attribute text up to the first '&gt;'.
    /// </summary>
    [GeneratedRegex("<(path|polygon|polyline|line|rect)\\b([^>]*)>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ShapeRegex();
    /// <summary>
    /// Only double-quoted attribute values are captured.
    /// </summary>
    [GeneratedRegex("\\b([a-zA-Z0-9_:-]+)\\s*=\\s*\"([^\"]*)\"", RegexOptions.CultureInvariant)]
    private static partial Regex AttributeRegex();
    /// <summary>
    /// Each match is either one command letter or one number with optional sign, fraction and
    /// exponent, so "M10-5.5e2" yields "M", "10" and "-5.5e2".
    /// </summary>
    [GeneratedRegex("[MmLlHhVvCcSsQqTtAaZz]|[-+]?(?:\\d+\\.?\\d*|\\.\\d+)(?:[eE][-+]?\\d+)?", RegexOptions.CultureInvariant)]
    private static partial Regex CommandNumberRegex();

    /// <summary>
    /// Returns shapes in document order, dropping path subpaths and point lists with fewer than two
    /// points; a line always yields two points.
    /// </summary>
    public static List<List<Point2D>> Read(string svg)
    {
        var shapes = new List<List<Point2D>>();
        foreach (Match match in ShapeRegex().Matches(svg))
        {
            string kind = match.Groups[1].Value.ToLowerInvariant();
            // Attribute names are lowercased, so a repeated name makes ToDictionary throw
            // ArgumentException.
            var attrs = AttributeRegex().Matches(match.Groups[2].Value).ToDictionary(a => a.Groups[1].Value.ToLowerInvariant(), a => a.Groups[2].Value);
            switch (kind)
            {
                case "path":
                    if (attrs.TryGetValue("d", out string? d)) shapes.AddRange(Path(d).Where(s => s.Count > 1));
                    break;
                case "polygon" or "polyline":
                    if (!attrs.TryGetValue("points", out string? points)) break;
                    var numbers = Numbers(points);
                    var pts = new List<Point2D>();
                    // A trailing odd number is ignored, so "0,0 10,0 10" gives two points.
                    for (int i = 0; i + 1 < numbers.Count; i += 2) pts.Add(new(numbers[i], numbers[i + 1]));
                    // A polygon is closed by repeating its first point, but only when it has at
                    // least three points.
                    if (match.Groups[1].Value.Equals("polygon", StringComparison.OrdinalIgnoreCase) && pts.Count > 2) pts.Add(pts[0]);
                    if (pts.Count > 1) shapes.Add(pts);
                    break;
                case "line":
                    // Missing or unparsable coordinates become 0 through Attr.
                    shapes.Add([new(Attr("x1", attrs), Attr("y1", attrs)), new(Attr("x2", attrs), Attr("y2", attrs))]);
                    break;
                case "rect":
                    double x = Attr("x", attrs), y = Attr("y", attrs), w = Attr("width", attrs), h = Attr("height", attrs);
                    // Traced as a five-point loop that starts and ends at (x, y); a zero or
                    // negative width or height yields nothing.
                    if (w > 0 && h > 0) shapes.Add([new(x, y), new(x + w, y), new(x + w, y + h), new(x, y + h), new(x, y)]);
                    break;
            }
        }
        return shapes;
    }

    /// <summary>
    /// Command letters are dropped and only the numbers are parsed, using the invariant culture so
    /// '.' is the decimal separator.
    /// </summary>
    private static List<double> Numbers(string text) => CommandNumberRegex().Matches(text)
        .Where(m => !char.IsLetter(m.Value[0]))
        .Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();

    public static List<List<Point2D>> Path(string d)
    {
        var tokens = Tokenize(d);
        var result = new List<List<Point2D>>();
        List<Point2D>? cur = null;
        // Both start at the origin, so a leading relative m is taken from (0,0).
        Point2D p = new(0, 0), start = p;
        Point2D? lastC = null, lastQ = null;
        // Starting as M means numbers before any command letter are read as an implicit lineto.
        char command = 'M';
        int i = 0;
        while (i < tokens.Count)
        {
            PathToken token = tokens[i];
            // A number with no letter before it repeats the previous command, and repeats after a
            // moveto become linetos, so "M0 0 10 0" moves to (0,0) and then draws to (10,0).
            if (token.Cmd != '\0') { command = token.Cmd; i++; } else if (command == 'M') command = 'L'; else if (command == 'm') command = 'l';
            bool rel = char.IsLower(command);
            switch (char.ToUpperInvariant(command))
            {
                case 'M':
                    if (!HasNums(tokens, i)) { i++; break; }
                    p = Abs(Num(tokens, ref i), Num(tokens, ref i), p, rel); start = p; result.Add(cur = [p]); lastC = lastQ = null;
                    break;
                case 'L':
                    if (!HasNums(tokens, i)) { i++; break; }
                    p = Abs(Num(tokens, ref i), Num(tokens, ref i), p, rel); Add(p);
                    lastC = lastQ = null;
                    break;
                case 'H':
                    if (!HasNums(tokens, i)) { i++; break; }
                    p = new(rel ? p.X + Num(tokens, ref i) : Num(tokens, ref i), p.Y); Add(p); lastC = lastQ = null;
                    break;
                case 'V':
                    if (!HasNums(tokens, i)) { i++; break; }
                    p = new(p.X, rel ? p.Y + Num(tokens, ref i) : Num(tokens, ref i)); Add(p); lastC = lastQ = null;
                    break;
                case 'C' or 'S':
                    if (!HasNums(tokens, i)) { i++; break; }
                    // S reflects the previous C or S second control point through the current
                    // point: with p=(10,0) and oldC=(8,2), c1 is (12,-2). After any other command,
                    // c1 is p itself.
                    Point2D c1 = char.ToUpperInvariant(command) == 'C' ? Abs(Num(tokens, ref i), Num(tokens, ref i), p, rel)
                        : lastC is { } oldC ? p + (p - oldC) : p;
                    // All relative coordinates here are offsets from p at the start of the
                    // segment, because p is only updated after sampling.
                    Point2D c2 = Abs(Num(tokens, ref i), Num(tokens, ref i), p, rel), end = Abs(Num(tokens, ref i), Num(tokens, ref i), p, rel);
                    Point2D last = p;
                    // Samples t = 1/12 through 12/12 of the Bernstein form; t=0 is skipped because
                    // the start point is already in the list.
                    for (int s = 1; s <= CurveSteps; ++s) { double t = (double)s / CurveSteps, mt = 1 - t;
                        Add(last * (mt * mt * mt) + c1 * (3 * mt * mt * t) + c2 * (3 * mt * t * t) + end * (t * t * t)); }
                    lastC = c2; lastQ = null; p = end;
                    break;
                case 'Q' or 'T':
                    if (!HasNums(tokens, i)) { i++; break; }
                    Point2D q1 = char.ToUpperInvariant(command) == 'Q' ? Abs(Num(tokens, ref i), Num(tokens, ref i), p, rel) : lastQ is { } oldQ ? p + (p - oldQ) : p;
                    Point2D end2 = Abs(Num(tokens, ref i), Num(tokens, ref i), p, rel), last2 = p;
                    for (int s = 1; s <= CurveSteps; ++s) { double t = (double)s / CurveSteps, mt = 1 - t; Add(last2 * (mt * mt) + q1 * (2 * mt * t) + end2 * (t * t)); }
                    lastQ = q1; lastC = null; p = end2;
                    break;
                case 'A':
                    if (!HasNums(tokens, i)) { i++; break; }
                    // Negative radii are made positive, the rotation is in degrees, and any
                    // nonzero flag value counts as set.
                    double rx = Math.Abs(Num(tokens, ref i)), ry = Math.Abs(Num(tokens, ref i)), angle = Num(tokens, ref i);
                    bool large = Num(tokens, ref i) != 0, sweep = Num(tokens, ref i) != 0;
                    Point2D e = Abs(Num(tokens, ref i), Num(tokens, ref i), p, rel);
                    foreach (Point2D q in Arc(p, e, rx, ry, angle, large, sweep)) Add(q);
                    p = e; lastC = lastQ = null;
                    break;
                case 'Z':
                    if (HasNums(tokens, i)) i++;
                    // A stray number after Z is skipped. The start point is appended only to a
                    // non-empty subpath, and cur is cleared so the next drawing command opens a
                    // new list.
                    if (cur?.Count > 0) Add(start); p = start; cur = null; lastC = lastQ = null; break;
                default: i++; break;
            }
        }
        return result;

        void Add(Point2D point)
        {
            // Opens a new list when cur is null, for example after Z without a following M, so
            // drawing still produces output; p is compared with the point to choose the first
            // entry.
            if (cur == null) result.Add(cur = [p == point ? point : start]);
            cur.Add(point);
        }
    }

    /// <summary>
    /// n counts the numbers since the last command letter, so n % 7 gives the position within a
    /// repeated arc group (rx ry angle large sweep x y); positions 3 and 4 are the flags.
    /// </summary>
    private static List<PathToken> Tokenize(string d)
    {
        var list = new List<PathToken>();
        char cmd = '\0'; int n = 0;
        foreach (object match in CommandNumberRegex().Matches(d)) { string v = ((Match)match).Value;
            if (char.IsLetter(v[0])) { cmd = v[0]; n = 0; }
            else
            {
                // Arc flags are single digits and may run straight into the following number.
                while (cmd is 'A' or 'a' && n % 7 is 3 or 4 && v.Length > 1 && v[0] is '0' or '1' && char.IsDigit(v[1])) { list.Add(new('\0', v[0] - '0')); v = v[1..]; n++; }
                // For "a5 5 0 010 10", the token "010" splits into flags 0 and 1 and x=0, followed
                // by y=10.
                n++;
            }
            // A lone command letter becomes a command token with Num 0; everything else is parsed
            // as a float.
            list.Add(char.IsLetter(v[0]) && v.Length == 1 && v[0] != 'E' && v[0] != 'e'
                ? new(v[0], 0) : new('\0', double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture))); }
        return list;
    }

    private static double Attr(string name, Dictionary<string, string> attrs) => attrs.TryGetValue(name, out string? v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? x : 0;

    /// <summary>
    /// Performs no checks: reading past the end throws ArgumentOutOfRangeException, and a command
    /// token is consumed and read as 0.
    /// </summary>
    private static double Num(List<PathToken> tokens, ref int i) => tokens[i++].Num;
    private static bool HasNums(List<PathToken> tokens, int i) => i < tokens.Count && tokens[i].Cmd == '\0';

    private static Point2D Abs(double x, double y, Point2D p, bool rel) => rel ? new(p.X + x, p.Y + y) : new(x, y);

    /// <summary>SVG endpoint to center parameterization flattening.</summary>
    private static IEnumerable<Point2D> Arc(Point2D from, Point2D to, double rx, double ry, double angleDegrees, bool large, bool sweep)
    {
        // A zero radius or identical endpoints produce a straight segment to the end point.
        if (rx == 0 || ry == 0 || from == to) { yield return to; yield break; }
        double phi = angleDegrees * Math.PI / 180, cos = Math.Cos(phi), sin = Math.Sin(phi);
        // (x1, y1) is half the chord, rotated into the ellipse's axis frame.
        double dx = (from.X - to.X) / 2, dy = (from.Y - to.Y) / 2, x1 = cos * dx + sin * dy, y1 = -sin * dx + cos * dy;
        double lhs = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
        // Radii too small to span the endpoints are scaled up: from (0,0) to (10,0) with rx=ry=1,
        // lhs is 25, so both radii become 5 and the arc is a semicircle.
        if (lhs > 1) { rx *= Math.Sqrt(lhs); ry *= Math.Sqrt(lhs); }
        double num = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1, den = rx * rx * y1 * y1 + ry * ry * x1 * x1;
        // The flags choose which of the two possible centers is used, and Math.Max stops rounding
        // from making the square root negative. Because the endpoints differ, den is positive.
        double sign = large == sweep ? -1 : 1, coef = sign * Math.Sqrt(Math.Max(0, num / den));
        double cx = coef * rx * y1 / ry, cy = -coef * ry * x1 / rx;
        double centerX = cos * cx - sin * cy + (from.X + to.X) / 2, centerY = sin * cx + cos * cy + (from.Y + to.Y) / 2;
        double a0 = AngleBetween(1, 0, (x1 - cx) / rx, (y1 - cy) / ry), deltaAngle = AngleBetween((x1 - cx) / rx, (y1 - cy) / ry, (-x1 - cx) / rx, (-y1 - cy) / ry);
        // Adjusts the sweep angle so its direction matches the sweep flag, adding or subtracting a
        // full turn.
        if (!sweep && deltaAngle > 0) deltaAngle -= Math.PI * 2; else if (sweep && deltaAngle < 0) deltaAngle += Math.PI * 2;
        // Uses one step per π/16 with a minimum of two, so a semicircle takes 16 steps: 15
        // interior points followed by the exact end point.
        int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(deltaAngle) / (Math.PI / 16)));
        for (int s = 1; s < steps; ++s) { double a = a0 + deltaAngle * s / steps, x = rx * Math.Cos(a), y = ry * Math.Sin(a);
            yield return new(cos * x - sin * y + centerX, sin * x + cos * y + centerY); }
        yield return to;
    }
    /// <summary>
    /// Gives the signed angle from u to v as atan2(cross, dot), in the range -π to π.
    /// </summary>
    internal static double AngleBetween(double ux, double uy, double vx, double vy) => Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);

    private readonly record struct PathToken(char Cmd, double Num);
}

public sealed record TrackOutline(IReadOnlyList<Point2D> Points, IReadOnlyList<double> Metres, bool DirectionKnown, string Note);

using System.Globalization;
using System.Linq;

namespace WeldeRex.Reports.Templates;

/// <summary>
/// Assigns each car a map colour from a fixed palette, avoiding colours already in use and hues close to its team's
/// colours. When fewer colours qualify than there are cars, colours repeat in order.
/// </summary>
public static class PickColours
{
    public const double MinDistance = 25.0;
    public const double MinHueGap = 30.0;
    public const double MinContrast = 3.0;

    /// <summary>A fixed palette of distinct, saturated colours.</summary>
    public static readonly string[] Palette = ["#8c3131", "#0b0bd9", "#08a608", "#074a8c", "#bf0a9b", "#a68608", "#d90b0b", "#060673", "#732864", "#d90b5d", "#764cd9", "#527306", "#761c8c", "#d95a4c", "#2808a6", "#3f2873"];

    /// <summary>Returns a map colour per car, cycling through the usable colours in palette order.</summary>
    /// <param name="cars">Car numbers needing a map colour.</param>
    /// <param name="avoid">Colours already in use in the map and excluded from candidacy.</param>
    /// <param name="team">Team colours that candidates must also differ from in hue.</param>
    public static IReadOnlyDictionary<string, string> Assign(IEnumerable<string> cars, IEnumerable<string> avoid, IEnumerable<string>? team = null)
    {
        // Never empty: Usable falls back to the whole palette.
        IReadOnlyList<string> free = Usable(avoid, team ?? []);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string car in cars)
        {
            // Repeated car numbers keep their first colour; counting by result size cycles colours
            // in palette order, wrapping when cars outnumber colours.
            if (!result.ContainsKey(car)) result[car] = free[result.Count % free.Count];
        }

        return result;
    }

    /// <summary>Palette colours far and different enough from the avoided ones; falls back to fewer constraints, then the whole palette.</summary>
    public static IReadOnlyList<string> Usable(IEnumerable<string> avoid, IEnumerable<string> team)
    {
        var teamList = team.Where(c => Rgb(c, out _)).ToList();
        // Team colours are avoided by distance as well as by hue; entries that do not parse are
        // dropped.
        var used = avoid.Concat(teamList).Where(c => Rgb(c, out _)).Select(Lab).ToList();
        var hops = Palette.Where(p => used.All(u => Distance(Lab(p), u) >= MinDistance)).ToList();
        var kept = hops.Where(p => teamList.All(t => HueGap(p, t) >= MinHueGap)).ToList();
        // Hue rules are dropped first, then distance rules, so a list always comes back.
        return kept.Count > 0 ? kept : hops.Count > 0 ? hops : [.. Palette];
    }

    /// <summary>A colour's HSV hue angle in degrees: 0 red, 60 yellow, 120 green, 240 blue, 300 magenta.</summary>
    public static double Hue(string c)
    {
        // An unparsed colour gives black, whose hue is 0.
        Rgb(c, out (double R, double G, double B) rgb);
        double hi = Math.Max(rgb.R, Math.Max(rgb.G, rgb.B)), lo = Math.Min(rgb.R, Math.Min(rgb.G, rgb.B)), d = hi - lo;
        // Greys have no hue and report 0.
        if (d <= 0) return 0;
        double h = hi == rgb.R ? ((rgb.G - rgb.B) / d) % 6 : hi == rgb.G ? (rgb.B - rgb.R) / d + 2 : (rgb.R - rgb.G) / d + 4;
        // Adding 360 brings a negative red-sector result into range.
        return (h * 60 + 360) % 360;
    }

    /// <summary>The smallest hue angle between two colours.</summary>
    public static double HueGap(string a, string b)
    {
        // The wrap is taken both ways: hues 350 and 10 are 20 apart.
        double d = Math.Abs(Hue(a) - Hue(b)) % 360;
        return Math.Min(d, 360 - d);
    }

    /// <summary>WCAG contrast ratio between two colours, from 1 (the same) to 21 (black on white).</summary>
    public static double Contrast(string a, string b)
    {
        double la = Luminance(a), lb = Luminance(b);
        // The 0.05 keeps black from dividing by zero: white on black gives 1.05 / 0.05 = 21.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>The Cartesian distance between two colours in CIELAB, as used to keep avoided colours apart.</summary>
    public static double Distance(string a, string b) => Distance(Lab(a), Lab(b));

    /// <summary>How strongly a colour's hue shows against grey: the straight-line distance from grey in CIELAB a*/b*.</summary>
    public static double Chroma(string c)
    {
        var (_, a, b) = Lab(c);
        return Math.Sqrt(a * a + b * b);
    }

    /// <summary>Euclidean distance between two points in CIELAB.</summary>
    static double Distance((double L, double A, double B) x, (double L, double A, double B) y) =>
        Math.Sqrt((x.L - y.L) * (x.L - y.L) + (x.A - y.A) * (x.A - y.A) + (x.B - y.B) * (x.B - y.B));

    /// <summary>Parses a 6-digit <c>#RRGGBB</c> colour into 0-1 channels; false if it is not one.</summary>
    static bool Rgb(string c, out (double R, double G, double B) rgb)
    {
        rgb = default;
        string hex = c.Trim().TrimStart('#');
        // Shorthand like #abc and names are refused.
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)) return false;
        rgb = ((v >> 16 & 0xFF) / 255.0, (v >> 8 & 0xFF) / 255.0, (v & 0xFF) / 255.0);
        return true;
    }

    /// <summary>Linearises one sRGB channel so luminance can be weighted as light rather than as encoded value.</summary>
    static double ToLinear(double u) => u <= 0.04045 ? u / 12.92 : Math.Pow((u + 0.055) / 1.055, 2.4);

    /// <summary>WCAG relative luminance of a colour, 0 black to 1 white.</summary>
    static double Luminance(string c)
    {
        // An unparsed colour counts as white.
        if (!Rgb(c, out var rgb)) return 1;
        return 0.2126 * ToLinear(rgb.R) + 0.7152 * ToLinear(rgb.G) + 0.0722 * ToLinear(rgb.B);
    }

    /// <summary>A colour in CIELAB, the space where <see cref="Distance(string, string)"/> means how different two colours look.</summary>
    static (double L, double A, double B) Lab(string c)
    {
        // An unparsed colour is treated as black here.
        Rgb(c, out var rgb);
        double r = ToLinear(rgb.R), g = ToLinear(rgb.G), b = ToLinear(rgb.B);
        // XYZ is divided by the D65 white point so white comes out at L 100 with a and b near
        // zero.
        double fx = LabPivot((0.4124 * r + 0.3576 * g + 0.1805 * b) / 0.95047);
        double fy = LabPivot(0.2126 * r + 0.7152 * g + 0.0722 * b);
        double fz = LabPivot((0.0193 * r + 0.1192 * g + 0.9505 * b) / 1.08883);
        return (116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz));
    }

    /// <summary>CIELAB's cube-root transfer, linear near black.</summary>
    internal static double LabPivot(double v) => v > 0.008856451679035631 ? Math.Cbrt(v) : (903.2962962962963 * v + 16) / 116;
}

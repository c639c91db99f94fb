using System.Text.RegularExpressions;

namespace Spreadsheet;

/// <summary>CSS colour helpers: resolve a colour (hex, <c>rgb(…)</c>/<c>hsl(…)</c> or a palette
/// variable) to a 6-digit hex, and tell a dark colour from a bright one.</summary>
internal static partial class ColorConverter
{
    // Palette defaults that var(--x) resolves against.
    static readonly Dictionary<string, string> hubColor = new(StringComparer.Ordinal)
    {
        ["--sb"] = "B81FD6", ["--pb"] = "23894D", ["--team-tint"] = "ECE6FF",
        ["--acc"] = "6932FF", ["--soft"] = "F7F7FB", ["--head"] = "F2F1F8",
        ["--ink"] = "1D1B2A", ["--muted"] = "5F5B74"
    };

    /// <summary>
    /// Group 1 is the function name and group 2 the raw argument list; the match runs on already
    /// lower-cased text, so "RGB(" matches too.
    /// </summary>
    [GeneratedRegex("^(rgba?|hsla?)\\((.*)\\)$")]
    private static partial Regex ModernColorFunction();

    /// <summary>A CSS colour (hex, <c>rgb(…)</c>/<c>hsl(…)</c>) → 6-digit hex, or <c>null</c>.
    /// <c>var(--x)</c> resolves against the palette defaults.</summary>
    public static string ToHexColor(string css)
    {
        if (string.IsNullOrWhiteSpace(css)) return null;
        // "!important" is removed before the prefix checks so "#fff !important" still reads as a
        // hex colour.
        string t = css.Trim().ToLowerInvariant().Replace("!important", "", StringComparison.Ordinal).Trim();
        if (t.StartsWith("var(", StringComparison.Ordinal))
        {
            // Only the variable name is looked up; a fallback after the comma is ignored, so an
            // unknown name gives null.
            string name = t[4..].TrimEnd(')').Split(',')[0].Trim();
            return hubColor.GetValueOrDefault(name);
        }
        if (t.StartsWith('#'))
        {
            string h = t[1..];
            // Short forms double each digit ("#abc" → "AABBCC"); a 4-digit form drops its alpha
            // digit first.
            if (h.Length is 3 or 4) h = string.Concat(h[..3].Select(ch => $"{ch}{ch}"));
            if (h.Length == 8) h = h[..6]; // strip alpha (#RRGGBBAA)
            // Anything but 6 hex digits doesn't normalise.
            return h.Length != 6 || !h.All(char.IsAsciiHexDigit) ? null : h.ToUpperInvariant();
        }
        Match m = ModernColorFunction().Match(t);
        if (!m.Success) return null;
        // Splitting on commas, spaces and "/" reads both "rgb(1,2,3)" and "rgb(1 2 3 / 50%)"; a
        // fourth part (alpha) is ignored.
        string[] parts = m.Groups[2].Value.Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3) return null;
        if (m.Groups[1].Value.StartsWith("rgb", StringComparison.Ordinal))
            return $"{ParseChannel(parts[0]):X2}{ParseChannel(parts[1]):X2}{ParseChannel(parts[2]):X2}";
        // hsl(): hue 0–360 (bare number or "deg"), saturation/lightness 0–100% — standard H/S/L → RGB.
        double h0 = (ParseNumber(parts[0]) % 360.0 + 360.0) % 360.0 / 360.0;
        // Example: hsl(120, 100%, 25%) gives h0 = 1/3, s = 1, l = 0.25, q = 0.5, p = 0, so
        // "008000".
        double s = Math.Clamp(ParseNumber(parts[1]) / 100.0, 0, 1), l = Math.Clamp(ParseNumber(parts[2]) / 100.0, 0, 1);
        static double Hue(double p, double q, double t)
        {
            // t is the hue shifted by ±1/3 and is wrapped back into 0–1.
            if (t < 0) t += 1; if (t > 1) t -= 1;
            return t < 1.0 / 6 ? p + (q - p) * 6 * t
                : t < 0.5 ? q
                : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6
                : p;
        }
        double rr, gg, bb;
        // Zero saturation is a grey, and every channel equals the lightness.
        if (s == 0) rr = gg = bb = l;
        else
        {
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
            rr = Hue(p, q, h0 + 1.0 / 3); gg = Hue(p, q, h0); bb = Hue(p, q, h0 - 1.0 / 3);
        }
        return $"{ToByte(rr):X2}{ToByte(gg):X2}{ToByte(bb):X2}";
    }

    /// <summary>A CSS number with any trailing "%" or "deg" removed; 0 when it can't be read.</summary>
    internal static double ParseNumber(string s) =>
        double.TryParse(s.TrimEnd('%', 'd', 'e', 'g'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;

    /// <summary>CSS colour channel → 0–255: a trailing "%" is a 0–100% scale.</summary>
    internal static int ParseChannel(string s) =>
        (int)Math.Round(Math.Clamp(s.EndsWith('%') ? ParseNumber(s) * 2.55 : ParseNumber(s), 0, 255));

    /// <summary>0–1 → 0–255.</summary>
    internal static int ToByte(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);

    /// <summary>True for a dark colour, false for a bright one (weighted brightness below 0.55).</summary>
    public static bool IsDark(string hex)
    {
        // hex must be at least 6 hex digits without "#", as ToHexColor returns.
        int H(int i) => Convert.ToInt32(hex.Substring(i, 2), 16);
        // Example: "808080" weighs to 128/255 ≈ 0.50, which counts as dark.
        double lum = (0.299 * H(0) + 0.587 * H(2) + 0.114 * H(4)) / 255d;
        return lum < 0.55;
    }
}

using System.Globalization;
using System.Text;
using WeldeRex.Reports;

namespace SessionReports;

/// <summary>
/// The HTML helpers of the report pages: encoding, number, lap-time and gap text, KPI tiles and shaded or ranked
/// cells. The second section gives the same helpers under the other names the pages call.
/// </summary>
internal static class HtmlFormat
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---------- the helpers -----------------------------------------------------

    /// <summary>HTML-encoded text.</summary>
    public static string Esc(string? s) => Formatting.HtmlEncodeText(s);

    public static string Int(int v) => v.ToString(Inv);

    /// <summary>A whole number, or a dash when there is none.</summary>
    public static string IntOrDash(int? v) => v is { } x ? x.ToString(Inv) : "–";

    /// <summary>A lap time, 1:23.456 (or 59.876 under a minute); a dash when there is none.</summary>
    public static string LapTime(double? seconds)
    {
        if (seconds is not { } s || double.IsNaN(s) || s <= 0) return "–";
        double r = Math.Round(s, 3);
        int m = (int)(r / 60);
        double rest = r - m * 60;
        return m > 0 ? m.ToString(Inv) + ":" + rest.ToString("00.000", Inv) : rest.ToString("0.000", Inv);
    }

    public static string Fixed(double v, string format) => double.IsNaN(v) ? "–" : v.ToString(format, Inv);

    public static string Fixed(double? v, string format) => v is { } x && !double.IsNaN(x) ? x.ToString(format, Inv) : "–";

    /// <summary>A number to <paramref name="decimals"/> places; a dash when there is none.</summary>
    public static string Fixed(double? v, int decimals) => v is { } x && !double.IsNaN(x) ? x.ToString("F" + decimals.ToString(Inv), Inv) : "–";

    /// <summary>A difference in seconds, "+0.123" / "-0.123" when signed; a dash when there is none.</summary>
    public static string Delta(double? v, bool signed)
    {
        if (v is not { } x || double.IsNaN(x)) return "–";
        string t = Math.Abs(x).ToString("0.000", Inv);
        return !signed ? x.ToString("0.000", Inv) : x < -0.0005 ? "-" + t : "+" + t;
    }

    /// <summary>A gap to the car ahead or the leader: whole laps when a lap or more down, else seconds; a dash for the leader.</summary>
    public static string GapOrLaps(double? gap, int? laps, bool leader)
    {
        if (leader) return "—";
        if (laps is > 0) return "+" + laps.Value.ToString(Inv) + (laps == 1 ? " lap" : " laps");
        return gap is { } g && !double.IsNaN(g) ? "+" + g.ToString("0.000", Inv) : "–";
    }

    /// <summary>A cell shaded by rank: purple for the best, lighter for 2nd and 3rd.</summary>
    public static string RankCell(int? rank, string text) => $"<td class='c{RankClass(rank)}'>{text}</td>";

    /// <summary>A class code as its name (from the session's class names).</summary>
    public static string ClassName(string cls, IReadOnlyDictionary<string, string> names) => Esc(names.TryGetValue(cls, out string? n) && n.Length > 0 ? n : cls);

    /// <summary>A cell shaded between <paramref name="min"/> (green when low is good) and <paramref name="max"/>.</summary>
    public static string ShadedCell(double? v, double min, double max, string text, bool lowGood)
    {
        if (v is not { } x || double.IsNaN(x)) return $"<td class='c'>{text}</td>";
        return $"<td class='c' style='{Shade(x, min, max, lowGood)}' data-v='{x.ToString("0.###", Inv)}'>{text}</td>";
    }

    /// <summary>A KPI tile: label, value, sub-line and note.</summary>
    public static (string, string, string, string) Kpi(string label, string value, string sub, string note) => (label, value, sub, note);

    /// <summary>A row of KPI tiles from (label, value, sub-line).</summary>
    public static string KpiRow(IEnumerable<(string Label, string Value, string Sub)> tiles) =>
        Tiles(tiles.Select(t => (t.Label, t.Value, t.Sub, "")));

    /// <summary>The hero block: a big figure with its label and lines, then KPI tiles.</summary>
    public static string Hero(string value, string label, IEnumerable<string> lines, IEnumerable<(string, string, string, string)> cards)
    {
        var b = new StringBuilder("<div class='hero'><div class='hv'><div class='big'>").Append(value)
            .Append("</div><div class='hl'>").Append(Esc(label)).Append("</div>");
        foreach (string line in lines) b.Append("<div class='hs'>").Append(line).Append("</div>");
        return b.Append("</div>").Append(Tiles(cards)).Append("</div>").ToString();
    }

    // ---------- the names the pages call ---------------------------------------

    public static string Encode(string? s) => Esc(s);
    public static string Encode(int v) => Int(v);
    public static string Enc(string? s) => Esc(s);
    public static string Esc(int v) => Int(v);
    public static string HtmlText(string? s) => Esc(s);
    public static string Number(double v, string format) => Fixed(v, format);
    public static string Num(int v) => Int(v);
    /// <summary>An SVG coordinate, at most two decimals.</summary>
    public static string Num(double v) => Formatting.FormatCompact(v);
    public static string Num(double v, string format) => Fixed(v, format);
    /// <summary>A value coloured by its rank, for use inside a cell.</summary>
    public static string Num(int? rank, string text) => RankClass(rank) is { Length: > 0 } c ? $"<span class='{c.Trim()}'>{text}</span>" : text;
    public static string Signed(int? v) => v is not { } x ? "–" : x > 0 ? "+" + x.ToString(Inv) : x.ToString(Inv);
    public static string Gap(double? v) => Delta(v, true);
    public static string Gap(double? v, bool signed) => Delta(v, signed);
    public static string Gap(int? v) => Signed(v);
    public static string Lap(double? v) => LapTime(v);
    public static string NullAsDash(string? s) => string.IsNullOrEmpty(s) ? "–" : Esc(s);
    public static string NullAsDash(double? v) => LapTime(v);
    public static string NullAsDash(double? v, bool signed) => Delta(v, signed);
    public static string NullAsDash(double v, string format) => Fixed(v, format);
    public static string NullAsDash(double? v, double min, double max, string text, bool lowGood) => ShadedCell(v, min, max, text, lowGood);
    public static (string, string, string, string) Metric(string label, string value, string sub) => Kpi(label, value, sub, "");
    public static (string, string, string, string) Metric(string label, string value, string sub, string note) => Kpi(label, value, sub, note);
    public static string Metrics(string value, string label, IEnumerable<string> lines, IEnumerable<(string, string, string, string)> cards) => Hero(value, label, lines, cards);
    /// <summary>The driver's name in bold.</summary>
    public static string Bold(string? name) => "<b>" + Esc(name) + "</b>";
    public static string Fmt(double? v) => LapTime(v);
    public static string Fmt(double v, string format) => Fixed(v, format);
    public static string Fmt(double? v, int decimals) => Fixed(v, decimals);
    public static string Shade(int? rank, string text) => RankCell(rank, text);
    public static string Shade(double? v, bool signed) => Delta(v, signed);
    public static string Shade(double? v, double min, double max, string text, bool lowGood) => ShadedCell(v, min, max, text, lowGood);
    /// <summary>A wide table in a horizontally scrolling box.</summary>
    public static string Scroll(string html) => "<div class='scroll'>" + html + "</div>";

    /// <summary>Rank of each value (1 = smallest); nulls get no rank.</summary>
    public static int?[] Ranks(IReadOnlyList<double?> values) =>
        [.. values.Select(v => v is { } x ? (int?)(1 + values.Count(o => o is { } y && y < x)) : null)];

    /// <summary>The heat class of a rank: best, second/third or none.</summary>
    public static string HeatClass(int? rank) => RankClass(rank).Trim();

    // ---------- private helpers -------------------------------------------------

    private static string RankClass(int? rank) => rank switch { 1 => " sb", 2 => " r2", 3 => " r3", _ => "" };

    /// <summary>Background from green (good) through white to red (bad).</summary>
    private static string Shade(double x, double min, double max, bool lowGood)
    {
        double t = max > min ? Math.Clamp((x - min) / (max - min), 0, 1) : 0.5;
        if (!lowGood) t = 1 - t;
        // t = 0 is best: green; t = 1 worst: red.
        (int r, int g, int b) = t < 0.5
            ? Mix((212, 245, 222), (255, 255, 255), t * 2)
            : Mix((255, 255, 255), (250, 215, 215), (t - 0.5) * 2);
        return $"background:#{r:x2}{g:x2}{b:x2}";
    }

    private static (int, int, int) Mix((int R, int G, int B) a, (int R, int G, int B) b, double t) =>
        ((int)Math.Round(a.R + (b.R - a.R) * t), (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t));

    private static string Tiles(IEnumerable<(string Label, string Value, string Sub, string Note)> tiles)
    {
        var b = new StringBuilder("<div class='kpis'>");
        foreach (var (label, value, sub, note) in tiles)
        {
            b.Append("<div class='kpi'><div class='kl'>").Append(Esc(label)).Append("</div><div class='kv'>").Append(value).Append("</div>");
            if (sub.Length > 0) b.Append("<div class='ks'>").Append(sub).Append("</div>");
            if (note.Length > 0) b.Append("<div class='kn'>").Append(note).Append("</div>");
            b.Append("</div>");
        }
        return b.Append("</div>").ToString();
    }
}

namespace SessionReports;

static partial class ChartHtml
{
    /// <summary>A lap time to the thousandth (the tables' form of <see cref="FormatLapTime"/>).</summary>
    public static string FormatTime(double? seconds) => HtmlFormat.LapTime(seconds);

    /// <summary>Seconds to three places, for chart titles.</summary>
    public static string FormatSeconds(double? seconds) => HtmlFormat.LapTime(seconds);

    /// <summary>An axis label: the lap time.</summary>
    public static string FormatAxisLabel(double value) => FormatLapTime(value);

    /// <summary>Cell shade for a gap to the field best: stronger the nearer the gap comes to <paramref name="max"/>.</summary>
    public static string GapShade(double gap, double max) => HeatStyle(gap, max);

    /// <summary>Cell shade for a value's place within a range (0 = best).</summary>
    public static string Interp(double value, double range) => HeatStyle(value, range);

    /// <summary>A bar behind the cell's text, as long as the value's share of the range.</summary>
    public static string FormatBar(double value, double range)
    {
        double share = range > 0 ? Math.Clamp(value / range, 0, 1) : 0;
        return $"background:linear-gradient(90deg,#e9e2ff {FormatNumber(share * 100, "0")}%,transparent 0)";
    }
}

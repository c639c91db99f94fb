using WeldeRex.Reports;
using WeldeRex.Reports.Analysis;

namespace SessionReports;

static partial class ChartBuilder
{
    /// <summary>SVG text and coordinate formatting for the charts.</summary>
    private static class Fmt
    {
        /// <summary>A coordinate or size, at most two decimals.</summary>
        public static string Coord(double v) => Formatting.FormatCompact(v);

        /// <summary>A lap time as the tables show it.</summary>
        public static string LapTime(double? v) => HtmlFormat.LapTime(v);

        public static string Esc(string? s) => HtmlFormat.Esc(s);

        public static string Fixed(double? v, int decimals) => HtmlFormat.Fixed(v, decimals);

        public static string Fixed(double v, string format) => HtmlFormat.Fixed(v, format);

        /// <summary>A driver's name as the feed spells it, underscores as spaces.</summary>
        public static string DriverName(string name) => SessionData.Name(name);
    }
}

using WeldeRex.Reports;
using WeldeRex.Reports.Analysis;

namespace SessionReports;

static partial class ChartBuilder
{
    /// <summary>SVG text and coordinate formatting for the charts.</summary>
    private static class Fmt
    {
        /// <summary>A coordinate or size, at most two decimals.</summary>
        public static string A(double v) => Formatting.FormatCompact(v);

        /// <summary>A lap time as the tables show it.</summary>
        public static string A(double? v) => HtmlFormat.A(v);

        public static string A(string? s) => HtmlFormat.A(s);

        public static string A(double? v, int decimals) => HtmlFormat.A(v, decimals);

        public static string A(double v, string format) => HtmlFormat.A(v, format);

        /// <summary>A driver's name as the feed spells it, underscores as spaces.</summary>
        public static string b(string name) => SessionData.Name(name);
    }
}

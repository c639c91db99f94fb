using System.Net;
using WeldeRex.Reports.Templates;

namespace SessionReports;

/// Per-thread capture of the tables, charts and images a report section renders.
internal static partial class CaptureContext
{
    /// <summary>
    /// Each thread holds its own section, so captures on different threads never mix.
    /// </summary>
    [ThreadStatic]
    private static CapturedSection? ambient;

    /// The section currently being captured, or null for a call outside any
    /// capture, which then records nothing.
    public static CapturedSection? Current => ambient;

    /// Installs a fresh section, returning a scope that restores the prior one.
    public static CaptureScope BeginCapture(string title)
    {
        // Captures nest: the outer section is kept and restored when the returned scope is
        // disposed, so scopes must be disposed in reverse order of creation.
        var outer = ambient;
        ambient = new CapturedSection(title);
        return new CaptureScope(outer);
    }

    /// Records a table in captured document order.
    public static void AddTable(
        IReadOnlyList<string> headers,
        IEnumerable<ReportRow> rows,
        string? title = null)
    {
        // The section is read once, and a call outside any capture records nothing, not even the
        // rows.
        var current = ambient;
        if (current == null)
        {
            return;
        }

        var captured = new List<CapturedRow>();
        foreach (var row in rows)
        {
            // A row counts as a team row when its class text contains "team", matched
            // case-sensitively.
            captured.Add(new CapturedRow(row.Car, row.Cls.Contains("team", StringComparison.Ordinal),
                [.. row.Cells.Select(ToCapturedCell)]));
        }

        // An explicit title beats one set by SetNextTitle, and either way the pending title is
        // cleared so it applies to one table only.
        current.Tables.Add(new CapturedTable(title ?? current.NextTitle,
            [.. headers.Select(CleanText)], captured));
        current.NextTitle = null;
    }

    /// Names the next table.
    public static void SetNextTitle(string title) => ambient?.NextTitle = title;

    /// Records a rendered chart.
    public static void AddChart(CapturedChart chart) => ambient?.Charts.Add(chart);

    /// Records a rendered image.
    public static void AddImage(string src, string alt, double width, double height) =>
        ambient?.Images.Add(new CapturedImage(src, alt, width, height));

    /// Strips tags, decodes entities and collapses whitespace.
    public static string CleanText(string? value) =>
        string.Join(' ', WebUtility.HtmlDecode(HtmlTag.Replace(value ?? "", " "))
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// Restores the previously captured section on disposal.
    public readonly struct CaptureScope(CapturedSection? outer) : IDisposable
    {
        /// <summary>
        /// Restores the outer section, or null for the outermost scope.
        /// </summary>
        public void Dispose() => ambient = outer;
    }
}

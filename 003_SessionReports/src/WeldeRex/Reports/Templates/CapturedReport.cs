namespace WeldeRex.Reports.Templates;

/// <summary>One table, typed as the renderer received it.</summary>
public sealed record CapturedTable(string? Title,
                                   IReadOnlyList<string> Head,
                                   IReadOnlyList<CapturedRow> Rows);

/// <summary>One chart series, typed as the renderer received it.</summary>
public sealed record CapturedSeries(string Name,
                                    string Colour,
                                    bool Team,
                                    IReadOnlyList<(double X, double? Y)> Points);

/// <summary>One chart, typed as the renderer received it.</summary>
public sealed record CapturedChart(string Title,
                                   string XLabel,
                                   string YLabel,
                                   bool ReverseY,
                                   bool YIsLapTime,
                                   IReadOnlyList<CapturedSeries> Series,
                                   IReadOnlyList<(double From, double To)> Shade,
                                   IReadOnlyList<(double X, string Label)> Lines);

/// <summary>
/// Prepared SVG artwork, typed as the renderer received it.
/// </summary>
public sealed record CapturedImage(string? Title, string Svg, double Width, double Height);

/// <summary>Everything one SECTION emitted, in emission order.</summary>
public sealed class CapturedSection
{
    /// <summary>
    /// Code is fixed at construction and never changes afterwards.
    /// </summary>
    public CapturedSection(string code) { Code = code; }

    public string Code { get; }

    /// <summary>
    /// Each list keeps its own emission order, so a table and a chart can be placed relative to one
    /// another only within their own kind, not across the three lists.
    /// </summary>
    public List<CapturedTable> Tables { get; } = new();
    public List<CapturedChart> Charts { get; } = new();
    public List<CapturedImage> Images { get; } = new();

    /// <summary>
    /// Title waiting to be attached to whichever table, chart or image this section captures next;
    /// it is internal, so only code in this assembly can set or read it.
    /// </summary>
    internal string? NextTitle { get; set; }
}

namespace WeldeRex.Reports.Templates;

/// The structural part of a report template, held as plain data.
public sealed record ReportTemplateLayout
{
    /// Column order, as column keys.
    public IReadOnlyList<string> Order { get; init; } = [];

    /// Columns to leave out entirely.
    public IReadOnlyList<string> Hidden { get; init; } = [];

    /// Classifications that get no explanation.
    public IReadOnlyList<string> NoExplain { get; init; } = [];

    /// Sections to include, in order.
    public IReadOnlyList<string> Shown { get; init; } = [];
}

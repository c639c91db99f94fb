namespace WeldeRex.Reports.Templates;

/// One captured table cell: its cleaned text, parsed value, kind, estimate marker and fill.
public sealed record CapturedCell(string Text, double? Value, CellKind Kind, bool Estimated, string? Fill);

namespace WeldeRex.Reports.Templates;

/// One captured table row.
public sealed record CapturedRow(string Car, bool Team, IReadOnlyList<CapturedCell> Cells);

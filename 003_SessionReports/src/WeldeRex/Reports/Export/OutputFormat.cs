/*
 * Models a spreadsheet export: tables pair typed columns with rows of cells, and a result reports
 * the folder, written files and any error. Cells hold text or a number; their factories turn
 * missing or unusable input into the empty cell, and values are formatted by column kind.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Xml;

namespace WeldeRex.Reports.Export;

/// <summary>Column of an <see cref="ExportTable"/>.</summary>
public sealed record ExportColumn(string Header, ExportKind Kind = ExportKind.Text);

/// <summary>Single-cell value of an <see cref="ExportTable"/>.</summary>
public readonly record struct ExportCell(string? Text, double? Number, bool Estimated = false)
{
    public static readonly ExportCell Empty = new(null, null);

    public bool IsEmpty => Text == null && !Number.HasValue;

    public static ExportCell FromText(string? text) => string.IsNullOrEmpty(text) ? Empty : new ExportCell(text, null);

    /// <summary>
    /// NaN and infinities become Empty, so a stored number is always finite.
    /// </summary>
    public static ExportCell FromNumber(double? value) => value is double number && !double.IsNaN(number) && !double.IsInfinity(number)
        ? new ExportCell(null, number)
        : Empty;

    /// <summary>
    /// Zero or negative durations count as missing; 12.3456 is stored as 12.346.
    /// </summary>
    public static ExportCell FromSeconds(double? seconds, bool estimated = false) => seconds is double number && number > 0d && !double.IsNaN(number) && !double.IsInfinity(number)
        ? new ExportCell(null, Math.Round(number, 3, MidpointRounding.AwayFromZero), estimated)
        : Empty;

    public static ExportCell Yes(bool value) => value ? new ExportCell("yes", null) : Empty;

    /// <summary>
    /// Text wins over Number. Seconds shows three fixed decimals (12.5 → "12.500"), other non-lap
    /// kinds trim to at most three ("12.5"), and an empty cell shows "".
    /// </summary>
    public string Display(ExportKind kind) => Text ?? (Number is double value
        ? kind == ExportKind.Seconds ? value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
        : kind == ExportKind.LapTime ? Formatting.Lap(value)
        : value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
        : "");
}

/// <summary>Columnar spreadsheet document.</summary>
public sealed record ExportTable(string File, string Sheet, IReadOnlyList<ExportColumn> Columns, IReadOnlyList<ExportCell[]> Rows);

/// <summary>Export result.</summary>
public sealed record ExportResult
{
    public string Folder { get; init; } = "";
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
    public string? Error { get; init; }
}

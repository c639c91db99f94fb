/*
 * Holds one report's metadata as an immutable record: file and PDF paths, meeting, session,
 * creation time, optional weekend counterparts, display fields, status and any PDF error.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text.Json;

namespace WeldeRex.Server.Timing;

public sealed record ReportEntry
{
    /// <summary>
    /// Unset text properties default to empty strings, not null.
    /// </summary>
    public string Path { get; init; } = "";
    public string Meeting { get; init; } = "";
    public string Session { get; init; } = "";
    public DateTime GeneratedUtc { get; init; }
    public string PdfPath { get; init; } = "";
    public string? Category { get; init; }
    public string? WeekendPath { get; init; }
    public string? WeekendPdfPath { get; init; }
    public DateTime? WeekendGeneratedUtc { get; init; }
    public string Kind { get; init; } = "";
    public string Label { get; init; } = "";
    public string Order { get; init; } = "";
    /// <summary>
    /// Defaults to "ready" when an initializer omits it.
    /// </summary>
    public string Status { get; init; } = "ready";
    public string Updated { get; init; } = "";
    public string? PdfError { get; init; }
}

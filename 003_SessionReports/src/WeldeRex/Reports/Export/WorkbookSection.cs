using WeldeRex.Contracts.State;
using WeldeRex.Reports.Templates;

namespace WeldeRex.Reports.Export;

/// <summary>One physical slide of section content exported as a workbook sheet.</summary>
public sealed record WorkbookSection(string Code, string Title, string Explain, string Sub, string Reading,
    IReadOnlyList<string> Lines, CapturedSection Content);

/// <summary>Pure export specification consumed by <see cref="XlsxEngine"/>.</summary>
public sealed record WorkbookSpec
{
    public string Title { get; init; } = "";
    public string Template { get; init; } = "";
    public IReadOnlyList<WorkbookSection> Sections { get; init; } = [];
    /// <summary>
    /// Defaults to empty collections and strings, so a spec built with no properties set still has
    /// no null lists.
    /// </summary>
    public IReadOnlyList<string> Hidden { get; init; } = [];
    public SessionSnapshot? Snapshot { get; init; }
    public string Status { get; init; } = "";
    public DateTime GeneratedUtc { get; init; } = DateTime.UtcNow;
    public string? Css { get; init; }

    /// <summary>Renders the SVG-backed worksheets.</summary>
    public Func<IReadOnlyList<SvgPicture>, IReadOnlyList<byte[]>>? Pictures { get; init; }
}

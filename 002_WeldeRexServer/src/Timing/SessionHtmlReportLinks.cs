using WeldeRex.Contracts.State;
using WeldeRex.Reports;

namespace WeldeRex.Server.Timing;

/// <summary>One report link on the web results page: a button target plus the button label.</summary>
public sealed record ReportLink(string Url, string Label, bool Available);

/// <summary>
/// The session report's web link: this provider (every format, Order 0) offers the per-session report.html whenever one
/// is on disk.
/// </summary>
public sealed class SessionHtmlReportLinks(ReportService reports) : IReportLinkProvider
{
    public int Order => 0;

    public ReportLink? Session(SessionSnapshot snapshot)
    {
        (string category, string folder) = SessionReportWriter.FolderNames(snapshot);
        // No link unless report.html exists for this session's folder.
        if (reports.ResolveFile(category + "/" + folder + "/report.html") == null)
            return null;
        // Category and folder are escaped separately so the slashes between them stay path
        // separators.
        return new($"/reports/{Uri.EscapeDataString(category)}/{Uri.EscapeDataString(folder)}/report.html",
            "Open full report", true);
    }

    /// <summary>
    /// This provider offers no weekend link.
    /// </summary>
    public ReportLink? Weekend(SessionSnapshot snapshot) => null;
}

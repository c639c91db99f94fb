/*
 * Report state strings: writing, ready, or pdf_failed when the PDF step fails.
 */
namespace WeldeRex.Server.Timing;

public static class ReportStatus
{
    public const string Writing = "writing";
    public const string Ready = "ready";
    public const string PdfFailed = "pdf_failed";
}

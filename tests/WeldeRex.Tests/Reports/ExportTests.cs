/*
 * Checks the report outputs beyond HTML: printing sessions and weekends to PDF, the xlsx workbook
 * export and its refusal where exports are off, the weekend page and chart pictures. Tests marked
 * BrowserFact need a browser that EdgePdf can find. PdfText adds a text check only where pdftotext
 * is present. Sessions come from the JSON snapshots and library helpers of ReportBuildTests, with
 * each test in a fresh meeting folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using WeldeRex.Reports;
using WeldeRex.Reports.Export;

namespace WeldeRex.Tests.Reports;

/// <summary>A test that needs Edge or Chromium to print; skipped where neither is installed.</summary>
public sealed class BrowserFactAttribute : FactAttribute
{
    public BrowserFactAttribute()
    {
        // Setting Skip in the constructor makes xUnit report the test as skipped rather than run
        // it.
        if (EdgePdf.Find() is null) Skip = "no Edge or Chromium installed (CI installs chromium)";
    }
}

public class ExportTests
{
    private static string? PdfText(string pdf)
    {
        // Without pdftotext, the caller skips the text check instead of failing.
        if (!File.Exists("/usr/bin/pdftotext")) return null;
        // The output name "-" makes pdftotext write its text to standard output. That output is
        // read in full before waiting, so a full pipe cannot stall the child process.
        using var p = Process.Start(new ProcessStartInfo("/usr/bin/pdftotext", [pdf, "-"]) { RedirectStandardOutput = true })!;
        string text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }

    [BrowserFact]
    public void SessionAndWeekendPrintToPdf()
    {
        string meeting = ReportBuildTests.NewMeeting();
        ReportLibrary library = ReportBuildTests.Library();
        SessionJsonResult json = library.WriteSession(ReportBuildTests.Snapshot("race.json"), meeting);

        ReportBuildResult result = library.Build(meeting, json.Key, print: true);

        Assert.Null(result.SessionPdfError);
        Assert.NotNull(result.SessionPdf);
        byte[] pdf = File.ReadAllBytes(result.SessionPdf!);
        // A PDF file starts with the %PDF header.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        if (PdfText(result.SessionPdf!) is { } text) Assert.Contains("Ann Alpha", text);
        Assert.Null(result.WeekendPdfError);
        Assert.True(File.Exists(result.WeekendPdf));
    }

    [Fact]
    public void WorkbookIsAZipWithTheReportSheetsAndTheRawLaps()
    {
        string meeting = ReportBuildTests.NewMeeting();
        // Passing exports: true turns on the workbook export for this library.
        ReportLibrary library = ReportBuildTests.Library(exports: true);
        SessionJsonResult json = library.WriteSession(ReportBuildTests.Snapshot("qualifying.json"), meeting);
        StoredReport report = ReportLibrary.FindReport(meeting, json.Key)!;

        ExportResult result = library.ExportWorkbook(report);

        Assert.Null(result.Error);
        string xlsx = Assert.Single(result.Files);
        using ZipArchive zip = ZipFile.OpenRead(xlsx);
        // An xlsx file is a zip archive. Sheet names sit as name attributes in xl/workbook.xml,
        // and cell text sits in xl/sharedStrings.xml.
        string book = new StreamReader(zip.GetEntry("xl/workbook.xml")!.Open()).ReadToEnd();
        foreach (string tab in SessionWorkbook.LastTabs) Assert.Contains($"name=\"{tab}\"", book);
        Assert.Contains("name=\"Classification\"", book);
        string strings = new StreamReader(zip.GetEntry("xl/sharedStrings.xml")!.Open()).ReadToEnd();
        Assert.Contains("C. Charlie", strings);
    }

    [Fact]
    public void ExportIsRefusedWhereTheEditionHasNoExports()
    {
        string meeting = ReportBuildTests.NewMeeting();
        ReportLibrary library = ReportBuildTests.Library(exports: false);
        SessionJsonResult json = library.WriteSession(ReportBuildTests.Snapshot("qualifying.json"), meeting);

        ExportResult result = library.ExportWorkbook(ReportLibrary.FindReport(meeting, json.Key)!);

        // With exports off, the call returns the edition message as its error and writes no file.
        Assert.Equal(ReportLibrary.ExcelEditionMessage, result.Error);
        Assert.Empty(result.Files);
    }

    [Fact]
    public void WeekendReportNamesEverySessionOfTheCategory()
    {
        string meeting = ReportBuildTests.NewMeeting();
        ReportLibrary library = ReportBuildTests.Library();
        SessionJsonResult q = library.WriteSession(ReportBuildTests.Snapshot("qualifying.json"), meeting);
        SessionJsonResult r = library.WriteSession(ReportBuildTests.Snapshot("race.json"), meeting);
        // The qualifying report is built first, and the weekend page built with the race must
        // still name it.
        library.Build(meeting, q.Key, print: false);

        ReportBuildResult result = library.Build(meeting, r.Key, print: false);

        Assert.NotNull(result.WeekendHtml);
        // The weekend page's path is fixed by the meeting folder and the category name.
        Assert.Equal(result.WeekendHtml, ReportLibrary.WeekendReportPath(meeting, "Test Cup"));
        string html = File.ReadAllText(result.WeekendHtml!);
        Assert.Contains("Qualifying", html);
        Assert.Contains("Race 1", html);
    }

    [BrowserFact]
    public void ChartPicturesRenderToPng()
    {
        var svg = new SvgPicture("<svg viewBox='0 0 40 20'><rect width='40' height='20' fill='#c00'/></svg>", 40, 20);
        // Render returns one result per picture, in order, and the chart's result is non-null when
        // it rendered.
        byte[]? png = XlsxPictures.Render([svg], "", limit: TimeSpan.FromSeconds(30))[0];
        Assert.NotNull(png);
    }

    [Fact]
    public void PrintReportsAnUnwritablePdfPathInsteadOfThrowing()
    {
        string dir = ReportBuildTests.NewMeeting();
        string page = Path.Combine(dir, "page.html"), file = Path.Combine(dir, "file");
        Directory.CreateDirectory(dir);
        File.WriteAllText(page, "<html><body>page</body></html>");
        File.WriteAllText(file, "");
        string pdf = Path.Combine(file, "out.pdf"); // its folder can't be made: a file stands there
        // Print returns the failure as an error string rather than throwing, and leaves no PDF
        // behind.
        string? error = new EdgePdf().Print(page, pdf);
        Assert.NotNull(error);
        Assert.False(File.Exists(pdf));
    }
}

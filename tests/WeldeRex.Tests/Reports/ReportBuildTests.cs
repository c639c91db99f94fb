/*
 * Builds session reports from JSON snapshots and reads the HTML back. Snapshot loads a test
 * snapshot with the contracts' JSON options, and NewMeeting names a fresh temp meeting folder.
 * Library makes a ReportLibrary, by default with no assets, an empty category catalog and an
 * EdgePdf printer; NoPrint replaces that printer so most builds start no browser. A test writes
 * the session JSON into the meeting and builds from its key. It then cuts one section out of the
 * page and checks car order, best laps and gaps.
 */
using System.Text.Json;
using WeldeRex.Contracts;
using WeldeRex.Contracts.State;
using WeldeRex.Reports;
using WeldeRex.Reports.Analysis;

namespace WeldeRex.Tests.Reports;

public class ReportBuildTests
{
    internal static SessionSnapshot Snapshot(string name) =>
        JsonSerializer.Deserialize<SessionSnapshot>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "reports", name)), ContractInfo.Json)!;

    /// <summary>
    /// Only a path is made here; the folder is not created. Each call gives a new path, so tests do
    /// not share output.
    /// </summary>
    internal static string NewMeeting() => Path.Combine(Path.GetTempPath(), "wrx-reports-" + Guid.NewGuid().ToString("N"));

    internal static ReportLibrary Library(EdgePdf? pdf = null, bool exports = false, CategoryCatalog? catalog = null) =>
        new(ReportAssets.None, catalog ?? CategoryCatalog.Empty, pdf ?? new EdgePdf(), exports: exports);

    /// <summary>A printer that prints nothing, so the tests that do not print never start a browser.</summary>
    internal sealed class NoPrint : EdgePdf
    {
        /// <summary>
        /// Returns an error text without printing. The bulk test checks that this text reaches
        /// SessionPdfError, which shows bulk builds go through the library's own printer.
        /// </summary>
        public override string? Print(string htmlPath, string pdfPath) => "not printed";
    }

    [Fact]
    public void BulkBuildPrintsThroughTheLibrarysOwnPrinter()
    {
        string meeting = NewMeeting();
        ReportLibrary library = Library(new NoPrint());
        SessionJsonResult json = library.WriteSession(Snapshot("race.json"), meeting);
        ReportBuildResult result = library.Build(meeting, json.Key, print: true, bulk: true);
        Assert.Equal("not printed", result.SessionPdfError);
    }

    private static string Section(string html, string start)
    {
        // The section runs from the given marker to the next closing section tag, and a missing
        // marker fails the test with its name.
        int at = html.IndexOf(start, StringComparison.Ordinal);
        Assert.True(at >= 0, "no " + start);
        int end = html.IndexOf("</section>", at, StringComparison.Ordinal);
        return html[at..end];
    }

    // Race and practice take the section report (timing data from Natsoft), qualifying the template report.
    [Theory]
    [InlineData("race.json", "id='p2'", "7,12,33", "1:29.500,1:30.000,1:31.000", "+1.500,+33.500")]
    [InlineData("qualifying.json", "id='A3'", "33,12,7", "1:29.2,1:29.4,1:29.8", "0.200,0.600")]
    [InlineData("practice.json", "id='p2'", "12,7,33", "1:30.500,1:30.700,1:31.100", "+0.200,+0.600")]
    [InlineData("race.json", "id='A3'", "7,12,33", "1:29.5,1:30.0,1:31.0", "1.500,33.500", "Natsoft")]
    [InlineData("race.json", "id='p2'", "7,12,33", "1:29.500,1:30.000,1:31.000", "+1.500,+33.500", null, "per_race")]
    public void SessionReportListsCarsInFinishingOrderWithBestLapsAndGaps(string file, string classification, string order, string bests, string gaps, string? timingBy = null, string? mode = null)
    {
        string meeting = NewMeeting();
        // A category raced per race (the championship format) takes the championship race analysis.
        CategoryCatalog? catalog = mode is null ? null : CategoryCatalog.Parse($"{{\"categories\":{{\"TC\":{{\"category\":\"Test Cup\",\"mode\":\"{mode}\"}}}}}}");
        ReportLibrary library = Library(new NoPrint(), catalog: catalog);
        SessionSnapshot snapshot = Snapshot(file);
        // A session not timed "from" the feed takes its template report.
        if (timingBy is not null) snapshot = snapshot with { Session = snapshot.Session with { Meeting = snapshot.Session.Meeting with { TimingBy = timingBy } } };
        SessionJsonResult json = library.WriteSession(snapshot, meeting);
        ReportBuildResult result = library.Build(meeting, json.Key);

        Assert.True(File.Exists(json.Json), "session JSON");
        Assert.NotNull(result.SessionHtml);
        string table = Section(File.ReadAllText(result.SessionHtml!), classification);
        // This is each car's offset within the section, and rising offsets mean the rows appear in
        // the given order.
        int[] rows = [.. order.Split(',').Select(n => table.IndexOf($"data-car='{n}'", StringComparison.Ordinal))];
        Assert.All(rows, i => Assert.True(i >= 0));
        Assert.Equal(rows.Order(), rows);
        // Each car's best lap sits in its own row, and each car behind the first has its gap there.
        string Row(int i) => table[rows[i]..(i + 1 < rows.Length ? rows[i + 1] : table.Length)];
        // The gaps list has one entry per car behind the leader, so row i is checked against gap i
        // - 1. For example, in race.json car 12's row holds 1:30.000 and +1.500.
        string[] best = bests.Split(','), gap = gaps.Split(',');
        for (int i = 0; i < rows.Length; i++)
        {
            Assert.Contains(best[i], Row(i));
            if (i > 0) Assert.Contains(gap[i - 1], Row(i));
        }
        // The build also leaves a run log in the meeting folder.
        Assert.True(File.Exists(ReportLibrary.RunLogPath(meeting)));
    }

    [Fact]
    public void BestLapTimelineLabelsItsAxisInLapTimes()
    {
        string meeting = NewMeeting();
        ReportLibrary library = Library(new NoPrint());
        SessionJsonResult json = library.WriteSession(Snapshot("qualifying.json"), meeting);
        // C2 is the best-lap timeline chart on the qualifying page.
        string chart = Section(File.ReadAllText(library.Build(meeting, json.Key).SessionHtml!), "id='C2'");
        // Axis labels read as lap times such as 1:29.0, not as clock times starting 00:01:.
        Assert.Contains("class='ax'>1:29.0</text>", chart);
        Assert.DoesNotContain("class='ax'>00:01:", chart);
    }

    [Fact]
    public void LegacyWriterWritesSessionJsonAndReport()
    {
        // The older writer writes the JSON and the report in one call, given a fixed time.
        SessionReportResult r = new SessionReportWriter().Write(Snapshot("race.json"), NewMeeting(), new DateTime(2026, 5, 9, 5, 0, 0, DateTimeKind.Utc));

        Assert.Null(r.HtmlError);
        Assert.True(SessionReportWriter.FileHoldsLaps(r.SessionJsonPath));
        string html = File.ReadAllText(r.ReportHtmlPath!);
        // These are the offsets of each car's cell, which must rise in the order 7, 12, 33.
        int[] at = [.. new[] { "7", "12", "33" }.Select(n => html.IndexOf($"<td class=\"l car\">{n}</td>", StringComparison.Ordinal))];
        Assert.True(at[0] >= 0 && at[0] < at[1] && at[1] < at[2], string.Join(",", at));
        // Car 33's gap of +33.500 appears after its cell.
        Assert.Contains("+33.500", html[at[2]..]);
        Assert.Contains("1:29.500", html);
    }

    [Fact]
    public void SessionWithoutLapsBuildsNoReport()
    {
        string meeting = NewMeeting();
        ReportLibrary library = Library(new NoPrint());
        // The practice snapshot with no cars, field or counters has no laps. The build therefore
        // writes the JSON but no HTML, and logs why.
        SessionSnapshot empty = Snapshot("practice.json") with { Cars = new Dictionary<string, CarView>(), Field = [], Counters = new() };
        SessionJsonResult json = library.WriteSession(empty, meeting);
        ReportBuildResult result = library.Build(meeting, json.Key);
        Assert.Null(result.SessionHtml);
        Assert.Contains(result.Log, l => l.Contains("no laps", StringComparison.Ordinal));
    }
}

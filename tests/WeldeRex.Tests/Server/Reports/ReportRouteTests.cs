/*
 * Starts one Sim-edition server for the test class, copies the iRacing race capture into its data
 * folder, marks car 12 as a team car, replays the capture at speed 0 and waits for the single
 * session report it writes. The tests then fetch that report's HTML, weekend and PDF files,
 * rebuild it with changed options, and send bad requests to the report write routes. ReadyAsync
 * polls the report list until one entry is written, and after a rebuild it is given the first
 * report's time so it waits for a newer entry.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using WeldeRex.Reports;
using static WeldeRex.Tests.Server.ServerProcess;

namespace WeldeRex.Tests.Server.Reports;

/// <summary>A Sim server that has replayed an iRacing race to its end, with car 12 as the team's car.</summary>
public sealed class ReplayedSimServer : IAsyncLifetime
{
    public ServerProcess Server { get; private set; } = null!;
    /// <summary>
    /// The report list entry ReadyAsync returned, whose path, kind, weekend_path, pdf_path and
    /// generated_utc the tests read.
    /// </summary>
    public JsonNode Entry { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Server = await ServerProcess.StartAsync("--edition", "sim");
        // The replay route below names this copy as data/race.ircap.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "iracing", "race.ircap"), Path.Combine(Server.DataRoot, "race.ircap"));
        (await Server.Http.PutAsync("api/settings", Json("""{"team_cars":["12"]}"""))).EnsureSuccessStatusCode();
        (await Server.Http.PostAsync("api/source/replay", Json("""{"file":"data/race.ircap","speed":0}"""))).EnsureSuccessStatusCode();
        // With no time given, any single report in a finished state ends the wait.
        Entry = await ReportRouteTests.ReadyAsync(Server.Http, null);
    }

    /// <summary>
    /// Dispose stops the server process and deletes its data folder.
    /// </summary>
    public Task DisposeAsync() { Server.Dispose(); return Task.CompletedTask; }
}

public class ReportRouteTests(ReplayedSimServer sim) : IClassFixture<ReplayedSimServer>
{
    private HttpClient Http => sim.Server.Http;

    [Fact]
    public async Task FinalizedReplay_ListsItsReport_WhoseFilesAreServed()
    {
        var path = (string)sim.Entry["path"]!;
        using var html = await Http.GetAsync("reports/" + path);

        Assert.Equal("R", (string?)sim.Entry["kind"]);
        Assert.Equal(HttpStatusCode.OK, html.StatusCode);
        Assert.Equal("text/html", html.Content.Headers.ContentType?.MediaType);
        Assert.Contains("Test Stock Car Race", await html.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await Http.GetAsync("reports/" + (string)sim.Entry["weekend_path"]!)).StatusCode);
        var link = JsonNode.Parse(await Http.GetStringAsync("api/reports/link"))!;
        // The link is /reports/ plus each path segment escaped on its own, so slashes survive; a
        // segment "a b" becomes "a%20b".
        Assert.Equal("/reports/" + string.Join('/', path.Split('/').Select(Uri.EscapeDataString)), (string?)link["session"]!["url"]);
        // Returning here passes the test without the PDF checks.
        if (EdgePdf.Find() is null) return; // PDF printing needs Chromium or Edge (CI installs chromium)
        using var pdf = await Http.GetAsync("reports/" + (string)sim.Entry["pdf_path"]!);
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
        // The first four bytes, read as ASCII, must be the PDF file header.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(await pdf.Content.ReadAsByteArrayAsync())[..4]);
    }

    [Fact]
    public async Task Rebuild_RedrawsTheReport_WithTheOptionsSavedSince()
    {
        var path = (string)sim.Entry["path"]!;
        // With default options the report carries the team highlight attribute; turning
        // pdf_team_highlight off and rebuilding must remove it and keep the same path.
        Assert.Contains("data-print-team='1'", await Http.GetStringAsync("reports/" + path));

        using var put = await Http.PutAsync("api/reports/options", Json("""{"pdf_team_highlight":false}"""));
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        using var rebuild = await Http.PostAsync("api/reports/rebuild", Json($$"""{"path":"{{path}}"}"""));
        Assert.Equal(HttpStatusCode.OK, rebuild.StatusCode);
        // Passing the first report's generated time makes ReadyAsync wait for a strictly newer
        // entry instead of returning the old one at once.
        var entry = await ReadyAsync(Http, (DateTime)sim.Entry["generated_utc"]!);

        Assert.Equal(path, (string?)entry["path"]);
        Assert.DoesNotContain("data-print-team", await Http.GetStringAsync("reports/" + path));
        Assert.False((bool)JsonNode.Parse(await Http.GetStringAsync("api/reports/options"))!["pdf_team_highlight"]!);
    }

    /// <summary>
    /// A path climbing out with .. gives 404, a body without path gives 400, workbook export is
    /// forbidden on this edition, a path with .. inside is not a report file, and a non-boolean
    /// option gives 400; each error text must match exactly.
    /// </summary>
    [Theory]
    [InlineData("POST", "api/reports/rebuild", """{"path":"../x/report.html"}""", HttpStatusCode.NotFound, "no such session report")]
    [InlineData("POST", "api/reports/rebuild", """{"weekend":true}""", HttpStatusCode.BadRequest, "path (a report.html under data/) is needed")]
    [InlineData("POST", "api/reports/export-xlsx", """{"path":"a/b/report.html"}""", HttpStatusCode.Forbidden, "edition")]
    [InlineData("POST", "api/reports/open", """{"path":"a/../b/report.html"}""", HttpStatusCode.NotFound, "not a report file")]
    [InlineData("PUT", "api/reports/options", """{"pdf_team_highlight":"no"}""", HttpStatusCode.BadRequest, "pdf_team_highlight must be true or false")]
    public async Task ReportWrites_RefuseWhatTheyCannotDo(string method, string route, string body, HttpStatusCode status, string error)
    {
        // A request message is built so the HTTP method can change from row to row.
        using var request = new HttpRequestMessage(new HttpMethod(method), route) { Content = Json(body) };
        using var response = await Http.SendAsync(request);
        var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

        Assert.Equal(status, response.StatusCode);
        Assert.Equal(error, (string?)answer["error"]);
    }

    [Fact]
    public async Task ReportFiles_OutsideTheReportsFolderOrOfAnotherType_AreNotServed()
    {
        // An encoded %2F climb out of the reports folder and a capture file that does sit in the
        // data folder both give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("reports/..%2Fsettings.json")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("reports/race.ircap")).StatusCode);
    }

    /// <summary>Waits for the one listed report to be written (and newer than <paramref name="after"/>).</summary>
    internal static async Task<JsonNode> ReadyAsync(HttpClient http, DateTime? after)
    {
        // Up to 600 tries at 100 ms apart, about 60 s plus the time of the requests themselves.
        for (var i = 0; i < 600; i++)
        {
            var list = JsonNode.Parse(await http.GetStringAsync("api/reports"))!.AsArray();
            // Exactly one entry must be listed; pdf_failed is accepted as well as ready, so the
            // wait also ends where no PDF could be printed.
            if (list.Count == 1 && (string?)list[0]!["status"] is "ready" or "pdf_failed" && (after is null || (DateTime)list[0]!["generated_utc"]! > after))
                return list[0]!;
            await Task.Delay(100);
        }
        throw new TimeoutException("no report was written");
    }
}

using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using WeldeRex.Server.Api;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Outputs;
using WeldeRex.Server.Settings;
using WeldeRex.Server.Timing;
using WeldeRex.Tests.Reports;

namespace WeldeRex.Tests.Server.Reports;

/// <summary>
/// The Motorsport report jobs, which sit behind the licence gate over HTTP (see ReportRouteTests),
/// run through the server's own services as the program wires them.
/// </summary>
public class ReportJobTests : IDisposable
{
    private readonly string dir = ServerProcess.TempDir();

    public void Dispose()
    {
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    private ServerPaths Paths() => new(dir, Path.Combine(dir, "data"), Path.Combine(dir, "web"),
        tracksDir: Path.Combine(dir, "tracks"), categoriesDir: Path.Combine(dir, "categories"), edition: Edition.Motorsport);

    [Fact]
    public async Task ExportWorkbook_OfAFinishedSession_WritesAnXlsxBesideItsReport()
    {
        var paths = Paths();
        var settings = new SettingsStore(paths.SettingsFile, paths.Edition, false);
        await using var reports = new ReportService(paths, NullLogger<ReportService>.Instance, null, settings, new ReportBuildTests.NoPrint());
        reports.Enqueue(ReportBuildTests.Snapshot("race.json"));
        await reports.WhenIdleAsync();
        var entry = Assert.Single(reports.All);

        var (result, name) = reports.ExportWorkbook(entry.Path)!.Value;

        Assert.Null(result.Error);
        Assert.EndsWith(".xlsx", name);
        using var workbook = ZipFile.OpenRead(reports.ResolveFile(name)!);
        Assert.NotNull(workbook.GetEntry("xl/workbook.xml"));
        Assert.Null(reports.ExportWorkbook("../" + entry.Path));
    }

    [Fact]
    public async Task WeekendBuild_OverAFolderOfTwoRaces_WritesBothReportsAndTheirWeekendReport()
    {
        var paths = Paths();
        var weekend = Path.Combine(paths.DataRoot, "weekend");
        Directory.CreateDirectory(weekend);
        var race1 = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "natsoft", "20260314-035950_GTS_R1.nrs"));
        // The recording's event as a race by its full type name, then again as race 2 of the meeting.
        File.WriteAllBytes(Path.Combine(weekend, "20260314-035950_GTS_R1.nrs"), Reframed(race1, x => x.Replace("Type=\"R\"", "Type=\"Race\"")));
        File.WriteAllBytes(Path.Combine(weekend, "20260314-055950_GTS_R2.nrs"), Reframed(race1, x => x.Replace("Type=\"R\"", "Type=\"Race\"")
            .Replace("\"R1\"", "\"R2\"").Replace("Race 1", "Race 2").Replace("ScheduledStart=\"14:00\"", "ScheduledStart=\"16:00\"")));
        // The category catalogue names series GTS, so both races share one weekend report.
        Directory.CreateDirectory(Path.Combine(dir, "report-templates"));
        File.WriteAllText(Path.Combine(dir, "report-templates", "categories.json"), """{"categories":{"GTS":{"category":"GT Sprint"}}}""");
        var settings = new SettingsStore(paths.SettingsFile, paths.Edition, false);
        await using var reports = new ReportService(paths, NullLogger<ReportService>.Instance, null, settings, new ReportBuildTests.NoPrint());
        var files = new FilesCatalog(paths, settings);
        await using var catalog = new RecordingCatalog(paths, files, reports, NullLogger<RecordingCatalog>.Instance);
        await using var builder = new WeekendReportBuilder(paths, settings, reports, files, catalog, NullLogger<WeekendReportBuilder>.Instance);

        Assert.Contains(await builder.FoldersAsync(), f => f.Folders.SequenceEqual(["data/weekend"]) && f.Files == 2);
        Assert.Null(await builder.StartAsync(["data/weekend"]));
        await builder.Completion.WaitAsync(TimeSpan.FromSeconds(60));

        var status = builder.Status();
        Assert.Equal("done", status.State);
        Assert.All(status.Sessions, s => Assert.Equal("done", s.State));
        var built = Assert.Single(status.Weekends);
        Assert.Equal("done", built.State);
        // Built, with their PDFs left unprinted by this test's printer.
        var rows = reports.All.Where(r => r.Status == "pdf_failed").ToList();
        Assert.Equal(2, rows.Count);
        var html = File.ReadAllText(reports.ResolveFile(Assert.Single(rows.Select(r => r.WeekendPath).Distinct()))!);
        Assert.Contains("2 sessions timed", html);
        Assert.Contains("GT Sprint", html);
        // The replayed laps reach the report: #23's gap to the winner at the flag.
        Assert.Contains("2.400", File.ReadAllText(reports.ResolveFile(rows[0].Path)!));
    }

    /// <summary>A Natsoft recording with each frame's body edited: "!@#", the body's length in five
    /// digits, two frame characters, the body.</summary>
    private static byte[] Reframed(byte[] recording, Func<string, string> edit)
        => Encoding.Latin1.GetBytes(string.Concat(Encoding.Latin1.GetString(recording).Split("!@#")[1..]
            .Select(f => (Head: f[5..7], Body: edit(f[7..])))
            .Select(f => "!@#" + f.Body.Length.ToString("D5") + f.Head + f.Body)));

    [Fact]
    public async Task OutputMirror_MovesABuiltReportIntoReportsDir_ResumingItsOutboxAfterARestart()
    {
        var paths = Paths();
        var share = Path.Combine(dir, "share");
        var target = Path.Combine(share, "reports");
        var settings = new SettingsStore(paths.SettingsFile, paths.Edition, false);
        settings.ApplyPatch(new() { ["reports_dir"] = target });
        // The reports folder counts as a network share, so reports are written under data/ and copied.
        var roots = new OutputRoots(paths, settings, new OutputRootsOptions { IsLocalDisk = _ => false });
        var options = new OutputMirrorOptions { Tick = TimeSpan.FromMilliseconds(50) };

        // The share is not there yet (its parent is missing): the copies are owed, kept in outbox.json.
        var first = new OutputMirror(paths, settings, NullLogger<OutputMirror>.Instance, options, roots: roots);
        string html;
        await using (var reports = new ReportService(paths, NullLogger<ReportService>.Instance, first, settings, new ReportBuildTests.NoPrint(), roots))
        {
            reports.Enqueue(ReportBuildTests.Snapshot("race.json"));
            await reports.WhenIdleAsync();
            html = reports.ResolveFile(Assert.Single(reports.All).Path)!;
        }
        await first.DisposeAsync();
        var rel = Path.GetRelativePath(paths.DataRoot, html).Replace('\\', '/');
        Assert.Contains(first.Queue, x => x.Source == rel && x.Move);
        Assert.Contains(rel, File.ReadAllText(first.OutboxPath));

        // After a restart, with the share back, the owed copies are made and the report moved.
        Directory.CreateDirectory(share);
        var second = new OutputMirror(paths, settings, NullLogger<OutputMirror>.Instance, options, roots: roots);
        for (var i = 0; i < 600 && second.Queue.Count > 0; i++) await Task.Delay(50);
        await second.DisposeAsync();

        Assert.Empty(second.Queue);
        Assert.True(File.Exists(Path.Combine(target, rel)));
        Assert.False(File.Exists(html));
    }
}

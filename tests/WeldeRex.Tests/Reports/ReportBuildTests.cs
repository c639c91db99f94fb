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

    internal static (ReportBuildResult Result, string Html) Build(string name, string? meetingDir = null, EdgePdf? pdf = null, bool print = false)
    {
        string meeting = meetingDir ?? Path.Combine(Path.GetTempPath(), "wrx-reports-" + Guid.NewGuid().ToString("N"));
        var library = new ReportLibrary(ReportAssets.None, CategoryCatalog.Empty, pdf ?? new EdgePdf());
        SessionJsonResult written = library.WriteSession(Snapshot(name), meeting);
        ReportBuildResult result = library.Build(meeting, written.Key, print: print);
        return (result, result.SessionHtml is { } h ? File.ReadAllText(h) : "");
    }

    [Theory]
    [InlineData("race.json")]
    [InlineData("qualifying.json")]
    [InlineData("practice.json")]
    public void Dump(string f)
    {
        var (r, html) = Build(f);
        Assert.True(html.Length > 0, string.Join("\n", r.Log));
        File.WriteAllText("/tmp/" + f + ".html", html);
    }
}

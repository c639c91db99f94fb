using System.Net;
using System.Text.Json.Nodes;

namespace WeldeRex.Tests.Server.Reports;

/// <summary>The Motorsport report routes behind the shut licence gate.</summary>
public class ReportGateTests(MotorsportServer motorsport) : IClassFixture<MotorsportServer>
{
    [Theory]
    [InlineData("POST", "api/reports/build-all")]
    [InlineData("GET", "api/reports/build-all/folders")]
    [InlineData("POST", "api/reports/export-xlsx")]
    [InlineData("POST", "api/reports/rebuild")]
    [InlineData("GET", "api/reports")]
    [InlineData("GET", "reports/m/s/report.html")]
    public async Task ClosedGate_RefusesTheReportRoutes(string method, string route)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), route)
        {
            Content = method == "POST" ? ReportRouteTests.Json("""{"folders":["data"]}""") : null,
        };
        using var response = await motorsport.Server.Http.SendAsync(request);

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal("licence", (string?)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["error"]);
    }
}

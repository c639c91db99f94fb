using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace WeldeRex.Tests.Server.Timing;

/// <summary>By HTTP, the Motorsport timing routes answer 403 licence while the gate is shut.</summary>
public class MotorsportTimingGateTests(MotorsportServer motorsport) : IClassFixture<MotorsportServer>
{
    [Theory]
    [InlineData("POST", "api/source/live", """{"host":"127.0.0.1","port":4444}""")]
    [InlineData("POST", "api/source/test", """{"host":"127.0.0.1","port":4444}""")]
    [InlineData("POST", "api/source/replay", """{"file":"demo/Demo - Mount Panorama 1000 (fictional).nrs","speed":0}""")]
    [InlineData("PUT", "api/cars/7/out", """{"out":true}""")]
    [InlineData("PUT", "api/track/calibration", """{"start_finish_d":100}""")]
    [InlineData("GET", "api/recordings", null)]
    [InlineData("GET", "api/files", null)]
    [InlineData("GET", "api/folders", null)]
    [InlineData("GET", "api/diagnostics/feed", null)]
    public async Task TimingRoute_AnswersLicence(string method, string path, string? body)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using var response = await motorsport.Server.Http.SendAsync(request);

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal("licence", (string?)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["error"]);
        Assert.Equal("idle", (string?)JsonNode.Parse(await motorsport.Server.Http.GetStringAsync("api/state"))!["connection"]!["mode"]);
    }
}

/*
 * Starts the real server as a process behind a shut licence gate, pointed at a licence server that
 * refuses every request, and checks how the gate answers. The edition's endpoints answer 403 with
 * the error licence, and settings can be read but not written. Licence actions that fail local
 * checks return their reason without calling the licence server, which the tests show by comparing
 * its call count. The colour written into the settings folder before start shows up lower-cased in
 * the state.
 */
using System.Net;
using System.Text.Json.Nodes;
using WeldeRex.Stubs.LicenceServer;
using static WeldeRex.Tests.Server.ServerProcess;

namespace WeldeRex.Tests.Server.Motorsport;

/// <summary>
/// The real Motorsport server, gated, with the always-refusing licence server stand-in, and a settings folder
/// that already holds a team colour (branding.json).
/// </summary>
public sealed class BrandedMotorsportServer : IAsyncLifetime
{
    /// <summary>
    /// One folder serves as the server's settings root and the other holds its licence files. Both
    /// are deleted on dispose.
    /// </summary>
    private readonly string config = ServerProcess.TempDir();
    private readonly string licenceDir = ServerProcess.TempDir();

    public LicenceServerStandIn Licence { get; private set; } = null!;
    public ServerProcess Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Written before the server starts, so the team colour can only come from the settings
        // folder, not from any API call.
        await File.WriteAllTextAsync(Path.Combine(config, "branding.json"), """{"colour":"#1E90FF"}""");
        Licence = await LicenceServerStandIn.StartAsync();
        Server = await ServerProcess.StartAsync("--config_root", config,
            "--licence_server", Licence.Url, "--licence_dir", licenceDir);
    }

    public async Task DisposeAsync()
    {
        // The server process stops before the licence server it talks to, and then both folders
        // are removed.
        Server.Dispose();
        await Licence.DisposeAsync();
        Directory.Delete(config, true);
        Directory.Delete(licenceDir, true);
    }
}

public class MotorsportGateAnswerTests(BrandedMotorsportServer motorsport) : IClassFixture<BrandedMotorsportServer>
{
    private HttpClient Http => motorsport.Server.Http;

    [Theory]
    [InlineData("GET", "api/templates")]
    [InlineData("POST", "api/templates")]
    [InlineData("PUT", "api/templates/screens")]
    [InlineData("DELETE", "api/templates/ta")]
    [InlineData("PUT", "api/pit-options")]
    [InlineData("GET", "api/branding")]
    [InlineData("PUT", "api/branding/logo")]
    [InlineData("GET", "api/phones")]
    [InlineData("GET", "api/phones/here?display=Tower")]
    [InlineData("POST", "api/client-error")]
    [InlineData("GET", "reports/m/s/report.html")]
    public async Task ShutGate_AnswersTheEditionsJobsWithLicence(string method, string path)
    {
        // Every method, even GET and DELETE, sends an empty JSON object, so each route gets the
        // same request shape.
        using var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = Json("{}") };
        using var response = await Http.SendAsync(request);

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal("licence", (string?)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["error"]);
    }

    [Fact]
    public async Task ClosedGate_RefusesAWriteWithLicence_ButLetsTheSettingsBeRead()
    {
        using var put = await Http.PutAsync("api/settings", Json("""{"team_name":"Blue"}"""));
        using var get = await Http.GetAsync("api/settings");

        Assert.Equal(HttpStatusCode.Forbidden, put.StatusCode);
        Assert.Equal("licence", (string?)JsonNode.Parse(await put.Content.ReadAsStringAsync())!["error"]);
        Assert.Equal(HttpStatusCode.OK, get.StatusCode);
        // The team name reads as empty because the refused write did not change it.
        Assert.Equal("", (string?)JsonNode.Parse(await get.Content.ReadAsStringAsync())!["team_name"]);
    }

    [Fact]
    public async Task SignInCode_IsAskedOfTheLicenceServer_WhichRefuses()
    {
        using var post = await Http.PostAsync("api/licence/code", Json("""{"email":"team@example.org"}"""));
        var answer = JsonNode.Parse(await post.Content.ReadAsStringAsync())!;

        Assert.False((bool)answer["ok"]!);
        Assert.Equal("refused", (string?)answer["error"]);
        Assert.Equal(403, (int)answer["server_status"]!);
        Assert.False((bool)answer["open"]!);
        // The code request does reach the licence server, and that server's 403 is passed on as
        // server_status with the error refused.
        Assert.True(motorsport.Licence.Calls >= 1);
    }

    [Fact]
    public async Task Licence_AnswersTheShutGatesState()
    {
        var status = JsonNode.Parse(await Http.GetStringAsync("api/licence"))!;

        Assert.True((bool)status["gated"]!);
        Assert.False((bool)status["open"]!);
        Assert.True((bool)status["control"]!);
        // This build carries no trusted licence key.
        Assert.Equal("not_configured", (string?)status["state"]);
        Assert.False((bool)status["can_check"]!);
        Assert.False((bool)status["activated"]!);
    }

    [Theory]
    [InlineData("sign-in", """{"email":"team@example.org","code":"123 456"}""", "not_configured")]
    [InlineData("sign-in", """{"email":"team@example.org","code":"12345"}""", "bad_code")]
    [InlineData("activate", """{"device_name":"Pit laptop"}""", "not_configured")]
    [InlineData("sign-out", "{}", "not_signed_in")]
    public async Task LicenceAction_IsRefusedWithTheReason_BeforeAskingTheServer(string action, string body, string reason)
    {
        // The call count is read first, so the final compare shows this action made no call of its
        // own.
        var calls = motorsport.Licence.Calls;
        using var post = await Http.PostAsync($"api/licence/{action}", Json(body));
        var answer = JsonNode.Parse(await post.Content.ReadAsStringAsync())!;

        Assert.Equal(HttpStatusCode.OK, post.StatusCode);
        Assert.False((bool)answer["ok"]!);
        // The code with a space gets past the code check and fails as not_configured, while five
        // digits fail as bad_code, so the code is checked first.
        Assert.Equal(reason, (string?)answer["error"]);
        Assert.Null(answer["server_status"]);
        Assert.False((bool)answer["open"]!);
        Assert.Equal(calls, motorsport.Licence.Calls);
    }

    [Fact]
    public async Task LicenceOpen_NamesThePagesItMayOpen()
    {
        using var post = await Http.PostAsync("api/licence/open", Json("""{"page":"https://example.org/"}"""));

        Assert.Equal(HttpStatusCode.BadRequest, post.StatusCode);
        // Only the start of the error is fixed; the list of allowed pages after it is not checked.
        Assert.StartsWith("page must be one of: ", (string?)JsonNode.Parse(await post.Content.ReadAsStringAsync())!["error"]);
    }

    [Fact]
    public async Task TeamColour_FromTheBranding_ColoursTheState()
    {
        string? colour = null;
        // Polls every 100 ms for up to 300 tries, about 30 seconds, until the state carries a team
        // colour. The delay sits in the loop's step part.
        for (var i = 0; i < 300 && colour is null; i++, await Task.Delay(100))
            colour = (string?)JsonNode.Parse(await Http.GetStringAsync("api/state"))!["team"]?["colour"];

        // branding.json held the colour in upper case, and it is answered in lower case.
        Assert.Equal("#1e90ff", colour);
    }
}

using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using WeldeRex.Stubs.LicenceServer;

namespace WeldeRex.Tests.Server;

/// <summary>
/// A Motorsport server, gated, whose licence server is the always-refusing stand-in. This build
/// carries no trusted licence key, so the gate stays closed.
/// </summary>
public sealed class MotorsportServer : IAsyncLifetime
{
    public LicenceServerStandIn Licence { get; private set; } = null!;
    public ServerProcess Server { get; private set; } = null!;
    private readonly string licenceDir = ServerProcess.TempDir();

    public async Task InitializeAsync()
    {
        Licence = await LicenceServerStandIn.StartAsync();
        Server = await ServerProcess.StartAsync("--licence_server", Licence.Url, "--licence_dir", licenceDir);
    }

    public async Task DisposeAsync()
    {
        Server.Dispose();
        await Licence.DisposeAsync();
        Directory.Delete(licenceDir, true);
    }
}

public class MotorsportGateTests(MotorsportServer motorsport) : IClassFixture<MotorsportServer>
{
    private HttpClient Http => motorsport.Server.Http;

    [Fact]
    public async Task ClosedGate_RefusesAWriteWithLicence_ButLetsTheSettingsBeRead()
    {
        using var put = await Http.PutAsync("api/settings", Json("""{"team_name":"Blue"}"""));
        using var get = await Http.GetAsync("api/settings");

        Assert.Equal(HttpStatusCode.Forbidden, put.StatusCode);
        Assert.Equal("licence", (string?)JsonNode.Parse(await put.Content.ReadAsStringAsync())!["error"]);
        Assert.Equal(HttpStatusCode.OK, get.StatusCode);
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
        Assert.True(motorsport.Licence.Calls >= 1);
    }

    private static StringContent Json(string text) => new(text, Encoding.UTF8, "application/json");
}

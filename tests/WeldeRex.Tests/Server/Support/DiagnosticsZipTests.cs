/*
 * Saves a team name through the API, writes a relay token straight into settings.json, then asks
 * for two diagnostics zips in a row and reads settings.json from the second. The token must come
 * out as its last four characters behind mask dots, so "secret-token-1234" becomes "••••1234".
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace WeldeRex.Tests.Server.Support;

public class DiagnosticsZipTests(SimServer sim) : IClassFixture<SimServer>
{
    [Fact]
    public async Task DiagnosticsZip_GathersTheSettingsWithTheRelayTokenMasked_AgainWithinTheSameSecond()
    {
        var http = sim.Server.Http;
        using (var put = await http.PutAsync("api/settings", new StringContent("""{"team_name":"Diag"}""", Encoding.UTF8, "application/json")))
            Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        // The token the Sim never takes through the API, put in the file by hand.
        var file = Path.Combine(sim.Server.DataRoot, "settings.json");
        // Read back after the PUT so the rewrite keeps the saved team name along with the added
        // token.
        var settings = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        settings["relay_token"] = "secret-token-1234";
        File.WriteAllText(file, settings.ToJsonString());

        using var first = await http.PostAsync("api/diagnostics/zip", null);
        // Asked again at once, so the second zip is made within the same second as the first and
        // must still succeed.
        using var second = await http.PostAsync("api/diagnostics/zip", null);

        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.Equal(HttpStatusCode.OK, second.StatusCode);
        var written = JsonNode.Parse(await second.Content.ReadAsStringAsync())!;
        Assert.False((bool)written["opened"]!);
        using var zip = ZipFile.OpenRead((string)written["path"]!);
        using var reader = new StreamReader(zip.GetEntry("settings.json")!.Open());
        var zipped = JsonNode.Parse(reader.ReadToEnd())!;
        Assert.Equal("Diag", (string?)zipped["team_name"]);
        Assert.Equal("••••1234", (string?)zipped["relay_token"]);
    }
}

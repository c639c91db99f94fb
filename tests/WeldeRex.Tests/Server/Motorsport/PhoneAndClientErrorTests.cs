/*
 * Checks the phone-access service both through the shared host and through a PhoneService built
 * directly on the host's fixed adapter list. Candidate addresses are ranked from that list, and an
 * address picked by hand must be one of them. A picked address is saved to phones.json until it is
 * cleared. Connected viewers are counted by address, and error reports from the web app are
 * limited in size and in how many get logged.
 */
using System.Net;
using System.Text.Json.Nodes;
using WeldeRex.Server.Phones;
using static WeldeRex.Tests.Server.ServerProcess;

namespace WeldeRex.Tests.Server.Motorsport;

public class PhoneAndClientErrorTests(MotorsportJobsHost host) : IClassFixture<MotorsportJobsHost>
{
    private HttpClient Http => host.Http;
    /// <summary>
    /// The host listens on a free port, so expected URLs are built from the port the client
    /// actually uses.
    /// </summary>
    private int Port => host.Http.BaseAddress!.Port;

    [Fact]
    public async Task PhoneList_RanksTheLanAddressWithTheGatewayFirst()
    {
        var phones = JsonNode.Parse(await Http.GetStringAsync("api/phones"))!;

        // The Wi-Fi with the gateway, then the wired port; the Hyper-V switch and the IPv6 address are left out.
        Assert.Equal(["192.168.1.20", "10.1.2.3"], phones["candidates"]!.AsArray().Select(c => (string?)c!["address"]));
        Assert.Equal(["wifi", "wired"], phones["candidates"]!.AsArray().Select(c => (string?)c!["kind"]));
        Assert.Equal($"http://192.168.1.20:{Port}/", (string?)phones["url"]);
        Assert.Equal("auto", (string?)phones["chosen_by"]);
    }

    [Fact]
    public async Task Address_PickedByHand_IsOneOfTheCandidates_AndIsSaved()
    {
        // The virtual switch's address is in the adapter list but not among the candidates, so
        // picking it is refused.
        using var foreign = await Http.PutAsync("api/phones/address", Json("""{"address":"172.20.16.1"}"""));
        using var picked = await Http.PutAsync("api/phones/address", Json("""{"address":"10.1.2.3"}"""));
        var chosen = JsonNode.Parse(await picked.Content.ReadAsStringAsync())!;
        var saved = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(host.SettingsDir, "phones.json")))!;
        // Setting the address to null hands the choice back to automatic ranking.
        using var back = await Http.PutAsync("api/phones/address", Json("""{"address":null}"""));

        Assert.Equal(HttpStatusCode.BadRequest, foreign.StatusCode);
        Assert.Equal("172.20.16.1 is not one of this laptop's addresses now", (string?)JsonNode.Parse(await foreign.Content.ReadAsStringAsync())!["error"]);
        Assert.Equal($"http://10.1.2.3:{Port}/", (string?)chosen["url"]);
        Assert.Equal("you", (string?)chosen["chosen_by"]);
        // The saved file keeps both the address and the name of the adapter it belongs to.
        Assert.Equal("""{"address":"10.1.2.3","adapter":"Ethernet"}""", saved.ToJsonString());
        Assert.Equal("auto", (string?)JsonNode.Parse(await back.Content.ReadAsStringAsync())!["chosen_by"]);
    }

    [Fact]
    public async Task Fix_OffWindows_AnswersWhyNot()
    {
        if (OperatingSystem.IsWindows()) return;   // there the fix asks Windows for elevation
        using var bad = await Http.PostAsync("api/phones/fix", Json("""{"action":"reboot"}"""));
        using var fix = await Http.PostAsync("api/phones/fix", Json("""{"action":"firewall"}"""));
        var phones = JsonNode.Parse(await Http.GetStringAsync("api/phones"))!;

        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // An unknown action gets a 400, while a known one that cannot be carried out here gets a
        // 409 with the reason.
        Assert.Equal(HttpStatusCode.Conflict, fix.StatusCode);
        Assert.StartsWith("Could not add the firewall rule: ", (string?)JsonNode.Parse(await fix.Content.ReadAsStringAsync())!["error"]);
        // Without Windows' firewall to ask, whether phones get in is not known.
        Assert.Contains((string?)phones["access"]!["status"], new[] { "checking", "unknown" });
    }

    [Fact]
    public void Watchers_AreCountedByAddress_AndNameTheirDisplay()
    {
        using var phones = new PhoneService(host.SettingsDir, adapters: () => MotorsportJobsHost.Adapters);
        var phone = IPAddress.Parse("192.168.1.50");
        var held = phones.TrackClient(phone, "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X)");
        // The second connection comes from the same address written as IPv4-mapped IPv6, so it
        // counts as the same watcher.
        using var second = phones.TrackClient(phone.MapToIPv6(), "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X)");
        // The loopback connection is the laptop itself and does not appear among the clients.
        using var laptop = phones.TrackClient(IPAddress.Loopback);
        // The display name carries a control character and a trailing space, and neither is in the
        // stored name.
        phones.ReportDisplay(phone, "Tower\u0007 ");
        var clients = phones.Clients();
        held.Dispose();
        // Disposing the same handle twice counts as one leave, so the second connection, still
        // open, keeps the count at one.
        held.Dispose();

        Assert.Equal("192.168.1.50", clients.Single().Address);
        Assert.Equal("iPhone", clients.Single().Name);
        Assert.Equal("Tower", clients.Single().Display);
        Assert.Equal(1, phones.Connected);
    }

    [Fact]
    public async Task ClientErrors_AreCappedInSizeAndRate()
    {
        // The 16 KiB message is refused with 413 before the loop, and it is not among the logged
        // lines.
        using var large = await Http.PostAsync("api/client-error",
            Json($$"""{"message":"{{new string('x', 16 * 1024)}}"}"""));
        for (var i = 0; i < 35; i++)
        {
            using var report = await Http.PostAsync("api/client-error",
                Json($$"""{"where":"tower.js:{{i}}","message":"undefined is not a function\r\nat draw","stack":"a\tb"}"""));
            Assert.Equal(HttpStatusCode.OK, report.StatusCode);
        }
        var logged = host.Log.Where(l => l.StartsWith("Display error in the web app", StringComparison.Ordinal)).ToList();

        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, large.StatusCode);
        // Of the 35 reports, all answered 200, only 30 were logged.
        Assert.Equal(30, logged.Count);
        // Line breaks become a slash and the tab becomes a space, so each report stays on a single
        // log line.
        Assert.Equal("Display error in the web app: tower.js:0: undefined is not a function / at draw | a b", logged[0]);
    }
}

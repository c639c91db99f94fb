/*
 * Exercises layout templates both through the shared host's HTTP endpoints and through
 * TemplateStore opened directly on files. Each write answers with the full template list and a
 * version number, and the tests compare versions to see that a change moved it on. Refused edits
 * must leave the list as it was. Old board layouts and an old popouts file are turned into
 * templates once, and a floating window becomes a grid place once screens are set.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using WeldeRex.Server.Layouts;

namespace WeldeRex.Tests.Server.Motorsport;

public class LayoutTests(MotorsportJobsHost host) : IClassFixture<MotorsportJobsHost>
{
    private HttpClient Http => host.Http;

    [Fact]
    public async Task Template_IsSavedListedOpenedAndDeleted()
    {
        var made = await Send(HttpMethod.Post, "api/templates", """{"name":"Pit wall"}""");
        // The server assigns the id, so the test finds it by the name it just gave.
        var id = (string)made["templates"]!.AsArray().Single(t => (string?)t!["name"] == "Pit wall")!["id"]!;

        var saved = await Send(HttpMethod.Put, $"api/templates/{id}",
            """{"open":true,"items":[{"i":"tower","x":0,"y":0,"w":12,"h":24},{"i":"map","x":12,"y":0,"w":12,"h":24}]}""");
        var listed = JsonNode.Parse(await Http.GetStringAsync("api/templates"))!["templates"]!.AsArray()
            .Single(t => (string?)t!["id"] == id)!;
        // A fresh TemplateStore over the same file reads what the server wrote, which shows the
        // save reached disk and not only memory.
        var onDisk = new TemplateStore(Path.Combine(host.SettingsDir, "templates.json")).Current.Templates.Single(t => t.Id == id);
        var deleted = await Send(HttpMethod.Delete, $"api/templates/{id}");
        // The raw client is used here because Send fails the test on any non-success status, and a
        // second delete of the same id must answer 404.
        using var again = await Http.DeleteAsync($"api/templates/{id}");

        Assert.True((bool)listed["open"]!);
        Assert.Equal(["tower", "map"], listed["items"]!.AsArray().Select(i => (string?)i!["type"]));
        Assert.True(onDisk.Open);
        Assert.Equal(2, onDisk.Items.Count);
        // Versions are compared rather than fixed because other tests in this class move the same
        // counter on the shared host.
        Assert.True((long)saved["version"]! > (long)made["version"]!);
        Assert.DoesNotContain(deleted["templates"]!.AsArray(), t => (string?)t!["id"] == id);
        Assert.Equal(HttpStatusCode.NotFound, again.StatusCode);
    }

    [Theory]
    [InlineData("tzz", """{"name":"Renamed"}""", HttpStatusCode.NotFound, "no such template")]
    [InlineData(null, """{"name":"Renamed","padding":"wide"}""", HttpStatusCode.BadRequest, "bad value: a number expected")]
    [InlineData(null, """{"name":"Renamed","items":[{"i":"tower","options":{"url":"TOO_LONG"}}]}""", HttpStatusCode.BadRequest, "bad value: the option url is too long (4001 characters, at most 4000)")]
    public async Task RefusedEdit_ChangesNothing(string? id, string patch, HttpStatusCode status, string error)
    {
        var made = await Send(HttpMethod.Post, "api/templates", """{"name":"Refusals"}""");
        var own = (string)made["templates"]!.AsArray().Single(t => (string?)t!["name"] == "Refusals")!["id"]!;

        // A null id targets this test's own template, while tzz names none. The placeholder
        // becomes 4001 characters, one past the 4000 limit.
        using var put = await Http.PutAsync($"api/templates/{id ?? own}",
            new StringContent(patch.Replace("TOO_LONG", new string('x', 4001)), Encoding.UTF8, "application/json"));
        var after = JsonNode.Parse(await Http.GetStringAsync("api/templates"))!["templates"]!.AsArray();
        // Deleting before asserting keeps the shared host free of this template even when an
        // assert then fails.
        await Send(HttpMethod.Delete, $"api/templates/{own}");

        Assert.Equal(status, put.StatusCode);
        Assert.Equal(error, (string?)JsonNode.Parse(await put.Content.ReadAsStringAsync())!["error"]);
        Assert.Contains(after, t => (string?)t!["name"] == "Refusals");
        // No Renamed entry appears, which shows the valid name in a refused patch was not applied
        // either.
        Assert.DoesNotContain(after, t => (string?)t!["name"] == "Renamed");
    }

    [Fact]
    public async Task Hotkey_IsSet_BoardsAreAdoptedOnce_AndScreensAndIdentifyMoveTheVersion()
    {
        const string boards = """{"layouts":[{"name":"Board","items":[{"i":"gridpoints","x":0,"y":0,"w":24,"h":12},{"i":"nosuchbox"}]}]}""";
        // The hotkey is saved with its surrounding spaces trimmed.
        var hotkey = await Send(HttpMethod.Put, "api/templates", """{"hotkey":" Ctrl+Alt+T "}""");
        var first = await Send(HttpMethod.Post, "api/templates/boards", boards);
        // Posting the same boards twice still yields a single Board template.
        var second = await Send(HttpMethod.Post, "api/templates/boards", boards);
        var screens = await Send(HttpMethod.Put, "api/templates/screens", """[{"name":"DISPLAY1","x":0,"y":0,"w":1920,"h":1080,"primary":true}]""");
        var identify = await Send(HttpMethod.Post, "api/templates/identify");

        var board = first["templates"]!.AsArray().Single(t => (string?)t!["name"] == "Board")!;
        // An old grid-and-points box becomes a grid and a points box side by side; an unknown box is dropped.
        Assert.Equal(["grid", "points"], board["items"]!.AsArray().Select(i => (string?)i!["i"]));
        Assert.Equal("Ctrl+Alt+T", (string?)hotkey["hotkey"]);
        Assert.True((bool)first["migrated_boards"]!);
        Assert.Single(second["templates"]!.AsArray(), t => (string?)t!["name"] == "Board");
        Assert.Equal("DISPLAY1", (string?)screens["screens"]![0]!["name"]);
        // identify raises the counter by one from the value the screens answer gave, and also
        // moves the version on.
        Assert.Equal((long)screens["identify"]! + 1, (long)identify["identify"]!);
        Assert.True((long)identify["version"]! > (long)screens["version"]!);
    }

    [Fact]
    public void PopoutFile_BecomesLayoutsOnce_KeptAsABackup_AndSettlesOntoTheScreens()
    {
        var dir = ServerProcess.TempDir();
        try
        {
            var popouts = Path.Combine(dir, "popouts.json");
            File.WriteAllText(popouts, """
                {"hotkey":"Ctrl+Alt+P","corners":"round","displays":[
                  {"id":"tower","open":true,"x":100,"y":50,"w":600,"h":800},
                  {"id":"map","open":false},
                  {"id":"circle","open":true}]}
                """);
            // Building the first store converts the popouts file and leaves a copy under the
            // TemplateStore.PopoutsBackup name.
            var store = new TemplateStore(Path.Combine(dir, "templates.json"), popouts);
            // The backup is copied back over popouts.json, and a second store is opened on it.
            // That store still has two templates, which shows the conversion is not repeated.
            File.WriteAllText(popouts, File.ReadAllText(Path.Combine(dir, TemplateStore.PopoutsBackup)));
            var restarted = new TemplateStore(Path.Combine(dir, "templates.json"), popouts);

            var made = store.Current;
            store.SetScreens([new ScreenInfo { Name = "DISPLAY1", W = 1920, H = 1080, Primary = true }]);
            var settled = store.Current.Templates[0];
            // A display never opened and pinned to nothing had no window: only the tower and the retired circle
            // (now a map) become layouts.
            Assert.Equal(["Timing tower", "Track map"], made.Templates.Select(t => t.Name));
            Assert.Equal(new PlaceRect(100, 50, 600, 800), made.Templates[0].Place);
            Assert.Equal("round", made.Templates[0].Corners);
            Assert.Equal("Ctrl+Alt+P", made.Hotkey);
            Assert.True(made.MigratedPopouts);
            Assert.Equal(2, restarted.Current.Templates.Count);
            // The floating window settles onto the monitor it covers, as a place on its 24x24 grid.
            Assert.Equal("DISPLAY1", settled.Monitor);
            Assert.Null(settled.Place);
            // These match a 24-cell grid over 1920 by 1080, where a cell is 80 by 45 pixels: x 100
            // and y 50 fall in cell 1, and width 600 and height 800 span 7.5 and about 17.8 cells.
            Assert.Equal((1, 1, 8, 18), (settled.Items[0].X, settled.Items[0].Y, settled.Items[0].W, settled.Items[0].H));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Sends an optional JSON body and returns the parsed answer. On any non-success status it
    /// fails the test, using the response text as the message.
    /// </summary>
    private async Task<JsonNode> Send(HttpMethod method, string path, string? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonNode.Parse(text)!;
    }
}

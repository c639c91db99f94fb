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
        var id = (string)made["templates"]!.AsArray().Single(t => (string?)t!["name"] == "Pit wall")!["id"]!;

        var saved = await Send(HttpMethod.Put, $"api/templates/{id}",
            """{"open":true,"items":[{"i":"tower","x":0,"y":0,"w":12,"h":24},{"i":"map","x":12,"y":0,"w":12,"h":24}]}""");
        var listed = JsonNode.Parse(await Http.GetStringAsync("api/templates"))!["templates"]!.AsArray()
            .Single(t => (string?)t!["id"] == id)!;
        var onDisk = new TemplateStore(Path.Combine(host.SettingsDir, "templates.json")).Current.Templates.Single(t => t.Id == id);
        var deleted = await Send(HttpMethod.Delete, $"api/templates/{id}");
        using var again = await Http.DeleteAsync($"api/templates/{id}");

        Assert.True((bool)listed["open"]!);
        Assert.Equal(["tower", "map"], listed["items"]!.AsArray().Select(i => (string?)i!["type"]));
        Assert.True(onDisk.Open);
        Assert.Equal(2, onDisk.Items.Count);
        Assert.True((long)saved["version"]! > (long)made["version"]!);
        Assert.DoesNotContain(deleted["templates"]!.AsArray(), t => (string?)t!["id"] == id);
        Assert.Equal(HttpStatusCode.NotFound, again.StatusCode);
    }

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

/*
 * Starts one server process in the sim edition through a class fixture and checks its HTTP API
 * with the fixture's client. It covers the state snapshot, the event stream's first event, saving
 * settings and refusing keys this edition does not take, the access and LAN answers, and the
 * heart-rate service coming up. xUnit builds the fixture once before the class's first test and
 * disposes it after the last, so every test here uses the same process and sees settings the
 * others have saved.
 */
using System.Net;
using System.Text.Json.Nodes;
using static WeldeRex.Tests.Server.ServerProcess;

namespace WeldeRex.Tests.Server;

/// <summary>One Sim edition server for the tests below (ungated).</summary>
public sealed class SimServer : IAsyncLifetime
{
    public ServerProcess Server { get; private set; } = null!;
    public async Task InitializeAsync() => Server = await ServerProcess.StartAsync("--edition", "sim");
    public Task DisposeAsync() { Server.Dispose(); return Task.CompletedTask; }
}

public class SimServerTests(SimServer sim) : IClassFixture<SimServer>
{
    private HttpClient Http => sim.Server.Http;

    [Fact]
    public async Task State_AnswersTheSnapshotJson()
    {
        var state = JsonNode.Parse(await Http.GetStringAsync("api/state"))!;

        Assert.Equal("snapshot", (string?)state["message"]);
        Assert.NotNull(state["session"]);
    }

    [Fact]
    public async Task Stream_StartsWithASnapshotEvent()
    {
        // ResponseHeadersRead returns as soon as the headers arrive; the event stream stays open,
        // so waiting for the whole body would not return.
        using var response = await Http.GetAsync("api/stream", HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());

        var lines = new List<string>();
        // Collects lines up to the first blank line or the end of the stream, which closes one
        // server-sent event, so only the first event's fields are kept.
        for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
            lines.Add(line);

        Assert.Equal("event: snapshot", lines[0]);
        Assert.StartsWith("id: ", lines[1]);
        var data = JsonNode.Parse(lines[2]["data: ".Length..])!;
        // The event id must equal the payload's push_seq: a line "id: 5" needs push_seq 5.
        Assert.Equal(lines[1]["id: ".Length..], ((long)data["push_seq"]!).ToString());
    }

    [Fact]
    public async Task PutSettings_SavesAndAnswersWhatWasApplied()
    {
        using var put = await Http.PutAsync("api/settings", Json("""{"team_name":"Sim Blue"}"""));
        var echoed = JsonNode.Parse(await put.Content.ReadAsStringAsync())!;

        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        Assert.Equal("Sim Blue", (string?)echoed["team_name"]);
        Assert.Null(echoed["natsoft_recording_dir"]);
        // A fresh GET shows the name was stored, not only echoed.
        Assert.Equal("Sim Blue", (string?)JsonNode.Parse(await Http.GetStringAsync("api/settings"))!["team_name"]);
    }

    [Theory]
    [InlineData("natsoft_recording_dir", "\"C:\\\\Rec\"")]
    [InlineData("relay_url", "\"wss://relay.example/\"")]
    [InlineData("pit_speed_kmh", "60")]
    [InlineData("plus_one_lap", "{}")]
    [InlineData("stopped_after_s", "30")]
    public async Task PutSettings_SimRefusesTheNatsoftKeys_AndSavesNothing(string key, string value)
    {
        // The $$ raw string leaves single braces as JSON and fills in key and value, so
        // pit_speed_kmh gives {"team_name":"Changed","pit_speed_kmh":60}.
        using var put = await Http.PutAsync("api/settings", Json($$"""{"team_name":"Changed","{{key}}":{{value}}}"""));

        Assert.Equal(HttpStatusCode.BadRequest, put.StatusCode);
        // Checked only as not "Changed" because the shared server may hold any name from other
        // tests; the team_name in the refused body must not be saved either.
        Assert.NotEqual("Changed", (string?)JsonNode.Parse(await Http.GetStringAsync("api/settings"))!["team_name"]);
    }

    [Theory]
    [InlineData("api/access", "control")]
    [InlineData("api/lan", "url")]
    public async Task WhoAmI_AnswersJson(string path, string key)
    {
        var body = JsonNode.Parse(await Http.GetStringAsync(path))!.AsObject();

        Assert.True(body.ContainsKey(key));
    }

    [Fact]
    public async Task HeartRate_ServiceRunsBesideTheSpotter()
    {
        // The heart-rate service is the last of the three Sim hosted services; once running it
        // reports that no token is set (it starts as "off").
        string? status = null;
        // Polls up to 300 times, 100 ms apart (about 30 s); the delay sits in the iterator, so it
        // runs after each read and before the next check.
        for (var i = 0; i < 300 && status != "no_token"; i++, await Task.Delay(100))
            status = (string?)JsonNode.Parse(await Http.GetStringAsync("api/overlays/heartrate"))!["status"];

        Assert.Equal("no_token", status);
    }
}

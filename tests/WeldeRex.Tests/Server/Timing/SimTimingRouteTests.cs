/*
 * Drives the timing routes of the shared sim server and reads every effect back on api/state.
 * CopyIn copies a test capture into the server's data folder and returns its data/ name; the demo
 * race is named by its own path. Until polls the state every 100 ms for up to 60 s, fails the test
 * if the condition never holds, and returns the last state for further checks. All tests share one
 * process, so a replay or setting left by one can still be there when the next starts; each test
 * waits for its own condition rather than for a fixed state.
 */
using System.Net;
using System.Text.Json.Nodes;
using static WeldeRex.Tests.Server.ServerProcess;

namespace WeldeRex.Tests.Server.Timing;

/// <summary>
/// The timing routes of a running Sim server (ungated), read back on <c>/api/state</c>: replays of
/// each capture kind and the demo race, the replay controls, the timing edits and the files.
/// </summary>
public class SimTimingRouteTests(SimServer sim) : IClassFixture<SimServer>
{
    private const string Demo = "demo/Demo - Mount Panorama 1000 (fictional).nrs";
    private HttpClient Http => sim.Server.Http;

    [Theory]
    [InlineData("iracing", "race.ircap", "7:1:3 12:2:3 33:3:3")]
    [InlineData("sims", "ac-practice.simcap", "1:1:3 2:2:3")]
    [InlineData(null, Demo, "7:1:3 23:2:3 55:3:3")]
    public async Task Replay_OfEachKind_ShowsTheCarsPositionsAndLaps(string? part, string file, string field)
    {
        // A null part means the file is the demo, already known to the server, so nothing is
        // copied.
        var name = part is null ? file : CopyIn(part, file);

        Assert.Equal(HttpStatusCode.OK, (await Post("api/source/replay", $$"""{"file":"{{name}}","speed":0}""")).StatusCode);

        // The field is read as the state was captured, which may be just before the end: the end is
        // reached once the session shown is finalized too.
        var state = await Until(s => (string?)s["connection"]!["state"] == "finished" && (bool)s["session"]!["finalized"]!);
        // Each car prints as number:pos:laps_done in field order, so "7:1:3" is car 7 in first
        // place with three laps.
        Assert.Equal(field, string.Join(" ", state["field"]!.AsArray().Select(c => $"{c!["number"]}:{c["pos"]}:{c["laps_done"]}")));
    }

    [Fact]
    public async Task ReplayControls_PauseSpeedSeekAndStop_MoveTheReplay()
    {
        var name = CopyIn("iracing", "race.ircap");
        // Played at speed 1, where the replays checked through to the end use 0.
        await Post("api/source/replay", $$"""{"file":"{{name}}","speed":1}""");

        Assert.Equal(HttpStatusCode.OK, (await Post("api/source/pause", "{}")).StatusCode);
        await Until(s => (string?)s["connection"]!["state"] == "paused");
        Assert.Equal(HttpStatusCode.OK, (await Post("api/source/speed", """{"speed":30}""")).StatusCode);
        await Until(s => (double?)s["connection"]!["speed"] == 30);

        var seek = JsonNode.Parse(await (await Post("api/source/seek", """{"record":50}""")).Content.ReadAsStringAsync())!;
        var at50 = (await Until(s => (int?)s["connection"]!["position_record"] == 50))["connection"]!;
        Assert.Equal(50, (int)seek["record"]!);
        // The seek's answer and the state must agree: the tod returned is the position_tod once
        // record 50 is reached.
        Assert.Equal((double)seek["tod"]!, (double)at50["position_tod"]!);
        var index = JsonNode.Parse(await Http.GetStringAsync("api/source/index"))!;
        Assert.Equal(114, (int)index["records"]!);
        // Seeks by time of day to 10 s past the capture's start, which the next wait expects to
        // land before record 50's time.
        await Post("api/source/seek", $$"""{"tod":{{(double)index["tod_start"]! + 10}}}""");
        await Until(s => (double?)s["connection"]!["position_tod"] < (double)at50["position_tod"]!);
        Assert.Equal(HttpStatusCode.OK, (await Post("api/source/seek-start", "{}")).StatusCode);
        // Seeking to the start leaves position -1 with no cars, the state before the first record.
        await Until(s => (int?)s["connection"]!["position_record"] == -1 && s["cars"]!.AsObject().Count == 0);
        Assert.Equal(HttpStatusCode.OK, (await Post("api/source/resume", "{}")).StatusCode);
        await Until(s => (string?)s["connection"]!["state"] == "playing");

        Assert.Equal(HttpStatusCode.OK, (await Post("api/finalize", "{}")).StatusCode);
        await Until(s => (bool)s["session"]!["finalized"]!);
        Assert.Equal(HttpStatusCode.OK, (await Post("api/source/stop", "{}")).StatusCode);
        await Until(s => (string?)s["connection"]!["mode"] == "idle");
        // With the source stopped, pause has nothing to act on and answers 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Post("api/source/pause", "{}")).StatusCode);
    }

    [Theory]
    [InlineData("""{"file":"data/../secret.ircap"}""", HttpStatusCode.NotFound)]
    [InlineData("""{"file":"data/none.ircap"}""", HttpStatusCode.NotFound)]
    [InlineData("""{"file":"/etc/passwd"}""", HttpStatusCode.NotFound)]
    [InlineData("""{"file":"data/x.nrs"}""", HttpStatusCode.NotFound)]
    [InlineData("""{"speed":0}""", HttpStatusCode.NotFound)]
    [InlineData("""[]""", HttpStatusCode.BadRequest)]
    public async Task Replay_OfABadFileName_IsRefused(string body, HttpStatusCode expected)
    {
        // A path climbing out of the data folder, a missing file, an absolute path, an .nrs name
        // and a body with no file all answer 404; only the array body, which is not an object,
        // answers 400.
        Assert.Equal(expected, (await Post("api/source/replay", body)).StatusCode);
    }

    [Fact]
    public async Task Calibration_IsSavedToTheTrackFile()
    {
        // The demo's circuit (code TPK), with an outline and no start/finish of its own.
        var tracks = Path.Combine(sim.Server.DataRoot, "tracks");
        Directory.CreateDirectory(tracks);
        // A closed outline (first point repeated last) with a length and no startFinish entry, so
        // the calibration supplies the file's start/finish.
        File.WriteAllText(Path.Combine(tracks, "TPK.json"), """
            {"code":"TPK","name":"Test Park","lengthMetres":2500,"outline":{"source":"test","coordinates":
            [[-37.9,145.0],[-37.9,145.00712],[-37.89438,145.00712],[-37.89438,145.0],[-37.9,145.0]]}}
            """);
        await Post("api/source/replay", $$"""{"file":"{{Demo}}","speed":0}""");
        // Waits until the demo's session has picked TPK.json as its track map, the file the
        // calibration route then writes to.
        await Until(s => (string?)s["session"]!["track"]!["map"]?["file"] == "TPK.json");

        using var put = await Http.PutAsync("api/track/calibration", Json("""{"start_finish_d":100}"""));

        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        var map = JsonNode.Parse(await Http.GetStringAsync("api/track"))!["map"]!;
        Assert.Equal("calibrated", (string?)map["start_finish_source"]);
        Assert.Equal(100, (double)map["start_finish_d"]!);
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(tracks, "TPK.json")))!;
        // The route writes the value into the track file itself, as startFinish.distanceMetres.
        Assert.Equal(100, (double)saved["startFinish"]!["distanceMetres"]!);
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PutAsync("api/track/calibration", Json("{}"))).StatusCode);
        using var assign = await Http.PutAsync("api/track/assign", Json("""{"file":"TPK.json"}"""));
        // Assigning the same file answers with the map it now uses.
        Assert.Equal("TPK.json", (string?)JsonNode.Parse(await assign.Content.ReadAsStringAsync())!["map"]!["file"]);
    }

    [Fact]
    public async Task TimingEdits_ReachTheRunningSession()
    {
        var name = CopyIn("iracing", "race.ircap");
        await Post("api/source/replay", $$"""{"file":"{{name}}","speed":0}""");
        await Until(s => (string?)s["connection"]!["state"] == "finished");

        // The driver name comes from the replayed capture.
        Assert.Equal("A. Lane", (string?)JsonNode.Parse(await Http.GetStringAsync("api/cars/7"))!["driver"]);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("api/cars/99")).StatusCode);
        // The Sim edition reads retirements from the sim.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PutAsync("api/cars/7/out", Json("""{"out":true}"""))).StatusCode);

        using var toGo = await Http.PutAsync("api/to_go/overrides", Json("""{"car":"12","lap_s":31}"""));
        Assert.Equal(31, (double)JsonNode.Parse(await toGo.Content.ReadAsStringAsync())!["to_go"]!["lap_s"]!);
        await Until(s => (string?)s["cars"]!["12"]!["to_go"]?["lap_source"] == "override");
        // The override takes lap_s; a body with lap instead is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PutAsync("api/to_go/overrides", Json("""{"car":"12","lap":31}"""))).StatusCode);

        var categories = JsonNode.Parse(await Http.GetStringAsync("api/categories"))!["categories"]!.AsArray();
        Assert.Contains(categories, c => (string?)c!["short"] == "Test Stock Car Race");

        var export = JsonNode.Parse(await (await Post("api/track/export_learned", "{}")).Content.ReadAsStringAsync())!;
        Assert.True(File.Exists((string?)export["folder"]));
        // A track file that does not exist cannot be assigned.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PutAsync("api/track/assign", Json("""{"file":"none.json"}"""))).StatusCode);
    }

    [Fact]
    public async Task Files_ListTheCapturesAndTheReplayFolders()
    {
        CopyIn("sims", "ac-practice.simcap");
        var folder = Path.Combine(sim.Server.DataRoot, "elsewhere");
        // Points replay_dirs at a folder that is never created.
        using var put = await Http.PutAsync("api/settings", Json(new JsonObject { ["replay_dirs"] = new JsonArray(folder) }.ToJsonString()));

        var files = JsonNode.Parse(await Http.GetStringAsync("api/files"))!.AsArray();
        var folders = JsonNode.Parse(await Http.GetStringAsync("api/replay_folders"))!.AsArray();

        Assert.Contains(files, f => (string?)f!["path"] == "data/ac-practice.simcap");
        // No .nrs file is listed here.
        Assert.DoesNotContain(files, f => ((string?)f!["path"])!.EndsWith(".nrs"));
        Assert.Equal(folder, (string?)Assert.Single(folders)!["path"]);
        // exists is false because the folder was never made.
        Assert.False((bool)folders[0]!["exists"]!);
    }

    [Fact]
    public async Task SimSources_OffWindows_WaitForTheSim()
    {
        Assert.Equal(HttpStatusCode.OK, (await Post("api/source/iracing", "{}")).StatusCode);
        var iracing = (await Until(s => (string?)s["connection"]!["source"] == "iracing"))["connection"]!;
        // The source stays connecting, waiting for its sim.
        Assert.Equal(("live", "iracing", "connecting"), ((string?)iracing["mode"], (string?)iracing["source"], (string?)iracing["state"]));

        Assert.Equal(HttpStatusCode.OK, (await Post("api/source/sims", "{}")).StatusCode);
        await Until(s => (string?)s["connection"]!["source"] == "sims");
        Assert.Equal("connecting", (string?)JsonNode.Parse(await Http.GetStringAsync("api/diagnostics/feed"))!["state"]);

        var setup = JsonNode.Parse(await Http.GetStringAsync("api/sims/setup"))!["sims"]!.AsArray();
        Assert.Contains(setup, s => (string?)s!["sim"] == "acc");
        Assert.Equal(HttpStatusCode.OK, (await Post("api/sims/setup/acc", "{}")).StatusCode);
        // A sim name the setup does not know answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Post("api/sims/setup/nosuchsim", "{}")).StatusCode);
        // Stops the live source so it does not keep running on the shared server into later tests.
        await Post("api/source/stop", "{}");
    }

    [Fact]
    public async Task Replay_ComesOutOnTheStreamToo()
    {
        await Post("api/source/replay", $$"""{"file":"{{Demo}}","speed":0}""");
        await Until(s => (string?)s["connection"]!["state"] == "finished");

        using var response = await Http.GetAsync("api/stream", HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        string? line;
        // Skips the event and id lines up to the first data line, the payload of the snapshot
        // event.
        while ((line = await reader.ReadLineAsync()) != null && !line.StartsWith("data: ")) { }
        var snapshot = JsonNode.Parse(line!["data: ".Length..])!;

        Assert.Equal(["7", "23", "55"], snapshot["field"]!.AsArray().Select(c => (string?)c!["number"]));
        Assert.Equal("replay", (string?)snapshot["connection"]!["mode"]);
    }

    [Fact]
    public async Task SavedSource_IsResumedAtStart()
    {
        var data = ServerProcess.TempDir();
        try
        {
            // Written before the server starts, so the saved sims source is there to resume.
            File.WriteAllText(Path.Combine(data, "source.json"), """{"mode":"sims"}""");
            // A separate process on its own data folder, so the shared fixture's state plays no
            // part.
            using var server = await ServerProcess.StartAsync("--edition", "sim", "--data_root", data);

            string? source = null;
            // Polls up to 300 times, 100 ms apart, until the connection reports the sims source.
            for (var i = 0; i < 300 && source != "sims"; i++, await Task.Delay(100))
                source = (string?)JsonNode.Parse(await server.Http.GetStringAsync("api/state"))!["connection"]!["source"];

            Assert.Equal("sims", source);
        }
        finally { Directory.Delete(data, true); }
    }

    private string CopyIn(string part, string file)
    {
        // Overwrites, as the shared data folder may already hold the file from an earlier test.
        File.Copy(Path.Combine(TimingHost.Data, part, file), Path.Combine(sim.Server.DataRoot, file), true);
        return "data/" + file;
    }

    private async Task<JsonNode> State() => JsonNode.Parse(await Http.GetStringAsync("api/state"))!;

    private async Task<JsonNode> Until(Func<JsonNode, bool> done)
    {
        var state = await State();
        for (var until = DateTime.UtcNow.AddSeconds(60); !done(state) && DateTime.UtcNow < until; state = await State())
            await Task.Delay(100);
        Assert.True(done(state));
        return state;
    }

    private Task<HttpResponseMessage> Post(string path, string body) => Http.PostAsync(path, Json(body));
}

/*
 * Runs TimingService in process through TimingHost, each test on its own temporary data folder
 * that disposal deletes, and reaches the timing routes on the loopback port where ServeAsync maps
 * them. DisplayStandIn plays the test recording to a local port, and SilentPort accepts
 * connections and stays quiet. The tests post JSON through Post and then poll the captured state
 * with host.Until. RaceShown is the common finish condition: the field must list #7, #23 and #55
 * in that order, each at its position with three laps done.
 */
using System.Net;
using System.Text.Json.Nodes;
using NatsoftDisplay;
using WeldeRex.Server.Support;
using static WeldeRex.Tests.Server.ServerProcess;

namespace WeldeRex.Tests.Server.Timing;

/// <summary>
/// The Motorsport timing jobs, begun behind the shut licence gate: the routes' own code over
/// TimingService (<see cref="TimingHost.ServeAsync"/>), read on the state TimingService captures,
/// on the Natsoft test recording (a 3-lap race of #7, #23 and #55).
/// </summary>
public sealed class MotorsportTimingTests
{
    private const string Race = "20260314-035950_GTS_R1.nrs";
    private static readonly string Recording = Path.Combine(TimingHost.Data, "natsoft", Race);

    /// <summary>
    /// Compares the whole field in order as (number, position, laps done) tuples, so an extra car
    /// or a swapped position fails it.
    /// </summary>
    private static bool RaceShown(TimingHost host) =>
        host.Snapshot.Field.Select(c => (c.Number, c.Pos, c.LapsDone)).SequenceEqual([("7", 1, 3), ("23", 2, 3), ("55", 3, 3)]);

    [Fact]
    public async Task Live_AgainstTheDisplayStandIn_ShowsTheCarsAndWritesARecording()
    {
        await using var display = new DisplayStandIn(Recording, 0, 0);
        await using var host = TimingHost.Start();
        var http = await host.ServeAsync();
        // The route's defaults: the saved natsoft_host and natsoft_port.
        host.Settings.Save(host.Settings.Current with { NatsoftHost = "127.0.0.1", NatsoftPort = display.Port });

        Assert.Equal(HttpStatusCode.OK, (await Post(http, "api/source/live", "")).StatusCode);

        // Until polls the captured state every 50 ms for up to 60 s and returns false on timeout.
        Assert.True(await host.Until(RaceShown));
        Assert.Equal("live", host.Connection.Mode);
        Assert.EndsWith(".nrs", host.Connection.Recording);
        var feed = JsonNode.Parse(await http.GetStringAsync("api/diagnostics/feed"))!;
        Assert.True((long)feed["records"]! > 0);
        Assert.Equal(HttpStatusCode.OK, (await Post(http, "api/source/stop", "{}")).StatusCode);
        // Exactly one .nrs file must be written anywhere under the data folder; a second file or
        // none fails Single.
        var written = Assert.Single(Directory.GetFiles(host.Paths.DataRoot, "*.nrs", SearchOption.AllDirectories));
        // The written recording must have the same length as the source recording.
        Assert.Equal(File.ReadAllBytes(Recording).Length, new FileInfo(written).Length);

        // The recording is listed and replays into the same race.
        var listed = (string?)Assert.Single(JsonNode.Parse(await http.GetStringAsync("api/files"))!.AsArray())!["path"];
        Assert.Equal(HttpStatusCode.OK, (await Post(http, "api/source/replay", $$"""{"file":"{{listed}}","speed":0}""")).StatusCode);
        Assert.True(await host.Until(h => h.Connection.State == "finished" && RaceShown(h)));
    }

    [Theory]
    [InlineData("""{"host":"","port":4444}""")]
    [InlineData("""{"port":0}""")]
    [InlineData("""{"port":"4444"}""")]
    [InlineData("""[]""")]
    public async Task Live_WithABadHostOrPort_IsRefused(string body)
    {
        await using var host = TimingHost.Start();
        var http = await host.ServeAsync();

        Assert.Equal(HttpStatusCode.BadRequest, (await Post(http, "api/source/live", body)).StatusCode);
        // Each body fails in its own way (empty host, zero port, port as a string, an array for an
        // object), and the mode staying idle shows the refusal started nothing.
        Assert.Equal("idle", host.Connection.Mode);
    }

    [Fact]
    public async Task SavedLiveSource_IsResumedAtStart()
    {
        await using var display = new DisplayStandIn(Recording, 0, 0);
        var saved = Path.Combine(Path.GetTempPath(), "welderex-source-" + Guid.NewGuid().ToString("N")[..8] + ".json");
        await using (var first = TimingHost.Start())
        {
            // Started on the service directly, without HTTP; the source file it saves is copied
            // out while the host is still open, since disposal deletes its root.
            await first.Timing.StartLiveAsync("127.0.0.1", display.Port);
            // source.json outlives the server; the next start reads it.
            File.Copy(first.Paths.SourceFile, saved);
        }
        // The before callback runs after the new root folder exists and before the TimingHost
        // constructor, so source.json already sits in root/data, the data_root the constructor
        // configures, when the service is built.
        await using var host = TimingHost.Start(before: next =>
        {
            Directory.CreateDirectory(Path.Combine(next, "data"));
            File.Move(saved, Path.Combine(next, "data", "source.json"));
        });

        Assert.True(await host.Timing.ResumeSavedSourceAsync());
        Assert.True(await host.Until(RaceShown));
    }

    [Theory]
    [InlineData("receiving")]
    [InlineData("refused")]
    public async Task SourceTestAndFind_SayWhatTheDisplayPortDoes(string expected)
    {
        await using var display = new DisplayStandIn(Recording, 0, 0);
        await using var host = TimingHost.Start();
        var http = await host.ServeAsync();
        // For "refused" the probe goes to a port from FreePort, not to the display's.
        var port = expected == "receiving" ? display.Port : FreePort();

        var test = JsonNode.Parse(await (await Post(http, "api/source/test", $$"""{"host":"127.0.0.1","port":{{port}}}""")).Content.ReadAsStringAsync())!;
        var find = JsonNode.Parse(await (await Post(http, "api/source/find", $$"""{"port":{{port}}}""")).Content.ReadAsStringAsync())!;

        Assert.Equal(expected, (string?)test["status"]);
        // find carries found.status only when a port answered; otherwise the ?. yields null.
        Assert.Equal(expected == "receiving" ? "receiving" : null, (string?)find["found"]?["status"]);
        // A host name containing a space is answered with 400 in either case.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(http, "api/source/test", """{"host":"a b","port":4444}""")).StatusCode);
    }

    [Theory]
    [InlineData("no_data")]
    [InlineData("unknown_host")]
    public async Task SourceTest_TellsASilentPortFromAnUnknownHost(string expected)
    {
        using var silent = new SilentPort();
        var host = expected == "unknown_host" ? "natsoft-pc.invalid" : "127.0.0.1";

        var result = await NatsoftTest.RunAsync(host, silent.Port, dataWait: TimeSpan.FromMilliseconds(300),
            resolve: (_, _) => throw new System.Net.Sockets.SocketException(11001));

        Assert.Equal(expected, result.Status);
    }

    [Fact]
    public async Task Replay_OfANrsFile_YieldsTheRecordingsCarsAndLaps_AndSeekMovesTheClock()
    {
        await using var host = TimingHost.Start();
        var http = await host.ServeAsync();
        // Copy returns the name with the catalogue's data prefix, the form the replay route takes.
        var name = host.Copy("natsoft", Race);

        Assert.Equal(HttpStatusCode.OK, (await Post(http, "api/source/replay", $$"""{"file":"{{name}}","speed":0}""")).StatusCode);
        Assert.True(await host.Until(h => h.Connection.State == "finished" && RaceShown(h)));
        var end = host.Connection.PositionTod;

        // Seeking back to record 3 after the replay finished must move the clock earlier than the
        // end, and the session's last time of day must match the tod the seek answered.
        var seek = JsonNode.Parse(await (await Post(http, "api/source/seek", """{"record":3}""")).Content.ReadAsStringAsync())!;

        Assert.Equal(3, (int)seek["record"]!);
        Assert.Equal(3, host.Connection.PositionRecord);
        Assert.True(host.Connection.PositionTod < end);
        Assert.Equal((double)seek["tod"]!, host.Snapshot.Session.LastTod);
    }

    [Fact]
    public async Task CarMarkedOut_ShowsOut_AndBackToTheFeedsReading()
    {
        await using var host = TimingHost.Start();
        var http = await host.ServeAsync();
        await Post(http, "api/source/replay", $$"""{"file":"{{host.Copy("natsoft", Race)}}","speed":0}""");
        Assert.True(await host.Until(RaceShown));

        Assert.Equal(HttpStatusCode.OK, (await http.PutAsync("api/cars/23/out", Json("""{"out":true}"""))).StatusCode);
        Assert.True(host.Snapshot.Cars["23"].Out);
        Assert.True((bool)JsonNode.Parse(await http.GetStringAsync("api/cars/23"))!["out"]!);
        // Sending null clears the mark, so Out falls back to the feed's reading; car 99 is not in
        // the race, and a string is not a boolean.
        Assert.Equal(HttpStatusCode.OK, (await http.PutAsync("api/cars/23/out", Json("""{"out":null}"""))).StatusCode);
        Assert.False(host.Snapshot.Cars["23"].Out);
        Assert.Equal(HttpStatusCode.NotFound, (await http.PutAsync("api/cars/99/out", Json("""{"out":true}"""))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsync("api/cars/23/out", Json("""{"out":"yes"}"""))).StatusCode);
    }

    [Fact]
    public async Task RecordingsAndFolders_ShowTheDataFolder()
    {
        await using var host = TimingHost.Start();
        var http = await host.ServeAsync();
        host.Copy("natsoft", Race);
        // Only a file left alone for a minute is read through for its laps; the copy keeps the
        // checkout's time, which on a fresh checkout is just now.
        File.SetLastWriteTimeUtc(Path.Combine(host.Paths.DataRoot, Race), DateTime.UtcNow.AddMinutes(-5));

        // The first listing sets the catalogue reading; WhenIdleAsync waits for that to finish so
        // that the second listing carries the lap count.
        await http.GetStringAsync("api/recordings");
        await host.Catalog.WhenIdleAsync();
        var recordings = JsonNode.Parse(await http.GetStringAsync("api/recordings"))!["recordings"]!.AsArray();
        var folders = JsonNode.Parse(await http.GetStringAsync("api/folders"))!;

        Assert.Contains(recordings, r => (string?)r!["file"] == Race && (int?)r["laps"] > 0);
        Assert.Equal(host.Paths.DataRoot, (string?)folders["data_dir"]);
    }

    [Theory]
    [InlineData("data/race.ircap")]
    public async Task Replay_OfABadFileName_IsRefused(string name)
    {
        await using var host = TimingHost.Start();
        var http = await host.ServeAsync();
        host.Copy("natsoft", Race);
        host.Copy("iracing", "race.ircap");

        // The .ircap copied into the data folder is still answered with 404 by this edition, and
        // the mode stays idle.
        Assert.Equal(HttpStatusCode.NotFound, (await Post(http, "api/source/replay", $$"""{"file":"{{name}}","speed":0}""")).StatusCode);
        Assert.Equal("idle", host.Connection.Mode);
    }

    /// <summary>A loopback port that accepts and never sends; once disposed, nothing listens there.</summary>
    private sealed class SilentPort : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back.
        /// </summary>
        private readonly System.Net.Sockets.TcpListener listener = new(IPAddress.Loopback, 0);
        public SilentPort() => listener.Start();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public void Dispose() => listener.Stop();
    }

    private static Task<HttpResponseMessage> Post(HttpClient http, string path, string body) => http.PostAsync(path, Json(body));
}

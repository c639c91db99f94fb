using NatsoftDisplay;
using WeldeRex.Server.Support;
using WeldeRex.Server.Timing;

namespace WeldeRex.Tests.Server.Timing;

/// <summary>
/// The Motorsport timing jobs, begun behind the shut licence gate: through TimingService and the
/// code the routes call, on the Natsoft test recording (a 3-lap race of #7, #23 and #55).
/// </summary>
public sealed class MotorsportTimingTests
{
    private const string Race = "20260314-035950_GTS_R1.nrs";
    private static readonly string Recording = Path.Combine(TimingHost.Data, "natsoft", Race);

    private static bool RaceShown(TimingHost host) =>
        host.Snapshot.Field.Select(c => (c.Number, c.Pos, c.LapsDone)).SequenceEqual([("7", 1, 3), ("23", 2, 3), ("55", 3, 3)]);

    [Fact]
    public async Task Live_AgainstTheDisplayStandIn_ShowsTheCarsAndWritesARecording()
    {
        await using var display = new DisplayStandIn(Recording, 0, 0);
        await using var host = TimingHost.Start();
        // The route's defaults: the saved natsoft_host and natsoft_port.
        host.Settings.Save(host.Settings.Current with { NatsoftHost = "127.0.0.1", NatsoftPort = display.Port });

        await host.Timing.StartLiveAsync(host.Settings.Current.NatsoftHost, host.Settings.Current.NatsoftPort);

        Assert.True(await host.Until(RaceShown));
        Assert.Equal("live", host.Connection.Mode);
        Assert.True(host.Timing.FeedDiagnostics().Records > 0);
        Assert.EndsWith(".nrs", host.Connection.Recording);
        await host.Timing.StopAsync();
        var written = Assert.Single(Directory.GetFiles(host.Paths.DataRoot, "*.nrs", SearchOption.AllDirectories));
        Assert.Equal(File.ReadAllBytes(Recording).Length, new FileInfo(written).Length);

        // The recording replays into the same race.
        var listed = Assert.Single(await host.Files.ListAsync());
        await host.Timing.StartReplayAsync(host.Files.Resolve(listed.Path)!, 0);
        Assert.True(await host.Until(h => h.Connection.State == "finished" && RaceShown(h)));
    }

    [Fact]
    public async Task SavedLiveSource_IsResumedAtStart()
    {
        await using var display = new DisplayStandIn(Recording, 0, 0);
        string root;
        await using (var first = TimingHost.Start())
        {
            root = first.Root;
            await first.Timing.StartLiveAsync("127.0.0.1", display.Port);
            // source.json outlives the server; the next start reads it.
            File.Copy(first.Paths.SourceFile, Path.Combine(Path.GetTempPath(), Path.GetFileName(root) + ".source.json"));
        }
        var saved = Path.Combine(Path.GetTempPath(), Path.GetFileName(root) + ".source.json");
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
    [InlineData("no_data")]
    [InlineData("refused")]
    [InlineData("unknown_host")]
    public async Task SourceTest_SaysWhatTheDisplayPortDoes(string expected)
    {
        await using var display = new DisplayStandIn(Recording, 0, 0);
        // A port that accepts and says nothing; stopped, a port nothing listens on.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        var port = expected == "receiving" ? display.Port : ((System.Net.IPEndPoint)silent.LocalEndpoint).Port;
        if (expected == "refused") silent.Stop();
        var host = expected == "unknown_host" ? "natsoft-pc.invalid" : "127.0.0.1";

        var result = await NatsoftTest.RunAsync(host, port, dataWait: TimeSpan.FromMilliseconds(300),
            resolve: (_, _) => throw new System.Net.Sockets.SocketException(11001));
        var found = await NatsoftTest.FindAsync("127.0.0.1", port, dataWait: TimeSpan.FromMilliseconds(300));
        silent.Stop();

        Assert.Equal(expected, result.Status);
        // Find tries this machine's port: what answers there decides.
        Assert.Equal(expected switch { "receiving" => "receiving", "refused" => null, _ => "no_data" }, found.Found?.Status);
    }

    [Fact]
    public async Task Replay_OfANrsFile_YieldsTheRecordingsCarsAndLaps_AndSeekMovesTheClock()
    {
        await using var host = TimingHost.Start();
        var path = host.Files.Resolve(host.Copy("natsoft", Race))!;

        await host.Timing.StartReplayAsync(path, 0);
        Assert.True(await host.Until(h => h.Connection.State == "finished" && RaceShown(h)));
        var end = host.Connection.PositionTod;

        var seek = await host.Timing.SeekAsync(3, null);

        Assert.Equal(3, seek!.Record);
        Assert.True(host.Connection.PositionTod < end);
        Assert.Equal(3, host.Connection.PositionRecord);
        Assert.Equal(seek.Tod, host.Snapshot.Session.LastTod);
    }

    [Fact]
    public async Task CarMarkedOut_ShowsOut_AndBackToTheFeedsReading()
    {
        await using var host = TimingHost.Start();
        await host.Timing.StartReplayAsync(host.Files.Resolve(host.Copy("natsoft", Race))!, 0);
        Assert.True(await host.Until(RaceShown));

        Assert.True(await host.Timing.SetCarOutAsync("23", true));
        Assert.True(host.Snapshot.Cars["23"].Out);
        Assert.True(host.Timing.GetCar("23").Out);
        Assert.True(await host.Timing.SetCarOutAsync("23", null));
        Assert.False(host.Snapshot.Cars["23"].Out);
        Assert.False(await host.Timing.SetCarOutAsync("99", true));
    }

    [Fact]
    public async Task Recordings_ListTheDataFoldersRecording()
    {
        await using var host = TimingHost.Start();
        host.Copy("natsoft", Race);

        var listed = (await host.Files.ListAsync()).Select(f => f.Path);
        await host.Catalog.ViewAsync();
        await host.Catalog.WhenIdleAsync();
        var view = await host.Catalog.ViewAsync();

        Assert.Equal(["data/" + Race], listed);
        Assert.Contains(view.Recordings, r => r.File == Race && r.Laps > 0);
    }

    [Theory]
    [InlineData("data/../" + Race)]
    [InlineData("data/none.nrs")]
    [InlineData("data/race.ircap")]
    [InlineData("/etc/passwd")]
    [InlineData("")]
    public async Task BadFileName_IsNotResolved(string name)
    {
        await using var host = TimingHost.Start();
        host.Copy("natsoft", Race);
        host.Copy("iracing", "race.ircap");

        Assert.Null(host.Files.Resolve(name));
    }
}

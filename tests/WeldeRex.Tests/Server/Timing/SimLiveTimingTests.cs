using WeldeRex.Connectors.Sims.Live;
using WeldeRex.Stubs.AccBroadcast;
using WeldeRex.Stubs.IRacingSdk;
using WeldeRex.Tests.Sims;

namespace WeldeRex.Tests.Server.Timing;

/// <summary>
/// The Sim live sources behind <c>POST /api/source/iracing</c> and <c>/api/source/sims</c>, with the
/// stand-ins in place of the sims' shared memory and ACC's broadcasting port (TimingService's source
/// factories, which off Windows give the sim-less sources).
/// </summary>
public sealed class SimLiveTimingTests
{
    [Fact]
    public async Task IRacingLive_OverTheStandIn_ShowsTheRace_AndRecordsIt()
    {
        await using var host = TimingHost.Start("sim");
        using var sdk = new CaptureSdkSource(Path.Combine(TimingHost.Data, "iracing", "race.ircap"));
        host.Timing.SdkSourceFactory = () => sdk;
        var http = await host.ServeAsync();

        Assert.Equal(System.Net.HttpStatusCode.OK, (await http.PostAsync("api/source/iracing", null)).StatusCode);

        Assert.True(await host.Until(h =>
            h.Snapshot.Field.Select(c => (c.Number, c.Pos, c.LapsDone)).SequenceEqual([("7", 1, 3), ("12", 2, 3), ("33", 3, 3)])));
        Assert.Equal(("live", "iracing", "7"), (host.Connection.Mode, host.Connection.Source, host.Connection.PlayerCar));
        await host.Timing.StopAsync();
        Assert.Single(Directory.GetFiles(host.Paths.IRacingRecordingsDir, "*.ircap"));
    }

    [Fact]
    public async Task SimsLive_OverTheAccStandIn_ShowsTheCarsAndTheirLaps()
    {
        // The stand-in runs its session twice as fast as the clock: a 30 s lap takes 15 s, and car #7
        // finishes its first lap after 0.75 s. Its updates are then 0.2 s of session apart, within the
        // 1.5 s in which the decoder matches a lap count to a line crossing (as in AccLiveTests).
        using var acc = AccBroadcastPeer.Start(port: 0, speed: 2);
        await using var host = TimingHost.Start("sim");
        var docs = Path.Combine(host.Root, "Documents");
        new BroadcastingConfig(acc.Port, "asd", "").Save(BroadcastingConfig.PathIn(docs));
        var memory = AccLiveTests.AccMemory();
        host.Timing.GameProbeFactory = () => new AccLiveTests.AccRunning();
        host.Timing.RegionSourceFactory = () => memory;
        host.Timing.SimDocuments = docs;

        var http = await host.ServeAsync();

        Assert.Equal(System.Net.HttpStatusCode.OK, (await http.PostAsync("api/source/sims", null)).StatusCode);

        Assert.True(await host.Until(h => h.Snapshot.Cars.Count == 3 && h.Snapshot.Cars.TryGetValue("7", out var car) && car.LastTime == 30.0));
        Assert.Equal(["7", "22", "63"], host.Snapshot.Cars.Keys.OrderBy(int.Parse));
        Assert.Equal(("live", "acc", "connected"), (host.Connection.Mode, host.Connection.Source, host.Connection.State));
    }

    [Fact]
    public async Task ReplayAfterALaterOne_RunsTheSessionClockFromItsOwnTimes()
    {
        await using var host = TimingHost.Start("sim");
        await host.Timing.StartReplayAsync(host.Files.Resolve(host.Copy("sims", "ac-practice.simcap"))!, 0);
        Assert.True(await host.Until(h => h.Connection.State == "finished"));

        // The iRacing capture's times of day are earlier than the practice's.
        await host.Timing.StartReplayAsync(host.Files.Resolve(host.Copy("iracing", "race.ircap"))!, 0);
        Assert.True(await host.Until(h => h.Connection.State == "finished"));

        Assert.Equal(host.Connection.PositionTod, host.Snapshot.Session.LastTod);
    }
}

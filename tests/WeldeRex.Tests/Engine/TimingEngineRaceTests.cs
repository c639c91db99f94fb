/*
 * Checks the engine state after the fixture race: the order, the lap history, gaps taken from the
 * line crossings, the fastest lap and the flag timeline, all read through Snapshot and GetCar.
 */
using WeldeRex.Engine;

namespace WeldeRex.Tests.Engine;

public class TimingEngineRaceTests
{
    [Fact]
    public void A_short_race_yields_order_laps_gaps_and_flag()
    {
        var engine = RaceFixture.Race();
        var snap = engine.Snapshot();

        Assert.True(engine.SessionActive);
        Assert.Equal("2026 Test Cup-R1", engine.SessionKey);
        Assert.True(snap.Session.IsRace);
        Assert.Equal(3, snap.Session.Entries);
        Assert.Equal(["1", "2", "3"], snap.Field.Select(c => c.Number));
        Assert.Equal([1, 2, 3], snap.Field.Select(c => c.Pos));
        // Car 2 started from pole and is now second.
        Assert.Equal(-1, snap.Cars["2"].PosChange);

        var car2 = engine.GetCar("2")!;
        Assert.Equal(2, car2.LapsDone);
        // Lap times come straight from the classification rows, including the 101.5 of lap 1,
        // which counts from the start of the race.
        Assert.Equal([101.5, 90.5], car2.Laps!.Select(l => l.Time!.Value));
        Assert.Equal(90.5, car2.Best.Time);
        Assert.Equal("Ben Baker", car2.Driver);

        // Gaps come from the latest line crossings: 36192.0 - 36190.0 and 36195.0 - 36192.0.
        Assert.Null(snap.Cars["1"].RunGap);
        Assert.Equal(2.0, snap.Cars["2"].RunGap);
        Assert.Equal(5.0, snap.Cars["3"].RunGap);
        // RunGap measures to the leader (36195.0 - 36190.0 = 5.0) and RunInt to the car ahead
        // (36195.0 - 36192.0 = 3.0).
        Assert.Equal(3.0, snap.Cars["3"].RunInt);
        Assert.Equal(0, snap.Cars["3"].LapsDown);

        // Race lap 1 never sets the fastest lap.
        Assert.Equal(90.0, snap.Session.Fastest.Time);
        Assert.Equal("1", snap.Session.Fastest.Car);
        Assert.Equal(2, snap.Session.Fastest.Lap);

        Assert.Equal("Yellow", snap.Session.Status);
        Assert.Equal("SafetyCar", snap.Session.SubStatus);
        Assert.Equal(RaceFixture.Start, snap.Session.StartedTod);
        Assert.Equal(["Green", "Yellow"], snap.Flags.Select(f => f.Status));
        // The Yellow flag with sub status SafetyCar opens one safety-car period.
        Assert.Single(snap.ScPeriods);
        // Three cars times two classified laps each gives 6.
        Assert.Equal(6, snap.Counters.Laps);
    }
}

using WeldeRex.Connectors.IRacing.Overlay;
using WeldeRex.Connectors.IRacing.Replay;

namespace WeldeRex.Tests.IRacing;

public sealed class FuelTests
{
    [Fact]
    public void TheReplayedCarBurnsTwoAndAHalfLitresALap()
    {
        // The capture's player car (#7) burns 2.5 l a lap from 40 l.
        var file = IRacingReplayFile.Load(IRacingLiveTests.Capture);
        var last = file.Timeline.At(file.Timeline.LastTod!.Value)!;

        // Laps are measured between 2 Hz samples, so each is off by at most one sample's travel.
        Assert.Equal(2.5, last.Fuel.PerLapAvg!.Value, 0.05);
        var view = FuelMath.Compute(last, file.Timeline.RosterAt(last.Tod));
        Assert.Equal(last.Fuel.PerLapAvg, view.PerLap);
        Assert.Equal("avg", view.PerLapSource);
    }

    [Fact]
    public void EstimatesEarlyThenSkipsPitLapsAndRestartsOnRefuel()
    {
        var fuel = new FuelTracker();
        double t = 0;
        FuelStats Lap(int lap, double start, double burn, bool pit = false)
        {
            FuelStats s = FuelStats.None;
            for (int i = 0; i < 10; i++)
                s = fuel.Observe(true, lap, i / 10d, start - burn * i / 10d, pit && i is 4 or 5, t += 2);
            return s;
        }

        Assert.Equal(3.0, Lap(1, 40, 3).PerLapEst);   // no full lap yet: burned over distance
        Lap(2, 37, 3);
        Assert.Equal((1, 3.0), (Lap(3, 34, 2) is var s ? (s.Laps, s.PerLapAvg!.Value) : default));
        Lap(4, 32, 5, pit: true);                      // through the pits mid-lap: not counted
        Lap(5, 27, 2);
        Assert.Equal(2, fuel.Stats.Laps);
        Assert.Equal(2.5, fuel.Stats.PerLapAvg);
        Lap(6, 60, 2);                                  // refuelled: the lap under way is not paired
        Assert.Equal(2, Lap(7, 58, 2).Laps);
    }
}

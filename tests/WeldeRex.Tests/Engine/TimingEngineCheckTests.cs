using WeldeRex.Contracts.Events;
using WeldeRex.Engine;

namespace WeldeRex.Tests.Engine;

public class TimingEngineCheckTests
{
    private static LoopCrossingsUpdated Loop(string compId, int pos, double tod)
    {
        var tods = new double?[pos + 1];
        tods[pos] = tod;
        return new LoopCrossingsUpdated { Tod = tod, Rows = [new LoopCrossingRow { CompId = compId, Pos = pos, Tods = tods, Segments = [] }] };
    }

    [Fact]
    public void Laps_are_checked_against_the_loop_crossings_and_differing_fields_logged()
    {
        var engine = RaceFixture.Race();
        // Car 1's lap 3 as the loops timed it: 30.0 to Int1, 30.0 to Int2, 30.0 to the line.
        engine.Apply(Loop("101", 4, 36220.0));
        engine.Apply(Loop("101", 5, 36250.0));
        engine.Apply(RaceFixture.Line(("101", 36280.0)));
        engine.Apply(new ClassificationUpdated
        {
            Tod = 36280.0,
            Rows = [new ClassificationRow { CompId = "101", DriverId = "d1", Pos = 1, LastLap = 3, LastTime = 90.0, LastTod = 36280.0,
                LastSec1Time = 30.0, LastSec2Time = 30.5, LastSec3Time = 30.0 }],
        });

        var checks = engine.Snapshot().OrderDiscrepancies;
        // Lap 2 of each car and car 1's lap 3 had line crossings at both ends; race lap 1 starts on the grid.
        Assert.Equal(4, checks.Checked);
        Assert.Equal(1, checks.Count);
        var entry = Assert.Single(checks.Recent);
        Assert.Equal(("1", 3, "s2", 30.0, 30.5), (entry.Car, entry.Lap, entry.Field, entry.Ours!.Value, entry.Natsoft!.Value));
    }
}

/*
 * Checks two things the engine works out from the feed itself. First, each lap's sector times are
 * rebuilt from loop crossings and compared with the classification, and any field that differs is
 * logged. Second, a qualifying run under a category rule gives a predicted race grid, which is set
 * beside the grid slots that arrive in the race header.
 */
using WeldeRex.Contracts.Events;
using WeldeRex.Engine;

namespace WeldeRex.Tests.Engine;

public class TimingEngineCheckTests
{
    /// <summary>
    /// Builds one crossing row for a single car. Its Tods array has pos + 1 entries and only index
    /// pos is filled, so the row reports a crossing at that one loop position and leaves the others
    /// null.
    /// </summary>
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
        engine.Apply(Loop("101", 4, RaceFixture.Day + 36220.0));
        engine.Apply(Loop("101", 5, RaceFixture.Day + 36250.0));
        engine.Apply(RaceFixture.Line(("101", RaceFixture.Day + 36280.0)));
        engine.Apply(new ClassificationUpdated
        {
            Tod = RaceFixture.Day + 36280.0,
            Rows = [new ClassificationRow { CompId = "101", DriverId = "d1", Pos = 1, LastLap = 3, LastTime = 90.0, LastTod = RaceFixture.Day + 36280.0,
                LastSec1Time = 30.0, LastSec2Time = 30.5, LastSec3Time = 30.0 }],
        });

        var checks = engine.Snapshot().OrderDiscrepancies;
        // Lap 2 of each car and car 1's lap 3 had line crossings at both ends; race lap 1 starts on the grid.
        Assert.Equal(4, checks.Checked);
        // Tracing car 1's lap 3: the line at 36190 to the first loop at 36220 gives 30.0, then
        // 30.0 to 36250, then 30.0 to the line at 36280. Only s2 differs from the reported 30.5,
        // so a single discrepancy is logged.
        Assert.Equal(1, checks.Count);
        var entry = Assert.Single(checks.Recent);
        // The entry names the car by its number "1", not by its CompId "101". Ours is the
        // loop-derived time and the other value is what the feed reported.
        Assert.Equal(("1", 3, "s2", 30.0, 30.5), (entry.Car, entry.Lap, entry.Field, entry.Ours!.Value, entry.Natsoft!.Value));
    }
}

public class TimingEngineGridTests
{
    [Fact]
    public void A_race_grid_sets_natsofts_slots_beside_the_qualifying_run_here()
    {
        // The rule ties the series to a grid for "Race 1" ordered by each car's fastest qualifying
        // lap.
        var rule = CategoryRule.Parse("""{"series":["2026 Test Cup"],"qualifying":{"grids":[{"race":"Race 1","lap":"fastest"}]}}""", "test.json");
        var engine = new TimingEngine(new EngineOptions { Categories = [rule] });
        var qualifying = RaceFixture.Header("Q1", "Qualify");
        // The qualifying header comes with an empty grid, so the grid shown during this session is
        // built from its own laps.
        engine.Apply(qualifying with { Event = qualifying.Event with { Description1 = "Qualifying" }, Grid = [] });
        engine.Apply(RaceFixture.Flag(RaceFixture.Start, "Green"));
        engine.Apply(RaceFixture.Classification(("101", 1, 1, 95.0, RaceFixture.Day + 36095.0), ("102", 2, 1, 96.0, RaceFixture.Day + 36096.0), ("103", 3, 1, 97.0, RaceFixture.Day + 36097.0)));
        engine.Apply(RaceFixture.Classification(("101", 1, 2, 90.0, RaceFixture.Day + 36185.0), ("102", 2, 2, 90.4, RaceFixture.Day + 36186.4), ("103", 3, 2, 91.0, RaceFixture.Day + 36188.0)));
        // The qualifying's own grid: gaps to P1, not to the car ahead.
        Assert.Equal([0, 0.4, 1.0], engine.Snapshot().Session.Grid.Slots.Select(s => s.QualGap!.Value));
        engine.Apply(RaceFixture.Flag(RaceFixture.Day + 36200, "Ended"));
        // The Ended flag finalizes the qualifying and keeps it as the single own-qualifying result
        // that the next race can use.
        Assert.Single(engine.OwnQualifying);

        // Race 1 of the same meeting: Natsoft puts car 2 on pole, qualifying predicts car 1.
        engine.Apply(RaceFixture.Header());
        var grid = engine.Snapshot().Session.Grid;

        Assert.Equal("natsoft", grid.Source);
        Assert.Equal(("2026 Test Cup-Q1", "Race 1", "fastest", "this_run"), (grid.Qualifying.Key, grid.Qualifying.Race, grid.Qualifying.Rule, grid.Qualifying.Origin));
        // Slots keep the header's order (102, 101, 103, shown as cars 2, 1, 3). The fastest-lap
        // order 90.0 < 90.4 < 91.0 predicts car 1 on pole, so the first two slots differ and car
        // 3's slot 3 matches.
        Assert.Equal(["2", "1", "3"], grid.Slots.Select(s => s.Car));
        Assert.Equal([2, 1, 3], grid.Slots.Select(s => s.PredictedSlot!.Value));
        Assert.Equal([true, true, false], grid.Slots.Select(s => s.Differs!.Value));
        Assert.Equal([90.4, 90.0, 91.0], grid.Slots.Select(s => s.QualTime!.Value));
        Assert.Empty(grid.NotOnGrid);
    }
}

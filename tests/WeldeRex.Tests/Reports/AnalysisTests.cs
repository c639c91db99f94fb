/*
 * Checks the pit-loss, race and weekend analyses on hand-built data. Lap and Race build a one-car
 * or two-car race whose track places the pit entry, pit exit and timing loops at fixed distances.
 * Each expected number can therefore be worked out by hand from the given lap times.
 */
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;

namespace WeldeRex.Tests.Reports;

public class AnalysisTests
{
    /// <summary>
    /// A lap counts as clean only when it is neither an in lap nor an out lap; position and driver
    /// are both fixed at 1.
    /// </summary>
    private static LapData Lap(int n, double t, bool pitIn = false, bool outLap = false, double lane = 0) =>
        new() { Lap = n, Time = t, PitIn = pitIn, OutLap = outLap, PitLaneTime = lane, Pos = 1, Driver = 1, Clean = !pitIn && !outLap };

    /// <summary>
    /// The timing loops sit at 1000 m and 2000 m of a 2500 m lap, with pit entry at 2300 m and pit
    /// exit at 200 m from the line. Final rows follow the dictionary's order with Grid 2 - i, so
    /// the first car listed finishes 1st from grid 2 and the second finishes 2nd from grid 1.
    /// </summary>
    private static SessionData Race(IReadOnlyDictionary<string, IReadOnlyList<LapData>> laps) => new()
    {
        Snapshot = new SessionSnapshot { Session = new SessionInfo { Track = new TrackView { PitEntryFromMain = 2300, PitExitFromMain = 200 } } },
        Kind = "R",
        Competitors = laps.Keys.ToDictionary(n => n, n => new CompetitorData { Number = n, Driver = "Driver " + n, Drivers = [new DriverData { Id = "1", Name = "Driver " + n }] }),
        Laps = laps,
        Final = [.. laps.Select((kv, i) => new FinalRow { Number = kv.Key, Pos = i + 1, Grid = 2 - i, Laps = kv.Value.Count, FastLap = 2 })],
        LoopMetres = [1000, 2000],
        TrackLengthM = 2500,
    };

    [Fact]
    public void PitLossSplitsTheRoadLossBetweenEntryAndExitRoads()
    {
        // Green pace 90 s; in lap 100, out lap 110, 25 s in the lane. The lane bypasses 400 m of a 2500 m lap
        // (14.4 s at pace), so the roads cost 100 + 110 - 180 - (25 - 14.4) = 19.4 s, split 300 m : 800 m
        // between the roads from the loop at 2000 m to the entry line and from the exit line to the loop at 1000 m.
        SessionData d = Race(new Dictionary<string, IReadOnlyList<LapData>>
        {
            ["7"] = [Lap(1, 95), Lap(2, 90), Lap(3, 90), Lap(4, 100, pitIn: true, lane: 25), Lap(5, 110, outLap: true), Lap(6, 90)],
        });

        PitLossSession p = PitLossAnalysis.Analyse(d);

        PitLossStop stop = Assert.Single(p.Stops);
        Assert.Equal(4, stop.Lap);
        Assert.Equal(19.4, stop.TotalS, 2);
        // The entry road runs from 2000 to 2300 m, which is 300 m, and the exit road from 200 to
        // 1000 m, which is 800 m. Entry therefore gets 300/1100 of the 19.4 s, about 5.29 s.
        Assert.Equal(19.4 * 300 / 1100, stop.EntryS, 2);
        // With one measured stop, the field median is that stop.
        Assert.Equal(19.4, p.FieldMedianS!.Value, 2);
        Assert.Equal((2000, 2300, 200, 1000), (p.LoopBeforeEntryM, p.PitEntryM, p.PitExitM, p.LoopAfterExitM));
    }

    [Fact]
    public void StopsUnderTheSafetyCarAreNotMeasured()
    {
        LapData scIn = new() { Lap = 3, Time = 120, PitIn = true, PitLaneTime = 25, Sc = true, Pos = 1, Driver = 1 };
        // The in lap is flagged Sc, so the stop is counted under caution and not measured. With no
        // measured stop there is no median.
        SessionData d = Race(new Dictionary<string, IReadOnlyList<LapData>> { ["7"] = [Lap(1, 95), Lap(2, 90), scIn, Lap(4, 110, outLap: true), Lap(5, 90)] });

        PitLossSession p = PitLossAnalysis.Analyse(d);

        Assert.Empty(p.Stops);
        Assert.Equal(1, p.CautionStops);
        Assert.Null(p.FieldMedianS);
    }

    [Fact]
    public void RaceStintsSplitAtThePitStopWithTheirDegradation()
    {
        SessionData d = Race(new Dictionary<string, IReadOnlyList<LapData>>
        {
            ["7"] = [Lap(1, 100), Lap(2, 90.0), Lap(3, 90.2), Lap(4, 95, pitIn: true, lane: 25), Lap(5, 110, outLap: true),
                Lap(6, 90.1), Lap(7, 90.3), Lap(8, 90.5), Lap(9, 90.7), Lap(10, 90.9)],
            ["12"] = [Lap(1, 101), Lap(2, 90.4), Lap(3, 90.5), Lap(4, 90.6), Lap(5, 90.7), Lap(6, 90.8), Lap(7, 90.9), Lap(8, 91.0), Lap(9, 91.1), Lap(10, 91.2)],
        });

        ScRace race = SupercarsRaceAnalysis.Analyse(d, "R1", "Race 1", "sprint");

        CarSummary car = race.Rows.Single(r => r.Number == "7");
        // The pit-in lap closes the first stint and the out lap opens the second.
        Assert.Equal([(1, 4), (5, 10)], car.Stints.Select(s => (s.From, s.To)));
        // Laps 6 to 10 rise by 0.2 s each, from 90.1 to 90.9.
        Assert.Equal(0.2, car.Stints[1].Deg!.Value, 3);
        Assert.Equal(1, car.Stops);
        Assert.Equal(95 - car.Pace, car.StopRows[0].InLoss!.Value, 3);
        // Car 7 starts on grid 2 and finishes 1st, one place gained.
        Assert.Equal(1, car.PosGain);
        // Car 7's 90.0 on lap 2 beats car 12's best of 90.4.
        Assert.Equal(("7", 90.0, 2), race.Fastest);
        Assert.Equal(["7", "12"], race.Rows.Select(r => r.Number));
    }

    [Fact]
    public void WeekendRacePointsAreEachRacesShareOfTheMeetingPoints()
    {
        SessionSnapshot race1 = ReportBuildTests.Snapshot("race.json");
        // The same race snapshot is reused for both races, with meeting points set per car. R1
        // totals are 30, 25 and 20 for cars 7, 12 and 33, and R2 totals are 50, 55 and 36.
        SessionSnapshot WithPoints(SessionSnapshot s, string code, string start, int a, int b, int c) => s with
        {
            Session = s.Session with { Code = code, Key = code, ScheduledStart = start },
            Field = [.. s.Field.Select(f => f with { PointsMeeting = f.Number switch { "7" => a, "12" => b, _ => c } })],
        };
        SessionReportModel r1 = SessionReportModel.Build(WithPoints(race1, "R1", "1000", 30, 25, 20), CategoryCatalog.Empty)!;
        SessionReportModel r2 = SessionReportModel.Build(WithPoints(race1, "R2", "1500", 50, 55, 36), CategoryCatalog.Empty)!;

        // The sessions are passed as R2 then R1, and the weekend lists them back as R1, R2.
        WeekendModel w = WeekendModel.Build(r1.Category, [r2, r1]);

        Assert.Equal(["R1", "R2"], w.Sessions.Select(s => s.Code));
        // Each race's points are the meeting total less the previous race's total. Car 7 gets 50 -
        // 30 = 20, car 12 gets 55 - 25 = 30 and car 33 gets 36 - 20 = 16, with rows sorted 7, 12,
        // 33.
        Assert.Equal([20, 30, 16], r2.Race!.Rows.OrderBy(r => r.Number.Length).ThenBy(r => r.Number).Select(r => r.Points!.Value));
        // Round points are the final meeting totals, highest first.
        Assert.Equal([("12", 55), ("7", 50), ("33", 36)], w.RoundPoints.Select(r => (r.Number, r.Points)));
        Assert.Equal([30, 20], w.RoundPoints.Single(r => r.Number == "7").Races.Select(p => p!.Value));
    }
}

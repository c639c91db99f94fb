/*
 * Checks that SimSessionInfo.Parse reads the sim's YAML session string into typed values. Units
 * are stripped from numbers, "unlimited" becomes null, and pace cars are told apart from
 * competitors. Car numbers keep their text, class colours become "#rrggbb", sessions are looked up
 * by number, and sector starts come back in order.
 */
using WeldeRex.Connectors.IRacing.Session;

namespace WeldeRex.Tests.IRacing;

public sealed class SessionInfoTests
{
    /// <summary>
    /// The values carry units ("5.50 km", "80.00 kph", "1800.0000 sec") and the word "unlimited",
    /// both of which the parser has to handle. The sectors are listed out of order on purpose.
    /// </summary>
    private const string Yaml = """
        ---
        WeekendInfo:
         TrackName: harbourside
         TrackID: 412
         TrackLength: 5.50 km
         TrackDisplayName: Harbourside Park
         TrackConfigName: Grand Prix
         TrackPitSpeedLimit: 80.00 kph
         SubSessionID: 777
         EventType: Race
         WeekendOptions:
          IncidentLimit: unlimited
        DriverInfo:
         DriverCarIdx: 2
         DriverCarFuelMaxLtr: 110.000
         DriverTires:
         - TireIndex: 0
           TireCompoundType: "Hard"
         - TireIndex: 1
           TireCompoundType: "Wet"
         Drivers:
         - CarIdx: 0
           UserName: Pace Car
           CarNumber: "0"
           CarIsPaceCar: 1
         - CarIdx: 2
           UserName: Mia Roth
           UserID: 3
           CarNumber: "007"
           CarClassID: 4
           CarClassColor: 0xffda59
           IRating: 2400
        SessionInfo:
         CurrentSessionNum: 1
         Sessions:
         - SessionNum: 0
           SessionLaps: unlimited
           SessionTime: 1800.0000 sec
           SessionType: Practice
           ResultsPositions:
         - SessionNum: 1
           SessionLaps: 12
           SessionTime: unlimited
           SessionType: Race
           ResultsPositions:
           - Position: 1
             CarIdx: 2
             LapsComplete: 4
             FastestTime: 101.2500
             ReasonOutId: 0
        SplitTimeInfo:
         Sectors:
         - SectorNum: 1
           SectorStartPct: 0.500000
         - SectorNum: 0
           SectorStartPct: 0.000000
        ...
        """;

    [Fact]
    public void ParsesTheSessionString()
    {
        var info = SimSessionInfo.Parse(Yaml);

        Assert.Equal(412, info.TrackId);
        // "5.50 km" and "80.00 kph" are read as 5.5 and 80 once the units are stripped.
        Assert.Equal(5.5, info.TrackLengthKm);
        Assert.Equal(80, info.PitSpeedKph);
        // An incident limit of "unlimited" comes back as null.
        Assert.Null(info.IncidentLimit);
        Assert.Equal("777", info.SubSessionId);
        Assert.Equal(110, info.Car.FuelMaxLtr);
        // Tyres are indexed by TireIndex, so index 1 is the "Wet" compound.
        Assert.Equal("Wet", info.Tyres[1]);

        // The driver with CarIsPaceCar 1 is not a competitor.
        Assert.Equal([false, true], info.Drivers.Select(d => d.IsCompetitor));
        var mia = info.Drivers[1];
        // CarNumber stays the string "007" with its leading zeros, and the hex colour 0xffda59
        // becomes "#ffda59".
        Assert.Equal(("007", "3", "#ffda59", 2400), (mia.CarNumber, mia.UserId, mia.CarClassColor, mia.IRating));

        var practice = info.Session(0)!;
        // Unlimited laps read as null and "1800.0000 sec" as 1800, and a Practice session is not a
        // race.
        Assert.Equal((null, 1800d, false), (practice.Laps, practice.Seconds, practice.IsRace));
        var race = info.Session(info.CurrentSessionNum)!;
        Assert.Equal((12, null, true), (race.Laps, race.Seconds, race.IsRace));
        var result = Assert.Single(race.Results);
        Assert.Equal((2, 4, 101.25), (result.CarIdx, result.LapsComplete, result.FastestTime));

        // Sectors listed as 1 (0.5) then 0 (0.0) come back as starts 0 then 0.5.
        Assert.Equal([0d, 0.5], info.SectorStarts);
    }
}

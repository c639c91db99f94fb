using WeldeRex.Contracts.Events;
using WeldeRex.Engine;

namespace WeldeRex.Tests.Engine;

/// <summary>A short hand-written race: three cars on a 2 km track with two intermediate loops.</summary>
internal static class RaceFixture
{
    /// <summary>The header's date (2026-03-01, day 46082) on the feed's TOD scale, which counts whole
    /// days and then the second of the day.</summary>
    public const double Day = 46082 * 86400d;

    public const double Start = Day + 36000;

    public static SessionHeader Header(string code = "R1", string type = "Race") => new()
    {
        Tod = Start - 60,
        Event = new EventInfo { Code = code, Series = "2026 Test Cup", Type = type, Description1 = "Race 1", Laps = 10, ScheduledDate = "2026-03-01" },
        Meeting = new MeetingInfo { Description = "Round 1", Date = "2026-03-01" },
        Track = new TrackInfo
        {
            Code = "TST", Name = "Test Park", LengthKm = 2.0, PosInt1 = 1, PosInt2 = 2,
            Loops = [new TrackLoop { Id = 1, Type = "Int1", FromMainMetres = 700 }, new TrackLoop { Id = 2, Type = "Int2", FromMainMetres = 1400 }],
        },
        Competitors =
        [
            Car("101", "1", "Ann Able"),
            Car("102", "2", "Ben Baker"),
            Car("103", "3", "Cas Carter"),
        ],
        Grid = [new GridSlot { CompId = "102", Line = 1 }, new GridSlot { CompId = "101", Line = 2 }, new GridSlot { CompId = "103", Line = 3 }],
    };

    private static CompetitorInfo Car(string id, string number, string driver) => new()
    {
        CompId = id, Number = number, Class = "A", Transmitter = "T" + number,
        Drivers = [new DriverInfo { Id = "d" + number, Name = driver, AbbrevName = driver[..3].ToUpperInvariant() }],
    };

    public static FlagChanged Flag(double tod, string status, string? sub = null) =>
        new() { Origin = FlagOrigin.Flag, Status = status, SubStatus = sub ?? "", Tod = tod };

    /// <summary>Line crossings (loop data pos 0) of the given cars.</summary>
    public static LoopCrossingsUpdated Line(params (string CompId, double Tod)[] crossings) => new()
    {
        Tod = crossings.Max(c => c.Tod),
        Rows = crossings.Select(c => new LoopCrossingRow { CompId = c.CompId, Pos = 0, Tods = [c.Tod], Segments = [] }).ToList(),
    };

    /// <summary>A classification with each car's position, last lap and lap time.</summary>
    public static ClassificationUpdated Classification(params (string CompId, int Pos, int Lap, double Time, double Tod)[] rows) => new()
    {
        Tod = rows.Max(r => r.Tod),
        Rows = rows.Select(r => new ClassificationRow { CompId = r.CompId, DriverId = "d" + r.CompId[^1], Pos = r.Pos, LastLap = r.Lap, LastTime = r.Time, LastTod = r.Tod }).ToList(),
    };

    /// <summary>Green, two laps for each car (line crossings, then the classification), a
    /// safety car after lap 2.</summary>
    public static TimingEngine Race(EngineOptions? options = null)
    {
        var engine = new TimingEngine(options ?? new EngineOptions());
        foreach (var e in RaceEvents()) engine.Apply(e);
        return engine;
    }

    public static IEnumerable<TimingEvent> RaceEvents()
    {
        yield return Header();
        yield return Flag(Start, "Green");
        yield return Line(("101", Day + 36100.0), ("102", Day + 36101.5), ("103", Day + 36103.0));
        yield return Classification(("101", 1, 1, 100.0, Day + 36100.0), ("102", 2, 1, 101.5, Day + 36101.5), ("103", 3, 1, 103.0, Day + 36103.0));
        yield return Line(("101", Day + 36190.0), ("102", Day + 36192.0), ("103", Day + 36195.0));
        yield return Classification(("101", 1, 2, 90.0, Day + 36190.0), ("102", 2, 2, 90.5, Day + 36192.0), ("103", 3, 2, 92.0, Day + 36195.0));
        yield return Flag(Day + 36200, "Yellow", "SafetyCar");
    }
}

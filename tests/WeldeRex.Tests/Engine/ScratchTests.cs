using System.Text.Json;
using WeldeRex.Contracts;
using WeldeRex.Contracts.Events;
using WeldeRex.Engine;
using Xunit.Abstractions;

namespace WeldeRex.Tests.Engine;

public class ScratchTests(ITestOutputHelper output)
{
    static LoopCrossingsUpdated Loop(string id, int pos, double tod, double? seg = null)
    {
        var tods = new double?[pos + 1]; tods[pos] = tod;
        var segs = new List<SegmentCrossing>();
        int segment = pos == 0 ? 3 : pos - 4;
        for (int i = 0; i <= segment; i++) segs.Add(new SegmentCrossing { Time = i == segment ? seg : null });
        return new LoopCrossingsUpdated { Tod = tod, Rows = [new LoopCrossingRow { CompId = id, Pos = pos, Tods = tods, Segments = segs }] };
    }

    [Fact]
    public void Scratch()
    {
        var engine = new TimingEngine(new EngineOptions { TeamCars = ["2"] });
        var hdr = RaceFixture.Header();
        hdr = hdr with { Track = hdr.Track with { PosInt1 = 2, PosInt2 = 3, Loops = [new TrackLoop { Id = 1, Type = "Spd", FromMainMetres = 500 }, new TrackLoop { Id = 2, Type = "Int1", FromMainMetres = 700 }, new TrackLoop { Id = 3, Type = "Int2", FromMainMetres = 1400 }] } };
        var ev = new List<TimingEvent> { hdr, RaceFixture.Flag(36000, "Green"),
          new ClockUpdated { ClockType = "Time", Count = 1800, Status = "Green", Tod = 36000 } };
        double t = 36000;
        for (int lap = 1; lap <= 4; lap++)
        {
            foreach (var (id, off) in new[] { ("101", 0.0), ("102", 1.0), ("103", 2.5) })
            {
                ev.Add(Loop(id, 4, t + 25 + off, 25));
                ev.Add(Loop(id, 5, t + 35 + off, 10));
                ev.Add(Loop(id, 6, t + 70 + off, 35));
            }
            if (lap == 3) ev.Add(new Passing { Id = "103", Transmitter = "", PassType = "3", Sector = "", Active = "", Tod = t + 88 });
            t += 90 + (lap == 1 ? 10 : 0);
            foreach (var (id, off) in new[] { ("101", 0.0), ("102", 1.0), ("103", 2.5) })
                ev.Add(Loop(id, 0, t + off, 20));
            ev.Add(RaceFixture.Classification(("101", 1, lap, 90, t), ("102", 2, lap, 90, t + 1), ("103", 3, lap, 90, t + 2.5)));
            if (lap == 3) ev.Add(new Passing { Id = "103", Transmitter = "", PassType = "4", Sector = "", Active = "", Tod = t + 30 });
        }
        foreach (var e in ev) engine.Apply(e);
        engine.Apply(new Heartbeat { Tod = t + 40 });
        var snap = engine.Snapshot();
        File.WriteAllText("/tmp/h3/snap.json", JsonSerializer.Serialize(snap, ContractInfo.JsonIndented));
        File.WriteAllText("/tmp/h3/car.json", JsonSerializer.Serialize(engine.GetCar("3"), ContractInfo.JsonIndented));
    }
}

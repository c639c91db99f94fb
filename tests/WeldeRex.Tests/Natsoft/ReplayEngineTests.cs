using WeldeRex.Connectors.Natsoft.Replay;
using WeldeRex.Contracts.State;
using WeldeRex.Engine;

namespace WeldeRex.Tests.Natsoft;

public class ReplayEngineTests : NatsoftTestData
{
    [Fact]
    public async Task The_recording_replayed_into_the_engine_finishes_the_race_at_the_chequered_flag()
    {
        // As the server joins them: each batch the replayer plays goes into the engine in order.
        TimingEngine engine = new(new EngineOptions());
        await using NatsoftReplayer replayer = new(Recording, 0, batch => { foreach (var e in batch) engine.Apply(e); });
        replayer.Start();
        await replayer.Completion;

        SessionSnapshot s = engine.Snapshot();
        Assert.True(s.Session.IsRace);
        Assert.True(s.Session.Finalized);
        // Green at 14:00:10 (TOD 46095 days + 50410 s); the chequered flag falls as the leader ends lap 3.
        Assert.Equal((3982658410d, 3982658683.6), (s.Session.StartedTod, s.Session.EndedTod));
        Assert.Equal(["Green", "Yellow", "Green", "Checkered", "Ended"], s.Flags.Select(f => f.Status));
        // The flag's wall clock is the TOD's time of day on the session's date.
        Assert.Equal("2026-03-14T14:00:10.000", s.Flags[0].WallUtc);
        Assert.Equal(["7 1 3 0", "23 2 3 2.4", "55 3 3 5.7"], s.Field.Select(c => $"{c.Number} {c.Pos} {c.LapsDone} {c.GapLead}"));
        Assert.Equal([91.2, 91.2, 91.2], engine.GetCar("7")!.Laps!.Select(l => l.Time!.Value));
        Assert.Equal([3982658502d, 3982658594, 3982658686], engine.GetCar("23")!.Laps!.Select(l => l.TodEnd));
    }
}

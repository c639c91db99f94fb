using WeldeRex.Connectors.Sims.Decoding;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Model;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Tests.Sims;

public sealed class SimDecoderTests
{
    private static readonly DateTime Start = new(2026, 7, 22, 14, 0, 0, DateTimeKind.Utc);
    private const double LapTime = 30.0, StartPct = 0.95;

    /// <summary>One car leaving the pit lane just behind the line and lapping in 30 s, a snapshot every half
    /// second for 70 s.</summary>
    private static List<TimingEvent> Drive(bool race, bool counter, Func<double, bool?>? invalid = null)
    {
        var decoder = new SimDecoder(TimingSource.SimShm);
        var events = new List<TimingEvent>();
        for (var t = 0.0; t <= 70; t += 0.5)
        {
            var run = StartPct + t / LapTime;
            var laps = (int)Math.Floor(run);
            var car = new SimCarState
            {
                Slot = 0, Number = "7", Driver = "Ada Stone", Pct = run - laps,
                // Without a counter: practice reports none (-1), a race one that never moves.
                Laps = counter ? laps : race ? 0 : -1,
                LastLap = !counter ? (race ? 0 : -1) : laps == 0 ? 0 : laps == 1 ? Math.Round((1 - StartPct) * LapTime, 3) : LapTime,
                LapInvalid = invalid?.Invoke(t),
                Position = 1,
                InPitLane = t < 1.5,
            };
            events.AddRange(decoder.Push(new SimSnapshot
            {
                Utc = Start.AddSeconds(t),
                Session = new SimSession
                {
                    Sim = SimId.RFactor2, SessionId = "1#1", Type = race ? "Race" : "Practice", Time = t,
                    Phase = SimPhase.Green, Track = "Stand-in Ring", TrackKey = "stand-in ring",
                    TrackLengthM = 3000, SectorStarts = [1 / 3d, 2 / 3d], PlayerSlot = 0,
                },
                Cars = [car],
            }));
        }
        events.AddRange(decoder.EndConnection());
        return events;
    }

    private static List<ClassificationRow> Laps(List<TimingEvent> events) =>
        [.. events.OfType<ClassificationUpdated>().SelectMany(e => e.Rows).Where(r => r.LastLap > 0)];

    [Fact]
    public void SnapshotsBecomeHeaderLoopsAndTimedLaps()
    {
        var events = Drive(race: false, counter: true);

        var header = Assert.IsType<SessionHeader>(events[0]);
        Assert.Equal("7", Assert.Single(header.Competitors).Number);
        Assert.Equal("RF2-stand-in-ring", header.Track.Code);
        Assert.StartsWith("rF2-T20260722140000-1", events[0].SessionKey);
        Assert.NotEmpty(events.OfType<LoopCrossingsUpdated>());
        var laps = Laps(events);
        Assert.Equal([1, 2, 3], laps.Select(r => r.LastLap!.Value));
        var lap2 = laps[1];
        Assert.Equal(30.0, lap2.LastTime);
        Assert.Equal(30.0, lap2.LastSec1Time!.Value + lap2.LastSec2Time!.Value + lap2.LastSec3Time!.Value, 3);
        Assert.Equal(30.0, events.OfType<FastestUpdated>().Last().LapTime);
    }

    [Theory]
    // Practice: a crossing alone makes a lap, timed on the loops when the sim has no counter.
    [InlineData(false, false, true)]
    // Race: the lap counter has to confirm the crossing, else the lap is dropped.
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    public void LapTwoNeedsTheCounterOnlyInARace(bool race, bool counter, bool reported)
    {
        var lap2 = Laps(Drive(race, counter)).Where(r => r.LastLap == 2).ToList();

        Assert.Equal(reported, lap2.Count == 1);
        if (reported) Assert.Equal(30.0, lap2[0].LastTime!.Value, 2);
    }

    [Fact]
    public void AnInvalidLapIsMarkedAndSetsNoBest()
    {
        // Lap 2 runs from 1.5 s to 31.5 s; the sim flags it invalid on the way.
        var events = Drive(race: false, counter: true, invalid: t => t is > 10 and < 31.5);

        var laps = Laps(events);
        Assert.True(laps.Single(r => r.LastLap == 2).LastInvalid);
        Assert.False(laps.Single(r => r.LastLap == 3).LastInvalid);
        Assert.Equal(3, laps.Single(r => r.LastLap == 3).FastLap);
    }
}

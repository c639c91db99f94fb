/*
 * Checks engine rules around the session's life. These cover finalizing on an Ended flag and again
 * when late laps arrive, ending a session when another session's header appears, Reset, per-car
 * to-go overrides and their replay, the in-lap, out-lap and lane time built from pit passings,
 * team scope, and restoring the engine from captured state. Listeners on SessionFinalized collect
 * each final snapshot so the tests can count them.
 */
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using WeldeRex.Engine;

namespace WeldeRex.Tests.Engine;

public class TimingEngineRuleTests
{
    [Fact]
    public void Ended_flag_finalizes_once_and_late_data_refinalizes()
    {
        var engine = RaceFixture.Race();
        var finals = new List<SessionSnapshot>();
        engine.SessionFinalized += finals.Add;

        // The Ended flag's tod becomes EndedTod, and SessionFinalized fires once with the counters
        // as they stand (6 laps).
        engine.Apply(RaceFixture.Flag(RaceFixture.Day + 36300, "Ended"));
        Assert.True(engine.Finalized);
        var final = Assert.Single(finals);
        Assert.True(final.Session.Finalized);
        Assert.Equal(RaceFixture.Day + 36300, final.Session.EndedTod);
        Assert.Equal(6, final.Counters.Laps);

        // Nothing changed: no second final.
        engine.FinalizeNow();
        Assert.Single(finals);

        // A late lap changes the result: the session is finalized again as an update.
        engine.Apply(RaceFixture.Classification(("103", 3, 3, 95.0, RaceFixture.Day + 36290.0)));
        // The lap taken after the end changes the result, so FinalizeNow raises a second final
        // marked as an update.
        engine.FinalizeNow();
        Assert.Equal(2, finals.Count);
        Assert.True(engine.LastFinalWasUpdate);
        // The update carries the late lap.
        Assert.Equal(7, finals[1].Counters.Laps);
        Assert.Equal(3, finals[1].Cars["3"].LapsDone);

        // A second late lap refinalizes the update in turn.
        engine.Apply(RaceFixture.Classification(("103", 3, 4, 95.0, RaceFixture.Day + 36385.0)));
        // Each new late lap makes FinalizeNow emit again: car 3's lap 4 raises the count of finals
        // to three.
        engine.FinalizeNow();
        Assert.Equal(3, finals.Count);
        Assert.Equal(4, finals[2].Cars["3"].LapsDone);
    }

    [Fact]
    public void A_header_for_another_session_finalizes_the_old_one_and_starts_afresh()
    {
        var engine = RaceFixture.Race();
        var finals = new List<SessionSnapshot>();
        engine.SessionFinalized += finals.Add;

        // A header with another event code gives another session key. The R1 session is finalized,
        // and the field and flags start empty for R2. The history keeps both keys in order.
        engine.Apply(RaceFixture.Header("R2"));

        Assert.Equal("2026 Test Cup-R1", Assert.Single(finals).Session.Key);
        Assert.Equal("2026 Test Cup-R2", engine.SessionKey);
        Assert.False(engine.Finalized);
        var snap = engine.Snapshot();
        Assert.Empty(snap.Field);
        Assert.Empty(snap.Flags);
        Assert.Equal(["2026 Test Cup-R1", "2026 Test Cup-R2"], snap.History.Select(h => h.Key));
    }

    [Fact]
    public void Reset_drops_the_session_until_the_next_header()
    {
        var engine = RaceFixture.Race();
        long version = engine.Version;

        // Reset clears the session and raises Version, so the engine has no key and no cars until
        // a header arrives.
        engine.Reset();

        Assert.False(engine.SessionActive);
        Assert.Equal("", engine.SessionKey);
        Assert.True(engine.Version > version);
        Assert.Empty(engine.Snapshot().Field);
        Assert.Null(engine.GetCar("1"));
        // Without a session, timing records are not taken.
        engine.Apply(RaceFixture.Classification(("101", 1, 3, 90.0, RaceFixture.Day + 36280.0)));
        Assert.Empty(engine.Snapshot().Field);
        // Only a header makes the engine take timing records again.
        engine.Apply(RaceFixture.Header());
        Assert.True(engine.SessionActive);
    }

    [Fact]
    public void To_go_overrides_apply_to_entered_cars_and_replay_from_the_schedule()
    {
        var engine = RaceFixture.Race();

        // Car 99 is not entered, so the override is refused with null and nothing is stored.
        Assert.Null(engine.SetToGoOverride("99", new Dictionary<string, double?> { ["lap_s"] = 95 }, false));
        // The returned input is the command as recorded. The replay below feeds it to
        // ScheduleToGoOverrides.
        var input = engine.SetToGoOverride("2", new Dictionary<string, double?> { ["lap_s"] = 95, ["sigma_s"] = 500, ["pit_lane_s"] = 30 }, false);
        Assert.NotNull(input);
        var view = engine.ToGoOverridesOf("2");
        Assert.Equal(95, view.LapS);
        Assert.Equal(30, view.PitLaneS);
        // Out of range: ignored.
        Assert.Null(view.SigmaS);

        // A null value clears that field only; Clear drops the car's overrides.
        engine.SetToGoOverride("2", new Dictionary<string, double?> { ["pit_lane_s"] = null }, false);
        Assert.Equal(new ToGoOverridesView { LapS = 95 }, engine.ToGoOverridesOf("2"));
        // Clear with a null dictionary removes all of the car's overrides.
        engine.SetToGoOverride("2", null, true);
        Assert.Equal(new ToGoOverridesView(), engine.ToGoOverridesOf("2"));

        // Replayed into an engine that ran another session first, the command applies once the
        // session has seen as many events as when it was given.
        var replay = new TimingEngine(new EngineOptions());
        replay.Apply(RaceFixture.Header("P1", "Practice"));
        replay.Apply(RaceFixture.Flag(RaceFixture.Day + 35000, "Green"));
        // The command is scheduled while the practice session is still running, so it waits for
        // the race session.
        replay.ScheduleToGoOverrides([input!]);
        var events = RaceFixture.RaceEvents().ToList();
        foreach (var e in events.Take(3)) replay.Apply(e);
        // After 3 race events the race session has seen fewer events than the 7 the original
        // engine had when the override was given, so nothing is applied yet. Once the remaining 4
        // arrive, the count matches and the override takes effect.
        Assert.Null(replay.ToGoOverridesOf("2").LapS);
        foreach (var e in events.Skip(3)) replay.Apply(e);
        Assert.Equal(95, replay.ToGoOverridesOf("2").LapS);
    }

    [Fact]
    public void Pit_passings_make_the_in_lap_the_out_lap_and_the_lane_time()
    {
        var engine = RaceFixture.Race();
        static Passing Pit(string type, double tod) => new() { Id = "103", Transmitter = "", PassType = type, Sector = "", Active = "", Tod = tod };

        // Pass type "3" puts car 3 into the pit lane before its lap 3 crossing at 36288, which
        // makes lap 3 the in-lap.
        engine.Apply(Pit("3", RaceFixture.Day + 36280));
        Assert.True(engine.GetCar("3")!.InPit);
        engine.Apply(RaceFixture.Classification(("103", 3, 3, 93.0, RaceFixture.Day + 36288.0)));
        // Pass type "4" takes the car out at 36310, so the lane time is 36310 - 36280 = 30. It is
        // booked on the next lap, lap 4, which becomes the out-lap.
        engine.Apply(Pit("4", RaceFixture.Day + 36310));
        engine.Apply(RaceFixture.Classification(("103", 3, 4, 99.0, RaceFixture.Day + 36387.0)));

        var car = engine.GetCar("3")!;
        Assert.False(car.InPit);
        Assert.Equal([false, false, true, false], car.Laps!.Select(l => l.InLap));
        Assert.Equal([false, false, false, true], car.Laps!.Select(l => l.OutLap));
        var stop = Assert.Single(car.PitEvents!);
        Assert.Equal(30, stop.LaneTime);
        Assert.Equal(30, car.Laps![3].PitLaneTime);
        Assert.Equal(30, car.PitLaneTotalS);
        // The stop splits the laps into two runs; the first ends with the in-lap.
        Assert.Equal([(1, 3, false), (4, 4, true)], car.Runs!.Select(r => (r.StartLap, r.EndLap, r.Open)));
    }

    [Fact]
    public void Team_scope_narrows_the_roster_per_session()
    {
        // Car 9 is on the team list but not entered, so it gets a car entry with InSession false.
        // AllCars stays null until a scope function is set.
        var engine = RaceFixture.Race(new EngineOptions { TeamName = "Us", TeamCars = ["2", "9"] });
        var team = engine.Snapshot().Team;
        Assert.Equal("Us", team.Name);
        Assert.Equal(["2", "9"], team.Cars);
        Assert.Null(team.AllCars);
        // A team car not entered still gets an (empty) entry.
        Assert.False(engine.Snapshot().Cars["9"].InSession);

        IReadOnlyList<string>? seenRoster = null;
        // The scope callback gets the session and the full team roster and returns the cars to
        // show. Here a race narrows the list to car 2, and AllCars then keeps the full roster.
        engine.SetTeamScope((session, roster) =>
        {
            seenRoster = roster;
            return session.IsRace ? ["2"] : roster;
        });
        team = engine.Snapshot().Team;
        Assert.Equal(["2", "9"], seenRoster);
        Assert.Equal(["2"], team.Cars);
        Assert.Equal(["2", "9"], team.AllCars);
    }

    [Fact]
    public void Captured_state_restores_the_engine_to_that_point()
    {
        var events = RaceFixture.RaceEvents().ToList();
        var engine = new TimingEngine(new EngineOptions());
        // Four events take the race through lap 1 of the classification, so car 1 has one lap done
        // when the state is captured.
        foreach (var e in events.Take(4)) engine.Apply(e);
        var state = engine.CaptureState();
        Assert.Equal(engine.Version, state.Version);
        Assert.Equal(engine.SessionKey, state.SessionKey);

        foreach (var e in events.Skip(4)) engine.Apply(e);
        Assert.Equal(2, engine.GetCar("1")!.LapsDone);

        // Restoring rewinds the engine from two laps back to the captured lap 1 and the Green
        // status.
        engine.RestoreState(state);
        Assert.Equal(1, engine.GetCar("1")!.LapsDone);
        Assert.Equal("Green", engine.Snapshot().Session.Status);

        // A fresh engine restored from the state continues the race like the original.
        var fork = new TimingEngine(new EngineOptions());
        // A new engine restored from the same state and given the same remaining events reaches
        // the same gaps and flag as the original.
        fork.RestoreState(state);
        foreach (var e in events.Skip(4)) fork.Apply(e);
        var snap = fork.Snapshot();
        Assert.Equal(2, fork.GetCar("1")!.LapsDone);
        Assert.Equal(2.0, snap.Cars["2"].RunGap);
        Assert.Equal("Yellow", snap.Session.Status);
        // The restore copies: the state stays usable for another restore.
        engine.RestoreState(state);
        Assert.Equal(1, engine.GetCar("1")!.LapsDone);
    }
}

/*
 * Estimates how many seconds each car has until it next crosses the finish line, and turns those
 * estimates into laps-to-go views. ComputeCarTiming chooses between pit lane, pit exit, safety
 * car, line-based and segment-based projections, and ProjectSegmentTime keeps per-car segment sums
 * in segmentCache, rebuilding them whenever their key changes. BuildToGoContext works out the
 * leader's view and projected finish as a ClockState. BuildToGoView then derives every other car's
 * view from that state and switches to a red flag form when RaceStatus is "Red". Timed sessions
 * skip the leader and count the crossings that fit on the remaining clock through BuildToGoViewAt
 * and CountLapsWithin.
 */
using System;
using System.Linq;
using WeldeRex.Contracts.State;
using TimingModel;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    /// <summary>
    /// The time of this car's most recent clean lap under the current flag span, or null when there
    /// is none.
    /// </summary>
    private double? FindLastCleanLapTime(CompetitorState car)
    {
        // With no safety car period recorded there is no span to search, so no lap can qualify.
        if (safetyCarPeriods.Count == 0)
            return null;
        // Only the latest period counts; laps are scanned from newest to oldest against its start.
        var floor = safetyCarPeriods[^1].Start;
        for (var i = car.Laps.Count - 1; i >= 0; i--)
        {
            var lap = car.Laps[i];
            // Laps are in time order, so once one ends before the period began, no older lap can
            // qualify and the scan stops.
            if (lap.TodEnd < floor)
                break;
            // A qualifying lap has a positive time, carries the Sc flag, starts no earlier than
            // the period start less TodTolerance, and is neither an in lap nor an out lap.
            if (lap.TimeValue > 0 && lap.Sc && lap.TodStart >= floor - TodTolerance && !lap.InLap && !lap.OutLap)
                return lap.TimeValue;
        }
        return null;
    }

    /// <summary>The time to drive the pit lane at the pit speed, or null when either is unknown.</summary>
    private double? ComputePitLaneTime()
    {
        // The override wins over the track's own pit length; a missing or non-positive length
        // gives null.
        var length = pitLengthOverride ?? trackInfo?.PitLengthMetres;
        if (length is not { } metres || metres <= 0)
            return null;
        if (GetPitSpeed() is not { } speed)
            return null;
        // The speed is divided by 3.6 to turn km/h into m/s: 300 m at 60 km/h is 300 / 16.67,
        // which is 18 s.
        return metres / (speed / 3.6);
    }

    /// <summary>
    /// Scales a value by the share of the lap that lies beyond the pit exit. On a 4000 m track with
    /// the exit at 1000 m, 80 becomes 60; an exit outside the track leaves the value unchanged.
    /// </summary>
    private double ApplyPitExitScaling(double value)
    {
        var track = TrackMetres;
        if (track > 0 && PitExitMetres is { } exit && exit > 0 && exit < track)
            return value * (track - exit) / track;
        return value;
    }

    // ====================================================================
    // Where a car will cross the finish line next, and whether a pit stop lies before it.
    // ====================================================================

    private LapEstimate? ComputeCarTiming(CompetitorState car, EstimateInputs inputs)
    {
        var now = currentTod;
        var inPit = IsInPitLane(car);
        var pendingIn = car.PendingIn;
        // A car counts as on an out lap when it is not heading in and is either marked pending
        // out, in the pit lane, or in a non-race session with no lap number yet.
        var outLap = !pendingIn && (car.PendingOut || !(IsRace || car.LastLapNo != 0) || inPit);
        var pitLeft = EstimatePitLeft(car, inputs, now);
        // A missing pit-left figure is treated as zero below, which is why the result is then
        // flagged as estimated.
        var estimated = inputs.OutEstimated || !pitLeft.HasValue;
        var outTotal = inputs.Out is { } outS ? pitLeft.GetValueOrDefault() + outS : (double?)null;
        // The in-lane total is carried forward only when the car is pending in, as the time its
        // coming pit visit will add.
        double? outNext = pendingIn && outTotal is { } total ? RoundTo(total, 3) : null;

        if (inPit)
        {
            // Inside the pit lane the line time is the remaining pit time plus the out time, so
            // without an out time nothing can be said.
            if (outTotal is not { } inLane)
                return null;
            // A car heading in that has not yet reached the pit main point reports zero to the
            // line and carries the in-lane time separately.
            if (pendingIn && !HasReachedPitMain(car))
                return new LapEstimate(0, false, true, true, estimated, RoundTo(inLane, 3), true);
            return new LapEstimate(RoundTo(inLane, 3), true, false, false, estimated, null, true);
        }

        if (car.AnchorTod is null && car.Laps.Count == 0)
            return null;
        var lastTod = CurrentTod(car);

        // Fresh pit exit: the car left the lane after its last line crossing, so the out time
        // minus the seconds since exit is what remains, clamped at zero.
        if (
            !inputs.Sc
            && car.PendingOut
            && car.LastPitExitTod is { } exitTod
            && exitTod > lastTod + TodTolerance
            && inputs.Out is { } outTime
        )
        {
            // The estimate is trusted only when the newest pit event's exit is exactly this exit
            // time.
            var matched = car.PitEvents.Count > 0 && car.PitEvents[^1].Exit == exitTod;
            return new LapEstimate(
                RoundTo(Math.Max(0, outTime - (now - exitTod)), 3),
                true,
                false,
                false,
                inputs.OutEstimated || !matched,
                null,
                false
            );
        }

        // The projection runs from the line when there is no anchor, or when the anchor is no more
        // than one second past the last crossing.
        var fromLine = car.AnchorTod is not { } anchor || lastTod + 1 >= anchor;

        if (inputs.Sc && inputs.L is { } scLap)
        {
            double remaining;
            if (fromLine)
                remaining = Math.Max(0, scLap - (now - lastTod));
            else
            {
                // Off the line under a safety car, the Metres value from ResolvePitHold is used as
                // the fraction of the lap already covered, and its remainder is scaled by the
                // safety car lap.
                if (ResolvePitHold(car, now, false).Metres is not { } fraction)
                    return null;
                remaining = Math.Max(0, (1 - fraction) * scLap);
            }
            return new LapEstimate(RoundTo(remaining, 3), outLap, pendingIn, pendingIn, true, outNext, false);
        }

        // A null projection falls back below to a plain lap-based figure that is always marked
        // estimated.
        var projectedEstimated = false;
        var projected = fromLine
            ? ClampedRemaining(inputs.L, now - lastTod)
            : ProjectSegmentTime(car, now, inputs.L, ref projectedEstimated);
        if (!projected.HasValue)
        {
            var held = ResolvePitHold(car, now, false).Metres;
            // The fallback needs both a lap time and a held fraction, even when projecting from
            // the line.
            if (inputs.L is not { } lap || held is not { } fraction)
                return null;
            projected = fromLine ? Math.Max(0, lap - (now - lastTod)) : (1 - fraction) * lap;
            projectedEstimated = true;
        }
        return new LapEstimate(
            RoundTo(projected.Value, 3),
            outLap,
            pendingIn,
            pendingIn,
            projectedEstimated,
            outNext,
            false
        );
    }

    private bool HasReachedPitMain(CompetitorState car)
    {
        // Reaching the main point is proven either by a recorded Main on the open pit visit or by
        // main and entry lying within 1 m, which treats them as one point.
        if (car.PitOpen?.Main is not null)
            return true;
        return PitMainMetres is { } main && PitEntryMetres is { } entry && Math.Abs(main - entry) < 1;
    }

    private static double? ClampedRemaining(double? value, double elapsed) =>
        value is { } v ? Math.Max(0, v - elapsed) : null;

    private double? ProjectSegmentTime(CompetitorState car, double now, double? lapTime, ref bool estimated)
    {
        if (car.AnchorTod is not { } anchor)
            return null;
        var key = new SegmentKey(
            anchor,
            car.AnchorLoop,
            car.AnchorPace,
            completedLoopIndexes,
            car.Laps.Count,
            RefSpeed,
            TrackMetres
        );
        // The cached basis is reused only while every input in the key is unchanged, including the
        // lap count and the reference speed.
        if (!segmentCache.TryGetValue(car, out var basis) || basis.Key != key)
        {
            basis = BuildSegmentResult(car, key);
            segmentCache[car] = basis;
        }
        if (basis.SegT is not { } segT)
            return null;
        estimated |= basis.Estimated;
        // Segment times are stretched to the current lap time: with whole 100 and lap 110 the
        // scale is 1.1. Without a usable lap or whole, the scale is 1.
        var scale = lapTime is { } lap && basis.Whole is { } whole && whole > 0 ? lap / whole : 1;
        // For example, a segment of 20 s scaled to 22, with 5 s gone since the anchor, leaves 17;
        // adding a rest of 60 scaled to 66 gives 83.
        var left = Math.Max(0, segT * scale - (now - anchor));
        if (basis.NextIsLine)
            return left;
        if (basis.Rest is not { } rest)
            return null;
        return left + rest * scale;
    }

    private SegmentBasis BuildSegmentResult(CompetitorState car, SegmentKey key)
    {
        // Without a pace or an anchor position, the basis holds no times, and ProjectSegmentTime
        // then returns null.
        if ((car.AnchorPace ?? PaceFor(car)) is not { } pace || car.AnchorMetres is not { } anchorMetres)
            return new SegmentBasis(key, null, null, null, false, false);
        // The result is estimated when the anchor loop is negative or has no recorded segment time
        // for this car.
        var estimated = car.AnchorLoop < 0 || !car.SegTimes.ContainsKey(car.AnchorLoop);
        var wholeEstimated = false;
        // The whole lap is summed from loop 0 at 0 metres; whether it was estimated is kept apart
        // and not passed on.
        var whole = SumRemainingSegments(car, 0, 0, ref wholeEstimated);
        var next = NextSectorId(anchorMetres);
        // A next sector id of 0 means the next boundary is the finish line, so no further segments
        // need summing.
        if (next == 0)
            return new SegmentBasis(key, pace, 0, whole, true, estimated);
        var rest = SumRemainingSegments(car, next, SegmentStartMetres(next), ref estimated);
        return new SegmentBasis(key, pace, rest, whole, false, estimated);
    }

    private double? SumRemainingSegments(CompetitorState car, int loop, double? metres, ref bool estimated)
    {
        var total = 0d;
        // The loop is capped at trackLoops.Count + 2 steps, so a chain that never returns to the
        // line ends with null instead of spinning.
        for (var i = 0; i <= trackLoops.Count + 1; i++)
        {
            if (ProjectTimeAt(car, loop, metres, false) is not { } segment)
                return null;
            // Any segment with no recorded time for this car marks the total as estimated.
            if (loop < 0 || !car.SegTimes.ContainsKey(loop))
                estimated = true;
            total += segment;
            var next = NextSectorId(metres.Value);
            if (next == 0)
                return total;
            loop = next;
            metres = SegmentStartMetres(next);
        }
        return null;
    }

    private static double ProjectLapTime(int laps, double toLine, double? outNext, double lapTime)
    {
        // A single crossing needs only the time to the line.
        if (laps <= 1)
            return toLine;
        // A coming pit visit replaces one lap with the out time: 4 laps, 30 s to line, 120 s out,
        // 90 s laps gives 30 + 120 + 180, which is 330.
        if (outNext is { } outS)
            return laps != 2 ? toLine + outS + (laps - 2) * lapTime : toLine + outS;
        return toLine + (laps - 1) * lapTime;
    }

    /// <summary>
    /// How many line crossings fit within the given time, and when the last of them starts.
    /// </summary>
    private static (int, double?) CountLapsWithin(double window, double toLine, double? outNext, double lapTime)
    {
        // A crossing landing exactly at the window's end does not count.
        if (toLine >= window)
            return (0, null);
        var count = 1;
        var at = toLine;
        if (outNext is { } outS)
        {
            // If the pit visit's out time already runs past the window, only the first crossing
            // fits.
            if (toLine + outS >= window)
                return (1, toLine);
            count = 2;
            at = toLine + outS;
        }
        // With a 300 s window, 30 s to the line and 90 s laps, floor(270 / 90) is 3. But 30 + 270
        // reaches 300, so more drops to 2, giving 3 crossings with the last at 210.
        var more = (int)Math.Floor((window - at) / lapTime);
        if (at + more * lapTime >= window)
            more--;
        more = Math.Max(0, more);
        return (count + more, at + more * lapTime);
    }

    // ====================================================================
    // Laps to go: the leader's view first, and from it every other car's.
    // ====================================================================

    private ClockState BuildToGoContext(string mode, double? at)
    {
        if (mode == "timed")
            return new ClockState(mode, at, null, null, null, null, 0);
        // The leader is the in-session car at position 1; ties are broken by ordinal comparison of
        // car numbers.
        var leader = cars
            .Where(c => c.InSession && c.Pos == 1)
            .OrderBy(c => c.Number, StringComparer.Ordinal)
            .FirstOrDefault();
        if (leader is null)
            return new ClockState(mode, at, null, null, null, null, 0);

        if (mode == "time_certain")
        {
            // In time-certain mode the leader's view is taken at the given window with the extra
            // laps from ResolvePlusOneLaps.
            if (at is not { } window || BuildToGoViewAt(leader, window, mode, ResolvePlusOneLaps()) is not { } view)
                return new ClockState(mode, at, leader, null, null, null, 0);
            // A leader with nothing left to complete has finished, so its last lap end is recorded
            // and no finish is projected.
            if (view.LapsToCompleteMax == 0)
                return new ClockState(mode, at, leader, view, null, LastLapEnd(leader), 0);
            var leaderInputs = GetPaceEstimate(leader);
            var leaderEstimate = ComputeCarTiming(leader, leaderInputs);
            double? finish =
                leaderEstimate is not null && leaderInputs.L is { } leaderLap
                    ? currentTod
                        + ProjectLapTime(
                            view.LapsToCompleteMax,
                            leaderEstimate.TLine,
                            leaderEstimate.OutNext ? leaderEstimate.OutNextS : null,
                            leaderLap
                        )
                    : null;
            // The leader view is kept only when a finish time could be projected from it.
            return new ClockState(mode, at, leader, finish is null ? null : view, finish, null, view.LapsToCompleteMax);
        }

        // A missing event lap count gives zero laps left, which marks the race as done.
        var lapsLeft = Math.Max(0, (eventInfo?.Laps ?? 0) - leader.LastLapNo);
        var done = lapsLeft == 0 || RaceStatus == "Checkered" || ProvisionalUpdates > 0;
        var inputs = GetPaceEstimate(leader);
        var estimate = ComputeCarTiming(leader, inputs);
        if (done)
        {
            // A finished leader gets a view with zero laps and no timing estimate.
            var doneView = BuildView(leader, inputs, null, "laps", 0, 0, 0, null, false, false, null, false);
            return new ClockState(mode, at, leader, doneView, null, LastLapEnd(leader), 0);
        }
        double? finishTod =
            estimate is not null && inputs.L is { } lap
                ? currentTod + ProjectLapTime(lapsLeft, estimate.TLine, estimate.OutNext ? estimate.OutNextS : null, lap)
                : null;
        var leaderView = BuildView(leader, inputs, estimate, "laps", lapsLeft, lapsLeft, 0, null, false, false, null, false);
        return new ClockState(mode, at, leader, leaderView, finishTod, null, lapsLeft);
    }

    private ToGoView? BuildToGoView(CompetitorState car, ClockState state)
    {
        // Cars out of session, or with no anchor, no laps and not in the pit lane, get no view.
        if (!car.InSession || car.AnchorTod is null && car.Laps.Count == 0 && !IsInPitLane(car))
            return null;
        ToGoView? view;
        if (state.Mode == "timed")
            view = state.Clock.RemainingAt(currentTod) is { } remaining
                ? BuildToGoViewAt(car, remaining, "timed", false)
                : null;
        else if (state.Leader is null)
            view = null;
        else if (ReferenceEquals(car, state.Leader))
            view = state.LeaderView;
        else if (state.Mode == "laps" && state.FinishTod is null && state.FinishedAt is null)
        {
            var inputs = GetPaceEstimate(car);
            view = BuildView(
                car,
                inputs,
                ComputeCarTiming(car, inputs),
                "laps",
                state.LeaderLaps,
                state.LeaderLaps,
                state.LeaderLaps,
                null,
                false,
                false,
                null,
                true
            );
        }
        else if (state.FinishTod is null && state.FinishedAt is null)
            view = null;
        else
            view = BuildCompetitorView(car, state.Mode, state.FinishTod - currentTod, state.FinishedAt, state.LeaderLaps);

        if (view is null || RaceStatus != "Red")
            return view;
        return ToRedFlagView(view);
    }

    private static ToGoView ToRedFlagView(ToGoView view) =>
        view with { Mode = "red_flag", InDoubt = false, MarginS = null, LapsToComplete = view.LapsToCompleteMax };

    /// <summary>
    /// Gives 0 for a car with no laps.
    /// </summary>
    private static double LastLapEnd(CompetitorState car) => car.Laps.Count > 0 ? car.Laps[^1].TodEnd : 0;

    /// <summary>
    /// This car's laps to go when the given time is left on the clock, or null when it cannot be told.
    /// </summary>
    private ToGoView? BuildToGoViewAt(CompetitorState car, double remaining, string mode, bool extraLap)
    {
        var inputs = GetPaceEstimate(car);
        var timeCertain = mode == "time_certain";

        // Once the clock has run out or the start time has passed, each car has at most the
        // crossings still owed after the cutoff.
        if (remaining <= 0 || startSeconds is { } start && currentTod >= start)
        {
            var cutoff = startSeconds ?? currentTod;
            var lapsAfter = car.Laps.Count(l => l.TodEnd > cutoff + TodTolerance);
            var crossedAfter = CurrentTod(car) > cutoff + TodTolerance;
            int lapsToGo;
            // A checkered or provisional time-certain session leaves nothing to go.
            if (timeCertain && (RaceStatus == "Checkered" || ProvisionalUpdates > 0))
                lapsToGo = 0;
            else if (extraLap)
                lapsToGo = Math.Max(0, 2 - lapsAfter);
            else
                lapsToGo = crossedAfter || lapsAfter > 0 || IsInPitLane(car) && !car.PendingIn ? 0 : 1;
            // Outside time-certain mode, a car with no anchor and no laps cannot be placed.
            if (!timeCertain && car.AnchorTod is null && car.Laps.Count == 0)
                return null;
            var atEstimate = lapsToGo > 0 ? ComputeCarTiming(car, inputs) : null;
            // Pit phases in progress are subtracted from the laps to go, giving the third count.
            var advanced = lapsToGo == 0 ? 0 : CountPitPhases(atEstimate, 0);
            return BuildView(
                car,
                inputs,
                atEstimate,
                mode,
                lapsToGo,
                lapsToGo,
                Math.Max(0, lapsToGo - advanced),
                null,
                false,
                extraLap,
                null,
                false
            );
        }

        var estimate = ComputeCarTiming(car, inputs);
        if (estimate is null || inputs.L is not { } lap || lap <= 0)
            return null;
        var outNext = estimate.OutNext ? estimate.OutNextS : null;
        var (laps, lastStart) = CountLapsWithin(remaining, estimate.TLine, outNext, lap);
        // One more crossing than fits in the window is needed to finish, plus one for an extra
        // lap.
        var maxLaps = 1 + laps + (extraLap ? 1 : 0);
        double? margin = laps >= 1 && lastStart is { } last ? RoundTo(remaining - last, 1) : null;
        // The margin is the time left on the clock when the last counted crossing happens. For
        // example, with 300 s left and the last crossing at 210, the margin is 90. With a sigma of
        // 70 that is under 105, so the car is in doubt and one lap is taken off.
        var inDoubt = margin is { } m && m < 1.5 * inputs.Sigma;
        var toComplete = inDoubt ? maxLaps - 1 : maxLaps;
        var phases = CountPitPhases(estimate, laps);
        int? lapsIfSc = null;
        if (inputs.LIfSc is { } scLap && scLap > 0)
            lapsIfSc = 1 + CountLapsWithin(remaining, estimate.TLine, outNext, scLap).Item1 + (extraLap ? 1 : 0);
        return BuildView(
            car,
            inputs,
            estimate,
            mode,
            toComplete,
            maxLaps,
            Math.Max(0, toComplete - phases),
            margin,
            inDoubt,
            extraLap,
            lapsIfSc,
            false
        );
    }

    private static int CountPitPhases(LapEstimate? estimate, int laps)
    {
        if (estimate is not null)
        {
            // One phase counts when the estimate marks the car on an out or in phase now.
            var current = estimate.CurOut || estimate.CurIn ? 1 : 0;
            // A second phase counts when the car is heading in, a pit visit is carried forward,
            // and at least one more crossing fits.
            var future = estimate.CurIn && estimate.OutNext && laps >= 1 ? 1 : 0;
            return current + future;
        }
        return 0;
    }
}

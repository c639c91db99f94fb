/*
 * Turns a car's just-finished lap into a CompetitorLap record, working out in and out laps from
 * pit flags and pit lane timestamps, marking overlap with safety car and red flag periods, then
 * refreshing bests, runs and notes. Bests can also be recomputed from scratch by replaying every
 * lap across all cars in ApplySeq order, merging seeded times in where they fall. Runs are rebuilt
 * from the whole lap list on every call. The second half estimates progress around the timing
 * loops: segment times for the lap in progress, projected crossings, and an overdue status against
 * expected pace, adjusted for the grid, yellows and red flags. Calls share engine state such as
 * applySequence, RefSpeed and the flag period lists, and the per-car flags PendingIn, PendingOut
 * and InLapUntil carry pit context from one ProcessLap call to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WeldeRex.Contracts.State;
using TimingModel;


namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    /// <summary>Closes lap <paramref name="lapNo"/> for the car at <paramref name="tod"/>: works out in/out laps,
    /// safety car and red flag coverage, then refreshes bests, runs and notes.</summary>
    private void ProcessLap(CompetitorState car, int lapNo, double tod)
    {
        DriverState detail = car.Detail;
        // A lap counts as invalid when the feed flags it or when its LastTime is marked unknown.
        bool invalid = detail.LastInvalid.GetValueOrDefault() || detail.ContainsUnknown("LastTime");
        double lapTime = detail.LastTime.GetValueOrDefault();
        double raceTime = detail.RaceTime.GetValueOrDefault();
        bool raceLapOne = IsRace && lapNo == 1;
        // On race lap one an invalid time is dropped to 0 and the flag cleared, so the lap is
        // stored with a null Time rather than as an invalidated lap.
        if (raceLapOne && invalid)
        {
            lapTime = 0.0;
            invalid = false;
        }
        // LastTod is the lap end unless it is null or zero, in which case the call's tod is used.
        double lapEnd = detail.LastTod is double lastTod && lastTod != 0.0 ? lastTod : tod;
        // A pit lane entry more than 0.5 s after the line belongs to the next lap: with lapEnd
        // 1000.0 and PitLaneIn 1000.8 the stop is opened for lapNo + 1 and this lap cannot be an
        // in lap.
        bool pitsAfterLine = detail.PitLaneIn is double pitIn && pitIn > lapEnd + 0.5;
        if (pitsAfterLine)
        {
            OpenPitStop(car, detail.PitLaneIn.Value, lapNo + 1);
        }
        double previousEnd = car.Laps.Count > 0 ? car.Laps[^1].TodEnd : 0.0;
        // True when the last pit exit falls after the previous lap's end and no later than 0.5 s
        // past this one; it stops a LastPit flag from turning a lap that only left the pits into
        // an in lap.
        bool exitedThisLap = car.LastPitExitTod is double exitTod && exitTod > previousEnd && exitTod <= lapEnd + 0.5;
        // InLapUntil keeps in-lap status for a lap ending up to 0.5 s after it; it is cleared just
        // below, so it affects only this one lap.
        bool inLapHeld = car.InLapUntil is double until && lapEnd <= until + 0.5;
        bool inLap = !pitsAfterLine && ((detail.LastPit.GetValueOrDefault() && !exitedThisLap || car.PendingIn) || inLapHeld);
        // Carrying pitsAfterLine forward makes the next lap an in lap through the PendingIn term
        // above.
        car.PendingIn = pitsAfterLine;
        car.InLapUntil = null;
        bool outLap = false;
        // A pending out lap is used up only by a lap that is neither an in lap nor followed by a
        // pit entry; otherwise PendingOut stays set for the next lap.
        if (car.PendingOut && !inLap && !pitsAfterLine)
        {
            outLap = true;
            car.PendingOut = false;
        }
        else if (car.PendingOut && inLap && lapNo == 1)
        {
            outLap = true;
        }
        // Outside races the first lap always counts as an out lap, whatever the pit flags say.
        if (lapNo == 1 && !IsRace)
        {
            outLap = true;
            car.PendingOut = false;
        }
        if (raceLapOne)
        {
            // Race lap one replaces any earlier out-lap decision: it is an out lap only if the car
            // left the pits after the race start and within this lap.
            outLap = car.LastPitExitTod is double exit && RaceStartTod > 0.0 && exit > RaceStartTod && exit <= lapEnd + 0.5;
            if (!inLap)
            {
                car.PendingOut = false;
            }
        }
        // When this lap directly follows the last stored one its start is that lap's end;
        // otherwise it is back-computed, so lapEnd 1090.5 and lapTime 90.2 give 1000.3, or 0 when
        // there is no time.
        bool continuesRun = car.Laps.Count > 0 && lapNo == car.LastLapNo + 1;
        double lapStart = continuesRun ? car.Laps[^1].TodEnd : (lapTime != 0.0 ? lapEnd - lapTime : 0.0);
        if (raceLapOne)
        {
            // Race lap one starts at the race start, falling back to LiveUpdates and then to the
            // computed start.
            lapStart = RaceStartTod != 0.0 ? RaceStartTod : (LiveUpdates != 0.0 ? LiveUpdates : lapStart);
        }
        int position = car.Pos;
        bool lapsNotCaptured = car.Laps.Count == 0 && car.LapsNotCaptured > 0;
        // The previous position comes from the last stored lap or, in a race with no uncaptured
        // laps, the grid slot; 0 means unknown and makes PosDelta 0.
        int previousPosition = car.Laps.Count > 0
            ? car.Laps[^1].Pos
            : (IsRace && !lapsNotCaptured ? gridLines.GetValueOrDefault(car.CompId, 0) : 0);
        string driverId = detail.DriverId ?? "";
        // PosDelta is previous minus current, so going from 5th to 3rd gives +2; GapMissed counts
        // skipped lap numbers, e.g. LastLapNo 4 and lapNo 7 give 2.
        CompetitorLap lap = new CompetitorLap
        {
            ApplySeq = ++applySequence,
            Lap = lapNo,
            Time = lapTime > 0.0 ? TimingMath.RoundToDecimals(lapTime, 4) : null,
            TimingInvalid = invalid,
            S1 = PositiveOrNull(detail.LastSec1Time),
            S2 = PositiveOrNull(detail.LastSec2Time),
            S3 = PositiveOrNull(detail.LastSec3Time),
            TodStart = lapStart,
            TodEnd = lapEnd,
            Elapsed = ElapsedSinceGreen(lapEnd),
            InLap = inLap,
            OutLap = outLap,
            Pos = position,
            PosDelta = previousPosition != 0 && position != 0 ? previousPosition - position : 0,
            GapLead = detail.GapLeadTime,
            GapLeadLaps = detail.GapLeadLaps,
            GapNext = detail.GapNextTime,
            RaceTime = raceTime,
            SpeedTrap = detail.SpeedTrap.GetValueOrDefault(),
            Tyre = detail.Tyre ?? "",
            TyreType = detail.TyreType ?? "",
            PitStops = detail.PitStops.GetValueOrDefault(),
            LapsLastPit = detail.LapsLastPit.GetValueOrDefault(),
            Info = detail.Info ?? "",
            ShortCut = detail.ShortCut.GetValueOrDefault(),
            ShortCuts = detail.ShortCutCount.GetValueOrDefault(),
            GapMissed = lapNo - car.LastLapNo - 1,
            DriverId = driverId,
            Driver = car.FindDriver(driverId)?.Name ?? ""
        };
        DeriveLapTimes(car, lap, lapStart, continuesRun);
        // An overlap test with strict bounds; a lap that only touches a period edge is not
        // flagged.
        foreach (FlagSpan period in safetyCarPeriods)
        {
            // A period with no end, or an end of 0, is still running and is treated as lasting to
            // 1e12 so it covers every later lap.
            double periodEnd = period.End is double end && end != 0.0 ? end : 1e12;
            if (lap.TodStart < periodEnd && lap.TodEnd > period.Start)
            {
                lap.Sc = true;
            }
        }
        foreach (FlagSpan period in redFlagPeriods)
        {
            double periodEnd = period.End is double end && end != 0.0 ? end : 1e12;
            if (lap.TodStart < periodEnd && lap.TodEnd > period.Start)
            {
                lap.Red = true;
            }
        }
        // Only out laps take the lane time, and only from the latest pit event with a non-zero
        // value.
        if (outLap && car.PitEvents.Count > 0 && car.PitEvents[^1].LaneTime is double laneTime && laneTime != 0.0)
        {
            lap.PitLaneTime = laneTime;
        }
        // The lap is appended before the best, run and note steps because they read car.Laps;
        // UpdateSessionBest skips the last entry to avoid comparing the lap with itself.
        car.Laps.Add(lap);
        car.LastLapNo = lapNo;
        lapCount++;
        SegmentRun pending = car.PendingMicro;
        // Pending micro sectors are attached only when their run ended within 2 s of this lap's
        // end; otherwise they stay pending.
        if (pending != null && Math.Abs(pending.End - lapEnd) < 2.0)
        {
            AttachMicroSectors(car, lap, pending.Segs, pending.Complete);
            car.PendingMicro = null;
        }
        UpdateSessionBest(car, lap);
        BuildRuns(car);
        AddLapNotes(car, lap);
        // Queued race control notes go after the lap's own notes and are then cleared so they
        // attach to one lap only.
        lap.Notes.AddRange(car.PendingRcNotes);
        car.PendingRcNotes.Clear();
        FinalizeLap(car, lap);
    }

    private static bool IsCleanLap(CompetitorLap lap)
    {
        return LapRules.IsClean(lap.TimeValue, lap.Invalid, lap.TimeDerived, lap.InLap, lap.OutLap, lap.Sc, lap.Red);
    }

    private bool IsBestCandidate(CompetitorLap lap)
    {
        // In a race a positive, valid, measured lap outside the safety car also qualifies even if
        // it is an in lap, an out lap or under a red flag.
        return IsCleanLap(lap) || IsRace && lap.TimeValue > 0.0 && !lap.Invalid && !lap.TimeDerived && !lap.Sc;
    }

    private bool IsStrictBestCandidate(CompetitorLap lap)
    {
        // Differs from IsBestCandidate only by also excluding race in and out laps; such laps can
        // be flagged as bests but never lower the baseline used for later laps.
        return IsCleanLap(lap) || IsRace && lap.TimeValue > 0.0 && !lap.Invalid && !lap.TimeDerived && !lap.Sc && !lap.InLap && !lap.OutLap;
    }

    private void UpdateSessionBest(CompetitorState car, CompetitorLap lap)
    {
        if (!IsBestCandidate(lap))
        {
            return;
        }
        // The baseline starts at the seed time, or MaxValue without a seed, and only earlier
        // strict candidates lower it.
        double best = car.Seed?.Time ?? double.MaxValue;
        for (int i = 0; i < car.Laps.Count - 1; i++)
        {
            CompetitorLap earlier = car.Laps[i];
            if (IsStrictBestCandidate(earlier) && earlier.TimeValue < best)
            {
                best = earlier.TimeValue;
            }
        }
        if (lap.TimeValue > 0.0 && lap.TimeValue < best)
        {
            lap.Pb = true;
        }
        // RefSpeed 0 means no session best yet; a tie with the current best does not take the
        // session best.
        if (lap.TimeValue > 0.0 && (RefSpeed == 0.0 || lap.TimeValue < RefSpeed))
        {
            RefSpeed = lap.TimeValue;
            sessionBestNumber = car.Number;
            sessionBestLap = lap.Lap;
            lap.Sb = true;
        }
    }

    /// <summary>Replays every lap in apply order to recompute personal and session bests and their notes.</summary>
    private void RebuildBestTimes()
    {
        ResetBestMicros();
        List<(CompetitorState Car, CompetitorLap Lap)> allLaps = new List<(CompetitorState Car, CompetitorLap Lap)>();
        foreach (CompetitorState car in cars)
        {
            foreach (CompetitorLap lap in car.Laps)
            {
                allLaps.Add((car, lap));
            }
        }
        // Sorting by ApplySeq replays laps from all cars in the order they were applied.
        allLaps.Sort((x, y) => x.Lap.ApplySeq.CompareTo(y.Lap.ApplySeq));
        List<CompetitorState> seeded = cars.Where(c => c.Seed != null).OrderBy(c => c.Seed.ApplySeq).ToList();
        int seedIndex = 0;
        Dictionary<CompetitorState, double> personalBest = new Dictionary<CompetitorState, double>();
        RefSpeed = 0.0;
        sessionBestNumber = "";
        sessionBestLap = 0;
        foreach ((CompetitorState car, CompetitorLap lap) in allLaps)
        {
            // Seeds applied before this lap are folded in first, so a seed counts towards the
            // car's personal best only for later laps.
            for (; seedIndex < seeded.Count && seeded[seedIndex].Seed.ApplySeq < lap.ApplySeq; seedIndex++)
            {
                CompetitorState seedCar = seeded[seedIndex];
                personalBest[seedCar] = Math.Min(personalBest.GetValueOrDefault(seedCar, double.MaxValue), seedCar.Seed.Time);
                UpdateFastestLap(seedCar, seedCar.Seed);
            }
            bool isPersonalBest = false;
            bool isSessionBest = false;
            if (IsBestCandidate(lap))
            {
                // A lap is personal best against the best so far, while only strict candidates
                // then raise the baseline, matching UpdateSessionBest.
                double best = personalBest.GetValueOrDefault(car, double.MaxValue);
                isPersonalBest = lap.TimeValue > 0.0 && lap.TimeValue < best;
                if (lap.TimeValue > 0.0 && (RefSpeed == 0.0 || lap.TimeValue < RefSpeed))
                {
                    RefSpeed = lap.TimeValue;
                    sessionBestNumber = car.Number;
                    sessionBestLap = lap.Lap;
                    isSessionBest = true;
                }
            }
            if (IsStrictBestCandidate(lap) && lap.TimeValue < personalBest.GetValueOrDefault(car, double.MaxValue))
            {
                personalBest[car] = lap.TimeValue;
            }
            // Notes are rewritten only on laps whose flags changed; session best wins over
            // personal best, as in AddLapNotes.
            if (isPersonalBest != lap.Pb || isSessionBest != lap.Sb)
            {
                lap.Pb = isPersonalBest;
                lap.Sb = isSessionBest;
                lap.Notes.RemoveAll(n => n.Kind == "sb" || n.Kind == "pb");
                if (isSessionBest)
                {
                    lap.Notes.Add(new LapNote { Kind = "sb", Text = "Session best" });
                }
                else if (isPersonalBest)
                {
                    lap.Notes.Add(new LapNote { Kind = "pb", Text = "Personal best" });
                }
            }
        }
        // Seeds applied after the last lap still update the fastest lap but no longer affect any
        // lap's flags.
        for (; seedIndex < seeded.Count; seedIndex++)
        {
            UpdateFastestLap(seeded[seedIndex], seeded[seedIndex].Seed);
        }
    }

    /// <summary>Splits the car's laps into runs (out lap to in lap) and summarises each one.</summary>
    private void BuildRuns(CompetitorState car)
    {
        List<(int N, int StartLap, int EndLap, List<CompetitorLap> Laps, bool Open)> runs = new List<(int N, int StartLap, int EndLap, List<CompetitorLap> Laps, bool Open)>();
        List<CompetitorLap> current = null;
        int startLap = 0;
        int endLap = 0;
        foreach (CompetitorLap lap in car.Laps)
        {
            // A new run starts at the first lap and at every out lap other than lap 1; a run cut
            // short this way is stored as open because it did not end on an in lap.
            if (current == null || lap.OutLap && lap.Lap != 1)
            {
                if (current != null)
                {
                    runs.Add((runs.Count + 1, startLap, endLap, current, true));
                }
                current = new List<CompetitorLap>();
                startLap = lap.Lap;
            }
            current.Add(lap);
            endLap = lap.Lap;
            // runs.Count + 1 is the number this run will get when it is added.
            lap.Run = runs.Count + 1;
            if (lap.InLap)
            {
                // An in lap closes its run as not open; laps 1 (out), 2, 3 (in), 4 (out), 5 give a
                // closed run 1–3 and an open run 4–5.
                runs.Add((runs.Count + 1, startLap, endLap, current, false));
                current = null;
            }
        }
        if (current != null)
        {
            runs.Add((runs.Count + 1, startLap, endLap, current, true));
        }
        List<RunView> views = new List<RunView>(runs.Count);
        foreach (var run in runs)
        {
            List<CompetitorLap> laps = run.Laps;
            // Best, average, spread and slope use clean laps only; the standard deviation needs at
            // least two of them.
            List<CompetitorLap> clean = laps.Where(IsCleanLap).ToList();
            List<double> times = clean.Select(l => l.TimeValue).ToList();
            CompetitorLap best = null;
            foreach (CompetitorLap lap in clean)
            {
                if (best == null || lap.TimeValue < best.TimeValue)
                {
                    best = lap;
                }
            }
            PitWindow pitBefore = null;
            CompetitorLap first = laps[0];
            foreach (PitWindow pit in car.PitEvents)
            {
                // The pit stop before a run is the last one whose exit lies within the first lap's
                // span, widened by 1 s each side; a first lap with no start never matches.
                if (pit.Exit is double exit && exit != 0.0 && first.TodStart != 0.0 && first.TodStart - 1.0 <= exit && exit <= first.TodEnd + 1.0)
                {
                    pitBefore = pit;
                }
            }
            views.Add(new RunView
            {
                N = run.N,
                StartLap = run.StartLap,
                EndLap = run.EndLap,
                LapCount = laps.Count,
                Flying = clean.Count,
                Best = best?.TimeValue ?? 0.0,
                BestLap = best?.Lap ?? 0,
                Avg = times.Count > 0 ? TimingMath.RoundToDecimals(TimingMath.Mean(times), 3) : 0.0,
                Stdev = times.Count > 1 ? TimingMath.RoundToDecimals(TimingMath.StandardDeviation(times), 3) : 0.0,
                Deg = TimingMath.Slope(times),
                Tyre = laps[^1].Tyre,
                Open = run.Open,
                ScLaps = laps.Count(l => l.Sc),
                PitLaneBefore = pitBefore?.LaneTime,
                PosStart = laps[0].Pos,
                PosEnd = laps[^1].Pos
            });
        }
        car.Runs = views;
    }

    private void AddLapNotes(CompetitorState car, CompetitorLap lap)
    {
        List<LapNote> notes = lap.Notes;
        // A gap on the first stored lap that equals LapsNotCaptured is informational; any other
        // gap is a warning.
        if (lap.GapMissed > 0 && car.Laps.Count == 1 && car.LapsNotCaptured == lap.GapMissed)
        {
            notes.Add(new LapNote { Kind = "info", Text = DescribeUncapturedLaps(lap.GapMissed) });
        }
        else if (lap.GapMissed > 0)
        {
            notes.Add(new LapNote { Kind = "warn", Text = $"{lap.GapMissed} lap(s) missed by the feed" });
        }
        if (IsRace && lap.Lap == 1 && !lap.Time.HasValue)
        {
            notes.Add(new LapNote { Kind = "info", Text = "Lap 1 · standing start, no lap time" });
        }
        if (lap.OutLap)
        {
            string laneText = lap.PitLaneTime is double lane && lane != 0.0
                ? " · pit lane " + lane.ToString("F1", CultureInfo.InvariantCulture) + "s"
                : "";
            notes.Add(new LapNote { Kind = "pit", Text = "Out lap" + laneText });
        }
        if (lap.InLap)
        {
            notes.Add(new LapNote { Kind = "pit", Text = "In lap" });
        }
        if (lap.Sc)
        {
            notes.Add(new LapNote { Kind = "sc", Text = "Safety car" });
        }
        if (lap.Red)
        {
            notes.Add(new LapNote { Kind = "red", Text = "Red flag" });
        }
        // The invalidation warning is suppressed on race lap one and when the lap has a kerb hop
        // or short cut.
        if (lap.Invalid && (!IsRace || lap.Lap != 1) && !lap.HasKerbHop && !lap.HasShortCut)
        {
            notes.Add(new LapNote { Kind = "warn", Text = "Lap invalidated" });
        }
        if (lap.Sb)
        {
            notes.Add(new LapNote { Kind = "sb", Text = "Session best" });
        }
        else if (lap.Pb)
        {
            notes.Add(new LapNote { Kind = "pb", Text = "Personal best" });
        }
        if (lap.PosDelta != 0 && IsRace)
        {
            notes.Add(new LapNote
            {
                Kind = "pos",
                Text = lap.PosDelta > 0
                    ? "+" + lap.PosDelta.ToString(CultureInfo.InvariantCulture)
                    : lap.PosDelta.ToString(CultureInfo.InvariantCulture)
            });
        }
        if (lap.Info.Length > 0)
        {
            notes.Add(new LapNote { Kind = "warn", Text = lap.Info });
        }
        // The tyre is noted on the first lap and whenever it differs from the previous lap's tyre.
        if (lap.Tyre.Length > 0 && (car.Laps.Count < 2 || car.Laps[^2].Tyre != lap.Tyre))
        {
            notes.Add(new LapNote { Kind = "info", Text = "Tyre " + lap.Tyre });
        }
    }

    private bool CanEnterPitLane(CompetitorState car, bool pendingOnly, bool blocked)
    {
        if (blocked)
        {
            return false;
        }
        if (pendingOnly && !car.PendingIn)
        {
            return false;
        }
        // A car with no anchor, no completed lap and no pit exit may enter only once a current lap
        // start is known.
        if (!car.AnchorTod.HasValue && car.LastLapNo <= 0 && !car.LastPitExitTod.HasValue)
        {
            return car.CurLapStart != 0.0;
        }
        return true;
    }

    private static bool IsLoopDue(CompetitorState car)
    {
        double now = CurrentTod(car);
        // Due when more than 1 s has passed since the lap start and the last loop time is not more
        // than 1 s ahead of now.
        return now > car.CurLapStart + 1.0 && car.LastLoopTod <= now + 1.0;
    }

    private double?[] BuildSegmentTimes(CompetitorState car)
    {
        double?[] segments = new double?[loopCount];
        double now = CurrentTod(car);
        bool lapStarted = now > car.CurLapStart + 1.0;
        for (int i = 0; i < loopCount; i++)
        {
            // A stored segment is kept when the current lap has not yet started, or when the
            // following loop's time is more than 1 s ahead of now.
            if (car.CurSegs.GetValueOrDefault(i) is double segment
                && (!lapStarted || car.CurLoopTod.TryGetValue(i + 1, out double loopTod) && loopTod > now + 1.0))
            {
                segments[i] = segment;
            }
        }
        return segments;
    }

    private double?[] ProjectSegmentTimes(CompetitorState car)
    {
        double?[] segments = BuildSegmentTimes(car);
        double now = CurrentTod(car);
        double? previous = now == 0.0 ? null : now;
        // Walks the completed loops in order, stopping before the final loop, chaining each
        // crossing time from the previous one.
        foreach (int index in completedLoopIndexes)
        {
            if (index == loopCount - 1)
            {
                break;
            }
            double? crossing;
            if (car.CurCross.TryGetValue(index + 1, out double crossTod) && crossTod > now - 1.0)
            {
                crossing = crossTod;
            }
            else if (car.CurLoopTod.TryGetValue(index + 1, out double loopTod) && loopTod > now - 1.0)
            {
                crossing = loopTod;
            }
            else
            {
                crossing = null;
            }
            // A missing segment is filled from the crossing gap: previous 1000.0 and crossing
            // 1031.25 give 31.25.
            if (!segments[index].HasValue && previous is double from && crossing is double to && to > from)
            {
                segments[index] = TimingMath.RoundToDecimals(to - from, 4);
            }
            if (!crossing.HasValue)
            {
                // Without a recorded crossing it advances by the segment time; if that is also
                // null the chain becomes null and no later segment is filled from it.
                crossing = previous + segments[index];
            }
            previous = crossing;
        }
        bool exitedAfter = car.LastPitExitTod > now;
        bool freshOut = !car.PendingIn && (car.PendingOut || !IsRace && car.LastLapNo == 0);
        bool raceStart = IsRace && car.LastLapNo == 0;
        // After a pit exit later than now, on a fresh out lap or before a race lap is completed,
        // the first completed segment is cleared.
        if ((exitedAfter || freshOut || raceStart) && completedLoopIndexes.Length != 0)
        {
            segments[completedLoopIndexes[0]] = null;
        }
        return segments;
    }

    /// <summary>How far past its expected arrival at the next timing point the car is, and whether that counts as late.</summary>
    private CarStatus ComputeTargetPace(CompetitorState car, bool excluded, bool slowZone = false)
    {
        // Estimates run only while the engine is active, points are not final and the status is
        // Green or Yellow.
        bool inactive = !isActive || PointsFinalised || !(RaceStatus == "Green" || RaceStatus == "Yellow");
        if (inactive || !car.InSession || excluded)
        {
            return CarStatus.Default;
        }
        if (car.AnchorTod is not double anchorTod || !car.AnchorMetres.HasValue)
        {
            return CarStatus.Default;
        }
        // If the car's current time is more than 1 s past its anchor, no estimate is made.
        if (CurrentTod(car) > anchorTod + 1.0)
        {
            return CarStatus.Default;
        }
        if (car.AnchorLoop == 0 && car.Laps.Count > 0)
        {
            CompetitorLap last = car.Laps[^1];
            // With anchor loop 0, a loop sighting more than 1 s before the last lap began blocks
            // the estimate.
            if (last != null && last.TimeValue > 0.0 && car.LoopSeenTod.GetValueOrDefault() < last.TodEnd - last.TimeValue - 1.0)
            {
                return CarStatus.Default;
            }
        }
        double since = anchorTod;
        if (IsOnGrid(car))
        {
            (bool held, double released) = EvaluateGridSpacing(car, anchorTod);
            if (held)
            {
                return CarStatus.Default;
            }
            // The clock starts at the later of the anchor and the first car's release from the
            // grid.
            since = Math.Max(anchorTod, released);
        }
        // Pace comes from the anchor, then PaceFor, then the best time of the segment before the
        // anchor.
        double? pace = car.AnchorPace ?? PaceFor(car) ?? GetPreviousSegmentPace(car);
        if (pace is not double segmentPace || segmentPace <= 0.0)
        {
            return CarStatus.Default;
        }
        bool afterPit = !car.PendingIn && (car.LastPitExitTod >= CurrentTod(car) - 1.0 || !IsRace && car.LastLapNo == 0);
        // The factor floor is 2 under yellow, in a slow zone or just after a pit exit, else 1;
        // pace 30 with PaceFactor 1.2 under yellow gives an expected 60 s.
        double floor = Math.Max(RaceStatus == "Yellow" || slowZone ? 2.0 : 1.0, afterPit ? 2.0 : 1.0);
        double expected = segmentPace * Math.Max(car.PaceFactor, floor);
        foreach (FlagSpan red in redFlagPeriods)
        {
            // A red flag ending after the start point and starting before now moves the start to
            // its end.
            if (red.End is double redEnd && redEnd > since && red.Start < currentTod)
            {
                since = redEnd;
            }
        }
        // Start 1000, expected 30 and now 1050 give 20 s overdue, late if that exceeds the larger
        // of minimumGapS and 15.
        double overdue = Math.Max(0.0, currentTod - (since + expected));
        double threshold = Math.Max(minimumGapS, 0.5 * expected);
        bool late = overdue > threshold;
        // The last argument is true when the car is not late, otherwise whatever HasSpaceAhead
        // reports.
        return new CarStatus(TimingMath.RoundToDecimals(overdue, 1), threshold, late, false, false, false,
            !late || HasSpaceAhead(car, since + expected, Math.Max(car.PaceFactor, floor)));
    }

    private bool HasSpaceAhead(CompetitorState car, double expectedTod, double factor)
    {
        if (car.AnchorMetres is not double metres)
        {
            return true;
        }
        int next = NextSectorId(metres);
        double? start = next == 0 ? 0.0 : SegmentStartMetres(next);
        if (!start.HasValue || ProjectTimeAt(car, next, start, false) is not double segmentTime || segmentTime <= 0.0)
        {
            return true;
        }
        double projected = segmentTime * factor;
        // Applies the same lateness rule to the following segment, so the result is true only if
        // the car is also overdue there.
        return currentTod - (expectedTod + projected) > Math.Max(minimumGapS, 0.5 * projected);
    }

    private double? GetPreviousSegmentPace(CompetitorState car)
    {
        if (car.AnchorLoop < 0 || car.AnchorMetres is not double metres)
        {
            return null;
        }
        int next = NextSectorId(metres);
        // Segment 0 wraps back to the last segment.
        int previous = next == 0 ? loopCount - 1 : next - 1;
        // The !(x > 0) form also rejects a NaN best.
        if (previous < 0 || previous >= loopBest.Length || !(loopBest[previous] > 0.0))
        {
            return null;
        }
        return loopBest[previous];
    }

    /// <summary>While the field is still on the grid: held until more than half the tracked cars have left or two
    /// minutes have passed since the first one went.</summary>
    private (bool, double) EvaluateGridSpacing(CompetitorState gridCar, double tod)
    {
        // Without LiveUpdates the grid stays held.
        if (LiveUpdates == 0.0)
        {
            return (true, 0.0);
        }
        int tracked = 0;
        int released = 0;
        double earliest = double.MaxValue;
        foreach (CompetitorState other in cars)
        {
            // Only cars in session, outside the pit lane and with an anchor are counted.
            if (!other.InSession || IsInPitLane(other) || !other.AnchorTod.HasValue)
            {
                continue;
            }
            tracked++;
            if (other.LeftGridTod is double left && left > tod)
            {
                released++;
                earliest = Math.Min(earliest, left);
                continue;
            }
            // A car that has completed a lap counts as released at tod.
            if (other.LastLapNo > 0)
            {
                released++;
                earliest = Math.Min(earliest, tod);
            }
        }
        if (released == 0)
        {
            return (true, 0.0);
        }
        // Held until more than half the counted cars are released, e.g. 11 of 20, or 120 s pass
        // after the earliest release.
        return (!(released > tracked * 0.5 || currentTod - earliest > 120.0), earliest);
    }

    private (Dictionary<CompetitorState, CarStatus>, bool) GetEstimatesByCar()
    {
        // Forwards to BuildStates unchanged.
        return BuildStates();
    }
}

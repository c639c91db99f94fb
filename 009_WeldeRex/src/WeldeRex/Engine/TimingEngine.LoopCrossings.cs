/*
 * Applies loop-crossing rows from the timing feed to each competitor, and keeps a provisional lap
 * per car: sector and micro-sector times seen at the loops before the official lap arrives at the
 * line. ApplyLoopCrossings is the entry point. For each row it marks which loops are live, routes
 * "Safety" rows to the safety-car tracker, updates the car's current segments, closes laps at the
 * line and hands pit crossings on, then refreshes the provisional lap. When the official lap
 * arrives, the Validate methods compare it with the provisional values, count the outcome in
 * ProvStats and clear those values. The field-best, safety-car view and road-neighbour helpers
 * read the same shared state: carTimings, FocusCar, liveLoopFlags and completedLoopIndexes.
 */
using System.Collections.Concurrent;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using TimingModel;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    /// <summary>
    /// Returns false for an unknown number or a car without a provisional lap. A car with no
    /// provisional S1 or S2 still counts when it holds micro-sector times that are not excluded.
    /// </summary>
    internal bool HasProvisionalData(string number)
    {
        if (!carsByNumber.TryGetValue(number, out CompetitorState? car) || !carTimings.TryGetValue(car, out ProvisionalLap? timing))
        {
            return false;
        }

        double?[] sectors = timing.ProvSect;
        if (sectors[0] == null && sectors[1] == null)
        {
            return timing.ProvMicro != null && !timing.ProvMicroExcluded;
        }
        return true;
    }

    /// <summary>
    /// Lowers bests in place with this car's provisional sectors, where 0 in bests means no best
    /// yet. For example, bests [31.2, 0] and provisional [30.9, 28.4] become [30.9, 28.4]. A sector
    /// is ignored when it is missing, not positive or track-limited, or when the car is out of the
    /// run.
    /// </summary>
    private void MergeLiveSectorBests(CompetitorState car, double[] bests)
    {
        if (!LiveBests || !carTimings.TryGetValue(car, out ProvisionalLap? timing))
        {
            return;
        }

        if (IsOutOfRun(car))
        {
            return;
        }

        bool[] limited = GetLimitedSectors(car);
        for (int i = 0; i < 2; i++)
        {
            if (!(timing.ProvSect[i] is double sector) || sector <= 0.0 || limited[i])
            {
                continue;
            }

            // On the first race lap only S1 is skipped here, while S2 still counts;
            // ComputeFieldBests skips that whole lap instead.
            if (i == 0 && timing.ProvRaceLap1)
            {
                continue;
            }

            if (bests[i] == 0.0 || sector < bests[i])
            {
                bests[i] = sector;
            }
        }
    }

    /// <summary>
    /// Returns a clone when live micro times are merged in, so the car's MicroBest is not altered.
    /// Otherwise it returns the car's own MicroBest array, so callers must treat the result as
    /// read-only.
    /// </summary>
    private double[] GetLiveMicroBests(CompetitorState car)
    {
        if (LiveBests && carTimings.TryGetValue(car, out ProvisionalLap? timing) && timing.ProvMicro != null && !timing.ProvMicroExcluded && !IsOutOfRun(car))
        {
            double[] array = (double[])car.MicroBest.Clone();
            double?[] provMicro = timing.ProvMicro;
            // Both lengths bound the loop, so a provisional array sized by loopCount and a shorter
            // or longer best array cannot index past either.
            for (int j = 0; j < provMicro.Length && j < array.Length; j++)
            {
                if (provMicro[j] is double micro && micro > 0.0 && (array[j] == 0.0 || micro < array[j]))
                {
                    array[j] = micro;
                }
            }
            return array;
        }
        return car.MicroBest;
    }

    /// <summary>
    /// Folds every eligible car's provisional sectors into the field bests and records the holder's
    /// number for each sector. Micro-sector minima go into microBests, all in place, with 0 meaning
    /// unset. A car's lap is skipped when it is the first race lap, has no provisional start,
    /// overlaps a flag period, or the car is out of the run.
    /// </summary>
    private void ComputeFieldBests(double[] sectorBests, string[] sectorHolders, double[] microBests)
    {
        if (!LiveBests)
        {
            return;
        }

        foreach (CompetitorState car in cars)
        {
            if (!carTimings.TryGetValue(car, out ProvisionalLap? timing) || timing.ProvRaceLap1)
            {
                continue;
            }

            if (timing.ProvStart == 0.0 || IsWithinTrackSection(timing.ProvStart))
            {
                continue;
            }

            if (IsOutOfRun(car))
            {
                continue;
            }

            bool[] limited = GetLimitedSectors(car);
            for (int i = 0; i < 2; i++)
            {
                if (!(timing.ProvSect[i] is double sector) || sector <= 0.0 || limited[i])
                {
                    continue;
                }

                if (sectorBests[i] == 0.0 || sector < sectorBests[i])
                {
                    sectorBests[i] = sector;
                    sectorHolders[i] = car.Number;
                }
            }

            // Micro times are merged even when a sector above was skipped as limited. They are
            // left out only when missing or excluded.
            double?[]? provMicro = timing.ProvMicro;
            if (provMicro == null || timing.ProvMicroExcluded)
            {
                continue;
            }

            for (int j = 0; j < provMicro.Length && j < microBests.Length; j++)
            {
                if (provMicro[j] is double micro && micro > 0.0 && (microBests[j] == 0.0 || micro < microBests[j]))
                {
                    microBests[j] = micro;
                }
            }
        }
    }

    /// <summary>
    /// A safety-car or red-flag period counts when it started before the engine's current time and
    /// has not ended by tod. A null or zero End means still open. Example: Start 100, End null, tod
    /// 50, currentTod 200 gives true.
    /// </summary>
    private bool IsWithinTrackSection(double tod)
    {
        foreach (FlagSpan item in safetyCarPeriods.Concat(redFlagPeriods))
        {
            double end = item.End is double value && value != 0.0 ? value : double.MaxValue;
            if (item.Start < currentTod && end > tod)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only rows with CompId "Safety", a non-negative Pos, a positive loop time and a known track
    /// code are recorded. A crossing earlier than the last one on the same track is rejected, so
    /// out-of-order rows cannot move the tracked position backwards. The previous FocusCar is
    /// passed to RecordPassing before it is replaced.
    /// </summary>
    private bool TryRecordLoopCrossing(LoopCrossingRow row)
    {
        if (row.CompId != "Safety" || !row.Pos.HasValue)
        {
            return false;
        }
        int pos = row.Pos.Value;
        if (pos < 0)
        {
            return false;
        }
        double tod = GetLoopTod(row, pos);
        string track = trackInfo?.Code ?? "";
        if (!(tod > 0.0 && track.Length != 0))
        {
            return false;
        }
        if (hasLastPass && FocusCar is Runner last && last.Track == track && tod < last.Tod)
        {
            return false;
        }
        Runner runner = new Runner(pos, tod, track);
        RecordPassing(hasLastPass ? FocusCar : null, runner);
        FocusCar = runner;
        hasLastPass = true;
        return true;
    }

    /// <summary>
    /// Positions 1 and 2 are treated as not on track. Otherwise a crossing within 90 s of now is
    /// relevant. While a safety car is active, an older crossing is still relevant if it is no more
    /// than 90 s before the latest period's start; for example, a start of 1000 accepts a tod of
    /// 910 or later.
    /// </summary>
    private bool IsSafetyCarRelevant(Runner runner)
    {
        int pos = runner.Pos;
        if (pos == 1 || pos == 2)
        {
            return false;
        }
        if (currentTod - runner.Tod <= 90.0)
        {
            return true;
        }
        if (ScActive && safetyCarPeriods.Count > 0)
        {
            double tod = runner.Tod;
            List<FlagSpan> list = safetyCarPeriods;
            return tod >= list[list.Count - 1].Start - 90.0;
        }
        return false;
    }

    /// <summary>
    /// Returns null when there is no tracked runner or it was recorded on another track.
    /// </summary>
    private SafetyCarView? BuildSafetyCarView()
    {
        if (!(FocusCar is Runner runner) || runner.Track != (trackInfo?.Code ?? ""))
        {
            return null;
        }
        double trackMetres = TrackMetres;
        bool inPit = !IsSafetyCarRelevant(runner);
        // Position 0 is the line at 0 m, and 3 uses the pit-exit distance when that falls inside
        // the lap. Positions 1, 2 and an unusable 3 give no distance. Position 4 and up map to the
        // start of segment Pos-3.
        double? metres = runner.Pos switch
        {
            0 => 0.0,
            3 when PitExitMetres is int exit && exit >= 0 && exit < trackMetres => exit,
            < 4 => null,
            _ => SegmentStartMetres(runner.Pos - 3),
        };
        // The leader's live fraction and pace are only computed when the runner is not in the pit.
        FractionInfo? now = inPit ? null : ComputeStandings().Leader;
        return new SafetyCarView
        {
            Tod = runner.Tod,
            LoopId = runner.Pos switch
            {
                0 => 0,
                1 => -3,
                2 => -2,
                3 => -1,
                _ => runner.Pos - 3,
            },
            InPit = inPit,
            LapFraction = (!inPit && metres is double value && trackMetres > 0.0) ? Math.Round(Math.Clamp(value / trackMetres, 0.0, 0.999999), 6) : null,
            LapFractionNow = now?.Fraction,
            PaceMps = now?.SpeedMps
        };
    }

    /// <summary>
    /// Returns true if any row changed state. Tods is indexed by Pos. Position 0 closes the lap and
    /// 1 and 2 are pit crossings, while 3 is ignored for competitors. Position 4 and up is segment
    /// Pos-4, reached at loop Pos-3.
    /// </summary>
    private bool ApplyLoopCrossings(LoopCrossingsUpdated update)
    {
        bool changed = false;
        foreach (LoopCrossingRow item in update.Rows)
        {
            // Loop-hit bookkeeping runs for every row, including those whose CompId matches no
            // competitor.
            changed |= ApplyMicroSectorCrossings(item);
            if (!entriesByCompId.TryGetValue(item.CompId, out CompetitorState? car))
            {
                changed |= TryRecordLoopCrossing(item);
                continue;
            }
            int pos = item.Pos ?? (-1);
            if (pos == 0 && GetLoopTod(item, 0) > 0.0)
            {
                // The final segment's time is written before CloseLap, so the closed lap includes
                // its last segment.
                int lastSegment = loopCount - 1;
                double lineTod = GetLoopTod(item, 0);
                Contracts.Events.SegmentCrossing? crossing = GetSegmentCrossing(item, lastSegment);
                if (crossing?.Time is double time)
                {
                    car.CurSegs[lastSegment] = PositiveOrNull(time);
                }
                car.LastLoop = 0;
                car.LastLoopTod = lineTod;
                NoteLoopCrossing(car, 0, lineTod);
                CloseLap(car, lineTod);
                changed = true;
            }
            else if (pos == 1 || pos == 2)
            {
                double pitTod = GetLoopTod(item, pos);
                if (pitTod > 0.0)
                {
                    changed |= pos == 1 ? TryOpenPitFromSectors(car, pitTod) : TryAddCrossing(car, 0, pitTod, true);
                }
            }
            else if (pos >= 4)
            {
                // Example: Pos 6 is segment 2, and crossing it puts the car at loop 3.
                int segment = pos - 4;
                Contracts.Events.SegmentCrossing? crossing = GetSegmentCrossing(item, segment);
                if (crossing?.Time is double time)
                {
                    car.CurSegs[segment] = PositiveOrNull(time);
                    if (crossing.ToPos is int toPos)
                    {
                        car.CurPositions[segment] = (crossing.FromPos ?? 0, toPos);
                    }
                    car.LastLoop = segment + 1;
                    car.LastLoopTod = GetLoopTod(item, pos);
                    changed = true;
                }
                double loopTod = GetLoopTod(item, pos);
                if (loopTod > 0.0)
                {
                    car.CurLoopTod[segment + 1] = loopTod;
                    // LastLoop only advances for a crossing after the current lap start, and only
                    // if it is a later loop or over a second newer. This stops a repeated row from
                    // moving the car back.
                    if (loopTod > car.CurLapStart && (car.LastLoop < segment + 1 || car.LastLoopTod < loopTod - 1.0))
                    {
                        car.LastLoop = segment + 1;
                        car.LastLoopTod = loopTod;
                    }
                    NoteLoopCrossing(car, segment + 1, loopTod);
                    changed = true;
                }
            }
            // Runs after every known-car row, whatever its position, so provisional times follow
            // the latest segment data.
            RecordProvisionalSectors(car);
        }
        return changed;
    }

    /// <summary>
    /// A missing index or null entry gives 0.0, which callers treat as no time.
    /// </summary>
    private static double GetLoopTod(LoopCrossingRow row, int index)
    {
        if (index >= row.Tods.Count)
        {
            return 0.0;
        }
        return row.Tods[index] ?? 0.0;
    }

    private static Contracts.Events.SegmentCrossing? GetSegmentCrossing(LoopCrossingRow row, int index)
    {
        if (index < 0 || index >= row.Segments.Count)
        {
            return null;
        }
        return row.Segments[index];
    }

    /// <summary>
    /// Tods entry 4 corresponds to loop 1. A positive time marks that loop as live. A negative time
    /// is counted in loopCounters, guarded by the counter array's length.
    /// </summary>
    private bool ApplyMicroSectorCrossings(LoopCrossingRow row)
    {
        bool result = false;
        if (row.Pos is int pos && pos >= 4 && GetLoopTod(row, pos) > 0.0)
        {
            result |= MarkLoopHit(pos - 4 + 1);
        }
        for (int i = 4; i < row.Tods.Count; i++)
        {
            if (row.Tods[i] is double tod && tod > 0.0)
            {
                result |= MarkLoopHit(i - 4 + 1);
            }
            else if (row.Tods[i] is double negative && negative < 0.0 && i - 4 < loopCounters.Length)
            {
                loopCounters[i - 4]++;
            }
        }
        return result;
    }

    /// <summary>
    /// The loop is 1-based. Returns true only the first time a loop is seen, and only then are the
    /// completed-loop indexes rebuilt.
    /// </summary>
    private bool MarkLoopHit(int loop)
    {
        int index = loop - 1;
        if (index < 0 || index >= liveLoopFlags.Length || liveLoopFlags[index])
        {
            return false;
        }
        liveLoopFlags[index] = true;
        RebuildCompletedLoops();
        return true;
    }

    /// <summary>
    /// Lists the indexes of live loops and always appends trackLoops.Count as a closing entry. For
    /// example, 5 loops with 0 and 2 live give [0, 2, 5]. segmentsPending becomes true when any
    /// live loop is not one of the tracked intermediate loops.
    /// </summary>
    private void RebuildCompletedLoops()
    {
        List<int> list = new List<int>(trackLoops.Count + 1);
        bool flag = false;
        for (int i = 0; i < trackLoops.Count && i < liveLoopFlags.Length; i++)
        {
            if (liveLoopFlags[i])
            {
                list.Add(i);
                flag |= !MatchesTrackedLoop(trackLoops[i]);
            }
        }
        list.Add(trackLoops.Count);
        completedLoopIndexes = list.ToArray();
        segmentsPending = flag;
    }

    /// <summary>
    /// A loop matches when its id is either of the track's two position intermediates, or its type
    /// starts with "Int", ignoring case.
    /// </summary>
    private bool MatchesTrackedLoop(TrackLoop loop)
    {
        if (loop.Id != trackInfo?.PosInt1 && loop.Id != trackInfo?.PosInt2)
        {
            return loop.Type.StartsWith("Int", StringComparison.OrdinalIgnoreCase);
        }
        return true;
    }

    /// <summary>
    /// Includes the closing entry, and is 0 while segmentsPending is false.
    /// </summary>
    private int Nseg => segmentsPending ? completedLoopIndexes.Length : 0;

    /// <summary>
    /// Counts completed loop indexes below raw. With [0, 2, 5], raw 3 gives 2. A raw at or past
    /// loopCount gives the full count, including the closing entry.
    /// </summary>
    private int CountSegmentsBefore(int raw)
    {
        if (!segmentsPending)
        {
            return 0;
        }
        if (raw >= loopCount)
        {
            return Nseg;
        }
        return completedLoopIndexes.Count((int k) => k < raw);
    }

    /// <summary>
    /// Removes cars in the pit lane and treats the rest of the order as a ring, so the first car's
    /// neighbour ahead is the last car. Neighbours are set only when at least two cars are on
    /// track. If either car is anchored after its last pass, the gap is left empty rather than
    /// computed.
    /// </summary>
    private void AssignRoadNeighbours(Dictionary<CompetitorState, StandingRow> rows, List<CompetitorState> order)
    {
        List<CompetitorState> onTrack = order.Where((CompetitorState c) => !IsInPitLane(c)).ToList();
        int count = onTrack.Count;
        for (int i = 0; i < count; i++)
        {
            CompetitorState car = onTrack[i];
            if (count >= 2 && rows.TryGetValue(car, out StandingRow? row))
            {
                bool anchored = IsAnchoredAfterLastPass(car);
                CompetitorState ahead = onTrack[(i - 1 + count) % count];
                CompetitorState behind = onTrack[(i + 1) % count];
                GapResult none = new GapResult(null, 0, null);
                row.RoadAheadOnTrack = BuildNeighbourView(ahead, anchored || IsAnchoredAfterLastPass(ahead) ? none : GapToCarAhead(car, ahead));
                row.RoadBehindOnTrack = BuildNeighbourView(behind, anchored || IsAnchoredAfterLastPass(behind) ? none : GapToCarAhead(behind, car));
            }
        }
    }

    /// <summary>
    /// A loop is attached only when the gap has a time and a crossing point.
    /// </summary>
    private RoadNeighbourView BuildNeighbourView(CompetitorState car, GapResult gap)
    {
        RoadNeighbourView view = new RoadNeighbourView { Car = car.Number, GapS = gap.Time };
        view.Loop = gap.Time.HasValue && gap.At is CrossingPoint at ? ApplyClassificationChecks(at) : null;
        return view;
    }

    /// <summary>
    /// An anchor with loop -2 counts when its time is later than the car's last recorded crossing,
    /// or when the car has no crossings.
    /// </summary>
    private bool IsAnchoredAfterLastPass(CompetitorState car)
    {
        carTimings.TryGetValue(car, out ProvisionalLap? timing);
        CrossingPoint? last = timing?.History is { Count: > 0 } history ? history[history.Count - 1] : null;
        if (car.AnchorLoop == -2 && car.AnchorTod is double anchorTod)
        {
            return !last.HasValue || anchorTod > last.Value.TimeOfDay;
        }
        return false;
    }

    /// <summary>
    /// An open pit entry wins over an anchor, which wins over the last crossing. Loop -1 marks a
    /// position given in metres. The pit-entry distance is used only when it lies strictly inside
    /// the lap. Without metres, the last crossing's loop is reused, or null is returned if there is
    /// none.
    /// </summary>
    private RoadPosition? ResolvePosition(CompetitorState car)
    {
        carTimings.TryGetValue(car, out ProvisionalLap? timing);
        CrossingPoint? last = timing?.History is { Count: > 0 } history ? history[history.Count - 1] : null;
        double trackMetres = TrackMetres;
        if (car.PitOpen?.Entry is double entryTod)
        {
            double? entryMetres = PitEntryMetres is int pitEntry && pitEntry > 0 && pitEntry < trackMetres ? pitEntry : null;
            if (!entryMetres.HasValue)
            {
                if (!last.HasValue)
                {
                    return null;
                }
                return new RoadPosition(last.Value.Loop, null, entryTod);
            }
            return new RoadPosition(-1, entryMetres, entryTod);
        }
        if (car.AnchorLoop == -2 && car.AnchorTod is double anchorTod && (!last.HasValue || anchorTod > last.Value.TimeOfDay))
        {
            double? anchorMetres = car.AnchorMetres;
            if (!anchorMetres.HasValue)
            {
                if (!last.HasValue)
                {
                    return null;
                }
                return new RoadPosition(last.Value.Loop, null, anchorTod);
            }
            return new RoadPosition(-1, anchorMetres, anchorTod);
        }
        if (!last.HasValue)
        {
            return null;
        }
        return new RoadPosition(last.Value.Loop, null, last.Value.TimeOfDay);
    }

    /// <summary>
    /// Uses explicit metres first, then 0 for the line, then the loop's segment start. Without a
    /// lap length it falls back to the loop's rank in loopOrder. Otherwise it spreads ranks evenly:
    /// rank 2 on a 6000 m lap with 5 loops gives 2 × 6000 / 6 = 2000.
    /// </summary>
    private double RoadDistanceOf(RoadPosition position, Dictionary<int, int> loopOrder, double trackMetres)
    {
        if (position.Metres is double metres)
        {
            return metres;
        }
        if (position.Loop == 0)
        {
            return 0.0;
        }
        if (TrackMetres > 0.0 && SegmentStartMetres(position.Loop) is double loopMetres)
        {
            return loopMetres;
        }
        if (!(TrackMetres > 0.0))
        {
            return loopOrder.GetValueOrDefault(position.Loop);
        }
        return loopOrder.GetValueOrDefault(position.Loop) * trackMetres / (trackLoops.Count + 1);
    }

    /// <summary>
    /// Copies standing fields into the view only for cars in session that have a row in the current
    /// snapshot. Otherwise the view is returned unchanged.
    /// </summary>
    private CarView WithRunTiming(CarView view, CompetitorState car)
    {
        if (!car.InSession || !GetSnapshot().Rows.TryGetValue(car, out StandingRow? row))
        {
            return view;
        }
        view = view with
        {
            RunPos = row.Pos,
            RunGap = row.Gap,
            RunInt = row.IntervalSeconds,
            RunTag = row.Tag,
            RunOfficial = row.Official,
            RoadRank = row.RoadRank,
            RoadAhead = row.RoadAhead,
            RoadBehind = row.RoadBehind,
            RoadAheadOnTrack = row.RoadAheadOnTrack,
            RoadBehindOnTrack = row.RoadBehindOnTrack,
            LapsDown = Math.Max(0, row.LapsDown)
        };
        // Lap-count gaps are cleared for the leader and for unclassified rows.
        view = view with
        {
            RunGapLaps = ((row.Pos is null or 1) ? default(int?) : row.GapLaps),
            RunIntLaps = ((row.Pos is null or 1) ? default(int?) : row.IntLaps)
        };
        return view;
    }

    /// <summary>
    /// Skipped once points are final or during formation.
    /// </summary>
    private void RecordProvisionalSectors(CompetitorState car)
    {
        if (PointsFinalised)
        {
            return;
        }
        if (InFormation)
        {
            return;
        }
        ProvisionalLap timing = ProvisionalFor(car);
        double start = CurrentTod(car);
        double?[] sections = ComputeLiveDeltas(car);
        double?[] micros = ProjectSegmentTimes(car);
        bool flag = sections[0] != null || sections[1] != null || micros.Any((double? x) => x != null);
        // A stored start within 1 s of the current one is the same lap; for example, 1000.4 and
        // 1000.9 match. Otherwise old values are discarded, and counted as dropped if any existed,
        // but only when there is new data to replace them.
        if (!(timing.ProvStart != 0.0 && Math.Abs(start - timing.ProvStart) <= 1.0))
        {
            if (!flag)
            {
                return;
            }
            if (timing.ProvSect[0] != null || timing.ProvSect[1] != null || timing.ProvMicro != null)
            {
                ProvStats.Dropped++;
            }
            timing.ProvSect = new double?[2];
            timing.ProvMicro = null;
            timing.ProvStart = start;
        }
        for (int i = 0; i < 2; i++)
        {
            if (sections[i] is double section)
            {
                // Set is counted only when a slot is first filled, not when an existing value is
                // revised.
                if (timing.ProvSect[i] != section)
                {
                    if (timing.ProvSect[i] == null)
                    {
                        ProvStats.Set++;
                    }
                    timing.ProvSect[i] = section;
                }
            }
        }
        if (micros.Any((double? x) => x != null))
        {
            if (timing.ProvMicro == null)
            {
                // Sized by loopCount, so micro slots line up with the segment indexes.
                timing.ProvMicro = new double?[loopCount];
            }
            for (int j = 0; j < micros.Length && j < timing.ProvMicro.Length; j++)
            {
                if (micros[j] is double micro)
                {
                    if (timing.ProvMicro[j] == null)
                    {
                        ProvStats.Set++;
                    }
                    timing.ProvMicro[j] = micro;
                }
            }
        }
        bool exitedAfterStart = car.LastPitExitTod is double exitTod && exitTod > start;
        bool outLap = !car.PendingIn && (car.PendingOut || (!IsRace && car.LastLapNo == 0));
        bool provRaceLap = IsRace && car.LastLapNo == 0;
        timing.ProvRaceLap1 = provRaceLap;
        // Micro times are excluded for in-laps, out-laps, laps with a pit exit after the
        // provisional start, the first race lap, and laps with any track-limited sector.
        timing.ProvMicroExcluded = car.PendingIn | outLap | exitedAfterStart || provRaceLap || GetLimitedSectors(car).Any((bool x) => x);
    }

    /// <summary>
    /// Overwrites stored micro times only when the stored provisional lap began more than a second
    /// before curStart and already has micro data. On the first race lap the first completed loop's
    /// slot is then cleared.
    /// </summary>
    private void ApplyMicroSectors(CompetitorState car, double?[] micros, double curStart)
    {
        ProvisionalLap timing = ProvisionalFor(car);
        if (!PointsFinalised && timing.ProvStart != 0.0 && timing.ProvStart < curStart - 1.0 && timing.ProvMicro != null)
        {
            for (int i = 0; i < micros.Length && i < timing.ProvMicro.Length; i++)
            {
                if (micros[i] is double micro)
                {
                    timing.ProvMicro[i] = micro;
                }
            }
            if (timing.ProvRaceLap1 && completedLoopIndexes.Length != 0)
            {
                timing.ProvMicro[completedLoopIndexes[0]] = null;
            }
        }
    }

    /// <summary>
    /// Runs only when the official lap ended more than a second after the provisional start. Each
    /// provisional sector is counted as retracted, confirmed within 0.5 ms, or differed. Every
    /// checked slot is then cleared, so it is counted once. S1 on the first race lap is cleared
    /// without being counted.
    /// </summary>
    private void ValidateProvisionalSectors(CompetitorState car, ProvisionalLap timing, CompetitorLap lap)
    {
        if (timing.ProvStart == 0.0 || lap.TodEnd <= timing.ProvStart + 1.0)
        {
            return;
        }

        for (int i = 0; i < 2; i++)
        {
            if (!(timing.ProvSect[i] is double sector))
            {
                continue;
            }

            if (!(i == 0 && timing.ProvRaceLap1))
            {
                if (lap.Invalid || (i == 0 && lap.OutLap) || lap.SectorTime(i) == 0.0)
                {
                    ProvStats.Retracted++;
                }
                else if (Math.Abs(lap.SectorTime(i) - sector) <= 0.0005)
                {
                    ProvStats.Confirmed++;
                }
                else
                {
                    ProvStats.Differed++;
                    ProvStats.AddNote($"{car.Number} lap {lap.Lap} S{i + 1}: {sector:F4} at the loop, {lap.SectorTime(i):F4} at the line");
                }
            }

            timing.ProvSect[i] = null;
        }
    }

    /// <summary>
    /// LineWrites is counted on every call, including early returns.
    /// </summary>
    private void ValidateMicroSectors(CompetitorState car, CompetitorLap lap)
    {
        LineWrites++;
        if (!carTimings.TryGetValue(car, out ProvisionalLap? timing) || timing.ProvMicro == null || timing.ProvStart == 0.0 || lap.TodEnd <= timing.ProvStart + 1.0)
        {
            return;
        }
        // If the official lap is incomplete, invalid, an out-lap or an in-lap, every provisional
        // micro is retracted. A missing official value counts as differed.
        bool flag = lap.MicroComplete && !lap.Invalid && !lap.OutLap && !lap.InLap;
        for (int i = 0; i < timing.ProvMicro.Length; i++)
        {
            if (!(timing.ProvMicro[i] is double provisional) || timing.ProvMicroExcluded)
            {
                continue;
            }
            double?[]? micro = lap.Micro;
            double? val = ((micro != null && i < micro.Length) ? micro[i] : null);
            if (!flag)
            {
                ProvStats.Retracted++;
            }
            else if (val is double official && Math.Abs(official - provisional) <= 0.0005)
            {
                ProvStats.Confirmed++;
            }
            else
            {
                ProvStats.Differed++;
                ProvStats.AddNote($"{car.Number} lap {lap.Lap} micro {i}: {provisional:F4} at the loop, {val?.ToString("F4") ?? "none"} at the line");
            }
        }
        // Cleared even when excluded values were skipped, so they are not compared against a later
        // lap.
        timing.ProvMicro = null;
    }

    /// <summary>
    /// A car is out of the run when parked, when it carries any position status, or when its
    /// presence status blocks in the current live mode.
    /// </summary>
    private bool IsOutOfRun(CompetitorState car)
    {
        if (car.ParkedTod.HasValue || car.PosStatus.Length > 0)
        {
            return true;
        }
        (Dictionary<CompetitorState, CarStatus> Presence, bool Live) tuple = GetStates();
        Dictionary<CompetitorState, CarStatus> item = tuple.Presence;
        bool live = tuple.Live;
        return item.TryGetValue(car, out CarStatus value) && value.IsBlocking(live);
    }

    /// <summary>
    /// Does nothing for a car without a provisional lap. If values are dropped, the cached snapshot
    /// is cleared so it is rebuilt. A zero ProvStart makes the next RecordProvisionalSectors start
    /// a fresh lap.
    /// </summary>
    private void ResetProvisional(CompetitorState car)
    {
        if (!carTimings.TryGetValue(car, out ProvisionalLap? timing))
        {
            return;
        }
        if (timing.ProvSect[0] != null || timing.ProvSect[1] != null || timing.ProvMicro != null)
        {
            ProvStats.Dropped++;
            cachedSnapshot = null;
        }
        timing.ProvSect = new double?[2];
        timing.ProvMicro = null;
        timing.ProvStart = 0.0;
    }
}

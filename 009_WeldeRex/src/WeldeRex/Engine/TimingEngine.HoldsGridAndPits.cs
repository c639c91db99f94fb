/*
 * Tracks cars that have stopped reporting, groups them into holds, marks them out, and builds
 * qualifying grids from valid laps. BuildStates gives each car a pace verdict, decides whether
 * enough cars are late together to call the lateness shared, flags outliers, and excuses cars
 * blocked by traffic; GetStates caches that result. UpdateHolds consumes the verdicts to park late
 * cars into numbered hold groups, calls UpdateOutLaps, and releases older groups. Hold indices are
 * 1-based into holdGroups, with 0 meaning no hold, and incrementing FeedVersion invalidates both
 * the state cache and the grid cache.
 */
using WeldeRex.Contracts;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using TimingModel;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    /// <summary>
    /// Speed used by IsOverdueOnTrack to turn TrackMetres into an expected lap time when RefSpeed
    /// is not set.
    /// </summary>
    public double PaceFallbackKmh => this.fallbackPaceKmh;

    private (Dictionary<CompetitorState, CarStatus> Opinions, bool Fresh) GetStates()
    {
        // Cache key: a new feed version, data version, current time or minimum gap forces a
        // rebuild, so anything that changes car state must bump FeedVersion to be seen here.
        var now = (this.FeedVersion, this.dataVersion, this.currentTod, this.minimumGapS);
        if (this.cachedStates is { } cache && cache.Item1 == now)
        {
            return cache.Item2;
        }

        var computed = this.BuildStates();
        this.cachedStates = (now, computed);
        return computed;
    }

    private (Dictionary<CompetitorState, CarStatus> Opinions, bool Fresh) BuildStates()
    {
        var result = new Dictionary<CompetitorState, CarStatus>();
        var scanned = 0;
        var lates = new List<double>();
        foreach (var car in this.cars)
        {
            // The third argument is false here; the second excusing pass below repeats this call
            // with true.
            var raw = this.ComputeTargetPace(car, IsInPitLane(car), false);
            // A car stays marked parked only while it has an overdue time; a parked car with no
            // OverdueS keeps its unparked verdict.
            if (car.ParkedTod.HasValue && raw.OverdueS is not null)
                raw = raw with { Parked = true };
            result[car] = raw;
            // Parked cars are left out of the late/scanned counts unless they belong to the hold
            // currently open.
            if (raw.Parked && !(this.activeHoldIndex != 0 && car.ParkedHold == this.activeHoldIndex))
            {
                continue;
            }
            if (raw.OverdueS is { } overdue)
            {
                scanned++;
                if (raw.Late)
                {
                    lates.Add(overdue);
                }
            }
        }

        // Lateness counts as shared when at least three cars are late and they are more than half
        // of those scanned: 3 late of 5 scanned gives 3 > 2.5, but 3 of 6 gives 3 > 3, which is
        // false.
        var channelFresh = lates.Count >= 3 && lates.Count > scanned * 0.5;
        if (channelFresh)
        {
            // Median of the late overdue times, e.g. 10, 12 and 40 give 12.
            var median = BuildSessionGrid(lates);
            foreach (var car in this.cars)
            {
                // A car is pulled out of the shared hold when its overdue time is over three times
                // the median and over minimumGapS (40 > 36 in the example above), or when it was
                // already an outlier of the active hold.
                if (result.TryGetValue(car, out var verdict) && verdict.Late && !verdict.Parked &&
                    verdict.OverdueS is { } overdue &&
                    (overdue > 3 * median && overdue > this.minimumGapS ||
                     this.activeHoldIndex != 0 && car.HoldOutlier == this.activeHoldIndex))
                {
                    result[car] = verdict with { OutOfHold = true };
                }
            }
        }

        // First excusing pass: a blocking car is excused when the traffic around it shows the
        // segment ahead is stopped.
        foreach (var car in this.cars)
        {
            var v = result[car];
            if (v.IsBlocking(channelFresh) && this.IsSegmentBlocked(car, result))
            {
                result[car] = v with { Excused = true };
            }
        }

        // Second excusing pass works on the verdicts already excused by the first pass, and needs
        // another car on the same loop that anchored earlier and is blocking.
        foreach (var car in this.cars)
        {
            var entry = result[car];
            if (!entry.IsBlocking(channelFresh) || !this.HasEarlierAnchor(car, result, channelFresh))
            {
                continue;
            }
            // Excused only when the car is not late once its pit-lane state is taken into account.
            if (this.ComputeTargetPace(car, IsInPitLane(car), true).Late)
            {
                continue;
            }
            result[car] = entry with { Excused = true };
        }

        return (result, channelFresh);
    }

    /// <summary>True when another car on the same loop anchored earlier and is itself blocking.</summary>
    private bool HasEarlierAnchor(CompetitorState car, Dictionary<CompetitorState, CarStatus> rawFlags, bool channelFresh)
    {
        // A car with no anchor loop, no anchor time, or one that IsReachable reports as reachable
        // never has an earlier anchor.
        if (car.AnchorLoop < 0 || car.AnchorTod is not { } anchor || this.IsReachable(car))
        {
            return false;
        }

        foreach (var other in this.cars)
        {
            if (ReferenceEquals(other, car) || other.AnchorLoop != car.AnchorLoop)
            {
                continue;
            }
            // Only strictly earlier anchors count, so two cars anchored at the same time do not
            // excuse each other.
            if (other.AnchorTod is { } otherTod && otherTod < anchor &&
                rawFlags.TryGetValue(other, out var otherRaw) &&
                otherRaw.IsBlocking(channelFresh))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when a later-anchored car on the same loop is well overdue and no other car has
    /// entered this car's next segment after its anchor time.
    /// </summary>
    private bool IsSegmentBlocked(CompetitorState car, Dictionary<CompetitorState, CarStatus> opinions)
    {
        // All three anchor values are needed; the metres pick the segment checked below.
        if (car.AnchorLoop < 0 || car.AnchorTod is not { } anchor || car.AnchorMetres is not { } metres)
        {
            return false;
        }

        var overdueBehind = false;
        foreach (var other in this.cars)
        {
            if (ReferenceEquals(other, car) || other.AnchorLoop != car.AnchorLoop)
            {
                continue;
            }
            // The car behind must be later on the same loop, not parked, and past half of its own
            // threshold, e.g. overdue 40 against a threshold of 60 qualifies because 40 > 30.
            if (other.AnchorTod is { } otherTod && otherTod > anchor &&
                opinions.TryGetValue(other, out var v) && !v.Parked &&
                v.OverdueS is { } overdue && overdue > 0.5 * v.Threshold)
            {
                overdueBehind = true;
                break;
            }
        }
        if (!overdueBehind)
        {
            return false;
        }

        // If any other car entered the next segment after this car's anchor time plus
        // TodTolerance, traffic is moving past it and the segment is not blocked.
        var segment = this.NextSectorId(metres);
        foreach (var other in this.cars)
        {
            if (!ReferenceEquals(other, car) && other.SegEntered.TryGetValue(segment, out var entered) &&
                entered > anchor + TodTolerance)
            {
                return false;
            }
        }
        return true;
    }

    private void ClearParking(CompetitorState car)
    {
        // Counts the car as back in its hold group only when its index is a real 1-based group;
        // cars parked by ParkCarsAt have index 0 and are not counted.
        if (car.ParkedTod is not null && car.ParkedHold >= 1 && car.ParkedHold <= this.holdGroups.Count)
        {
            var hold = this.holdGroups[car.ParkedHold - 1];
            // UpdateHolds releases a group once Back reaches more than half of Members.
            hold.Back = hold.Back + 1;
        }

        car.ParkedTod = null;
        car.ParkedHold = 0;
        car.HoldOutlier = 0;
    }

    private void ParkCarsAt(double time)
    {
        // Ends the open hold, so the next shared lateness starts a new group.
        this.activeHoldIndex = 0;
        foreach (var car in this.cars)
        {
            // Parks every unparked car whose anchor time is no later than the given time plus
            // tolerance, without assigning it to a hold group.
            if (car.ParkedTod is null && car.AnchorTod is { } tod && tod <= time + TodTolerance)
            {
                car.ParkedTod = time;
                car.ParkedHold = 0;
                this.ResetProvisional(car);
            }
        }
    }

    private void UpdateHolds()
    {
        // Nothing is updated while the engine is inactive or once points are finalised.
        if (!this.isActive || this.PointsFinalised)
        {
            return;
        }

        this.UpdateAnchors(this.currentTod);

        // Verdicts are only computed for Green or Yellow status; otherwise an empty map and no
        // shared lateness are used, which also closes the active hold below.
        var caution = this.RaceStatus == "Green" || this.RaceStatus == "Yellow";
        var (flags, channelFresh) = caution ? this.GetEstimatesByCar() : (new Dictionary<CompetitorState, CarStatus>(), false);

        if (!channelFresh)
        {
            this.activeHoldIndex = 0;
        }
        else
        {
            // Opens a new group on the first refresh with shared lateness; the index is the new
            // count, so the first group is 1.
            if (this.activeHoldIndex == 0)
            {
                this.holdGroups.Add(new HoldGroup());
                this.activeHoldIndex = this.holdGroups.Count;
            }

            var hold = this.holdGroups[this.activeHoldIndex - 1];
            foreach (var car in this.cars)
            {
                // Outliers are tagged with the hold index instead of being parked, which keeps
                // them flagged as OutOfHold on later rebuilds.
                if (flags.TryGetValue(car, out var opinion) && opinion.Late && !opinion.Parked)
                {
                    if (opinion.OutOfHold)
                    {
                        car.HoldOutlier = this.activeHoldIndex;
                        continue;
                    }
                    car.ParkedTod = this.currentTod;
                    car.ParkedHold = this.activeHoldIndex;
                    // Members counts each parking into this group and is the base for the release
                    // check below.
                    hold.Members++;
                }
            }
        }

        foreach (var car in this.cars)
        {
            // Parked cars and blocking cars have their provisional data reset on every refresh.
            if (car.ParkedTod is not null || (flags.TryGetValue(car, out var o) && o.IsBlocking(channelFresh)))
            {
                this.ResetProvisional(car);
            }
        }

        if (caution)
        {
            this.UpdateOutLaps(flags, channelFresh);
        }

        // A hold other than the active one is released once more than half of its cars asked back.
        for (var index = 0; index < this.holdGroups.Count; index++)
        {
            var hold = this.holdGroups[index];
            // The active hold is never released here; e.g. Members 5 needs Back 3 (6 > 5), while
            // Back 2 (4 <= 5) keeps it held.
            if (hold.Released || index + 1 == this.activeHoldIndex || hold.Back * 2 <= hold.Members)
            {
                continue;
            }

            hold.Released = true;
            foreach (var car in this.cars)
            {
                // Only cars still parked in this group are freed; their HoldOutlier tags are left
                // as they are.
                if (car.ParkedTod is not null && car.ParkedHold == index + 1)
                {
                    car.ParkedTod = null;
                    car.ParkedHold = 0;
                }
            }
        }
    }

    /// <summary>The median of the values, or 0 when there are none.</summary>
    private static double BuildSessionGrid(List<double> values)
    {
        // Even counts average the two middle values: 1, 2, 3, 4 gives 2.5; odd counts take the
        // middle one.
        var sorted = values.Order().ToList();
        var count = sorted.Count;
        if (count == 0)
        {
            return 0;
        }
        return count % 2 == 1
            ? sorted[count / 2]
            : (sorted[count / 2 - 1] + sorted[count / 2]) / 2;
    }

    /// <summary>The summed pit-lane time of the car's closed pit stops, or null when none has one.</summary>
    private static double? TotalPitTime(CompetitorState car)
    {
        double total = 0;
        var counted = false;
        foreach (var interval in car.PitEvents)
        {
            // The still-open pit stop is left out because its lane time is not final.
            if (ReferenceEquals(interval, car.PitOpen))
                continue;
            if (interval.LaneTime is { } lane && lane > 0)
            {
                total += lane;
                counted = true;
            }
        }
        return counted ? TimingMath.RoundToDecimals(total, 3) : null;
    }

    /// <summary>
    /// In the pit lane when a pit stop is open, or when the detail flag reads P or T and has not
    /// been cleared.
    /// </summary>
    private static bool IsInPitLane(CompetitorState car) => car.PitOpen is not null || (car.Detail.PitLaneFlag is "P" or "T" && !car.PitFlagCleared);

    /// <summary>
    /// Loop -2 maps to -1, any other negative loop to 0, and non-negative loops pass through; a
    /// missing anchor time shows as 0.
    /// </summary>
    private static LastSeenView? ToLastSeenView(CompetitorState car) => new()
    {
        Tod = car.AnchorTod ?? 0,
        LoopId = car.AnchorLoop == -2 ? -1 : Math.Max(0, car.AnchorLoop),
        Pos = car.AnchorPos
    };

    private bool IsUnderFlag(CompetitorLap lap)
    {
        // A lap run under safety car or red flag, or one overlapping a Yellow or Red flag period.
        if (lap.Sc || lap.Red)
        {
            return true;
        }

        // The overlap is cached per flag-table revision and lap time.
        if (lap.CautionVersion == this.cautionStamp && lap.CautionTime == lap.TimeValue)
        {
            return lap.CautionOverlap;
        }
        // Without a recorded start, the start is derived as end minus lap time.
        var start = lap.TodStart != 0 ? lap.TodStart : lap.TodEnd - lap.TimeValue;
        var overlap = false;
        // Each Yellow or Red entry lasts until the next entry's time, or without end for the last
        // one; e.g. Yellow at 100 followed by an entry at 160 overlaps a lap from 150 to 190
        // because 150 < 160 and 190 > 100.
        for (var i = 0; i < this.flagEntries.Count && !overlap; i++)
        {
            if (this.flagEntries[i].Status is "Yellow" or "Red")
            {
                var next = i + 1 < this.flagEntries.Count ? this.flagEntries[i + 1].Tod : double.MaxValue;
                overlap = start < next && lap.TodEnd > this.flagEntries[i].Tod;
            }
        }
        // Stores the result with the current flag stamp and lap time so the check above can reuse
        // it.
        lap.CautionVersion = this.cautionStamp;
        lap.CautionTime = lap.TimeValue;
        lap.CautionOverlap = overlap;
        return overlap;
    }

    private (double? Kmh, int Laps) GetAverageSpeedTrap(CompetitorState car)
    {
        double sum = 0;
        var n = 0;
        foreach (var lap in car.Laps)
            if (lap.SpeedTrap > 0 && !lap.InLap && !lap.OutLap && !this.IsUnderFlag(lap))
            {
                // Only green-flag laps outside the pits count.
                sum += lap.SpeedTrap;
                n++;
            }
        // Average rounded to one decimal, with the lap count alongside; no counted lap gives
        // (null, 0).
        return n == 0 ? (null, 0) : (TimingMath.RoundToDecimals(sum / n, 1), n);
    }

    private static bool IsValidLap(CompetitorLap l) => l.TimeValue > 0 && !l.Invalid && !l.TimeDerived;

    /// <summary>
    /// The fastest valid lap comes first, so index 1 is the second-fastest lap that BuildSecondBest
    /// and the grids use.
    /// </summary>
    private static List<CompetitorLap> GetValidLaps(CompetitorState car)
    {
        // Valid laps by time, then TOD-end, then lap number, all ascending.
        return car.Laps.Where(IsValidLap)
            .OrderBy(l => l.TimeValue)
            .ThenBy(l => l.TodEnd)
            .ThenBy(l => l.Lap).ToList();
    }

    private static bool HasUncapturedLaps(CompetitorState car) => car.LapsNotCaptured is > 0;

    private SecondBestView? BuildSecondBest(CompetitorState car)
    {
        // Needs two valid laps and no uncaptured laps; otherwise there is no second-best entry.
        if (HasUncapturedLaps(car) || GetValidLaps(car) is not [_, var second, ..])
        {
            return null;
        }

        // The grid row is matched by car number; without a row the grid fields stay null.
        var row = this.GetGrid()?.Rows.FirstOrDefault(row => row.Car == car.Number);
        return new SecondBestView
        {
            Time = second.TimeValue,
            Lap = second.Lap,
            GridRace = row is null ? null : this.GetGrid()!.Race,
            GridPos = row?.Pos,
            GapToP1 = row?.GapToP1
        };
    }

    private GridView? GetGrid()
    {
        var key = (this.FeedVersion, this.dataVersion);
        // Keyed only on feed and data versions, not on time, so the grid is rebuilt only after
        // data changes.
        if (this.cachedGrid.Item1 != key.FeedVersion || this.cachedGrid.Item2 != key.dataVersion)
        {
            var grid = this.BuildQualifyingGrids(this.FindCategory()?.Rule);
            // Only the grid built by the second-fastest rule is cached; without one the cached
            // value is null.
            var best = grid?.FirstOrDefault(g => g.Rule == "second-fastest");
            this.cachedGrid = (key.FeedVersion, key.dataVersion, best);
        }

        return this.cachedGrid.Item3;
    }

    private CategoryMatch? FindCategory() => this.eventInfo is null
        ? null
        : CategoryRule.Find(this.categoryRules, this.EventSeries, this.eventInfo.Description1 ?? "");

    private CategoryView? ToCategoryView(CategoryMatch? category) => category is null
        ? null
        : new CategoryView
        {
            File = category.Rule.File,
            Series = this.EventSeries,
            Name = category.Rule.DisplayName,
            MatchedBy = category.MatchedBy
        };

    private bool IsQualifyingType => this.eventInfo?.Type is "Qualify" or "OverrideQual";

    private List<GridView>? BuildQualifyingGrids(CategoryRule? category)
    {
        // Grids are built only for qualifying sessions with a matched category.
        if (category is null || !this.IsQualifyingType || this.eventInfo is null)
        {
            return null;
        }

        var rules = category.QualifyingGrids.Where(this.IsStartSet).ToList();
        if (rules.Count == 0)
        {
            return null;
        }

        // Cars not in the session are left out of every grid.
        var sheet = this.cars.Where(car => car.InSession).Select(car => (Car: car, Laps: GetValidLaps(car))).ToList();
        var grids = new List<GridView>();
        foreach (var rule in rules)
        {
            // need is the 1-based rank of the lap that decides the order: 2 for the second-fastest
            // rule, else 1.
            var need = rule.Lap == "second-fastest" ? 2 : 1;
            var tieIndex = category.Tiebreak == "second-fastest" ? 1 : 0;
            // The tie-break lap is forced to be the other of the two fastest laps: need 1 always
            // ends with index 1, need 2 always with index 0.
            if (tieIndex == need - 1)
            {
                tieIndex = need == 1 ? 1 : 0;
            }

            // With the "first" tie-break, a car that set the deciding lap earlier ranks ahead.
            var setFirst = category.Tiebreak == "first";
            // Ordered by the chosen lap time, then the tie-break lap, then when the chosen lap
            // was set, and finally the car number.
            var card = sheet.Where(p => p.Laps.Count >= need).OrderBy(p => p.Laps[need - 1].TimeValue)
                .ThenBy(p => p.Laps.Count > tieIndex ? p.Laps[tieIndex].TimeValue : double.MaxValue)
                .ThenBy(p => setFirst ? p.Laps[need - 1].TodEnd : 0)
                .ThenBy(p => p.Car.Number, StringComparer.Ordinal).ToList();
            // Cars short of the needed laps go after all timed cars, in order of whatever laps
            // they have.
            var noTime = sheet.Where(p => p.Laps.Count < need)
                .OrderBy(p => p.Laps.Count > 0 ? p.Laps[0].TimeValue : double.MaxValue)
                .ThenBy(p => p.Laps.Count > 1 ? p.Laps[1].TimeValue : double.MaxValue)
                .ThenBy(p => p.Car.Number, StringComparer.Ordinal).ToList();
            var rows = new List<GridRowView>();
            double? best = null;
            double? previous = null;
            foreach (var (car, laps) in card)
            {
                var lap = laps[need - 1];
                // The first car's time is the reference for every gap.
                best ??= lap.TimeValue;
                // Gap and GapToP1 hold the same value; Interval is to the car above and null for
                // P1, e.g. times 90.1, 90.35, 90.35 give gaps 0, 0.25, 0.25 and intervals null,
                // 0.25, 0.
                rows.Add(new GridRowView
                {
                    Pos = rows.Count + 1,
                    Car = car.Number,
                    Time = lap.TimeValue,
                    Lap = lap.Lap,
                    Gap = TimingMath.RoundToDecimals(lap.TimeValue - best.Value, 4),
                    Interval = previous is { } p ? TimingMath.RoundToDecimals(lap.TimeValue - p, 4) : null,
                    GapToP1 = TimingMath.RoundToDecimals(lap.TimeValue - best.Value, 4),
                    Note = HasUncapturedLaps(car) ? GridNotCapturedNote : "",
                    Partial = HasUncapturedLaps(car)
                });
                previous = lap.TimeValue;
            }
            foreach (var (car, laps) in noTime)
            {
                // A car with no valid lap is told so; a car with one lap under the second-fastest
                // rule needs a second.
                var reason = laps.Count == 0 ? "no valid lap" : need == 2 ? "needs a second lap" : "no valid lap";
                rows.Add(new GridRowView
                {
                    Pos = rows.Count + 1,
                    Car = car.Number,
                    Note = HasUncapturedLaps(car) ? $"{reason}; {GridNotCapturedNote}" : reason,
                    Partial = HasUncapturedLaps(car)
                });
            }

            grids.Add(new GridView
            {
                Race = rule.Race,
                Rule = rule.Lap,
                Rows = rows,
                Partial = rows.Any(r => r.Partial)
            });
        }

        return grids;
    }

    private void RecordLoopTod(CompetitorState car, int loopId, double tod)
    {
        if (!car.LoopTods.TryGetValue(loopId, out var refs))
        {
            car.LoopTods[loopId] = refs = [];
        }

        refs.Add(tod);
        // Keeps the last four passes per loop, dropping the oldest; IsOverdueOnTrack counts the
        // leader's passes from this list.
        if (refs.Count > 4)
        {
            refs.RemoveAt(0);
        }

        // Any sighting at a loop clears the out state, the manual override included.
        car.OutTod = null;
        car.OutInLane = false;
        car.OutManual = null;
    }

    private void UpdateOutLaps(Dictionary<CompetitorState, CarStatus> opinions, bool channelFresh)
    {
        foreach (var car in this.cars)
        {
            // A pit-lane out is withdrawn once the car's open pit stop reaches the main line after it.
            if (car.OutInLane && car.OutTod is { } laneTod && car.PitOpen?.Main is { } mainTod && mainTod > laneTod + 1)
            {
                car.OutTod = null;
                car.OutInLane = false;
                // Each change to out state bumps FeedVersion, which invalidates the cached states
                // and grid.
                this.FeedVersion++;
            }

            // Cars already out, or with a manual override either way, are left alone.
            if (car.OutTod is not null || car.OutManual is not null)
            {
                continue;
            }

            // A long pit stop is checked before the verdict, so a car can be marked out in the
            // lane even when it is not blocking.
            if (this.IsLongPitStop(car))
            {
                car.OutTod = this.currentTod;
                car.OutInLane = true;
                this.FeedVersion++;
                continue;
            }

            if (!opinions.TryGetValue(car, out var verdict) || !verdict.IsBlocking(channelFresh))
            {
                continue;
            }

            if (!this.IsOverdueOnTrack(car, verdict))
            {
                continue;
            }

            car.OutTod = this.currentTod;
            car.OutInLane = false;
            this.FeedVersion++;
        }
    }

    /// <summary>True when a car in the pit lane during a race has not been seen for longer than the horizon.</summary>
    private bool IsLongPitStop(CompetitorState car)
    {
        if (!this.IsRace || !car.InSession || !IsInPitLane(car))
        {
            return false;
        }

        // A stop opened from sector data that has not reached the main line and has no P or T flag
        // is not treated as long.
        if (car.PitOpenFromSectors && car.PitOpen is { Main: null } && car.Detail.PitLaneFlag is not ("P" or "T"))
        {
            return false;
        }

        // Uses pitTime when set, else LiveUpdates; neither set means no decision.
        var pace = this.pitTime > 0 ? this.pitTime : this.LiveUpdates;
        if (pace <= 0)
        {
            return false;
        }

        const double Horizon = 300;
        // Counts from the later of the open stop's entry and main-line times, or from the last
        // loop sighting when no stop is open.
        var since = car.PitOpen is { } open
            ? Math.Max(open.Entry ?? 0, open.Main ?? 0)
            : car.LastLoopTod;
        if (since <= 0)
        {
            return false;
        }
        // The start point is raised to at least pace.
        since = Math.Max(since, pace);

        // Time spent under a red flag does not count.
        foreach (var interval in this.redFlagPeriods)
        {
            // A red period that ended after the start point and began before now moves the start
            // to its end, e.g. since 1000, red from 1100 to 1400, now 1800 gives 400, which
            // exceeds 300.
            if (interval.End is { } end && end > since && interval.Start < this.currentTod)
            {
                since = end;
            }
        }

        return this.currentTod - since > Horizon;
    }

    /// <summary>
    /// Whether a car is overdue on track: in a race, the leader having passed the car's loop
    /// twice since decides it; otherwise the overdue time is compared with the expected lap.
    /// </summary>
    private bool IsOverdueOnTrack(CompetitorState car, CarStatus verdict)
    {
        if (car.AnchorTod is not { } since)
        {
            return false;
        }

        const double Horizon = 180;
        if (this.IsRace)
        {
            var leader = this.FindLeaderOtherThan(car);
            // In a race the leader's passes over this car's anchor loop decide first: two passes
            // more than one second after the anchor mean the car is overdue.
            if (leader is not null && leader.LoopTods.TryGetValue(car.AnchorLoop, out var leaderTods))
            {
                var after = leaderTods.Count(t => t > since + 1);
                if (after >= 2)
                {
                    return true;
                }
                // A leader with laps but fewer than two such passes means not overdue; a leader
                // with no laps falls through to the time check.
                if (leader.LastLapNo > 0)
                {
                    return false;
                }
            }
        }

        // Expected lap time from RefSpeed, else track length over the fallback speed, else 120;
        // e.g. 3600 m at 144 km/h is 40 m/s, so 90.
        var due = this.RefSpeed > 0
            ? this.RefSpeed
            : this.TrackMetres > 0
                ? this.TrackMetres / (PaceFallbackKmh / 3.6)
                : 120;
        if (this.PaceHeld)
        {
            due *= DefaultScRatio;
        }
        // Overdue must exceed the larger of 180 and 2.5 expected laps, e.g. 225 when the lap is
        // 90.
        return verdict.OverdueS is { } overdue && overdue > Math.Max(Horizon, 2.5 * due);
    }

    /// <summary>The race leader, or second place when the leader is the given car; only cars in the session and not out count.</summary>
    private CompetitorState? FindLeaderOtherThan(CompetitorState car)
    {
        CompetitorState? first = null;
        CompetitorState? second = null;
        foreach (var other in this.cars)
        {
            // Cars out of the session or already out are not candidates.
            if (!other.InSession || other.OutTod is not null)
            {
                continue;
            }
            // When two cars share a position, the later one in the list wins.
            if (other.Pos == 1)
            {
                first = other;
            }
            else if (other.Pos == 2)
            {
                second = other;
            }
        }

        // Falls back to P2 when P1 is missing or is the car itself; returns null when P2 is also
        // missing or the car itself.
        if (first is null || ReferenceEquals(first, car))
        {
            return second is null || ReferenceEquals(second, car) ? null : second;
        }
        return first;
    }

    /// <summary>Manual override of a car's out state; clearing the override also clears the recorded out time.</summary>
    public bool SetCarOut(string number, bool? isOut)
    {
        // An unknown or null number changes nothing and returns false.
        if (number is null || !this.carsByNumber.TryGetValue(number, out var car))
        {
            return false;
        }

        // true or false sets the override while keeping any out time; null lifts the override and
        // clears the out time, so UpdateOutLaps may decide again.
        car.OutManual = isOut;
        if (isOut is null)
        {
            car.OutTod = null;
        }
        this.FeedVersion++;
        return true;
    }
}

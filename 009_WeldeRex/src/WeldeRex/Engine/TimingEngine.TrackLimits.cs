using System.Globalization;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using TimingModel;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    /// <summary>The limit loop whose pass type matches, kerb hops checked before short cuts.
    /// null when no limit loop carries that pass type.</summary>
    private (RecordKind Kind, int LoopId)? FindLoopByPassType(string passType)
    {
        foreach (var k in new[] { RecordKind.Lap, RecordKind.Sector })
        {
            foreach (var loop in GetLimitLoops(k))
            {
                if (PassTypeFor(k, loop.Id) == passType)
                {
                    return (k, loop.Id);
                }
            }
        }
        return null;
    }

    /// <summary>The kerb-hop limit of the car's category, or of the only category when the car's is unknown.</summary>
    private int? GetCurbHopLimit(CompetitorState car)
    {
        CompetitorState snap = car;
        CategoryInfo? cat = categories.Find(c => c.Id == snap.Category)
                                ?? (categories.Count == 1 ? categories[0] : null);

        return cat?.CurbHopLimit;
    }

    /// <summary>Apply the kerb-hop and short-cut counts a classification row carries.</summary>
    private bool ApplyRowLimits(CompetitorState car, ClassificationRow row, double sim)
    {
        bool behind = false;
        string? loc = row.LastPosLine;
        if (loc is { Length: > 0 })
        {
            // NumberStyles.None rejects signs and whitespace, so a value like "-3" or " 4" becomes
            // -1 rather than a loop number.
            car.FeedLastLoop = loc == "M" ? 0 : int.TryParse(loc, NumberStyles.None, CultureInfo.InvariantCulture, out var s) ? s : -1;
        }
        int? count = car.KerbCount;
        bool? flag = car.KerbFlag;
        int uncaptured = car.KerbUncaptured;
        // Counts, flag and uncaptured total are copied into locals because properties cannot be
        // passed by ref; they are written back on the next line.
        behind |= RecordLimit(car, RecordKind.Lap, row.CurbHop, row.CurbHopCount, ref count, ref flag, ref uncaptured,
            sim, car.KerbByLoop, row.CurbHopsByLoop);
        car.KerbCount = count; car.KerbFlag = flag; car.KerbUncaptured = uncaptured;
        int? shorts = car.ShortCount;
        bool? shortFlag = car.ShortFlag;
        int shortsUncaptured = car.ShortUncaptured;
        behind |= RecordLimit(car, RecordKind.Sector, row.ShortCut, row.ShortCutCount, ref shorts, ref shortFlag, ref shortsUncaptured,
            sim, car.ShortByLoop, row.ShortCutsByLoop);
        car.ShortCount = shorts; car.ShortFlag = shortFlag; car.ShortUncaptured = shortsUncaptured;
        // True when either kind reported being behind; the short-cut pass runs even when the
        // kerb-hop pass already returned true.
        return behind;
    }

    private void RecordLimitHit(CompetitorState car, RecordKind kind, int lapLimitCount, double todSim)
    {
        var item = new TimingRow
        {
            Kind = kind,
            Car = car.Number
        };
        item.Driver = car.FindDriver(car.Detail.DriverId)?.Name ?? car.FirstDriverName;
        // The lap it happened on: the lap in progress.
        item.Lap = car.LastLapNo + 1;
        item.RowTod = todSim;
        item.Tod = todSim;
        // While the car has an anchor time its anchor loop places the hit; otherwise the feed's
        // last loop is used, where "M" maps to 0 and an unparsable value to -1.
        item.AnchorLoop = car.AnchorTod is not null ? car.AnchorLoop : car.FeedLastLoop;
        item.Count = lapLimitCount;
        item.Limit = kind == RecordKind.Lap ? GetCurbHopLimit(car) : null;
        item.Elapsed = ElapsedSinceGreen(todSim);
        // Adopt the latest unused crossing of the same kind near the row's time.
        PassRecord? hit = null;
        // Hits are searched from half a second before the car's current time-of-day up to half a
        // second after the row's time, so a crossing from an earlier lap is not adopted.
        double windowStart = CurrentTod(car);
        foreach (var h in car.LimitHits)
        {
            // Later matches overwrite earlier ones, so the latest qualifying crossing wins,
            // assuming LimitHits is kept in arrival order.
            if (!h.Used && h.Kind == kind && h.Time > windowStart - 0.5 && h.Time <= todSim + 0.5)
            {
                hit = h;
            }
        }
        if (hit is not null)
        {
            hit.Used = true;
            item.LoopId = hit.Id;
            item.PassType = hit.PassType;
            item.Tod = hit.Time;                  // located at the actual crossing
            // A crossing more than two seconds before the row is still adopted but marked
            // provisional, so RegisterPass can hand the row a closer crossing later.
            item.Provisional = hit.Time < todSim - 2.0;
        }
        car.Limits.Add(item);
        allLimits.Add(item);
        RecordProvisionalSectors(car);
    }

    /// <summary>
    /// Register one passing by its pass type: a limit-loop crossing locates a matching hit of the
    /// current lap or is kept for the next one; flag codes 60-69 are only counted.
    /// </summary>
    private bool RegisterPass(CompetitorState car, string passType, double todSim)
    {
        (RecordKind Kind, int LoopId)? loop = FindLoopByPassType(passType);
        if (loop is not null)
        {
            // Only crossings of a known limit loop are tallied here; flag codes 60-69 go to a
            // separate tally and return without touching any car.
            limitCounts[passType] = limitCounts.GetValueOrDefault(passType) + 1;
        }
        else if (int.TryParse(passType, NumberStyles.None, CultureInfo.InvariantCulture, out int code) && code is >= 60 and <= 69)
        {
            limitTotals[passType] = limitTotals.GetValueOrDefault(passType) + 1;   // flag code tally
            return true;
        }
        else
        {
            return false;
        }
        // This check comes after the tally on purpose, so a passing with no car still counts
        // toward the per-pass-type totals.
        if (car is null)
        {
            return true;
        }
        // a hit of the same kind on this lap, not yet located (or only provisionally), takes the crossing
        for (int k = car.Limits.Count - 1; k >= 0; k--)
        {
            TimingRow e = car.Limits[k];
            // Rows already located are skipped unless provisional, and even then only when this
            // crossing is no more than half a second before the row's time, so a crossing never
            // moves a hit to a point well before it was reported.
            if (e.Kind != loop.Value.Kind || e.LoopId is not null && (!e.Provisional || todSim < e.RowTod - 0.5))
            {
                continue;
            }
            // Only a hit on the lap in progress and within MatchToleranceSeconds of this crossing
            // can take it.
            if (e.Lap != car.LastLapNo + 1 || Math.Abs(e.RowTod - todSim) > MatchToleranceSeconds)
            {
                continue;
            }
            e.LoopId = loop.Value.LoopId;
            e.PassType = passType;
            e.Tod = todSim;
            e.Provisional = false;
            return true;
        }
        // Before storing the crossing for a later row, used entries and ones older than half a
        // second before the car's current time are dropped, keeping the list short.
        car.LimitHits.RemoveAll(h => h.Used || h.Time < CurrentTod(car) - 0.5);
        car.LimitHits.Add(new PassRecord { Kind = loop.Value.Kind, Id = loop.Value.LoopId, PassType = passType, Time = todSim });
        return true;
    }

    /// <summary>Mark the lap's kerb hops and short cuts and, for such a lap, derive the lap and sector
    /// times the feed left out from the lap start and the intermediate crossings.</summary>
    private void DeriveLapTimes(CompetitorState car, CompetitorLap lap, double lapStart, bool anchored)
    {
        foreach (TimingRow limit in car.Limits)
        {
            if (limit.Lap != lap.Lap)
            {
                continue;
            }
            if (limit.Kind == RecordKind.Lap)
            {
                lap.HasKerbHop = true;
            }
            else
            {
                lap.HasShortCut = true;
            }
        }
        lap.KerbInvalidates = kerbHopsInvalid;
        if (!lap.HasKerbHop && !lap.HasShortCut)
        {
            return;
        }
        // The lap time is derived only when the feed left it out, the start is anchored and
        // positive, and the end is after the start; lap 1 of a race is excluded.
        if (lap.Time is null && anchored && lapStart > 0 && lap.TodEnd > lapStart && (!IsRace || lap.Lap != 1))
        {
            lap.Time = TimingMath.RoundToDecimals(lap.TodEnd - lapStart, 4);
            lap.TimeDerived = true;
        }
        // Sector derivation needs the same anchored, positive start, even when the lap time came
        // from the feed.
        if (!anchored || lapStart <= 0)
        {
            return;
        }
        // The current lap's intermediate time is preferred; the closed one is used only if it
        // falls inside this lap's window.
        double? int1 = TodInLap(car.CurInt1Tod, lapStart, lap.TodEnd) ?? TodInLap(car.ClosedInt1Tod, lapStart, lap.TodEnd);
        double? int2 = TodInLap(car.CurInt2Tod, lapStart, lap.TodEnd) ?? TodInLap(car.ClosedInt2Tod, lapStart, lap.TodEnd);
        // S1 runs from the lap start, which an out lap does not have in the same sense, so out
        // laps get no derived S1.
        if (lap.S1 is null && int1 is { } s1End && !lap.OutLap)
        {
            lap.S1 = TimingMath.RoundToDecimals(s1End - lapStart, 4);
            lap.SectorDerived[0] = true;
        }
        // S2 needs both intermediates and a positive span; for example crossings at 1032.4 and
        // 1061.9 give S2 = 29.5.
        if (lap.S2 is null && int1 is { } s2Start && int2 is { } s2End && s2End > s2Start)
        {
            lap.S2 = TimingMath.RoundToDecimals(s2End - s2Start, 4);
            lap.SectorDerived[1] = true;
        }
        if (lap.S3 is null && int2 is { } s3Start)
        {
            // S3 runs from the second intermediate to the lap end, e.g. 1061.9 to 1090.2 gives
            // 28.3.
            lap.S3 = TimingMath.RoundToDecimals(lap.TodEnd - s3Start, 4);
            lap.SectorDerived[2] = true;
        }
    }

    /// <summary>Where a track-limit hit lies: its own loop, the only loop of its kind, the loops
    /// between its anchor and the next loop, the loops of its sector, or unknown.</summary>
    private LimitPlace ResolveLoopLabel(TimingRow limit)
    {
        var context = new ResolveContext { entry = limit, engine = this };
        IReadOnlyList<TrackLimitLoop> loops = GetLimitLoops(context.entry.Kind);
        if (context.entry.LoopId is int loopId)
        {
            // A located hit takes its sector from the detection loop's position, falling back to
            // the anchor loop's sector.
            return new LimitPlace(loopId, GetLoopTurn(context.entry.Kind, loopId), "passing",
                GetLoopSectorNumber(context.entry.Kind, loopId) ?? GetLoopSectorByDistance(context.entry.AnchorLoop));
        }
        if (loops.Count == 1)
        {
            int onlyId = loops[0].Id;
            return new LimitPlace(onlyId, GetLoopTurn(context.entry.Kind, onlyId), "only_loop",
                GetLoopSectorNumber(context.entry.Kind, onlyId) ?? GetLoopSectorByDistance(context.entry.AnchorLoop));
        }
        context.sector = GetLoopSectorByDistance(context.entry.AnchorLoop);
        List<DetectionLoop> candidates = [.. detectionLoops.Where(context.MatchesKind)];
        // A negative anchor has no start position, so the between-loops search is skipped and the
        // sector fallback applies.
        if (context.entry.AnchorLoop >= 0 && SegmentStartMetres(context.entry.AnchorLoop) is double fromMetres)
        {
            context.from = fromMetres;
            var between = new BetweenLoopsContext { startContext = context };
            between.toSeconds = GetNextLoopMetres(between.startContext.from);
            List<DetectionLoop> inRange = [.. candidates.Where(between.IsWithinRange)];
            if (inRange.Count > 0)
            {
                List<int?> sectors = [.. inRange.Select(context.ResolveSector).Distinct()];
                // A loop id is given only when exactly one candidate is in range; several
                // candidates merge into one turn label.
                return new LimitPlace(inRange.Count == 1 ? inRange[0].Id : null,
                    MergeTurnNames(inRange.Select(context.ResolveLabel)), "between_loops",
                    sectors.Count == 1 ? sectors[0] : context.sector);
            }
        }
        if (context.sector is not null)
        {
            List<DetectionLoop> inSector = [.. candidates.Where(context.MatchesSector)];
            return new LimitPlace(inSector.Count == 1 ? inSector[0].Id : null,
                MergeTurnNames(inSector.Select(context.ResolveTag)), "sector", context.sector);
        }
        return new LimitPlace(null, "", "unknown", null);
    }

    private string GetTurnName(RecordKind kind, DetectionLoop loop)
    {
        if (loop.Turn is { Length: > 0 })
        {
            return loop.Turn;
        }
        return loop.Id is int id ? GetLoopTurn(kind, id) : "";
    }

    /// <summary>The turn of a limit loop: the detection loop's own turn, else the loop's description.</summary>
    private string GetLoopTurn(RecordKind kind, int loopId)
    {
        DetectionLoop? loop = FindDetectionLoop(kind, loopId);
        if (loop?.Turn is { Length: > 0 })
        {
            return loop.Turn;
        }
        return NormalizeTurnName(GetLimitLoops(kind).FirstOrDefault(l => l.Id == loopId)?.Description ?? "");
    }

    /// <summary>"T5" becomes "5"; a run of consecutive digits such as "456" becomes "4-6".</summary>
    internal static string NormalizeTurnName(string? name)
    {
        string turn = (name ?? "").Trim();
        // The leading "T" is dropped only when a digit follows, so a name like "Tower" is kept.
        if (turn.Length > 1 && (turn[0] == 'T' || turn[0] == 't') && char.IsDigit(turn[1]))
        {
            turn = turn.Substring(1);
        }
        // Runs are collapsed only from three digits up, so "12" stays "12" rather than "1-2";
        // "456" becomes "4-6", but "457" is unchanged.
        if (turn.Length >= 3 && turn.All(char.IsDigit))
        {
            bool consecutive = true;
            for (int k = 1; k < turn.Length; k++)
            {
                consecutive &= turn[k] - turn[k - 1] == 1;
            }
            if (consecutive)
            {
                return $"{turn[0]}-{turn[^1]}";
            }
        }
        return turn;
    }

    /// <summary>Several turn names as one: numeric ones as a range, others joined by "/".</summary>
    internal static string MergeTurnNames(IEnumerable<string> names)
    {
        // Empty names are dropped before merging; none left gives "".
        List<string> distinct = [.. names.Where(t => t.Length > 0).Distinct()];
        if (distinct.Count <= 1)
        {
            return distinct.Count == 1 ? distinct[0] : "";
        }
        List<int> numbers = [];
        foreach (string name in distinct)
        {
            foreach (string part in name.Split('-'))
            {
                // Any part that is not a plain number makes the whole result a "/" join of the
                // names, e.g. "5" and "Chicane" give "5/Chicane".
                if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                {
                    return string.Join("/", distinct);
                }
                numbers.Add(n);
            }
        }
        // Numeric names collapse to their overall span: "3", "5-6" and "4" become "3-6", even with
        // gaps.
        int lo = numbers.Min();
        int hi = numbers.Max();
        return lo != hi ? $"{lo}-{hi}" : lo.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The nearest loop position on the main track after the given one, else the track length.</summary>
    private double GetNextLoopMetres(double fromMetres)
    {
        // Without a known track length the search is unbounded, so with no later loop
        // double.MaxValue is returned.
        double next = TrackMetres > 0 ? TrackMetres : double.MaxValue;
        foreach (TrackLoop loop in trackLoops)
        {
            // A loop must lie more than half a metre beyond the start, so the start loop itself is
            // never its own next loop.
            if (loop.FromMainMetres is int metres && metres > fromMetres + 0.5 && metres < next)
            {
                next = metres;
            }
        }
        return next;
    }

    /// <summary>The sector (1-3) a distance along the track falls in; null when the first
    /// intermediate is not placed.</summary>
    private int? GetSectorAtDistance(double metres)
    {
        if (trackInfo?.PosInt1 is not int int1 || SegmentStartMetres(int1) is not double end1)
        {
            return null;
        }
        if (metres <= end1)
        {
            return 1;
        }
        // With only the first intermediate placed, everything past it counts as sector 2.
        if (trackInfo?.PosInt2 is not int int2 || SegmentStartMetres(int2) is not double end2)
        {
            return 2;
        }
        return metres <= end2 ? 2 : 3;
    }

    private int? GetLoopSectorByDistance(int loop)
    {
        // -2 marks pit exit; without a positive pit-exit distance it is treated as sector 1.
        if (loop == -2)
        {
            return PitExitMetres is int pitExit && pitExit > 0 ? GetSectorAtDistance(pitExit + 1) : 1;
        }
        if (loop >= 0 && SegmentStartMetres(loop) is double start)
        {
            // One metre past the loop's start is looked up so a loop sitting exactly on an
            // intermediate falls into the sector that follows.
            return GetSectorAtDistance(start + 1);
        }
        return null;
    }

    private int? GetLoopSectorNumber(RecordKind kind, int loopId) =>
        FindDetectionLoop(kind, loopId)?.D is double metres ? GetSectorAtDistance(metres) : null;

    private TrackLimitView BuildTrackLimitView(TimingRow limit)
    {
        LimitPlace place = ResolveLoopLabel(limit);
        string kindLabel = LimitKindLabel(limit.Kind);
        string label = place.Turn.Length > 0 ? kindLabel + " Turn " + place.Turn : kindLabel;
        return new TrackLimitView
        {
            Car = limit.Car,
            Driver = limit.Driver,
            Kind = LimitKindKey(limit.Kind),
            Lap = limit.Lap,
            Tod = limit.Tod,
            Elapsed = limit.Elapsed,
            LoopId = place.LoopId,
            Turn = place.Turn,
            Label = label,
            Located = place.Located,
            Estimated = place.Located != "passing",
            Sector = place.Sector,
            Count = limit.Count,
            Limit = limit.Limit,
            PassType = limit.PassType,
            WallUtc = ToIsoTimestamp(limit.Tod)
        };
    }

    /// <summary>The latest hit while its lap is still running and the points are not final.</summary>
    private TrackLimitView? GetPendingTrackLimit(CompetitorState car)
    {
        if (car.Limits.Count == 0)
        {
            return null;
        }
        TimingRow last = car.Limits[^1];
        // The pending hit is shown only while its lap has not closed, within half a second after
        // its time, and before points are final.
        if (last.Lap <= car.LastLapNo || CurrentTod(car) > last.Tod + 0.5 || PointsFinalised)
        {
            return null;
        }
        return BuildTrackLimitView(last);
    }

    private int CountLimitsOfKind(CompetitorState car, RecordKind kind) =>
        (kind == RecordKind.Lap ? car.KerbCount : car.ShortCount) ?? car.Limits.Count(s => s.Kind == kind);

    /// <summary>Remove the given number of hits per loop; a count with no hit left to remove uses up
    /// an uncaptured one.</summary>
    private bool RemoveLimitsByCounts(CompetitorState car, RecordKind kind, IReadOnlyDictionary<int, int> countsByLoop, ref int uncaptured)
    {
        var filter = new LapFilter { kind = kind };
        IReadOnlyList<TrackLimitLoop> loops = GetLimitLoops(filter.kind);
        filter.only = loops.Count == 1 ? loops[0].Id : null;
        filter.gone = [];
        foreach (var (loopId, count) in countsByLoop)
        {
            var matcher = new LapMatcher { filter = filter, lapId = loopId };
            for (int n = 0; n < count; n++)
            {
                // Each requested removal takes the latest matching hit not already chosen; when
                // none is left one uncaptured hit is used up instead, never going below zero.
                TimingRow? hit = car.Limits.LastOrDefault(matcher.MatchesLap);
                if (hit is not null)
                {
                    matcher.filter.gone.Add(hit);
                }
                else if (uncaptured > 0)
                {
                    uncaptured--;
                }
            }
        }
        return RemoveLimits(car, filter.gone);
    }

    /// <summary>Remove the latest hits of a kind; what is not found is taken from the uncaptured ones.</summary>
    private bool RemoveLatestLimits(CompetitorState car, RecordKind kind, int count, ref int uncaptured)
    {
        List<TimingRow> latest = [.. car.Limits.Where(s => s.Kind == kind).Reverse().Take(count)];
        // The shortfall is taken from uncaptured hits, capped so the total does not go negative.
        uncaptured -= Math.Min(uncaptured, count - latest.Count);
        return RemoveLimits(car, latest);
    }

    private bool RemoveLimits(CompetitorState car, List<TimingRow> gone)
    {
        if (gone.Count == 0)
        {
            return false;
        }
        foreach (TimingRow limit in gone)
        {
            car.Limits.Remove(limit);
            allLimits.Remove(limit);
        }
        // After removal every lap's flags are rebuilt from the remaining hits, then runs and best
        // times, since a lap may have become valid.
        foreach (CompetitorLap lap in car.Laps)
        {
            lap.HasKerbHop = car.Limits.Any(s => s.Lap == lap.Lap && s.Kind == RecordKind.Lap);
            lap.HasShortCut = car.Limits.Any(s => s.Lap == lap.Lap && s.Kind == RecordKind.Sector);
        }
        BuildRuns(car);
        RebuildBestTimes();
        return true;
    }

    /// <summary>The lap's invalidity reason: track limits unless the lap was deleted by timing.</summary>
    private static string? GetInvalidReason(CompetitorLap lap) =>
        !lap.Invalid ? null :
        lap.LimitInvalid || (lap.HasKerbHop || lap.HasShortCut) && !lap.DeletedByTiming ? lap.HasShortCut ? "shortcut" : "kerb_hop" : "timing";

    private static bool IsCutInvalid(CompetitorLap lap)
    {
        string? r = GetInvalidReason(lap);
        return r == "kerb_hop" || r == "shortcut";
    }

    /// <summary>The lap's three sector flags: derived sectors, and on an invalid lap the voided ones.</summary>
    private bool[] GetInvalidSectors(CompetitorState car, CompetitorLap lap)
    {
        var derived = new bool[3];
        for (var k = 0; k < 3; k++)
        {
            derived[k] = lap.SectorDerived[k];
        }
        if (!lap.Invalid)
        {
            return derived;
        }
        // A lap invalid for timing voids every sector.
        if (!IsCutInvalid(lap))
        {
            // a lap invalid for timing voids every sector
            return [true, true, true];
        }
        // A track-limits invalid lap: void only the sectors the cuts hit.
        foreach (TimingRow limit in car.Limits)
        {
            if (limit.Lap != lap.Lap)
            {
                continue;
            }
            if (ResolveLoopLabel(limit).Sector is { } s && s is >= 1 and <= 3)
            {
                derived[s - 1] = true;
            }
            else
            {
                // One hit with no resolvable sector voids the whole lap, since the cut cannot be
                // placed.
                return [true, true, true];   // a hit with no sector
            }
        }
        return derived;
    }

    /// <summary>The sectors cut so far in the lap in progress — live, before the lap closes.</summary>
    private bool[] GetLimitedSectors(CompetitorState car)
    {
        var bits = new bool[3];
        foreach (TimingRow limit in car.Limits)
        {
            if (limit.Lap == car.LastLapNo + 1)
            {
                // Kerb hops strike sectors live only when kerb hops invalidate laps.
                if (limit.Kind == RecordKind.Lap && !kerbHopsInvalid)
                {
                    continue;    // kerb hops do not invalidate here
                }
                if (ResolveLoopLabel(limit).Sector is { } s && s is >= 1 and <= 3)
                {
                    bits[s - 1] = true;
                }
                else
                {
                    return [true, true, true];      // no sector for this cut — stripe the whole lap
                }
            }
        }
        return bits;
    }

    /// <summary>One lap cell: the lap's view plus its track-limit hits, invalidity reason, struck
    /// sectors, derived times and notes.</summary>
    private LapView BuildLapView(CompetitorState car, CompetitorLap lap)
    {
        CompetitorLap snap = lap;
        LapView view = snap.ToView(ProjectSegments(snap.Micro));
        // A plain valid lap needs no limit details, so its view is returned unchanged.
        if (!snap.HasKerbHop && !snap.HasShortCut && !snap.TimeDerived && !snap.Invalid)
        {
            return view;
        }
        List<TrackLimitView> located = [.. car.Limits.Where(s => s.Lap == snap.Lap).Select(BuildTrackLimitView)];
        string? invalidBy = GetInvalidReason(snap);
        List<LapNote> notes = [.. view.Notes];
        // A dagger marks notes whose place was estimated rather than taken from a real crossing.
        notes.AddRange(located.Select(l => new LapNote { Kind = l.Kind, Text = l.Label + (l.Estimated ? " †" : "") }));
        return view with
        {
            InvalidBy = invalidBy,
            TrackLimits = located,
            // sectors cut; {1,2,3} when any hit has no sector
            StruckSectors = invalidBy is not ("kerb_hop" or "shortcut") ? [] : located.All(l => l.Sector is not null) ? [.. located.Select(l => l.Sector!.Value).Distinct().Order()] : ([1, 2, 3]),
            TimeDerived = snap.TimeDerived,
            SectorsDerived = [.. Enumerable.Range(0, 3).Where(k => snap.SectorDerived[k]).Select(k => k + 1)],
            Notes = notes
        };
    }
}

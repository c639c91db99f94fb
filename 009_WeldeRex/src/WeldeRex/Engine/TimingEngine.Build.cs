/*
 * Builds the team points standings and ranks them overall and within each class. It also infers
 * whether a team's meeting score is the sum or the best of its cars' points, and provides
 * loop-based track helpers for pit entry, pit exit and pace projection. BuildPointsTable merges
 * the baseline and provisional lines, takes earlier positions from RankPositions, and passes the
 * rows to ApplyRankings for final positions, class positions and gaps. The loop helpers share
 * trackLoops, liveLoopFlags and loopCounters. The reset methods clear the per-car provisional
 * timing state.
 */
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using TimingModel;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    private List<PointsTeamView> BuildPointsTable(string state, bool race,
        Dictionary<string, List<CompetitorState>> carsByTeam, string? rule)
    {
        // Row order is baseline codes first, then codes found only in the provisional standings. A
        // repeated code keeps its first line, and a null code is treated as "".
        var byCode = new Dictionary<string, PointsLine>(StringComparer.Ordinal);
        var codes = new List<string>();
        foreach (var l in TeamPointsBaseline)
            if (byCode.TryAdd(l.Code ?? "", l)) codes.Add(l.Code ?? "");
        var lastByCode = new Dictionary<string, PointsLine>(StringComparer.Ordinal);
        foreach (var l in ProvisionalStandings ?? new())
            if (lastByCode.TryAdd(l.Code ?? "", l))
                if (!byCode.ContainsKey(l.Code ?? "")) codes.Add(l.Code ?? "");
        // Earlier overall positions come from the baseline's Line order, and earlier class
        // positions come from the provisional ranking when one exists.
        var basePos    = RankPositions(TeamPointsBaseline, l => l.Code ?? "");
        var baseCp     = ProvisionalStandings == null ? null
                       : RankPositions(ProvisionalStandings, l => l.Code ?? "");
        // Classes are worked out from the baseline line and the team's current cars, so a team
        // that changed class gets no earlier class position.
        var baseTeamClass = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var l in TeamPointsBaseline)
            baseTeamClass.TryAdd(l.Code ?? "", PointsClass(l, carsByTeam.GetValueOrDefault(l.Code ?? "") ?? new()));
        var baseCp2s   = RankPositions(TeamPointsBaseline,
                             l => l.Code ?? "",
                             l => baseTeamClass.GetValueOrDefault(l.Code ?? "", ""));
        var tmp = new List<(PointsTeamView View, int Total, int CmpBefore)>();
        for (int k = 0; k < codes.Count; k++)
        {
            var code = codes[k]; byCode.TryGetValue(code, out var l);
            lastByCode.TryGetValue(code, out var last);
            var cars = carsByTeam.GetValueOrDefault(code) ?? new();
            // A meeting score is computed only during a race with a known rule. For cars scoring
            // 10 and 6, "best" gives 10 and any other rule gives 16. If no car has points, the
            // score stays null.
            int? sectorSum = null;
            if (race && rule != null)
            {
                var picked = cars.Select(c => GetMeetingPoints(c, state))
                                 .Where(x => x != null).Select(x => x!.Value).ToList();
                sectorSum = picked.Count == 0 ? null
                    : rule == "best" ? picked.Max() : picked.Sum();
            }
            // Live total is other rounds minus penalty plus meeting score, for example 40 - 5 + 16
            // = 51. It needs a baseline line.
            int? live = sectorSum != null && l != null
                ? (l.OtherRounds ?? 0) - (l.Penalty ?? 0) + sectorSum : null;
            // Every code came from one of the two lists, so basis is never null. The provisional
            // line wins over the baseline.
            var basis = last ?? l;
            // Precedence is the provisional line, then the live race figures, then the baseline
            // values.
            int? meeting = last != null ? last.ThisRound
                         : (race ? sectorSum ?? l?.ThisRound : l?.ThisRound);
            int? total   = last != null ? last.Total
                         : (race ? live ?? l?.Total : l?.Total);
            var classLetter = PointsClass(basis, cars);
            var v = new PointsTeamView
            {
                TeamCode = code, Name = basis!.Name ?? "", Class = classLetter,
                Cars = new ListSnapshot<string>(cars.Select(c => c.Number).ToList()),
                OtherRounds = basis.OtherRounds, Penalty = basis.Penalty,
                Meeting = meeting, LiveTotal = live,
                Total = last?.Total ?? l?.Total,
                ThisRace = race && (last != null ? last.Total : live) is int now
                                && l?.Total is int before ? now - before : null,
                PosBefore = !race && last == null || !basePos.TryGetValue(code, out var pb) ? null : pb,
                ClassPosBefore = !race && last == null || !baseTeamClass.TryGetValue(code, out var tc)
                    || tc != classLetter || !baseCp2s.TryGetValue(code, out var cp) ? null : cp,
            };
            // A null total becomes int.MinValue so it sorts last. The tiebreak key is the
            // provisional rank, else the baseline rank, else 100000 + k, which puts unranked teams
            // after ranked ones in their list order.
            tmp.Add((v, total ?? int.MinValue,
                     baseCp?.TryGetValue(code, out var bp) == true ? bp : basePos.GetValueOrDefault(code, 100000 + k)));
        }
        // When provisional standings exist, rows keep their provisional order instead of being
        // re-sorted by total.
        var rows = ApplyRankings(tmp,
            (v, r) => v with { Pos = r.Pos, DeltaPos = v.PosBefore - r.Pos,
                ClassPos = r.ClassPos, ClassDeltaPos = v.ClassPosBefore - r.ClassPos,
                ClassGapAhead = r.GapAhead, ClassGapBehind = r.GapBehind },
            v => v.Class, baseCp != null);
        return rows;
    }

    private static Dictionary<string, int> RankPositions(
        IEnumerable<PointsLine> lines, Func<PointsLine, string> key,
        Func<PointsLine, string>? cls = null)
    {
        var o = new Dictionary<string, int>(StringComparer.Ordinal);
        var within = new Dictionary<string, int>(StringComparer.Ordinal);
        // Lines with no Line value go last, and equal values keep their input order because of the
        // index tiebreak.
        foreach (var l in lines.Select((l, i) => (l, i))
            .OrderBy(x => x.l.Line ?? int.MaxValue).ThenBy(x => x.i).Select(x => x.l))
        {
            var k = key(l);
            // Only the first line for a key is ranked. Later duplicates neither get a position nor
            // consume one.
            if (!o.ContainsKey(k))
            {
                var z = cls == null ? "" : cls(l);
                within[z] = within.GetValueOrDefault(z) + 1;
                o[k] = within[z];
            }
        }
        return o;
    }

    /// <summary>
    /// Orders the rows, then gives each its overall position, its position within its class, and
    /// points gaps to the neighbouring cars of the same class.
    /// </summary>
    private static List<T> ApplyRankings<T>(List<(T View, int Total, int Key)> rows,
        Func<T, DriverSortKey, T> set, Func<T, string> cls, bool byKey)
    {
        var order = byKey ? rows.OrderBy(r => r.Key).ToList()
                          : rows.OrderByDescending(r => r.Total).ThenBy(r => r.Key).ToList();
        int n = order.Count;
        var classSeen = new Dictionary<string, int>(StringComparer.Ordinal);
        var lastIdx = new Dictionary<string, int>(StringComparer.Ordinal);
        // In one pass, each row records its ordinal in its class and the index of the previous row
        // of that class. It then back-fills that row's link to the next one. Classes A, B, A give
        // ordinals 1, 1, 2, previous indexes -1, -1, 0 and next indexes 2, -1, -1.
        var classOrd = new int[n]; var classIdx = new int[n]; var prevIdx = new int[n];
        for (int i = 0; i < n; i++)
        {
            var c = cls(order[i].View);
            classSeen[c] = classSeen.GetValueOrDefault(c) + 1;
            classOrd[i] = classSeen[c];
            prevIdx[i] = lastIdx.TryGetValue(c, out var p) ? p : -1;
            classIdx[i] = -1;
            if (prevIdx[i] >= 0) classIdx[prevIdx[i]] = i;
            lastIdx[c] = i;
        }
        var result = new List<T>(n);
        for (int i = 0; i < n; i++)
        {
            // Gap ahead is the previous same-class total minus this total, and gap behind is this
            // total minus the next one. The class leader and the last row of a class each get null
            // on one side.
            var gapAhead  = prevIdx[i] < 0 ? null
                          : DiffOrNull<int>(order[prevIdx[i]].Total, order[i].Total);
            var gapBehind = classIdx[i] < 0 ? null
                          : DiffOrNull<int>(order[i].Total, order[classIdx[i]].Total);
            result.Add(set(order[i].View, new DriverSortKey(i + 1, classOrd[i], gapAhead, gapBehind)));
        }
        return result;

    }

    /// <summary>
    /// Tests each baseline team's recorded ThisRound against its cars' points for state "3". A
    /// one-car team matches both rules and proves nothing. A team matching neither rule stops
    /// detection with null. Mixed sum and best evidence, or no evidence, also gives null.
    /// </summary>
    private string? DetectPointsRule(Dictionary<string, List<CompetitorState>> carsByTeam)
    {
        bool anySum = false, anyBest = false;
        foreach (var l in TeamPointsBaseline)
        {
            if (l.ThisRound is not int tr) continue;
            if (!carsByTeam.TryGetValue(l.Code ?? "", out var cars)) continue;
            var picked = cars.Select(c => GetMeetingPoints(c, "3"))
                             .Where(x => x != null).Select(x => x!.Value).ToList();
            if (picked.Count == 0) continue;
            bool matchS = picked.Sum() == tr, matchB = picked.Max() == tr;
            if (matchS && matchB) continue;                // bye, uninformative
            if (matchS) anySum = true; else if (matchB) anyBest = true;
            else return null;                               // satisfies neither: fall back
        }
        return (anySum, anyBest) switch
        {
            (true, false) => "sum",
            (false, true) => "best",
            _ => null,
        };
    }

    /// <summary>
    /// Zero when the track length is unknown. Every projection below treats a zero track length as
    /// not computable.
    /// </summary>
    private double TrackMetres => trackInfo?.LengthKm is double km ? km * 1000.0 : 0;

    /// <summary>
    /// Tag 0 is the start/finish line at 0 metres. Otherwise the tag is read as a one-based index
    /// into trackLoops.
    /// </summary>
    private double? SegmentStartMetres(int tag)
    {
        if (tag == 0) return 0;
        var row = tag - 1;
        return row >= 0 && row < trackLoops.Count && trackLoops[row].FromMainMetres is int v ? v : null;
    }

    /// <summary>
    /// Returns the Id of the closest loop more than half a metre past the position among the rows
    /// that pass the IsSectorBlocked check, or 0 when none lies ahead.
    /// </summary>
    private int NextSectorId(double metres)
    {
        int row = 0; double best = double.MaxValue;
        for (int i = 0; i < trackLoops.Count && i < liveLoopFlags.Length; i++)
        {
            if (!IsSectorBlocked(i)) continue;
            if (trackLoops[i].FromMainMetres is not int v) continue;
            if (v > metres + 0.5 && v < best) { row = trackLoops[i].Id; best = v; }
        }
        return row;
    }

    private bool IsSectorBlocked(int row) =>
        liveLoopFlags[row] || row >= loopCounters.Length || loopCounters[row] < 3;

    /// <summary>
    /// Counts a hit for each loop that is not live and lies strictly between the two positions,
    /// with half a metre of margin at each end.
    /// </summary>
    private void CountSectorHits(double qFrom, double toQ)
    {
        for (int i = 0; i < trackLoops.Count && i < liveLoopFlags.Length && i < loopCounters.Length; i++)
        {
            if (liveLoopFlags[i]) continue;
            if (trackLoops[i].FromMainMetres is not int v) continue;
            if (v > qFrom + 0.5 && v < toQ - 0.5) loopCounters[i]++;
        }
    }

    /// <summary>
    /// Refuses when a pit stop is already open, when the time is earlier than the anchor minus the
    /// tolerance, or when it is within one second after the last pit exit. Only a successful state
    /// "3" pass marks the stop as opened from sectors.
    /// </summary>
    private bool TryOpenPitFromSectors(CompetitorState car, double tod)
    {
        if (car.PitOpen != null) return false;
        if (car.AnchorTod is double at && tod < at - TodTolerance) return false;
        if (car.LastPitExitTod is double e && tod <= e + 1.0) return false;
        if (!ApplyPassTiming(car, "3", tod, false)) return false;
        car.PitOpenFromSectors = true;
        return true;
    }

    private void BeginPitExit(CompetitorState car, double tod)
    {
        double track = TrackMetres;
        ClearParking(car);
        // AnchorLoop -2 is negative, so ProjectTimeAt ignores recorded segment times for this
        // anchor.
        car.AnchorLoop = -2;
        car.AnchorTod = tod;
        // The pit exit position is used only if it lies inside the lap. PaceFor must run after
        // AnchorMetres is set because it projects from it.
        car.AnchorMetres = PitExitMetres is int pe && pe >= 0 && pe < track ? pe : null;
        car.AnchorPace = PaceFor(car);
        car.AnchorPos = car.Pos;
        car.AnchorEpoch = Epoch;
        car.PaceOut = true;
        car.OutTod = null;
        car.OutManual = null;
    }

    internal List<OrderDiscrepancyView> OrderLog
    {
        get => gridDiscrepancies;
        private set => gridDiscrepancies = value;
    }
    internal bool LiveBests { get => showLiveBests; set => showLiveBests = value; }
    internal bool LivePosPin { get => livePosPinned; set => livePosPinned = value; }
    internal bool TestPitHold { get => pitHoldOverride; set => pitHoldOverride = value; }
    internal long LineWrites
    {
        get => lineWriteCount;
        private set => lineWriteCount = value;
    }
    internal RunCounters ProvStats
    {
        get => provStatsValue;
        private set => provStatsValue = value;
    }

    private void ResetTimingState()
    {
        carTimings = new Dictionary<CompetitorState, ProvisionalLap>();
        checkedCount = 0;
        discrepancyCount = 0;
        microCount = 0;
        orderDiscrepancies = new List<OrderDiscrepancyView>();
        OrderLog = new List<OrderDiscrepancyView>();
        dirtyCars.Clear();
        cachedSnapshot = null;
        activeIndex = -1;
        ProvStats = new RunCounters();
    }

    private void ResetProvisionalSectors()
    {
        foreach (var p in carTimings.Values)
        {
            // Partial sectors discarded here are counted in Dropped before they are cleared.
            if (p.ProvSect[0] != null || p.ProvSect[1] != null || p.ProvMicro != null) ProvStats.Dropped++;
            p.ProvSect = new double?[2]; p.ProvMicro = null; p.ProvStart = 0;
        }

        cachedSnapshot = null;
    }

    /// <summary>
    /// Creates the car's provisional lap on first use, so callers never get null.
    /// </summary>
    private ProvisionalLap ProvisionalFor(CompetitorState c)
    {
        if (!carTimings.TryGetValue(c, out var p)) carTimings[c] = p = new ProvisionalLap();
        return p;
    }

    private double? PaceFor(CompetitorState car) => ProjectTimeAt(car, car.AnchorLoop, car.AnchorMetres);

    /// <summary>
    /// Estimates the time from a position to the next usable loop, or to the line. A positive
    /// recorded segment time is used unless envelope is set and the car entered that segment before
    /// the race start. Otherwise the lap time is scaled by distance: a 90 s lap on 5000 m with 1000
    /// m to go gives 18 s.
    /// </summary>
    private double? ProjectTimeAt(CompetitorState car, int loopId, double? fromMetres, bool envelope = false)
    {
        double track = TrackMetres;
        if (track <= 0 || fromMetres is not double mFrom || mFrom < 0 || mFrom >= track) return null;
        var row = NextSectorId(mFrom);
        double toM = row != 0 ? (SegmentStartMetres(row) ?? track) : track;
        if (toM <= mFrom) return null;
        if (loopId >= 0 && car.SegTimes.TryGetValue(loopId, out var t) && t > 0)
            if (!(envelope && EnteredBeforeRaceStart(car, row))) return t;
        var pace = LastValidLapTime(car) ?? (RefSpeed > 0 ? RefSpeed : null);
        return pace == null ? null : pace.Value * (toM - mFrom) / track;
    }

    private bool EnteredBeforeRaceStart(CompetitorState car, int row)
    {
        if (!IsRace) return false;
        var rst = RaceStartTod;
        // With no known race start, every segment counts as entered before it. Otherwise an entry
        // must be more than one second before the start.
        return rst <= 0 || car.SegEntered.TryGetValue(row, out var x) && x < rst - 1.0;
    }

    private (double? Metres, bool Est) ResolvePitEntry(CompetitorState car, double tod)
    {
        var track = TrackMetres;
        // A configured pit entry is returned as a fraction of the lap, rounded to 4 decimals: 4800
        // m on a 5000 m track gives 0.96. Without one, the estimated hold position is used.
        if (track > 0 && PitEntryMetres is int pe && pe > 0 && pe < track)
            return (TimingMath.RoundToDecimals(pe / track, 4), false);
        return (ResolvePitHold(car, tod, true).Metres, true);
    }

    private (double? Metres, bool Est) ResolvePitHold(CompetitorState car, double tod, bool forDisplay = false)
    {
        double track = TrackMetres;
        if (track <= 0) return (null, false);
        // Outside display use, an open stop with a recorded entry keeps its stored hold position.
        if (!forDisplay && car.PitOpen is { Entry: not null }) return (car.PitHold, car.PitHoldEstimated);
        if (car.AnchorTod is not double at || car.AnchorMetres is not double m || m < 0 || m >= track)
            return (null, false);
        var row = NextSectorId(m);
        double q = row != 0 ? (SegmentStartMetres(row) ?? track) : track;
        var frac = TimingMath.RoundToDecimals(m / track, 4);
        if (q <= m)
            return (frac, false);
        if (tod > at)
        {
            // After the anchor time, a pace plan with a positive fourth element supplies an
            // estimated position. Otherwise the anchor's own fraction is returned.
            if (ComputePaceSegment(car, tod) is { } plan && plan.Item4 > 0)
                return (TimingMath.RoundToDecimals(plan.Item1 / track, 4), true);
        }

        return (frac, false);
    }

    /// <summary>
    /// Prefers the most recent positive lap that is neither an in-lap nor an out-lap, and falls
    /// back to the most recent positive in-lap or out-lap.
    /// </summary>
    private static double? LastValidLapTime(CompetitorState car)
    {
        double? fallback = null;
        for (int i = car.Laps.Count - 1; i >= 0; i--)
        {
            var lap = car.Laps[i];
            if (lap.TimeValue <= 0) continue;
            if (!lap.InLap && !lap.OutLap) return lap.TimeValue;
            fallback ??= lap.TimeValue;
        }
        return fallback;
    }
}

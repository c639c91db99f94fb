/*
 * Computes each car's live position as a fraction of the lap, with a display speed, and builds the
 * championship points view for the page. ComputeStandings caches its result against FeedVersion
 * and currentTod. Cars in the pit show their pit hold, and cars without a pace segment fall back
 * to their anchor distance. Other cars are grouped by segment start, then spaced and speed-capped
 * behind the car ahead. Header standings and PointsUpdated lines fill the baseline, live and
 * provisional lists until PointsBaselineFrozen. BuildPointsView then joins those lines to cars by
 * driver key and ranks the rows.
 */
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using TimingModel;

namespace WeldeRex.Engine;

// Points standings and live lap-fraction parts of TimingEngine.
public sealed partial class TimingEngine
{
    // ---- live lap fractions --------------------------------------------------

    private (Dictionary<string, FractionInfo> Fractions, FractionInfo? Leader) ComputeStandings()
    {
        // A cache hit returns the same dictionary instance built last time, so callers share it
        // and must not modify it.
        if (CachedVersion == FeedVersion && CachedTime == currentTod) return (CachedResults, CachedSummary);

        var now = currentTod;
        var track = TrackMetres;
        var result = new Dictionary<string, FractionInfo>(StringComparer.Ordinal);
        // Keys are segment start distances in metres. Cars are only grouped together when their
        // starts are exactly equal doubles.
        var bySegment = new Dictionary<double, List<(double Tod, string CompId, double Metres, double End, double Speed, double Seconds)>>();
        var nonBlocking = new HashSet<string>(StringComparer.Ordinal);
        FractionInfo? leader = null;

        foreach (var car in cars)
        {
            // A car with an open pit entry shows its pit hold value and estimated flag, with no
            // speed.
            if (car.PitOpen?.Entry != null)
            {
                result[car.CompId] = new FractionInfo(car.PitHold, car.PitHoldEstimated, null);
                continue;
            }

            var pace = ComputePaceSegment(car, now);
            if (pace == null || track <= 0)
            {
                // The anchor is only used when it lies in [0, track). For example, an anchor of
                // 1500 on a 3000 m track gives 0.5, while an anchor equal to the track length
                // gives null.
                double? fraction = car.AnchorMetres is { } anchor && track > 0 && anchor >= 0 && anchor < track
                    ? TimingMath.RoundToDecimals(anchor / track, 4)
                    : null;
                result[car.CompId] = new FractionInfo(fraction, false, null);
                continue;
            }

            var (metres, segStart, segEnd, segSeconds, speed) = pace.Value;
            // A zero-length segment, or no time since the anchor, skips spacing. A null AnchorTod
            // also lands here, because now minus now is 0, so cars that reach the segment grouping
            // always have an anchor time.
            if (segSeconds <= 0 || now - (car.AnchorTod ?? now) <= 0)
            {
                result[car.CompId] = new FractionInfo(
                    TimingMath.RoundToDecimals(metres / track, 4),
                    false,
                    segSeconds > 0 && speed > 0 ? TimingMath.RoundToDecimals(speed, 2) : null);
                continue;
            }

            // The speed shows 0 once the car is 98% through its segment. For a 0–1000 m segment,
            // that threshold is 979.99 m.
            var shownSpeed = HasReachedLapEnd(metres, segStart, segEnd) ? 0 : speed;
            // A car is only non-blocking while its current anchor is the one its pace was set
            // from.
            if (car.PaceNoBlock && car.AnchorTod == car.PaceAnchorTod)
                nonBlocking.Add(car.CompId);
            AddToSegment(bySegment, segStart, (car.AnchorTod.GetValueOrDefault(), car.CompId, metres, segEnd, shownSpeed, segSeconds));
        }

        // For the projected leader, speed is segment length over segment time. For example, 600 m
        // over 12 s gives 50.
        if (ProjectSegment(now) is { } projected && track > 0)
        {
            var (metres, segStart, segEnd, segSeconds, _) = projected;
            var speed = segSeconds > 0 && !HasReachedLapEnd(metres, segStart, segEnd) ? (segEnd - segStart) / segSeconds : 0;
            leader = new FractionInfo(
                TimingMath.RoundToDecimals(metres / track, 4),
                true,
                speed > 0 ? TimingMath.RoundToDecimals(speed, 2) : null);
        }

        // Cars on the same stretch keep at least 6 m behind the car ahead and
        // never show more speed than it; stale or non-blocking cars don't push.
        foreach (var (segStart, entries) in bySegment)
        {
            // The earliest anchor time is processed first and becomes the car ahead for the later
            // entries.
            entries.Sort((x, y) => x.Tod.CompareTo(y.Tod));
            double? aheadMetres = null;
            var aheadSpeed = double.MaxValue;
            foreach (var entry in entries)
            {
                var metres = entry.Metres;
                var speed = entry.Speed;
                // With the car ahead at 500 m and this car at 497 m, it is pulled back to 494 m,
                // but never before segStart, and its speed is capped at the ahead car's speed.
                if (aheadMetres is { } ahead && metres > ahead - 6)
                {
                    metres = Math.Max(segStart, ahead - 6);
                    speed = Math.Min(speed, aheadSpeed);
                }
                // Only fresh, blocking cars become the reference for those behind. With a 20 s
                // segment, a car 31 s past its anchor is stale, but it is still clamped itself.
                if (!nonBlocking.Contains(entry.CompId) && now - entry.Tod <= 1.5 * entry.Seconds)
                {
                    aheadMetres = metres;
                    aheadSpeed = speed;
                }
                result[entry.CompId] = new FractionInfo(
                    TimingMath.RoundToDecimals(metres / track, 4),
                    true,
                    speed > 0 ? TimingMath.RoundToDecimals(speed, 2) : null);
            }
        }

        // The cache is stored under the version and time read at entry.
        CachedVersion = FeedVersion;
        CachedTime = currentTod;
        CachedResults = result;
        CachedSummary = leader;
        return (result, leader);
    }

    /// <summary>
    /// This is true from 98% of the segment length, less 1 cm of tolerance.
    /// </summary>
    private static bool HasReachedLapEnd(double metres, double start, double end) =>
        metres >= start + (end - start) * 0.98 - 0.01;

    private static void AddToSegment(
        Dictionary<double, List<(double Tod, string CompId, double Metres, double End, double Speed, double Seconds)>> bySegment,
        double segStart,
        (double Tod, string CompId, double Metres, double End, double Speed, double Seconds) entry)
    {
        // Each segment's list is created on its first car.
        if (!bySegment.TryGetValue(segStart, out var list))
            bySegment[segStart] = list = [];
        list.Add(entry);
    }

    // ---- points --------------------------------------------------------------

    private void ResetPoints()
    {
        // Clears team baselines, live and provisional lines, competitor metadata and recorded
        // meeting points.
        TeamPointsBaseline = [];
        LivePoints = null;
        ProvisionalStandings = null;
        CompetitorMeta = new Dictionary<string, (string, string)>();
        BaselineMeetingPoints = new Dictionary<string, int>();
    }

    // Once a race has run laps or has results, the header's standings are no
    // longer the baseline.
    private bool PointsBaselineFrozen => IsRace && (LiveUpdates > 0 || ProvisionalUpdates > 0 || PointsFinalised);

    private void LoadPointsBaseline(SessionHeader header)
    {
        // Header standings replace the baseline only while it is not frozen.
        if (header.Points != null && !PointsBaselineFrozen)
            PointsBaseline = header.Points.ToList();
    }

    private void LoadTeamPoints(SessionHeader header)
    {
        if (header.Competitors != null)
        {
            // Metadata is refreshed even when frozen. A missing category or team code is stored as
            // "".
            foreach (var competitor in header.Competitors)
                CompetitorMeta[competitor.CompId] = (competitor.Category ?? "", competitor.TeamCode ?? "");
        }
        if (header.TeamPoints != null && !PointsBaselineFrozen)
            TeamPointsBaseline = header.TeamPoints.ToList();
    }

    private bool ApplyPointsUpdate(PointsUpdated update)
    {
        // Updates count as final outside races, or once post-race lines or finalisation exist.
        var isFinal = !IsRace || ProvisionalUpdates > 0 || PointsFinalised;
        // During a race with laps run but no post-race lines, updates are refused and false is
        // returned.
        if (!isFinal && PointsBaselineFrozen) return false;

        if (update.Kind == PointsKind.Team)
        {
            // Team lines go to provisional standings when final, otherwise to the team baseline.
            // Driver lines go to LivePoints when final, otherwise to PointsBaseline.
            if (isFinal) ProvisionalStandings = update.Lines.ToList();
            else TeamPointsBaseline = update.Lines.ToList();
        }
        else if (isFinal)
        {
            LivePoints = update.Lines.ToList();
        }
        else
        {
            PointsBaseline = update.Lines.ToList();
        }
        return true;
    }

    private bool TrackPointsChange(CompetitorState car, ClassificationRow row)
    {
        // A change is only flagged when the row carries a value that differs from the car's
        // detail. Null row values never count.
        var changed = (row.PointsMeeting is { } meeting && car.Detail.PointsMeeting != meeting)
            || (row.LivePointsMeeting is { } liveMeeting && car.Detail.LivePointsMeeting != liveMeeting);
        // Before any live or provisional update, the first meeting points seen per car are kept,
        // and TryAdd ignores later ones.
        if (LiveUpdates == 0 && ProvisionalUpdates == 0 && row.PointsMeeting is { } points)
            BaselineMeetingPoints.TryAdd(car.CompId, points);
        return changed;
    }

    // "What the page should show": provisional once post-race lines are in;
    // live once any race lap is in; standings otherwise (including
    // qualifying, which never starts the race and therefore never reads live).
    private string GetPointsState()
    {
        if (!IsRace) return PointsStandings;
        if (ProvisionalUpdates > 0 || PointsFinalised) return PointsProvisional;
        if (LiveUpdates != 0) return PointsLive;
        return PointsStandings;
    }

    private static string MakeDriverKey(string category, string code, string name) =>
        category + "\u001F" + (code.Length > 0 ? code : "~" + name);

    /// <summary>
    /// In live state, live meeting points win and the stored meeting points are the fallback.
    /// </summary>
    private static int? GetMeetingPoints(CompetitorState car, string state) =>
        state == PointsLive ? car.Detail.LivePointsMeeting ?? car.Detail.PointsMeeting : car.Detail.PointsMeeting;

    private PointsView? BuildPointsView()
    {
        var hasTeams = TeamPointsBaseline.Count > 0 || ProvisionalStandings is { Count: > 0 };
        // Returns null when there are no driver lines and no team lines to show.
        if (PointsBaseline.Count == 0 && LivePoints == null && !hasTeams) return null;

        var state = GetPointsState();
        var showLive = state != PointsStandings;
        // Source reads "ended" once post-race driver or team lines exist.
        var ended = LivePoints != null || ProvisionalStandings != null;

        // Join standings rows to cars by category + code/name.
        var byDriver = new Dictionary<string, List<CompetitorState>>(StringComparer.Ordinal);
        var byTeam = new Dictionary<string, List<CompetitorState>>(StringComparer.Ordinal);
        foreach (var e in cars)
        {
            var (cat, team) = CompetitorMeta.GetValueOrDefault(e.CompId, ("", ""));
            foreach (var d in e.Drivers)
            {
                // Cars are joined on the same key format used for standings lines. A car is listed
                // once per key even if several of its drivers share it.
                var key = MakeDriverKey(cat, d.Code ?? "", d.Name ?? "");
                if (!byDriver.TryGetValue(key, out var list)) byDriver[key] = list = new List<CompetitorState>();
                if (!list.Contains(e)) list.Add(e);
            }
            if (team.Length > 0)
            {
                if (!byTeam.TryGetValue(team, out var tl)) byTeam[team] = tl = new List<CompetitorState>();
                tl.Add(e);
            }
        }

        // Driver rows come from the baseline and live lines. The team table uses the rule detected
        // from the team groupings.
        var drivers = BuildDriverRows(state, showLive, byDriver);
        var teamRule = DetectPointsRule(byTeam);
        var teams = BuildPointsTable(state, showLive, byTeam, teamRule);

        // The series category is the one whose code matches EventSeries, ignoring case, or else
        // the first category.
        var seriesCat = categories.FirstOrDefault(c => string.Equals(c.Code, EventSeries, StringComparison.OrdinalIgnoreCase))
                        ?? categories.FirstOrDefault();

        return new PointsView
        {
            State = state,
            Source = ended ? "ended" : "header",
            Session = SessionKey,
            Series = EventSeries.Length > 0 || seriesCat != null
                ? new PointsSeriesView { Code = EventSeries, Name = seriesCat?.Description ?? "" }
                : null,
            Drivers = drivers,
            Teams = teams,
            TeamRule = hasTeams ? teamRule : null,
            PerClass = string.Equals(seriesCat?.PointsPerClass, "Y", StringComparison.OrdinalIgnoreCase)
        };
    }

    // Driver rows in standings order, then live-only lines, then (live, before
    // any live lines arrive) scoring drivers not yet on any standings row.
    private List<PointsDriverView> BuildDriverRows(
        string state, bool showLive, Dictionary<string, List<CompetitorState>> byDriver)
    {
        var byKey = new Dictionary<string, PointsLine>(StringComparer.Ordinal);
        var order = new List<string>();
        // Baseline order defines row order, and duplicate keys keep the first line.
        foreach (var l in PointsBaseline)
        {
            var k = MakeDriverKey(l.Category ?? "", l.Code ?? "", l.Name ?? "");
            if (byKey.TryAdd(k, l)) order.Add(k);
        }
        var liveByKey = new Dictionary<string, PointsLine>(StringComparer.Ordinal);
        foreach (var l in LivePoints ?? [])
        {
            var k = MakeDriverKey(l.Category ?? "", l.Code ?? "", l.Name ?? "");
            // Live-only keys are appended after all standings keys.
            if (liveByKey.TryAdd(k, l) && !byKey.ContainsKey(k)) order.Add(k);
        }

        // Standings positions (total; then class position) for transition
        // display and class grouping.
        var stByDriver = RankPositions(PointsBaseline, r => MakeDriverKey(r.Category ?? "", r.Code ?? "", r.Name ?? ""), null);
        var stByClass = RankPositions(PointsBaseline, r => MakeDriverKey(r.Category ?? "", r.Code ?? "", r.Name ?? ""), r => r.Class ?? "");
        var liveRanks = LivePoints == null ? null : RankPositions(LivePoints,
            r => MakeDriverKey(r.Category ?? "", r.Code ?? "", r.Name ?? ""), null);

        var extra = new Dictionary<string, (DriverView Drv, CompetitorState Ent)>(StringComparer.Ordinal);
        // Extra drivers are only added in live or provisional state before any live lines arrive,
        // and only for cars that have meeting points.
        if (showLive && LivePoints == null)
        {
            foreach (var e in cars)
            {
                if (!GetMeetingPoints(e, state).HasValue) continue;
                var cat = CompetitorMeta.GetValueOrDefault(e.CompId, ("", "")).Item1;
                foreach (var d in e.Drivers)
                {
                    var k = MakeDriverKey(cat, d.Code ?? "", d.Name ?? "");
                    if (!byKey.ContainsKey(k) && !liveByKey.ContainsKey(k) && extra.TryAdd(k, (d, e)))
                        order.Add(k);
                }
            }
        }

        var rows = new List<(PointsDriverView View, int Total, int Idx)>();
        for (var i = 0; i < order.Count; i++)
        {
            var k = order[i];
            byKey.TryGetValue(k, out var row);
            liveByKey.TryGetValue(k, out var live);
            var carList = byDriver.GetValueOrDefault(k) ?? [];
            // The first of the driver's cars that IsCarPointed accepts supplies the meeting points
            // for this round.
            var rep = carList.FirstOrDefault(IsCarPointed);
            var roundSel = rep != null ? GetMeetingPoints(rep, state) : null;

            // An extra driver's row uses its meeting points as the live total. Its fallback rank
            // of 100000 + i keeps it after every ranked row.
            if (row == null && live == null && extra.TryGetValue(k, out var xt))
            {
                var extraPoints = GetMeetingPoints(xt.Ent, state);
                rows.Add((new PointsDriverView
                {
                    Driver = xt.Drv.Name ?? "", Code = xt.Drv.Code ?? "",
                    Class = xt.Ent.Class,
                    Cars = [.. carList.Select(e => e.Number)],
                    OtherRounds = null, Penalty = null,
                    Meeting = extraPoints, LiveTotal = extraPoints, Total = null,
                    ThisRace = extraPoints, PosBefore = null
                }, extraPoints ?? int.MinValue, 100000 + i));
                continue;
            }

            // Append the current round: other rounds minus penalty plus this
            // round's share.
            int? liveTotal = showLive && roundSel is { } hs && row != null
                ? (row.OtherRounds ?? 0) - (row.Penalty ?? 0) + hs
                : null;
            // Every key in order came from a baseline, live or extra entry, and extras were
            // handled above, so one of row and live is non-null here.
            var display = (live ?? row)!;

            int? meeting, total;
            // A live line's own figures win. Otherwise, in live state, computed values replace
            // standings values, for example 80 other rounds minus 5 penalty plus 12 gives 87.
            if (live != null)
            {
                meeting = live.ThisRound;
                total = live.Total;
            }
            else if (showLive)
            {
                meeting = roundSel ?? row?.ThisRound;
                total = liveTotal ?? row?.Total;
            }
            else
            {
                meeting = row?.ThisRound;
                total = row?.Total;
            }

            // ThisRace is the total after minus the total before, for example 87 − 75 = 12.
            // ClassPosBefore is dropped when the driver's class has changed.
            var shownOnly = !showLive && live == null;
            rows.Add((new PointsDriverView
            {
                Driver = display.Name ?? "", Code = display.Code ?? "", Class = display.Class ?? "",
                Cars = [.. carList.Select(e => e.Number)],
                OtherRounds = display.OtherRounds, Penalty = display.Penalty,
                Meeting = meeting, LiveTotal = liveTotal,
                Total = live?.Total ?? row?.Total,
                ThisRace = showLive && (live != null ? live.Total : liveTotal) is { } after && row?.Total is { } before
                    ? after - before
                    : null,
                PosBefore = shownOnly || !stByDriver.TryGetValue(k, out var bp) ? null : bp,
                ClassPosBefore = shownOnly || !stByClass.TryGetValue(k, out var sp) || (row?.Class ?? "") != (display.Class ?? "")
                    ? null
                    : sp
            }, total ?? int.MinValue, liveRanks != null && liveRanks.TryGetValue(k, out var lt) ? lt : stByDriver.GetValueOrDefault(k, 100000 + i)));
        }
        // Rows are ranked by total, with int.MinValue for a missing total, and ties are broken by
        // live rank, then standings rank, then list index.
        return ApplyRankings(rows, WithPointsDriverPosition, d => d.Class, liveRanks != null);
    }
}

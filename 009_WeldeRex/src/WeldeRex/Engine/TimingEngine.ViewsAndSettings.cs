/*
 * Works out, for each competitor, how many laps it can still complete in the time left, and packs
 * the pace, pit and spread inputs behind that count into a view. After a flag it builds a session
 * summary that compares the assumptions and scored estimates with the laps each car really ran. It
 * also learns a safety-car lap-time ratio and a safety-car time share from the session's laps, and
 * stores them under "scope|name" keys that LookupLearned reads back. Its public setters change pit
 * and loop settings, clear the pit cache or rebuild runs where needed, and increment FeedVersion
 * only when a value really changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using TimingModel;
namespace WeldeRex.Engine;
public sealed partial class TimingEngine
{
    /// <summary>
    /// With no remaining time, the view holds 0 or 1 pending laps. With remaining time, the count
    /// is the number of whole laps that fit in it plus the lap under way. A thin margin against the
    /// spread drops one lap. Example: remaining 100 s gives (2, lastEnd 99.0), so upper is 3 and
    /// margin 1.0; with Sigma 0.8 the threshold is 1.2, so the car is in doubt and the count
    /// becomes 2.
    /// </summary>
    private ToGoView? BuildCompetitorView(CompetitorState car, string mode, double? remaining, double? atTod, int laps)
    {
        EstimateInputs inputs = GetPaceEstimate(car);
        bool plusOne = mode == "time_certain" && ResolvePlusOneLaps();
        if (!remaining.HasValue)
        {
            double tod = atTod ?? currentTod;
            // Here && binds tighter than ||. The pending count is 0 when the car's own time of day
            // is past the reference by more than TodTolerance, or when it is in the pit lane
            // without PendingIn set.
            int pending = CurrentTod(car) > tod + TodTolerance || IsInPitLane(car) && !car.PendingIn ? 0 : 1;
            if (!car.AnchorTod.HasValue && car.Laps.Count == 0)
                return null;
            // The pending value fills the complete, max and flying counts alike, and timing is
            // computed only when a lap is pending.
            return BuildView(car, inputs, pending > 0 ? ComputeCarTiming(car, inputs) : null, mode, pending, pending, pending, null, false, plusOne, null, false);
        }

        LapEstimate timing = ComputeCarTiming(car, inputs);
        // Without a timing estimate or a positive lap time, only "laps" mode still returns a view:
        // it echoes the given lap count and is forced to show as estimated.
        if (timing is null || inputs.L is not double lapS || lapS <= 0d)
        {
            if (mode != "laps")
                return null;
            return BuildView(car, inputs, timing, mode, laps, laps, laps, null, false, false, null, true);
        }

        double? outNext = timing.OutNext ? timing.OutNextS : null;
        if (mode == "laps")
        {
            // In laps mode only the whole-lap count is used, plus one for the lap in progress, and
            // there is no margin or doubt.
            int count = CountLapsWithin(remaining.Value, timing.TLine, outNext, lapS).Item1;
            return BuildView(car, inputs, timing, mode, count + 1, count + 1, count + 1, null, false, false, null, false);
        }

        var (whole, lastEnd) = CountLapsWithin(remaining.Value, timing.TLine, outNext, lapS);
        int upper = whole + 1;
        // The margin exists only when at least one whole lap fits and its end is known. It is the
        // slack left after that lap, rounded to 0.1 s.
        double? margin = whole >= 1 && lastEnd is double end ? RoundTo(remaining.Value - end, 1) : null;
        bool inDoubt = margin is double m && m < 1.5 * inputs.Sigma;
        int lapsToComplete = inDoubt ? upper - 1 : upper;
        ToGoView leaderView = leader.LeaderView;
        // Shifts this car's count by the leader's safety-car reduction, with a floor of 1.
        // Example: the leader has 10 laps normally and 8 if the safety car comes out, so a car at
        // 7 gets max(1, 7 - 2) = 5.
        int? lapsIfSc = leaderView != null && leaderView.LapsIfSc is int scLaps && leaderView.LapsToComplete > scLaps
            ? Math.Max(1, lapsToComplete - (leaderView.LapsToComplete - scLaps))
            : null;
        return BuildView(car, inputs, timing, mode, lapsToComplete, upper, lapsToComplete, margin, inDoubt, plusOne, lapsIfSc, false);
    }

    /// <summary>
    /// Copies the pace inputs into a view and rounds the times to milliseconds. In a race, Flying
    /// mirrors lapsToComplete and the flying argument is ignored.
    /// </summary>
    private ToGoView BuildView(CompetitorState car, EstimateInputs inputs, LapEstimate? pos, string mode, int lapsToComplete, int lapsMax, int flying, double? margin, bool inDoubt, bool plusOne = false, int? lapsIfSc = null, bool forceEstimated = false)
    {
        bool inPit = IsInPitLane(car);
        var view = new ToGoView { Mode = mode, LapsToComplete = lapsToComplete, LapsToCompleteMax = lapsMax };
        view.Flying = IsRace ? lapsToComplete : flying;
        view.OutLap = pos != null && (pos.CurOut || pos.OutNext);
        // SendNow is suppressed in laps mode, even when the position estimate sets it.
        view.SendNow = mode != "laps" && pos != null && pos.SendNow;
        view.InDoubt = inDoubt;
        view.MarginS = margin;
        view.TLineS = pos?.TLine;
        view.LapS = inputs.L is double lap ? RoundTo(lap, 3) : null;
        view.LapSource = inputs.L.HasValue ? inputs.LSource : "";
        view.OutLapS = inputs.Out is double outLap ? RoundTo(outLap, 3) : null;
        view.OutLapSource = inputs.OutSource;
        // An overridden pit figure is turned into the time left in the pit for this car at
        // currentTod. Otherwise the raw pit input is shown.
        double? pit = inputs.PitSource == "override" ? EstimatePitLeft(car, inputs, currentTod) : inputs.Pit;
        view.PitLaneS = pit is double pitS ? RoundTo(pitS, 3) : null;
        view.PitLaneSource = inputs.PitSource;
        view.SigmaS = RoundTo(inputs.Sigma, 3);
        view.SigmaSource = inputs.SigmaSource;
        view.PaceMarginS = inputs.Overrides.PaceMarginS;
        view.PaceMarginSource = inputs.Overrides.PaceMarginS.HasValue ? "override" : "none";
        view.ScPace = inputs.Sc;
        view.Lapped = false;
        view.PlusOneRule = plusOne;
        // The view counts as estimated if it is forced, if the lap time is estimated, if the car
        // is in the pit with an estimated out-lap, or if the position estimate is flagged.
        view.Estimated = forceEstimated || inputs.LEstimated || inPit && inputs.OutEstimated || pos != null && pos.Estimated;
        view.Overrides = inputs.Overrides;
        // The safety-car alternative is dropped when it matches the normal count, so only a
        // differing figure is shown.
        view.LapsIfSc = lapsIfSc is int ifSc && ifSc != lapsToComplete ? ifSc : null;
        return view;
    }

    private ToGoView? GetViewOrDefault(CompetitorState car) => toGoViews.GetValueOrDefault(car);

    /// <summary>
    /// Returns null when there are neither estimate points nor flag-time assumptions. Otherwise it
    /// returns assumption rows and quality rows, listed in the order of cars.
    /// </summary>
    private ToGoSessionView? BuildSessionView()
    {
        if (estimatesByCompetitor.Count == 0 && assumptionsByCar == null)
            return null;

        var assumptions = new List<ToGoAssumptionRow>();
        var atFlag = assumptionsByCar;
        if (atFlag != null)
        {
            foreach (CompetitorState car in cars)
            {
                if (!atFlag.TryGetValue(car, out var entry))
                    continue;
                LapStats stats = GetStats(car);
                // Item1 is the view captured at the flag and Item2 is the lap number at that
                // moment. CompletedAfterFlag is measured from that lap number.
                ToGoView view = entry.Item1;
                var row = new ToGoAssumptionRow
                {
                    Car = car.Number,
                    LapS = view.LapS,
                    LapSource = view.LapSource,
                    OutLapS = view.OutLapS,
                    OutLapSource = view.OutLapSource,
                    PitLaneS = view.PitLaneS,
                    PitLaneSource = view.PitLaneSource,
                    SigmaS = view.SigmaS,
                    SigmaSource = view.SigmaSource,
                    PaceMarginS = view.PaceMarginS,
                    PaceMarginSource = view.PaceMarginSource,
                    Overrides = view.Overrides,
                };
                // A red-flag view gives no estimate, because no laps count after it.
                row.EstimateAtFlag = view.Mode != "red_flag" ? view.LapsToCompleteMax : null;
                row.CompletedAfterFlag = Math.Max(0, car.LastLapNo - entry.Item2);
                // The realised lap is the median of three when it is available, and the best lap
                // otherwise.
                row.RealisedLapS = stats.Median3 is double median ? RoundTo(median, 3) : stats.Best;
                row.RealisedOutLapS = stats.LastOut;
                row.RealisedPitLaneS = stats.LastPit;
                row.RealisedSigmaS = stats.SigmaRaw is double sigma ? RoundTo(sigma, 3) : null;
                assumptions.Add(row);
            }
        }

        var quality = new List<ToGoQualityRow>();
        // Quality is scored only once a flag time is set; with none, the loop runs over an empty
        // list.
        foreach (CompetitorState car in flagTod.HasValue ? cars : new List<CompetitorState>())
        {
            if (!estimatesByCompetitor.TryGetValue(car, out var points) || points.Count == 0)
                continue;
            int completed = car.LastLapNo;
            var scored = new List<ToGoEstimatePoint>();
            foreach (ToGoEstimatePoint point in points)
            {
                // lapsOut is the number of laps actually run from the estimate's lap onward. Only
                // points 1 to 5 laps out are scored.
                int lapsOut = completed - point.Lap + 1;
                if (lapsOut < 1 || lapsOut > 5)
                    continue;
                // Error is positive when fewer laps were run than the low estimate and negative
                // when more were run than the high estimate. Example: with low 2 and high 3, a run
                // of 1 lap scores +1 and a run of 4 laps scores -1.
                int error = lapsOut < point.EstimateLow ? point.EstimateLow - lapsOut : lapsOut > point.Estimate ? point.Estimate - lapsOut : 0;
                scored.Add(point with { LapsOut = lapsOut, Error = error });
            }
            if (scored.Count == 0)
                continue;

            // The headline error uses only points within 3 laps of the finish.
            var near = scored.Where(p => p.LapsOut <= 3).ToList();
            var lastLap = car.Laps.Count > 0 ? car.Laps[^1] : null;
            string note = "";
            // A car that ended early through a position status, or that stopped in the pit before
            // the flag, is listed but not counted.
            if (car.PosStatus.Length > 0)
                note = car.PosStatus + ": the count ended early";
            else if (lastLap != null && lastLap.InLap && (!flagTod.HasValue || lastLap.TodEnd < flagTod.Value))
                note = "ended its session in the pit lane before the flag";

            quality.Add(new ToGoQualityRow
            {
                Car = car.Number,
                LapsCompleted = completed,
                Points = scored,
                MaxAbsErrorFrom3 = near.Count > 0 ? near.Max(p => Math.Abs(p.Error)) : null,
                Counted = note.Length == 0,
                Note = note,
            });
        }

        return new ToGoSessionView { Mode = sessionMode, FlagTod = flagTod, Final = PointsFinalised, Assumptions = assumptions, Quality = quality };
    }

    private LapStats GetStats(CompetitorState car) => ComputeLapStats(car).Stats;

    /// <summary>
    /// A value that is null, non-finite or not positive clears the override. An unchanged value
    /// returns early, so the pit cache and FeedVersion stay untouched.
    /// </summary>
    public void SetPitLength(double? metres)
    {
        double? value = metres is double m && double.IsFinite(m) && m > 0d ? m : null;
        if (value == pitLengthOverride)
            return;
        pitLengthOverride = value;
        pitCache.Clear();
        FeedVersion++;
    }

    public void SetPitSpeed(double? kmh)
    {
        double? value = kmh is double k && double.IsFinite(k) && k > 0d ? k : null;
        if (value == pitSpeedOverride)
            return;
        pitSpeedOverride = value;
        pitCache.Clear();
        FeedVersion++;
    }

    /// <summary>
    /// Same rule as the setters above, but it reports whether the measured speed changed.
    /// </summary>
    public bool SetMeasuredPitSpeed(double? kmh)
    {
        double? value = kmh is double k && double.IsFinite(k) && k > 0d ? k : null;
        if (value == measuredPitSpeed)
            return false;
        measuredPitSpeed = value;
        pitCache.Clear();
        FeedVersion++;
        return true;
    }

    /// <summary>
    /// Flattens the learned pairs into "scope|sc_ratio" and "scope|sc_share" entries. Ratios are
    /// kept only above 1 and shares only at 0 or more, and the whole lookup is replaced.
    /// </summary>
    private void StoreLearnedSc(IReadOnlyDictionary<string, (double?, double?)> learned)
    {
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (key, (ratio, share)) in learned ?? new Dictionary<string, (double?, double?)>())
        {
            if (ratio is double r && r > 1d)
                values[key + "|sc_ratio"] = r;
            if (share is double s && s >= 0d)
                values[key + "|sc_share"] = s;
        }
        learnedValues = values;
    }

    private void RecordLearningSamples(Dictionary<string, List<double>> samples)
    {
        // No samples are taken without a track code or a positive LiveUpdates.
        string track = trackInfo?.Code ?? "";
        if (track.Length == 0 || LiveUpdates <= 0d)
            return;

        var greenLaps = new List<double>();
        var scLaps = new List<double>();
        foreach (CompetitorState car in cars)
        {
            foreach (CompetitorLap lap in car.Laps)
            {
                // A safety-car lap is sampled only if it is a timed lap with no in, out or red
                // mark, lies wholly inside a safety-car period and is not already representative.
                if (IsRepresentativeLap(lap))
                    greenLaps.Add(lap.TimeValue);
                else if (lap.TimeValue > 0d && lap.Sc && !lap.InLap && !lap.OutLap && !lap.Red && IsInSafetyCarWindow(lap.TodEnd - lap.TimeValue, lap.TodEnd))
                    scLaps.Add(lap.TimeValue);
            }
        }
        // The ratio needs at least three safety-car laps and one green lap.
        if (greenLaps.Count > 0 && scLaps.Count >= 3)
            AddSample(samples, track + "|" + MemoryKey + "|sc_ratio", BuildSessionGrid(scLaps) / BuildSessionGrid(greenLaps));

        if (IsRace)
        {
            // The race ends at ProvisionalUpdates when it is positive, and at the current time of
            // day otherwise.
            double end = ProvisionalUpdates > 0d ? ProvisionalUpdates : currentTod;
            double raceSeconds = end - LiveUpdates;
            if (raceSeconds > 60d)
            {
                // An open period (no End, or End of 0 or less) runs to the race end, and negative
                // spans count as 0. Example: a period from 1000 with no End and a race end of 1600
                // adds 600 s.
                double scSeconds = safetyCarPeriods.Sum(p => Math.Max(0d, Math.Min(p.End is double e && e > 0d ? e : end, end) - p.Start));
                AddToFirst(samples, track + "|*|race_s", raceSeconds);
                AddToFirst(samples, track + "|*|sc_s", scSeconds);
            }
        }
    }

    private bool IsInSafetyCarWindow(double start, double end)
    {
        foreach (FlagSpan period in safetyCarPeriods)
        {
            // An open period has no upper bound. TodTolerance gives slack at both edges.
            double periodEnd = period.End is double e && e > 0d ? e : double.MaxValue;
            if (start >= period.Start - TodTolerance && end <= periodEnd + TodTolerance)
                return true;
        }
        return false;
    }

    private double GetScRatio() => LookupLearned("sc_ratio") ?? DefaultScRatio;

    /// <summary>
    /// An unknown share means no expected safety-car time. A known share is clamped to between 0
    /// and MaxScShare.
    /// </summary>
    private double GetScShare() => LookupLearned("sc_share") is double share ? Math.Clamp(share, 0d, MaxScShare) : 0d;

    private double? LookupLearned(string key)
    {
        string track = trackInfo?.Code ?? "";
        // Learned values are used only when the current track code matches the remembered track,
        // ignoring case.
        if (track.Length == 0 || !string.Equals(track, MemoryTrackCode, StringComparison.OrdinalIgnoreCase))
            return null;
        // The lookup tries the primary memory scope, then the other scope, then the shared "*"
        // scope.
        if (!learnedValues.TryGetValue(MemoryKey + "|" + key, out double value)
            && !learnedValues.TryGetValue(MemoryOtherKey + "|" + key, out value)
            && !learnedValues.TryGetValue("*|" + key, out value))
            return null;
        return value;
    }

    private double? EstimateRaceDuration()
    {
        double length = TrackMetres;
        if (length <= 0d)
            return null;
        double total = 0d;
        double from = 0d;
        // Walks the track from 0 m, one segment at a time, and sums the remembered time for each
        // segment. Any unknown segment gives null, and so does running past trackLoops.Count + 2
        // steps.
        for (int i = 0; i <= trackLoops.Count + 1; i++)
        {
            int next = NextSectorId(from);
            // A next id of 0 marks the final segment, which runs to the track length. A missing
            // segment start also falls back to the length.
            double to = next != 0 ? SegmentStartMetres(next).GetValueOrDefault(length) : length;
            if (EstimateFromMemory(from, to) is not double seconds)
                return null;
            total += seconds;
            if (next == 0)
                return total;
            from = to;
        }
        return null;
    }

    public IReadOnlyDictionary<string, (double?, double?)> LearnedSc()
    {
        var samples = new Dictionary<string, List<double>>(StringComparer.Ordinal);
        RecordLearningSamples(samples);
        string prefix = trackInfo?.Code + "|";
        bool sameTrack = string.Equals(trackInfo?.Code, MemoryTrackCode, StringComparison.OrdinalIgnoreCase);
        var learned = new Dictionary<string, (double?, double?)>(StringComparer.Ordinal);

        // The share is safety-car seconds divided by race seconds, and it needs both samples and a
        // positive race time.
        double? share = samples.TryGetValue(prefix + "*|race_s", out var race) && race.Count > 0 && race[0] > 0d
            && samples.TryGetValue(prefix + "*|sc_s", out var scTotals) && scTotals.Count > 0
            ? scTotals[0] / race[0]
            : null;
        if (share is double measured && sameTrack && learnedValues.TryGetValue("*|sc_share", out double previous))
            share = previous + (measured - previous) / 3d;
        share = share is double rounded ? Math.Round(rounded, 3) : null;

        foreach (var (key, ratios) in samples)
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal) || !key.EndsWith("|sc_ratio", StringComparison.Ordinal) || ratios.Count <= 0)
                continue;
            // The scope is the text between the track prefix and the suffix. Example:
            // "ABC|X|sc_ratio" with prefix "ABC|" gives "X".
            string scope = key.Substring(prefix.Length, key.Length - "|sc_ratio".Length - prefix.Length);
            double ratio = BuildSessionGrid(ratios);
            if (sameTrack && learnedValues.TryGetValue(scope + "|sc_ratio", out double stored))
                ratio = (stored + ratio) / 2d;
            learned[scope] = (Math.Round(ratio, 3), null);
        }

        if (share.HasValue)
            learned["*"] = (learned.TryGetValue("*", out var existing) ? existing.Item1 : null, share);
        return learned;
    }

    /// <summary>
    /// Priority runs from the manual override, to the measured speed, to the track's listed speed
    /// parsed with the invariant culture. The !(kmh &gt; 0) test also rejects NaN.
    /// </summary>
    private double? GetPitSpeed()
    {
        if (pitSpeedOverride.HasValue)
            return pitSpeedOverride;
        if (measuredPitSpeed.HasValue)
            return measuredPitSpeed;
        if (!double.TryParse(trackInfo?.PitSpeed, NumberStyles.Float, CultureInfo.InvariantCulture, out double kmh) || !(kmh > 0d))
            return null;
        return kmh;
    }

    public void SetKerbHopsInvalidate(bool on)
    {
        if (kerbHopsInvalid == on)
            return;
        kerbHopsInvalid = on;
        // Every lap is re-marked before its car's runs are rebuilt. The best times are rebuilt
        // last, after all cars.
        foreach (CompetitorState car in cars)
        {
            foreach (CompetitorLap lap in car.Laps)
                lap.KerbInvalidates = on;
            BuildRuns(car);
        }
        RebuildBestTimes();
        FeedVersion++;
    }

    public bool KerbHopsInvalidate => kerbHopsInvalid;

    public bool SetDetectionLoops(IEnumerable<DetectionLoop> loops)
    {
        var list = (loops ?? Array.Empty<DetectionLoop>()).ToList();
        // Null counts as an empty list. It returns false, and keeps the stored list, when the
        // loops equal the current ones element by element.
        if (list.SequenceEqual(detectionLoops))
            return false;
        detectionLoops = list;
        return true;
    }

    private void ResetTrackLimits()
    {
        allLimits = new List<TimingRow>();
        limitCounts = new Dictionary<string, int>();
        limitTotals = new Dictionary<string, int>();
    }

    /// <summary>
    /// Any kind other than Lap counts as a shortcut. This matches GetLimitLoops and LimitKindLabel.
    /// </summary>
    private static string LimitKindKey(RecordKind kind) => kind != RecordKind.Lap ? "shortcut" : "kerb_hop";

    private static string LimitKindLabel(RecordKind kind) => kind != RecordKind.Lap ? "Shortcut" : "Kerb hop";

    private IReadOnlyList<TrackLimitLoop> GetLimitLoops(RecordKind kind)
    {
        IReadOnlyList<TrackLimitLoop> loops = kind != RecordKind.Lap ? trackInfo?.ShortCuts : trackInfo?.CurbHops;
        return loops ?? Array.Empty<TrackLimitLoop>();
    }

    private DetectionLoop? FindDetectionLoop(RecordKind kind, int id) =>
        detectionLoops.Find(loop => loop.Kind == LimitKindKey(kind) && loop.Id == id);

    private string PassTypeFor(RecordKind kind, int id)
    {
        string? passType = FindDetectionLoop(kind, id)?.PassType;
        // A missing loop or an empty pass type falls back to the numeric loop code.
        return string.IsNullOrEmpty(passType) ? LoopCode(kind, id) : passType;
    }

    /// <summary>
    /// Sectors start from 64 and other kinds from 60. Example: Sector id 2 gives "66" and Lap id 2
    /// gives "62".
    /// </summary>
    internal static string LoopCode(RecordKind kind, int id) =>
        ((kind == RecordKind.Sector ? 64 : 60) + id).ToString(CultureInfo.InvariantCulture);
}

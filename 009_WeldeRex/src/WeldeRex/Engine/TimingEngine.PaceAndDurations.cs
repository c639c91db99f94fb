/*
 * Estimates how long each car will take to cover its current track section, and turns that into a
 * moving position within the section. Section times come from several sources: the car's own
 * recent times, shared per-segment history, recalled times stored per track, the lap record, and a
 * fixed fallback speed. Which sources apply depends on the pace class. UpdatePaceState and
 * ResetPaceHistory advance Epoch, so sections begun under an earlier state are discarded.
 * UpdateAnchors rebases each car's progress whenever its estimate changes. RecordHistory,
 * UpdateCorrection and RecordPassing feed completed sections back in, and ComputePaceSegment and
 * ProjectSegment read the resulting estimates.
 */
using System.Text.Json;
using TimingModel;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    /// <summary>
    /// Switches the engine to a new pace class when the flag changes, with f as the time of day of
    /// the change; a repeated state returns early, so Epoch only advances on real transitions.
    /// </summary>
    private void UpdatePaceState(string state, double f)
    {
        int kind;
        // Yellow or Red gives class 2, Green outside formation gives 1, and any other text,
        // including Green during formation, gives 0.
        if (!(state is "Yellow" or "Red"))
        {
            if (!(state == "Green") || InFormation)
            {
                kind = 0;
            }
            else
            {
                kind = 1;
            }
        }
        else
        {
            kind = 2;
        }
        if (kind == PaceState)
        {
            return;
        }
        // On the first move from 0 to green in a race, every car is marked as starting from
        // standstill, so its next section is muted in RecordHistory and leaves its PaceRatio
        // untouched.
        if (kind == 1 && PaceState == 0 && IsRace)
        {
            foreach (CompetitorState c in cars)
            {
                c.PaceOut = false;
                c.PaceStanding = true;
            }
        }
        // Called once under the old class and again after the switch; the second call rebases each
        // car's share at f, so the position stays continuous while the new estimate takes over.
        UpdateAnchors(f);
        PaceState = kind;
        PaceHeld = kind == 2;
        // Advancing Epoch makes RecordHistory drop any section a car entered before this change,
        // and StateStartTod marks which records belong to the new state.
        Epoch++;
        StateStartTod = f;
        UpdateAnchors(f);
    }

    /// <summary>Store recalled section times for a track.
    /// Returns whether they differ from what was stored.</summary>
    public bool SetPaceMemory(
        string? trackCode,
        IReadOnlyDictionary<string, IReadOnlyDictionary<double, double>> pace,
        IReadOnlyDictionary<
            string,
            (
                double? FirstSpeed,
                double? PitExitSpeed
            )
        >? sc = null
    )
    {
        // Learned safety-car figures are stored before the comparison, so they change even when
        // this call returns false.
        StoreLearnedSc(sc);
        Dictionary<string, double> snap = new(StringComparer.Ordinal);
        Dictionary<string, double[]> sd = new(StringComparer.Ordinal);
        foreach (
            KeyValuePair<
                string,
                IReadOnlyDictionary<double, double>
            > f in pace
            ?? new System.Collections.Generic.Dictionary<
                string,
                System.Collections.Generic.IReadOnlyDictionary<double, double>
            >()
        )
        {
            string id = f.Key;
            IReadOnlyDictionary<double, double> apg = f.Value;
            SortedSet<double> kv = [];
            foreach (KeyValuePair<double, double> or in apg)
            {
                double my = or.Key,
                    on = or.Value;
                // Only positive times at non-negative positions are kept. Example: pace {"A": {0:
                // 12.5, 350.2: 20}} gives keys "A|0" = 12.5 and "A|350" = 20, with breakpoints [0,
                // 350] for A.
                if (on > 0 && my >= 0)
                {
                    snap[BuildKey(id, my)] = on;
                    // Rounded like BuildKey, so two positions that round to the same metre share
                    // one entry and the later one wins; the SortedSet also drops the duplicate
                    // breakpoint.
                    kv.Add(Math.Round(my));
                }
            }
            if (kv.Count > 0)
            {
                // Ascending order matters, because EstimateFromMemory scans these cuts for the
                // first one past a section start.
                sd[id] = [.. kv];
            }
        }
        // A null track code is stored as the empty string; an unchanged code with the same number
        // of entries that all pass MatchesPaceMemory leaves memory as it is.
        var by = trackCode ?? "";
        if (by == MemoryTrackCode && snap.Count == PaceMemory.Count && snap.All(MatchesPaceMemory))
        {
            return false;
        }
        PaceMemory = snap;
        MemoryBreakpoints = sd;
        MemoryTrackCode = by;
        return true;
    }

    /// <summary>Learned section times for the current track, by key and start in metres.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<double, double>> LearnedPace()
    {
        // DetectPointsRule fills this with keys of the form track|key|metres, each holding the
        // fastest half of the green samples.
        var all = new Dictionary<string, List<double>>(StringComparer.Ordinal);
        DetectPointsRule(all);
        // With no track info the prefix is just "|", but DetectPointsRule then adds nothing, so
        // the result is empty.
        var prefix = trackInfo?.Code + "|";
        var pace = new System.Collections.Generic.Dictionary<
            string,
            System.Collections.Generic.IReadOnlyDictionary<double, double>
        >(StringComparer.Ordinal);
        foreach ((string key, var list) in all)
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal) || list.Count == 0)
            {
                continue;
            }
            // What remains after the track prefix must be exactly key|metres; anything else is
            // skipped.
            string[] parts = key[prefix.Length..].Split('|');
            if (
                parts.Length != 2
                || !double.TryParse(
                    parts[1],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double metres
                )
            )
            {
                continue;
            }
            if (
                !pace.TryGetValue(
                    parts[0],
                    out System.Collections.Generic.IReadOnlyDictionary<double, double>? m
                )
            )
            {
                pace[parts[0]] = m = new Dictionary<double, double>();
            }
            // BuildSessionGrid condenses the samples to one figure. When recalled memory exists
            // for the same track (compared ignoring case) and the same position, the two are
            // averaged, e.g. recalled 20 s and history 19 s give 19.5, then rounded to three
            // decimals.
            double hist = BuildSessionGrid(list);
            double recalled = 0;
            bool blend =
                string.Equals(
                    trackInfo?.Code,
                    MemoryTrackCode,
                    StringComparison.OrdinalIgnoreCase
                )
                && PaceMemory.TryGetValue(BuildKey(parts[0], metres), out recalled)
                && recalled > 0;
            ((Dictionary<double, double>)m)[metres] = TimingMath.RoundToDecimals(
                blend ? (recalled + hist) / 2 : hist,
                3
            );
        }
        return pace;
    }

    /// <summary>
    /// Keys a section by id and whole metres in invariant culture; Math.Round uses banker's
    /// rounding, so 100.5 becomes 100 and 101.5 becomes 102.
    /// </summary>
    private static string BuildKey(string id, double metres) =>
        id + "|" + Math.Round(metres).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Stores one completed section time. It ignores crossings flagged as other, times outside (0,
    /// 600] seconds, and cars whose anchor predates the current Epoch.
    /// </summary>
    private void RecordHistory(CompetitorState car, int seg, double seconds, double tod, bool otherCrossing)
    {
        if (otherCrossing || seconds <= 0 || seconds > 600 || car.AnchorEpoch != Epoch)
        {
            return;
        }
        int cls = ClassOf(car);
        bool own = cls == 1;
        // PaceStanding is cleared here, so a standing start mutes only the first section recorded
        // after it.
        bool muted = car.PaceOut || car.PaceStanding;
        car.PaceStanding = false;
        // A green, unmuted section moves PaceRatio 30% of the way toward seconds/nominal, clamped
        // to 0.92–1.12. Example: ratio 1.0 with 33 s against a nominal 30 s gives 0.7 + 0.3 × 1.1
        // = 1.03. The nominal time is computed before this sample joins the history.
        if (
            own
            && !muted
            && EstimateFromLaps(seg, tod, false, cls) is { } nominal
            && nominal > 0
        )
        {
            car.PaceRatio = Math.Clamp(
                0.7 * car.PaceRatio + 0.3 * seconds / nominal,
                0.92,
                1.12
            );
        }
        LapRecord s = new(tod, seconds, cls, muted);
        if (!LapHistoryByPos.TryGetValue(seg, out var list))
        {
            LapHistoryByPos[seg] = list = [];
        }
        list.Add(s);
        // The shared history per segment holds at most 40 records, and the oldest is dropped
        // first.
        if (list.Count > 40)
        {
            list.RemoveAt(0);
        }
        // Muted sections still enter the shared history, marked Out, but never become the car's
        // own reference.
        if (!muted)
        {
            car.PaceOwn[seg] = s;
            if (own)
            {
                car.PaceGreen[seg] = seconds;
            }
        }
    }

    /// <summary>
    /// Normally returns PaceState. In a race at class 0 with either provisional updates or a
    /// Checkered/Ended status, cars yet to take the flag count as green (1) and those that have
    /// taken it count as 3.
    /// </summary>
    private int ClassOf(CompetitorState kart)
    {
        bool strict =
            PaceState == 0
            && IsRace
            && (ProvisionalUpdates > 0 || RaceStatus is "Checkered" or "Ended");
        if (strict && !HasTakenCheckeredFlag(kart))
        {
            return 1;
        }
        return strict ? 3 : PaceState;
    }

    /// <summary>
    /// For the current track, adds the green, non-Out durations of each segment with a known start,
    /// keyed track|MemoryKey|metres; nothing is added when the track code is empty.
    /// </summary>
    private void DetectPointsRule(Dictionary<string, List<double>> target)
    {
        string track = trackInfo?.Code ?? "";
        if (track.Length == 0)
        {
            return;
        }
        string cat = MemoryKey;
        foreach ((int seg, var list) in LapHistoryByPos)
        {
            if (seg >= 0 && SegmentStartMetres(seg) is { } metres)
            {
                List<double> samples = [.. list.Where(x => x.Class == 1 && !x.Out).Select(x => x.Dur)];
                if (samples.Count == 0)
                {
                    continue;
                }
                foreach (string key in new[] { track + "|" + BuildKey(cat, metres) })
                {
                    if (!target.TryGetValue(key, out var all))
                    {
                        target[key] = all = [];
                    }
                    all.AddRange(samples);
                    // The merged list is sorted and only its fastest half is kept (at least one
                    // entry); if that half still exceeds 50, its 50 slowest entries remain.
                    // Example: 10 samples keep the 5 fastest; 120 samples keep 60, then the last
                    // 50 of those.
                    all.Sort();
                    int keep = Math.Max(1, all.Count / 2);
                    var trimmed = all.Take(keep).ToList();
                    if (trimmed.Count > 50)
                    {
                        trimmed = trimmed.Skip(trimmed.Count - 50).ToList();
                    }
                    target[key] = trimmed;
                }
            }
        }
    }

    /// <summary>
    /// Clears all pace history and returns to class 0; advancing Epoch stops sections begun before
    /// the reset from being recorded.
    /// </summary>
    private void ResetPaceHistory()
    {
        LapHistoryByPos = new Dictionary<int, List<LapRecord>>();
        PaceHeld = false;
        PaceState = 0;
        Epoch++;
        StateStartTod = 0;
        LastLapByPos = new Dictionary<int, LapRecord>();
    }

    /// <summary>
    /// Returns a typical duration for segment seg from the shared history via RobustEstimate, or
    /// null when the segment has no history.
    /// </summary>
    private double? EstimateFromLaps(int seg, double now, bool race, int cls)
    {
        ScanState scan = default;
        scan.now = now;
        scan.engine = this;
        scan.classIndex = cls;
        if (!LapHistoryByPos.TryGetValue(seg, out scan.list))
        {
            return null;
        }
        double? total;
        if (RobustEstimate(race, ref scan) is { } estimate)
        {
            total = estimate;
            return total;
        }
        // When the flagged scan finds nothing, an unflagged scan is used instead and lengthened by
        // 10%, so 30 s becomes 33 s.
        if (
            race
            && RobustEstimate(false, ref scan) is { } recalled
        )
        {
            total = recalled * 1.1;
            return total;
        }
        total = null;
        return total;
    }

    /// <summary>Recalled time between two points for this track and session type.</summary>
    private double? EstimateFromMemory(double metres, double end)
    {
        // Memory applies only when the track code matches MemoryTrackCode ignoring case, the track
        // length is known and end lies past metres.
        string track = trackInfo?.Code ?? "";
        double total = TrackMetres;
        if (track.Length == 0 || total <= 0 || end <= metres || !string.Equals(track, MemoryTrackCode, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // MemoryKey is tried before MemoryOtherKey, and the stored time must start at the same
        // rounded metre as the request.
        foreach (string id in new[] { MemoryKey, MemoryOtherKey })
        {
            if (PaceMemory.TryGetValue(BuildKey(id, metres), out double value))
            {
                // A stored time covers the span from its start to the next breakpoint (or the
                // track end) and is scaled to the requested span. Example: 20 s stored for 300–500
                // m, asked for 300–400 m, gives 10 s. Spans of 1 m or less return the stored time
                // unscaled.
                double next = total;
                if (MemoryBreakpoints.TryGetValue(id, out double[]? cuts))
                {
                    foreach (double cut in cuts)
                    {
                        if (cut > Math.Round(metres) + 0.5)
                        {
                            next = Math.Min(cut, total);
                            break;
                        }
                    }
                }
                double span = next - metres;
                return span > 1 ? value * (end - metres) / span : value;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the raw prediction multiplied by the car's correction factor; UpdateAnchors keeps
    /// both this value (PaceT) and the uncorrected one (PaceT0).
    /// </summary>
    private double? EstimateDuration(CompetitorState car, double now) =>
        PredictSectionTime(car, now) is { } time ? time * CorrectionFactor(car) : null;

    /// <summary>
    /// Predicts the time from the car's anchor to the next sector start, or to the track end when
    /// there is none. The sources below are tried in order, and the first that applies wins.
    /// </summary>
    private double? PredictSectionTime(CompetitorState car, double now)
    {
        double track = TrackMetres;
        if (track <= 0 || car.AnchorMetres is not { } from || from < 0 || from >= track)
        {
            return null;
        }
        int next = NextSectorId(from);
        double to = next != 0 ? SegmentStartMetres(next) ?? track : track;
        if (to <= from)
        {
            return null;
        }
        // The laps estimate passes PaceOut or PaceStanding as its flag, so muted cars may fall
        // back to the lengthened unflagged estimate.
        int seg = car.AnchorLoop;
        int cls = ClassOf(car);
        bool held = cls == 2;
        bool strict = cls == 0 && IsRace;
        double? laps = EstimateFromLaps(seg, now, car.PaceOut || car.PaceStanding, cls);
        bool hasOwn = car.PaceOwn.TryGetValue(seg, out var own);
        // A fresh own green time (ended after the state began and under 200 s ago) is used if
        // there is no typical time, or if it lies within 0.8–1.25 of typical × PaceRatio; e.g.
        // typical 30 s with ratio 1.02 accepts 24.48–38.25 s.
        if (
            cls == 1
            && hasOwn
            && own.Class == 1
            && own.TodEnd > StateStartTod
            && now - own.TodEnd < 200
            && (
                laps is not { } typical
                || (own.Dur >= 0.8 * typical * car.PaceRatio && own.Dur <= 1.25 * typical * car.PaceRatio)
            )
        )
        {
            return own.Dur;
        }
        if (laps is { } value)
        {
            // The car's ratio is applied only to green cars and, outside races, to class 0; held
            // and finished cars get the typical value unchanged.
            return cls == 1 || (cls == 0 && !IsRace) ? value * car.PaceRatio : value;
        }
        if (hasOwn && own.Class == cls && own.TodEnd > StateStartTod)
        {
            return own.Dur;
        }
        // Class 0 in a race (neither green, held nor finishing) is estimated from field-wide speed
        // statistics.
        if (strict)
        {
            return EstimateSectionTime(from, to, now);
        }
        // Finished cars are taken to be 40% slower than their usual pace.
        if (cls == 3)
        {
            return (EstimateForPosition(car, seg, from, to) ?? FallbackDuration(from, to)) * 1.4;
        }
        if (car.PaceGreen.TryGetValue(seg, out double green))
        {
            // Green times are stretched by DefaultScRatio while held, and by 3% during the first
            // 200 s after a state change.
            return held ? green * DefaultScRatio : green * (now - StateStartTod < 200 ? 1.03 : 1);
        }
        if (seg >= 0 && (cls == 1 || held) && EstimateFromMemory(from, to) is { } recalled)
        {
            // Recalled times are scaled by DefaultScRatio when held, by 1.1 for cars marked
            // PaceOut, and by 1.15 otherwise.
            return recalled * (held ? DefaultScRatio : car.PaceOut ? 1.1 : 1.15);
        }
        if (ProjectTimeAt(car, seg, from, true) is { } projected)
        {
            return held ? projected * DefaultScRatio : projected;
        }
        return FallbackDuration(from, to);
    }

    /// <summary>
    /// After a section completes, stores the ratio of its time to the uncorrected prediction
    /// PaceT0. This requires that prediction to be for the same anchor, class and Epoch, a green or
    /// held class, and seconds within (0, 600]; otherwise the correction resets to 1. Example:
    /// PaceT0 30 s and 33 s actual give 1.1 before clamping.
    /// </summary>
    private void UpdateCorrection(CompetitorState car, double seconds, double tod)
    {
        int cls = ClassOf(car);
        bool same =
            car.PaceAnchorTod == car.AnchorTod
            && car.PaceT0 > 0
            && car.PaceClass0 == cls
            && car.AnchorEpoch == Epoch;
        car.PaceCorr =
            same && cls is 1 or 2 && seconds > 0 && seconds <= 600
                ? Math.Clamp(seconds / car.PaceT0, CorrectionSettings.Min, CorrectionSettings.Max)
                : 1;
        car.PaceCorrTod = tod;
        car.PaceCorrClass = cls;
    }

    /// <summary>
    /// Applies only while the car is still anchored at the time the correction was recorded and in
    /// the same class, and only partly: 1 + Weight × (PaceCorr − 1), so 1.1 with weight 0.5 gives
    /// 1.05.
    /// </summary>
    private double CorrectionFactor(CompetitorState car)
    {
        if (
            CorrectionSettings.Proportional
            && car.PaceCorr != 1
            && car.AnchorTod == car.PaceCorrTod
            && ClassOf(car) == car.PaceCorrClass
        )
        {
            return 1 + CorrectionSettings.Weight * (car.PaceCorr - 1);
        }
        return 1;
    }

    /// <summary>
    /// Converts the fallback speed from km/h to m/s; e.g. 200 m at 72 km/h (20 m/s) takes 10 s.
    /// </summary>
    private double FallbackDuration(double from, double to) => (to - from) / (PaceFallbackKmh / 3.6);

    /// <summary>
    /// Tries the car's last green time, then memory, then projection, then the lap record.
    /// </summary>
    private double? EstimateForPosition(CompetitorState car, int seg, double from, double to)
    {
        if (car.PaceGreen.TryGetValue(seg, out double green))
        {
            return green;
        }
        if (seg >= 0 && EstimateFromMemory(from, to) is { } recalled)
        {
            return recalled;
        }
        return ProjectTimeAt(car, seg, from, true) ?? EstimateFromLapRecord(from, to);
    }

    private double? EstimateByPace(double from, double to) =>
        EstimateFromMemory(from, to) ?? EstimateFromLapRecord(from, to);

    private double? EstimateFromLapRecord(double from, double to)
    {
        double track = TrackMetres;
        if (track <= 0 || to <= from || eventInfo?.LapRecordTime is not { } record || record <= 0)
        {
            return null;
        }
        // The record is rejected if it implies an average lap speed outside 40–350 km/h, and the
        // negated test also rejects NaN. Example: 3000 m in 90 s is 120 km/h, so a 300 m section
        // gets 90 × 1.03 × 0.1 = 9.27 s.
        double kmh = track / record * 3.6;
        if (!(kmh >= 40 && kmh <= 350))
        {
            return null;
        }
        return record * 1.03 * (to - from) / track;
    }

    /// <summary>
    /// A known pace is multiplied by the field's slowdown ratio, taken as 2 when none is measured.
    /// Without a known pace, the section length is divided by the field speed; failing that, the
    /// result is double the fallback time.
    /// </summary>
    private double EstimateSectionTime(double from, double to, double now)
    {
        double? known = EstimateByPace(from, to);
        (double? ratio, double? speed) = ComputeSpeedStats(now);
        if (known is { } time)
        {
            return time * ratio.GetValueOrDefault(2);
        }
        if (speed is { } mps && mps > 0)
        {
            return (to - from) / mps;
        }
        return FallbackDuration(from, to) * 2;
    }

    /// <summary>
    /// Gathers class 0, non-Out records that ended after the state started and no later than now +
    /// TodTolerance. The first pass keeps only records ended within the last 300 s; the second
    /// pass, over all of them, runs only if the first found none.
    /// </summary>
    private (double? Ratio, double? Speed) ComputeSpeedStats(double now)
    {
        List<double> ratios = [];
        List<double> speeds = [];
        foreach (bool recent in new[] { true, false })
        {
            foreach ((int seg, var laps) in LapHistoryByPos)
            {
                if (seg < 0 || SegmentStartMetres(seg) is not { } from)
                {
                    continue;
                }
                int next = NextSectorId(from);
                double to = next != 0 ? SegmentStartMetres(next) ?? TrackMetres : TrackMetres;
                if (to <= from)
                {
                    continue;
                }
                double? nominal = EstimateByPace(from, to);
                foreach (LapRecord lap in laps)
                {
                    if (lap.Class != 0 || lap.Out || lap.TodEnd <= StateStartTod || lap.TodEnd > now + TodTolerance)
                    {
                        continue;
                    }
                    if (recent && lap.TodEnd <= now - 300)
                    {
                        continue;
                    }
                    speeds.Add((to - from) / lap.Dur);
                    if (nominal is { } expected && expected > 0)
                    {
                        ratios.Add(lap.Dur / expected);
                    }
                }
            }
            if (speeds.Count > 0)
            {
                break;
            }
        }
        // The ratio of actual to expected times is clamped to 1.2–4; both figures are condensed
        // with BuildSessionGrid.
        double? ratio = ratios.Count > 0 ? Math.Clamp(BuildSessionGrid(ratios), 1.2, 4) : null;
        double? speed = speeds.Count > 0 ? BuildSessionGrid(speeds) : null;
        return (ratio, speed);
    }

    /// <summary>
    /// Returns (position, from, to, duration, speed in m/s) for the car within its current section,
    /// or null when it has no valid anchor or section.
    /// </summary>
    private (double, double, double, double, double)? ComputePaceSegment(CompetitorState car, double now)
    {
        double track = TrackMetres;
        if (
            track <= 0
            || car.AnchorTod is not { } anchorTod
            || car.AnchorMetres is not { } from
            || from < 0
            || from >= track
        )
        {
            return null;
        }
        int next = NextSectorId(from);
        double to = next != 0 ? SegmentStartMetres(next) ?? track : track;
        if (to <= from)
        {
            return null;
        }
        // While UpdateAnchors holds a timing for this same anchor, the blended share is used, so
        // the position stays continuous across re-estimates.
        if (car.PaceT > 0 && car.PaceAnchorTod == anchorTod)
        {
            (double share, double rate) = ComputeBlend(car, now);
            return (from + (to - from) * share, from, to, car.PaceT, (to - from) * rate);
        }
        double elapsed = now - anchorTod;
        if (EstimateDuration(car, now) is not { } duration || duration <= 0)
        {
            // Without a usable duration, the car is held at the section start with zero duration
            // and zero speed.
            return (from, from, to, 0, 0);
        }
        double fraction = elapsed <= 0 ? 0 : elapsed / duration;
        return (
            from + (to - from) * CurveShape(fraction),
            from,
            to,
            duration,
            (to - from) * CurveDerivative(fraction) / duration
        );
    }

    /// <summary>
    /// Applies the curve to the linear share and scales the rate by the curve's slope, so the
    /// returned speed matches the displayed movement.
    /// </summary>
    private static (double Share, double Rate) ComputeBlend(CompetitorState car, double now)
    {
        double share = ComputeBaseShare(car, now, out double rate);
        return (CurveShape(share), rate * CurveDerivative(share));
    }

    /// <summary>
    /// Continues linearly from the base share saved at PaceBaseTod. The rate covers the remaining
    /// share in the time PaceT leaves after PaceBaseTod, so the car reaches the end when the latest
    /// estimate says; at share 1, or with 0.05 s or less left, 1/PaceT is used. Example: PaceT 20,
    /// anchor 100, base 0.5 at 110 gives rate 0.05 and share 0.7 at 114.
    /// </summary>
    private static double ComputeBaseShare(CompetitorState car, double now, out double rate)
    {
        double anchor = car.PaceAnchorTod;
        double baseShare = car.PaceBaseShare;
        double left = car.PaceT - (car.PaceBaseTod - anchor);
        rate = baseShare < 1 && left > 0.05 ? (1 - baseShare) / left : 1 / car.PaceT;
        return baseShare + rate * Math.Max(0, now - car.PaceBaseTod);
    }

    /// <summary>
    /// Linear up to 0.9, then an exponential approach to 0.98 that never reaches it, so a late car
    /// stops short of the next sector start. The tail equals 0.98 − 0.9 as computed in doubles,
    /// which keeps both value and slope continuous at 0.9.
    /// </summary>
    private static double CurveShape(double x)
    {
        if (x <= 0.9)
        {
            return Math.Max(0, x);
        }
        double tail = 0.07999999999999996;
        return 0.98 - tail * Math.Exp(-(x - 0.9) / tail);
    }

    /// <summary>
    /// Slope of CurveShape: 1 on the linear part, decaying exponentially beyond 0.9.
    /// </summary>
    private static double CurveDerivative(double x) =>
        x <= 0.9 ? 1 : Math.Exp(-(x - 0.9) / 0.07999999999999996);

    /// <summary>
    /// Keeps each car's section timing in step with the latest estimate; cars without an anchor,
    /// out of session, or with a pit stop open get PaceT 0.
    /// </summary>
    private void UpdateAnchors(double now)
    {
        foreach (CompetitorState car in cars)
        {
            if (car.AnchorTod is not { } tod || (!car.InSession || car.PitOpen is not null))
            {
                car.PaceT = 0;
                continue;
            }
            double when = Math.Max(now, tod);
            double? segment = EstimateDuration(car, when);
            // A new anchor starts a fresh timing at share 0; PaceT0 strips the correction factor,
            // so UpdateCorrection compares the actual time against the raw prediction.
            if (car.PaceAnchorTod != tod || car.PaceT <= 0)
            {
                car.PaceAnchorTod = tod;
                car.PaceBaseTod = tod;
                car.PaceBaseShare = 0;
                car.PaceT = segment is > 0 ? segment.Value : 0;
                car.PaceT0 = car.PaceT > 0 ? car.PaceT / CorrectionFactor(car) : 0;
                car.PaceClass0 = ClassOf(car);
                car.PaceNoBlock = false;
                continue;
            }
            // PaceNoBlock is set once the elapsed time exceeds 1.5 × PaceT, e.g. 31 s into a 20 s
            // section.
            if (Math.Max(when, currentTod) - tod > 1.5 * car.PaceT)
            {
                car.PaceNoBlock = true;
            }
            // When the estimate changes, the share reached under the old PaceT becomes the new
            // base. It is taken at the latest of when, currentTod and the previous base time, so
            // the base never moves backwards.
            if (
                !(
                    segment is not > 0
                    || Math.Abs(segment.Value - car.PaceT) < 0.000001
                )
            )
            {
                double clock = Math.Max(Math.Max(when, currentTod), car.PaceBaseTod);
                car.PaceBaseShare = ComputeBaseShare(car, clock, out _);
                car.PaceBaseTod = clock;
                car.PaceT = segment.Value;
            }
        }
    }

    /// <summary>
    /// Times the gap between two consecutive passings of the same runner on the same track and
    /// stores it under the earlier slot, tagged with the current PaceState.
    /// </summary>
    private void RecordPassing(Runner? previous, Runner car)
    {
        // Both positions must map to slots, and the later one must be the sector that follows the
        // earlier one's start.
        if (
            previous is not { } before
            || before.Track != car.Track
            || MapToSlot(before.Pos) is not int seg
            || MapToSlot(car.Pos) is not int seg2
            || SegmentStartMetres(seg) is not { } metres
            || NextSectorId(metres) != seg2
        )
        {
            return;
        }
        double ds = car.Tod - before.Tod;
        // Only gaps within (0, 600] s whose first passing came after the current state began are
        // kept, and each slot holds just its latest gap.
        if (ds > 0 && ds <= 600 && before.Tod > StateStartTod)
        {
            LastLapByPos[seg] = new LapRecord(car.Tod, ds, PaceState, false);
        }
    }

    /// <summary>
    /// Sector 0 maps to slot 0, sectors 1–3 and negatives map to no slot, and higher sectors shift
    /// down by three, e.g. 4 → 1 and 7 → 4.
    /// </summary>
    private static int? MapToSlot(int sector) =>
        sector == 0 ? 0
        : sector < 4 ? null
        : sector - 3;

    /// <summary>
    /// Projects the focus car through its current section, returning (position, from, to, duration,
    /// time of its last passing), or null when there is no relevant focus car or valid section.
    /// </summary>
    private (double, double, double, double, double)? ProjectSegment(double now)
    {
        if (
            FocusCar is not { } focus
            || focus.Track != (trackInfo?.Code ?? "")
            || !IsSafetyCarRelevant(focus)
        )
        {
            return null;
        }
        double track = TrackMetres;
        // Position 3 starts at the pit exit when that lies on the track; it maps to no slot, so
        // its duration comes from RefSpeed or the fallback speed.
        double? start = focus.Pos switch
        {
            0 => 0,
            3 => PitExitMetres is int exit && exit >= 0 && exit < track ? exit : null,
            >= 4 => SegmentStartMetres(focus.Pos - 3),
            _ => null
        };
        if (track <= 0 || start is not { } from || from < 0 || from >= track)
        {
            return null;
        }
        int next = NextSectorId(from);
        double to = next != 0 ? SegmentStartMetres(next) ?? track : track;
        if (to <= from)
        {
            return null;
        }
        bool held = PaceState == 2;
        int? slot = MapToSlot(focus.Pos);
        double? duration;
        // While held, the last passing time is used only if it was recorded under the same class
        // within 400 s; otherwise it is used as is.
        if (
            slot is int lastSlot
            && LastLapByPos.TryGetValue(lastSlot, out var last)
            && (!held || (last.Class == PaceState && now - last.TodEnd < 400))
        )
        {
            duration = last.Dur;
        }
        else if (slot is int lapSlot && EstimateFromLaps(lapSlot, now, false, PaceState) is { } typical)
        {
            duration = typical;
        }
        else if (held && slot.HasValue && EstimateFromMemory(from, to) is { } recalled)
        {
            duration = recalled * DefaultScRatio;
        }
        else if (RefSpeed > 0)
        {
            // RefSpeed is used here as a whole-lap time, scaled by the section's share of the lap
            // and by 1.4.
            duration = RefSpeed * 1.4 * (to - from) / track;
        }
        else
        {
            // The fallback speed is reduced by DefaultScRatio before converting to m/s.
            duration = (to - from) / (PaceFallbackKmh / DefaultScRatio / 3.6);
        }
        double elapsed = now - focus.Tod;
        if (duration is not { } dur || dur <= 0)
        {
            return (from, from, to, 0, focus.Tod);
        }
        // Unlike ComputePaceSegment, progress here is linear and simply capped at 98% of the
        // section.
        double fraction = elapsed <= 0 ? 0 : Math.Min(elapsed / dur, 0.98);
        return (from + (to - from) * fraction, from, to, dur, focus.Tod);
    }
}

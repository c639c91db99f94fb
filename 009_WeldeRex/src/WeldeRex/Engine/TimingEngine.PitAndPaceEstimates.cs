/*
 * Computes each car's "to go" view and the pace, pit-lane, out-lap and margin inputs behind it.
 * Refresh rebuilds the engine snapshot and calls BuildSessionGrid. That call derives the session
 * clock basis in GetTimeBasis, builds a leader context and rebuilds each car's view, and
 * FeedVersion advances only when a view changed. GetPaceEstimate, GetCachedLapStats and
 * GetFieldEstimate each cache a result together with a key built from counters, and recompute
 * whenever a freshly built key differs. Once timing is complete, the current views are frozen one
 * time into assumptionsByCar, and NormalizeCars appends a history point whenever a car's lap
 * number changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeldeRex.Engine;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using TimingModel;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    /// <summary>
    /// Entfernt Boxen-Overrides, deren Fahrer die Box nach dem Setzen (plus Toleranz) verlassen hat.
    /// Returns whether an Override entfernt wurde.
    /// </summary>
    bool ClearPassedPitOverrides()
    {
        // Exits early so the usual case with no overrides allocates nothing and reports no change.
        if (toGoOverrideValues.Count == 0)
            return false;
        // Removals are gathered first because removing from toGoOverrideValues while enumerating
        // it would throw.
        List<string>? stale = null;
        foreach (var (num, setTod) in toGoOverrideValues)
        {
            // An override goes stale only when the car's recorded pit exit is later than its set
            // time plus TodTolerance; e.g. set at 1000 with a tolerance of 2, an exit at 1001.5
            // keeps it and an exit at 1003 clears it. Cars that are not found, or have no exit,
            // keep it.
            if (carsByNumber.TryGetValue(num, out CompetitorState? st) && st.LastPitExitTod is { } exitTod
                                                    && exitTod > setTod + TodTolerance)
                (stale ??= []).Add(num);
        }
        if (stale == null)
            return false;

        foreach (string num in stale)
        {
            toGoOverrideValues.Remove(num);
            // Only the pit-lane part is cleared; the other override fields in the view stay as
            // they were.
            var ovr = ToGoOverridesOf(num) with { PitLaneS = null };
            // If clearing PitLaneS leaves a view equal to a default one, the entry is dropped
            // entirely instead of being kept as an empty override.
            if (ovr == new ToGoOverridesView())
                toGoOverrideViews.Remove(num);
            else
                toGoOverrideViews[num] = ovr;
        }
        return true;
    }

    /// <summary>
    /// Rest des Boxenfensters: bei Override ab Setzzeitpunkt heruntergezaehlt, sonst ab
    /// Einfahrt bzw. (skaliert) ab Hauptabschnitt; ohne Daten der Basiswert.
    /// </summary>
    double? EstimatePitLeft(CompetitorState s, EstimateInputs b, double t)
    {
        // The override branch counts down from the moment it was set; e.g. 30 s set at 100 gives
        // 18 at t = 112, floored at 0.
        if (b.PitSource == "override")
        {
            // Without both a set time and a value, the base PitLeft passes through unchanged and
            // may be null.
            if (b.PitSetTod is not { } setTod || b.PitLeft is not { } pitLeft)
                return b.PitLeft;
            // The inner Max stops a t earlier than setTod from raising the remaining time above
            // pitLeft.
            return Math.Max(0, pitLeft - Math.Max(0, t - setTod));
        }
        // The measured branch needs both a pit-lane time and an open pit window on the car;
        // otherwise the base value is returned.
        if (b.Pit is not { } pit || s.PitOpen is not { } po)
            return b.PitLeft;
        // An entry timestamp takes priority: remaining = lane time minus the time since entry;
        // e.g. pit 40, entry 200 and t 215 give 25.
        if (po.Entry is { } entryT && entryT > 0)
            return Math.Max(0, pit - Math.Max(0, t - entryT));
        // When only the main-section time is known, the lane time is first scaled by
        // GetPitLaneFraction; e.g. pit 40, fraction 0.6, main 210 and t 215 give 19.
        if (po.Main is { } mainT && mainT > 0)
            return Math.Max(0, pit * GetPitLaneFraction() - Math.Max(0, t - mainT));
        return b.PitLeft;
    }

    /// <summary>
    /// Anteil Hauptabschnitt/Einfahrt der Boxengasse; ohne Streckenlaenge oder Boxen-Metres 0,5.
    /// </summary>
    double GetPitLaneFraction()
    {
        double len = TrackMetres;
        // All three pit markers and a positive track length are required; otherwise the fallback
        // of 0.5 applies.
        if (len > 0 && PitEntryMetres is { } g && PitMainMetres is { } h && PitExitMetres is { } i)
        {
            // Both Phase calls use the exit marker as the second argument, so the ratio is the
            // main-to-exit span over the entry-to-exit span, clamped into [0,1].
            double tEntry = Phase(g, i, len);
            // Guards the division; an entry span of zero or less falls back to 0.5.
            if (tEntry > 0)
                return Math.Clamp(Phase(h, i, len) / tEntry, 0, 1);
        }
        return 0.5;
    }

    void Refresh()
    {
        // refreshCount is part of the GetPaceEstimate cache key, so each refresh invalidates the
        // cached per-car estimates.
        refreshCount++;
        engineSnapshot = BuildEngineSnapshot();
        if (BuildSessionGrid())
            FeedVersion++;
    }

    double? GetToGoEstimate() =>
        GetTimeBasis().RemainingAt(currentTod);

    Countdown GetTimeBasis()
    {
        // A Time clock with a known clock TOD is driven by its own count; every other session
        // falls through to the scheduled duration.
        if (clock.Type == "Time" && clockTod > 0)
        {
            bool wasActive = clock.Status is "Green" or "Yellow";
            // The session counts as ended on a Checkered or Ended status, or when it was running
            // and the count has reached zero.
            bool ended = clock.Status is "Checkered" or "Ended" || (wasActive && clock.Count <= 0);
            // While the clock runs with time left, startSeconds is refreshed to the TOD at which
            // the count reaches zero; e.g. clockTod 3600 with Count 900 gives 4500. The ended
            // branch reuses that stored value.
            if (wasActive && clock.Count > 0)
                startSeconds = clockTod + clock.Count;
            if (ended)
            {
                // If no finish TOD was ever recorded, the ended countdown carries 0 in its second
                // argument instead of a TOD.
                if (startSeconds is not { } releaseTime)
                    return new Countdown(null, 0, false);
                return new Countdown(releaseTime, null, true);
            }

            // A clock that is not Green or Yellow passes its frozen count rather than a target
            // TOD.
            if (!wasActive)
                return new Countdown(null, clock.Count, false);

            return new Countdown(clockTod + clock.Count, null, false);
        }

        // The fallback treats LiveUpdates as the start TOD and adds the scheduled session seconds;
        // without either there is no countdown.
        int seconds = eventInfo?.Seconds ?? 0;
        if (LiveUpdates <= 0 || seconds <= 0)
            return Countdown.Empty;

        double paused = 0;
        double now = currentTod;
        // Red-flag time pushes the finish later: each span counts from its start up to its end, or
        // up to now, whichever comes first.
        foreach (FlagSpan red in redFlagPeriods)
        {
            // An End that is null or not positive marks a span still running, so that span counts
            // up to now.
            double end = red.End is { } e && e > 0 ? e : now;
            paused += Math.Max(0, Math.Min(end, now) - red.Start);
        }
        // Only the last span is checked for being open; e.g. start 1000, 3600 s and a closed 300 s
        // red flag give a finish TOD of 4900.
        bool redOpen = redFlagPeriods.Count > 0 && redFlagPeriods[redFlagPeriods.Count - 1].End is null or 0;
        if (!redOpen)
        {
            startSeconds = LiveUpdates + seconds + paused;
            return new Countdown(LiveUpdates + seconds + paused, null, false);
        }
        // While a red flag is open, paused grows together with now, so this remaining value stays
        // frozen until the flag ends.
        return new Countdown(null, LiveUpdates + seconds + paused - now, false);
    }

    /// <summary>
    /// ToGo pro Fahrer. Mit <paramref name="only"/> werden nur diese Fahrer neu berechnet,
    /// der Rest behaelt seinen Wert. Returns whether sich eine Sicht geaendert hat.
    /// </summary>
    bool BuildSessionGrid(List<CompetitorState>? only = null)
    {
        // timedPitStops is recounted over all cars on every call, partial rebuilds included, and
        // feeds the field and pace cache keys.
        timedPitStops = 0;
        foreach (CompetitorState s in cars)
            timedPitStops += CountTimedPitStops(s);
        Dictionary<CompetitorState, ToGoView> prev = toGoViews;
        // Views exist only while the engine is active and live updates have started; otherwise
        // every car's view is removed.
        bool mode = isActive && LiveUpdates > 0;
        // Only a full rebuild recomputes the mode, clock basis and leader context; a partial
        // rebuild reuses the current leader.
        if (only == null)
        {
            string newMode = GetTimingMode();
            Countdown clk = GetTimeBasis();
            double? start = clk.RemainingAt(currentTod);
            if (mode && newMode.Length > 0)
            {
                // Stores the lap, correction and caution counters into counterStamp, which is part
                // of the pace cache key.
                SnapshotCounters();
                ClockState ctx = BuildToGoContext(newMode, start) with { Clock = clk };
                leader = ctx;
            }
            else
                leader = ClockState.Empty;
            // An empty mode leaves the previous sessionMode in place.
            sessionMode = newMode.Length > 0 ? newMode : sessionMode;
            // The previous views are what gets frozen, and only if the remaining time shows timing
            // is complete.
            CaptureEstimateSnapshot(start, prev);
        }

        // A partial rebuild copies prev so untouched cars keep their views; a full rebuild starts
        // empty.
        var next = only == null ? new Dictionary<CompetitorState, ToGoView>() : new Dictionary<CompetitorState, ToGoView>(prev);
        bool changed = false;
        foreach (CompetitorState s in only ?? cars)
        {
            ToGoView? v=mode && leader.Mode.Length > 0 ? BuildToGoView(s, leader) : null;
            if (v == null)
                changed |= next.Remove(s) || (only == null && prev.ContainsKey(s));
            else
            {
                // A new car, or a view not equal under ToGoView's != operator, marks a change.
                changed |= !prev.TryGetValue(s, out ToGoView? pv) || pv != v;
                next[s] = v;
            }
        }

        if (only == null)
            changed |= prev.Keys.Any(c => !next.ContainsKey(c));

        toGoViews = next;
        NormalizeCars(only ?? cars);
        return changed;
    }

    /// <summary>
    /// The checks run in order, so non-race sessions are "timed" and a positive lap count beats any
    /// time limit.
    /// </summary>
    string GetTimingMode()   // first matching mode is used
    {
        if (eventInfo == null) return "";

        if (IsRace == false) return "timed";

        if (eventInfo.Laps > 0) return "laps";

        // With no scheduled duration and no Time clock, no mode applies.
        if((eventInfo.Seconds ?? 0) <= 0 && clock.Type != "Time") return "";

        return "time_certain";
    }

    bool ScActive => RaceStatus == "Yellow" && flagSubStatus == "SafetyCar";

    /// <summary>
    /// Joins the trimmed date and code with a pipe; null parts become empty, so two nulls give "|".
    /// </summary>
    public static string PlusOneKey(string? scheduledDate, string? eventCode) =>
        $"{(scheduledDate ?? "").Trim()}|{(eventCode ?? "").Trim()}";

    public void SetPlusOneLaps(IReadOnlyDictionary<string, bool> bySession)
    {
        // The copy uses ordinal comparison whatever comparer the input has; a null input yields an
        // empty map.
        Dictionary<string, bool> next = new(bySession ?? new Dictionary<string, bool>(), System.StringComparer.Ordinal);
        // An identical map is a no-op, so no rebuild and no FeedVersion bump happen.
        if (next.Count == flagStates.Count && next.All(kv => flagStates.TryGetValue(kv.Key, out bool old) && old == kv.Value))   // Same value
            return;
        // A new instance also invalidates plusOneCache, which compares flagStates by reference.
        flagStates = next;   // new value
        if (isActive && BuildSessionGrid())
            FeedVersion++;
    }

    /// <summary>
    /// Einmal je Event/Regeln/Vorgaben aufgeloest und im Tupel gecacht.
    /// </summary>
    bool ResolvePlusOneLaps()
    {
        if (eventInfo == null)
            return true;
        // The cache is keyed by reference on the event, the category rules and the flag map.
        // Replacing any of them forces a new resolution, but changing their contents does not.
        if (!ReferenceEquals(plusOneCache.Item1, eventInfo) || !ReferenceEquals(plusOneCache.Item2, categoryRules) || !ReferenceEquals(plusOneCache.Item3, flagStates))
        {
            bool resolved;
            // A per-session flag for this date and code wins; otherwise the category rule decides,
            // and the result is true when no category or answer exists.
            if (!flagStates.TryGetValue(PlusOneKey(eventInfo.ScheduledDate, eventInfo.Code), out bool sv))
                resolved = FindCategory()?.Rule.PlusOneLapFor(eventInfo.ReportCode, eventInfo.Code, eventInfo.Description1, eventInfo.ScheduledDate) ?? true;
            else
                resolved = sv;
            plusOneCache = (eventInfo, categoryRules, flagStates, resolved);
        }
        return plusOneCache.Item4;
    }

    /// <summary>
    /// Timing is complete on checkered, once provisional updates exist, or in timed sessions when
    /// the leader's remaining time is known and at or below zero.
    /// </summary>
    bool IsTimingComplete(double? leaderStart) => RaceStatus == "Checkered" || ProvisionalUpdates > 0 || (sessionMode == "timed" && (leaderStart != null && leaderStart <= 0));

    void CaptureEstimateSnapshot(double? at, Dictionary<CompetitorState, ToGoView> views)
    {
        // The freeze happens at most once; after assumptionsByCar is set it is never overwritten.
        if (assumptionsByCar != null || !IsTimingComplete(at))   // once frozen → do not freeze again
            return;
        flagTod = sessionMode == "timed" ? (startSeconds ?? currentTod) : currentTod;
        // Each car's view is stored together with its lap number at the moment of the freeze.
        assumptionsByCar = views.ToDictionary(kv => kv.Key, kv => (kv.Value, kv.Key.LastLapNo));
    }

    void NormalizeCars(IEnumerable<CompetitorState> cars)
    {
        foreach (CompetitorState s in cars)
        {
            if (toGoViews.TryGetValue(s, out ToGoView? v))
            {
                int ln = s.LastLapNo;
                // On a car's first sighting only its lap number is recorded, so no point is added
                // without an earlier lap to compare against.
                bool fresh=!toGoCounts.TryGetValue(s, out int prev);
                if (fresh || prev != ln)   // new lap completed → record sample
                {
                    toGoCounts[s] = ln;
                    // No sample is taken in red_flag mode, yet the counter still advances, so that
                    // lap is never sampled later.
                    if (!fresh && v.Mode != "red_flag")
                    {
                        if (!estimatesByCompetitor.TryGetValue(s, out List<ToGoEstimatePoint>? hist))
                            estimatesByCompetitor[s] = hist = [];
                        // Points are labelled with the next lap (ln + 1); Estimate holds the upper
                        // lap count and EstimateLow the lower one.
                        hist.Add(new ToGoEstimatePoint
                        {
                            Lap = ln + 1,
                            Tod = currentTod,
                            Estimate = v.LapsToCompleteMax,
                            EstimateLow = v.LapsToComplete,
                            InDoubt = v.InDoubt,
                            MarginS = v.MarginS,
                            LapS = v.LapS,
                            TLineS = v.TLineS
                        });
                    }
                }
            }
        }
    }

    void SnapshotCounters()
    {
        counterStamp = (lapCount, correctionCount, cautionStamp);
    }

    static int CountTimedPitStops(CompetitorState s)
    {
        int free = 0;
        foreach (PitWindow ev in s.PitEvents)
            if (ev.LaneTime is double t && t > 0)
                free++;
        return free;
    }

    CarLaps GetCachedLapStats(CompetitorState s)
    {
        // Any change in lap, pit or timed-stop counts, or in the global correction and caution
        // stamps, recomputes the stats.
        var key = new CarLapsKey(s.Laps.Count, correctionCount, cautionStamp, s.PitEvents.Count, CountTimedPitStops(s));
        if (lapStatsCache.TryGetValue(s, out (CarLapsKey Inputs, CarLaps Value) hit) && hit.Inputs == key)
            return hit.Value;
        var labels = ComputeLapStats(s);
        lapStatsCache[s] = (key, labels);
        return labels;
    }

    CarLaps ComputeLapStats(CompetitorState s)
    {
        List<double> dLap = [];
        foreach (CompetitorLap c in s.Laps)
            if (IsRepresentativeLap(c))
                dLap.Add(c.TimeValue);

        List<double> escape = CollectPitLossSamples(s);

        // Keeps the last positive lane time in event order.
        double? freshPark = null;   // last timed pit lane
        foreach (PitWindow ev in s.PitEvents)
        {
            if (ev.LaneTime is double e && e > 0)
                freshPark = e;
        }
        List<double> n3 = dLap.Skip(Math.Max(0, dLap.Count - 3)).ToList();
        List<double> n5 = dLap.Skip(Math.Max(0, dLap.Count - 5)).ToList();
        double? cleanMin = dLap.Count > 0 ? dLap.Min() : null;
        // cleanOk keeps laps within 7% of the best one; e.g. a best of 90 s admits laps up to 96.3
        // s.
        List<double> cleanOk = cleanMin is { } b ? dLap.Where(t => t <= b * 1.07).ToList() : [];   // Buffer ×1.07
        List<double> okLast3 = cleanOk.Skip(Math.Max(0, cleanOk.Count - 3)).ToList();
        // Both three-lap values need a full set of three laps; the deviation needs at least two of
        // the last five.
        var stats = new LapStats(
            n3.Count < 3 ? null : BuildSessionGrid(n3),
            cleanMin,
            n5.Count < 2 ? null : CalculateStdDev(n5),
            dLap.Count,
            escape.Count > 0 ? escape[escape.Count - 1] : null,
            freshPark,
            okLast3.Count < 3 ? null : BuildSessionGrid(okLast3));
        return new CarLaps(dLap, escape, stats);
    }

    static List<double> CollectPitLossSamples(CompetitorState s)
    {
        List<double> res = [];
        // pj only moves forward, so each lap is scanned once across all pit events, which are
        // taken in their stored order.
        int pj = 0;
        foreach (PitWindow ev in s.PitEvents)
        {
            if (ev.Exit is not { } tOut || tOut <= 0)
                continue;   // no time → no exit lap
            // Skips laps that end at or before the exit plus TodTolerance; the first later lap is
            // the exit lap.
            while (pj < s.Laps.Count && s.Laps[pj].TodEnd<= tOut + TodTolerance)
                pj++;
            // Once the laps run out, no later pit event can have an exit lap either.
            if (pj >= s.Laps.Count)
                break;
            CompetitorLap o = s.Laps[pj];
            double x = o.TodEnd - tOut;
            // A sample is the time from exit to lap end, rounded to 4 places, and only clean exit
            // laps count: positive, no in-lap, safety car or red flag, and no missed gaps.
            if (x > 0 && !o.InLap && !o.Sc && !o.Red && o.GapMissed == 0)
                res.Add(RoundTo(x, 4));
        }
        return res;
    }

    /// <summary>
    /// (end-of-lap TOD, Zeit ab Boxenausfahrt) sauberer Ausfahrtrunden.
    /// </summary>
    static List<(double Tod, double T)> CollectTimedPitSamples(CompetitorState s)
    {
        // Uses the same scan as CollectPitLossSamples, but each sample also carries the lap-end
        // TOD so the field estimate can pick the most recent ones.
        List<(double Tod, double T)> res = [];
        int pj = 0;
        foreach (PitWindow ev in s.PitEvents)
        {
            if (ev.Exit is not { } tOut || tOut <= 0)
                continue;   // no Zeit → keine Ausfahrtrunde
            while (pj < s.Laps.Count && s.Laps[pj].TodEnd<= tOut + TodTolerance)
                pj++;
            if (pj >= s.Laps.Count)
                break;
            CompetitorLap o = s.Laps[pj];
            double x = o.TodEnd - tOut;
            if (x > 0 && !o.InLap && !o.Sc && !o.Red && o.GapMissed == 0)
                res.Add((o.TodEnd, RoundTo(x, 4)));
        }
        return res;
    }

    double? GetFieldEstimate(string kind)
    {
        var key = new FieldKey(lapCount, correctionCount, cautionStamp, timedPitStops, safetyCarPeriods.Count, ScActive);
        if (fieldEstimateCache.TryGetValue(kind, out (FieldKey Inputs, double? Value) hit) && hit.Inputs == key)
            return hit.Value;
        List<double> flying = [];
        List<(double Tod, double T)> exitOut = [];
        // legStart is the start of the last safety-car period only while one is active; otherwise
        // it is MaxValue and the default branch collects nothing.
        double legStart = !ScActive || safetyCarPeriods.Count <= 0 ? double.MaxValue : safetyCarPeriods[safetyCarPeriods.Count - 1].Start;
        foreach (CompetitorState cs in cars)
        {
            switch (kind)
            {
                case "lap":
                    flying.AddRange(GetCachedLapStats(cs).Flying);
                    break;
                case "out":
                    flying.AddRange(GetCachedLapStats(cs).ExitOuts);
                    break;
                case "out3":
                    exitOut.AddRange(CollectTimedPitSamples(cs));
                    break;
                default:
                    for (int _i = cs.Laps.Count - 1; _i >= 0 && cs.Laps[_i].TodEnd >= legStart; _i--)
                    {
                        CompetitorLap a = cs.Laps[_i];
                        // Only safety-car laps with a positive time that started within tolerance
                        // of the period start are used.
                        if (a.TimeValue > 0 && a.Sc && a.TodStart >= legStart - TodTolerance)
                            flying.Add(a.TimeValue);
                    }
                    break;
            }
        }

        if (kind == "out3")   // the six most recent exit laps, outliers above ×1.07 of the fastest dropped
        {
            // E.g. exits of 60, 61 and 70 give a cutoff of 64.2, so 70 is dropped.
            var src = exitOut.OrderByDescending(x => x.Tod).Take(6).Select(x => x.T).ToList();
            double fastest = src.Count > 0 ? src.Min() : 0;
            flying = [.. src.Where(t => t <= fastest * 1.07)];
        }
        // Empty sample sets are cached as null too, so repeated calls stay cheap until the key
        // changes.
        double? result = flying.Count > 0 ? BuildSessionGrid(flying) : null;
        fieldEstimateCache[kind] = (key, result);
        return result;
    }

    bool IsRepresentativeLap(CompetitorLap s)
    {
        return IsCleanLap(s) && !(IsRace && s.Lap == 1);   // start lap no flying baseline
    }

    static double CalculateStdDev(List<double> values)
    {
        double mean = values.Average();
        double sum = 0;
        foreach (double v in values)
            sum += (v - mean) * (v - mean);
        // Divides by the count, not the count minus one; e.g. 90 and 92 give 1.
        return Math.Sqrt(sum / values.Count);
    }

    EstimateInputs GetPaceEstimate(CompetitorState s)
    {
        // refreshCount is in the key, so cache hits only happen within the same refresh.
        var key = new CachedPitState(counterStamp, refreshCount, ScActive, safetyCarPeriods.Count, s.PaceFactor, s.Laps.Count, LiveUpdates, trackInfo, timedPitStops, s.PitEvents.Count);
        if (pitCache.TryGetValue(s, out (CachedPitState Inputs, EstimateInputs Value) hit) && hit.Inputs == key)
            return hit.Value;
        EstimateInputs result = ComputeEstimate(s);
        pitCache[s] = (key, result);
        return result;
    }

    EstimateInputs ComputeEstimate(CompetitorState s)
    {
        LapStats L = GetCachedLapStats(s).Stats;
        ToGoOverridesView ovr = ToGoOverridesOf(s.Number);
        bool sc = ScActive;
        double? pace;
        string paceSrc;
        bool paceSynth = false;
        // Outside races with flying laps, the trimmed value wins, then the best lap; races try the
        // three-lap value first, then best, field, and finally EstimateRaceDuration, the last two
        // marked synthetic.
        if (!IsRace && L.Flying > 0)
        {
            if (L.Trimmed is { } trim)
            {
                pace = trim;
                paceSrc = "median_trimmed";
            }
            else
            {
                pace = L.Best;
                paceSrc = "best";
            }
        }
        else if (L.Median3 is { } m)
        {
            pace = m;
            paceSrc = "median3";
        }
        else if (L.Best is { } bb)
        {
            pace = bb;
            paceSrc = "best";
        }
        else if (GetFieldEstimate("lap") is { } f)
        {
            paceSynth = true;
            paceSrc = "field_median";
            pace = f;
        }
        else
        {
            paceSynth = true;
            paceSrc = "track_memory";
            pace = EstimateRaceDuration();
        }

        double ratio = GetScRatio();
        double? paceSc = null;
        // Under a safety car, the car's own last clean lap is preferred, then the field's SC laps,
        // then the green pace times GetScRatio.
        if (sc && pace is { } p)
        {
            if (FindLastCleanLapTime(s) is { } scp)
            {
                paceSynth = false;
                paceSrc = "sc_pace";
                pace = scp;
            }
            else if (GetFieldEstimate("sc") is { } fs)
            {
                paceSynth = true;
                paceSrc = "sc_pace";
                pace = fs;
            }
            else
            {
                paceSynth = true;
                paceSrc = "sc_ratio";
                pace = p * ratio;
            }
        }
        else if (pace is { } p2)
        {
            // In races without a lap override an SC pace is prepared from the ratio; e.g. 90 s
            // with ratio 1.4 gives 126 s.
            if (IsRace && ovr.LapS == null)
                paceSc = p2 * ratio;
        }
        // An explicit pace correction is an additional time margin on the resulting pace.
        if (pace is { } pr && ovr.PaceMarginS is { } pmr)
            pace = pr + pmr;
        // A lap override replaces the pace entirely, including any pace margin added above.
        double? basePaceResult = ovr.LapS ?? pace;   // Override = volle Vorgabe
        if (ovr.LapS != null)
        {
            paceSrc = "override";
            paceSynth = false;
        }
        double? pitLaneResult;
        string pitSrc;
        double? pitLeft;
        // A pit override sets both values to the same number; a measured lane time leaves half as
        // remaining, e.g. 40 gives 20.
        if (ovr.PitLaneS is { } v19)
        {
            pitLaneResult = v19;
            pitLeft = v19;
            pitSrc = "override";
        }
        else if (ComputePitLaneTime() is { } round)
        {
            pitLaneResult = round;
            pitLeft = round / 2;
            pitSrc = "pit_transit";
        }
        else
        {
            pitLaneResult = null;
            pitLeft = null;
            pitSrc = "";
        }

        double? outExtra;
        string outSrc;
        bool outSynth = false;
        // Out-lap sources in order: override, recent field exits, the car's own last exit lap,
        // then a scaled base pace.
        if (ovr.OutLapS is { } v21)
        {
            outExtra = v21;
            outSrc = "override";
        }
        else if (GetFieldEstimate("out3") is { } fo)
        {
            outExtra = fo;
            outSrc = "field_recent_pit_exit";
        }
        else if (L.LastOut is { } lo)
        {
            outExtra = lo;
            outSrc = "own_pit_exit";
        }
        else if (basePaceResult is { } bp)
        {
            outExtra = ApplyPitExitScaling(bp);
            outSynth = true;
            outSrc = "l_from_pit_exit";
        }
        else
        {
            outExtra = null;
            outSrc = "";
        }

        double oMargin;
        string oMarginSrc;
        // The margin is the override, else the five-lap deviation when it is at least 3, else a
        // floor of 3.
        if (ovr.SigmaS is { } v22)
        {
            oMargin = v22;
            oMarginSrc = "override";
        }
        else if (L.SigmaRaw is { } sig && sig >= 3)
        {
            oMargin = sig;
            oMarginSrc = "sigma5";
        }
        else
        {
            oMargin = 3;
            oMarginSrc = "floor";
        }

        // A set time is passed only for a pit override with a recorded time, which lets
        // EstimatePitLeft count it down.
        double? pitSetTod = pitSrc == "override" && toGoOverrideValues.TryGetValue(s.Number, out double ov) ? ov : null;

        // The pace margin also applies to the SC pace, which was derived from the pace before that
        // margin was added.
        if (paceSc is { } pc && ovr.PaceMarginS is { } cm)
            paceSc = pc + cm;

        return new EstimateInputs(basePaceResult, paceSrc, paceSynth, outExtra, outSrc, outSynth, pitLaneResult, pitSrc, pitLeft,
                oMargin, oMarginSrc, sc, ovr, pitSetTod, paceSc);
    }
}

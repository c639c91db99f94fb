using Spreadsheet;

namespace WeldeRex.Reports.Analysis;

/// <summary>
/// Time lost on the pit roads per stop: the in lap plus the out lap against the car's median green lap, less what
/// the pit lane itself cost over the track it bypasses, split between the entry road and the exit road by their
/// lengths from the nearest timing loops to the pit lines.
/// </summary>
public static class PitLossAnalysis
{
    public static PitLossSession Analyse(SessionData d)
    {
        var track = d.Snapshot.Session.Track;
        int entryM = track.PitEntryFromMain ?? 0, exitM = track.PitExitFromMain ?? 0;
        int before = d.LoopMetres.Where(m => m < entryM).DefaultIfEmpty(0).Max();
        int after = d.LoopMetres.Where(m => m > exitM).DefaultIfEmpty(d.TrackLengthM).Min();
        // Share of the road loss that falls on the entry road; half each when the lines are not known.
        double entryShare = entryM > before && after > exitM ? (double)(entryM - before) / (entryM - before + after - exitM) : 0.5;
        // The track the lane bypasses, from the pit entry line round to the pit exit line.
        double bypassM = d.TrackLengthM > 0 && entryM > 0 ? d.TrackLengthM - entryM + exitM : 0;

        List<PitLossStop> stops = [];
        int caution = 0, unmeasured = 0;
        foreach (var (number, laps) in d.Laps)
        {
            List<double> green = [.. laps.Where(l => l.Clean && !l.PitIn && !l.OutLap && l.Lap > 1 && l.Time > 0).Select(l => l.Time)];
            double? pace = green.Count > 0 ? Stats.Median(green) : null;
            foreach (LapData inLap in laps.Where(l => l.PitIn))
            {
                LapData? outLap = laps.FirstOrDefault(l => l.Lap == inLap.Lap + 1);
                if (inLap.Sc || inLap.Red || outLap is { Sc: true } or { Red: true }) { caution++; continue; }
                double lane = inLap.PitLaneTime > 0 ? inLap.PitLaneTime : outLap?.PitLaneTime ?? 0;
                if (pace is not { } p || outLap is null || inLap.Time <= 0 || outLap.Time <= 0 || lane <= 0) { unmeasured++; continue; }
                double laneCost = lane - (d.TrackLengthM > 0 ? p * bypassM / d.TrackLengthM : 0);
                double road = inLap.Time + outLap.Time - 2 * p - laneCost;
                stops.Add(new PitLossStop
                {
                    Number = number, Lap = inLap.Lap, LaneS = lane,
                    EntryS = Math.Round(road * entryShare, 3), ExitRoadS = Math.Round(road * (1 - entryShare), 3),
                });
            }
        }
        // A stop more than 10 s off the field's median loss is an outlier (a penalty, a repair, a lost timing).
        double? median = stops.Count > 0 ? Stats.Median([.. stops.Select(s => s.TotalS)]) : null;
        if (median is { } m0) stops = [.. stops.Select(s => s with { Outlier = Math.Abs(s.TotalS - m0) > 10 })];
        List<PitLossStop> kept = [.. stops.Where(s => !s.Outlier)];
        return new PitLossSession
        {
            Stops = stops,
            FieldMedianS = kept.Count > 0 ? Stats.Median([.. kept.Select(s => s.TotalS)]) : null,
            FieldEntryMedianS = kept.Count > 0 ? Stats.Median([.. kept.Select(s => s.EntryS)]) : null,
            FieldExitMedianS = kept.Count > 0 ? Stats.Median([.. kept.Select(s => s.ExitRoadS)]) : null,
            LoopBeforeEntryM = before, PitEntryM = entryM, PitExitM = exitM, LoopAfterExitM = after,
            ExitRoadM = Math.Max(0, after - exitM),
            CautionStops = caution, UnmeasuredStops = unmeasured,
        };
    }
}

/*
 * Turns one parsed support-race session into a classification. Classify walks each car's laps in
 * order and tags every lap from the session's flag periods. Analyse then measures each finisher's
 * green-lap pace against the field median and sets a status for each row. It blanks the pace
 * columns when the lap data is too thin or holds no green laps. Rows are sorted by position, and
 * the headline picks (fastest lap, biggest mover, most consistent, best top-quarter pace, laps led
 * and lead changes) are read from the sorted rows.
 */
using Spreadsheet;

namespace WeldeRex.Reports.Analysis;

/// <summary>
/// A non-round race meeting (a support moto/touring race): each entrant's lap-by-lap
/// running order tagged with the flag period, and a classification with race pace and
/// basic outcomes — state, start → finish gain and laps led.
/// </summary>
public static class SupportRaceAnalysis
{
    /// <summary>
    /// Tags every parsed lap as green / sc / restart / start / out / in / invalid
    /// by mapping its start and end instants into the (SC, Red) period spans of the session, so a
    /// lap run under SC does not count as race pace.
    /// </summary>
    public static Dictionary<string, List<TaggedLap>> Classify(SessionData d, IReadOnlyList<FlagPeriodSpan> per)
    {
        var out_ = new Dictionary<string, List<TaggedLap>>();
        foreach (var (car, laps) in d.Laps)
        {
            // Holds the previous lap's Tod, which is its end instant, and serves as this lap's
            // start; 0 means the car has no earlier lap yet.
            double prevStart = 0;
            var ls = new List<TaggedLap>();
            foreach (var l in laps)
            {
                string tag = "green";
                // A first lap, or a lap with no positive time, is tagged start before any other
                // check, so an invalid or pit-in lap 1 still reads as start.
                if (l.Lap == 1 || l.Time <= 0) tag = "start";
                else if (l.Invalid) tag = "invalid";
                else if (l.PitIn) tag = "in";
                else if (l.OutLap) tag = "out";
                else
                {
                    // The start instant is the previous lap's end when known, else the end minus
                    // the lap time: Tod 600.0 and Time 95.5 with no earlier lap give s = 504.5.
                    double s = prevStart != 0 ? prevStart : l.Tod - l.Time;
                    // Probing 0.01 s inside each end stops an end that falls exactly on a period
                    // edge from reading the neighbouring period; a non-Green status at either end
                    // makes the lap sc.
                    if (FlagTimeline.StatusAt(per, s + 0.01) != "Green" || FlagTimeline.StatusAt(per, l.Tod - 0.01) != "Green")
                        tag = "sc";
                    else
                    {
                        // A green lap that starts within 2 s of an SC period's end is a restart
                        // lap, so it stays out of the green-pace figures.
                        foreach (var p in per)
                            if (p.State == "SC" && Math.Abs(s - p.End) < 2) tag = "restart";
                    }
                }
                // A lap that passed the flag checks but is not Clean becomes sc when its own SC or
                // Red flag is set, and invalid otherwise.
                if (tag == "green" && !l.Clean) tag = l.Sc || l.Red ? "sc" : "invalid";
                ls.Add(new TaggedLap(l.Lap, l.Time, tag, l.Pos, l.Driver));
                // Runs after every lap whatever its tag, so the next lap's start is always this
                // lap's end.
                prevStart = l.Tod;
            }
            out_[car] = ls;
        }
        return out_;
    }

    /// <summary>Build one support-race classification from the parsed session.</summary>
    public static SupportRace Analyse(SessionData d, string code, string label, string? note = null)
    {
        var per = FlagTimeline.Periods(d.Flags);
        var tagged = Classify(d, per);
        // Field median: the median green-lap time over all competitors, the baseline pace is measured against.
        var allG = tagged.Values.SelectMany(ls => ls).Where(l => l.Tag == "green").Select(l => l.Time).ToList();
        // The median is 0 when no competitor has a green lap.
        double median = allG.Count > 0 ? Stats.Median(allG) : 0;
        int scPeriods = per.Count(p => p.State == "SC");
        bool redFlag = per.Any(p => p.State == "Red");
        // DefaultIfEmpty yields one null row for an empty Final, so maxLaps becomes 0 instead of
        // Max throwing.
        int maxLaps = d.Final.DefaultIfEmpty().Max(r => r?.Laps ?? 0);
        var rows = new List<RaceRow>();
        foreach (var f in d.Final)
        {
            var ci = d.Competitors[f.Number];
            var allG0 = tagged.TryGetValue(f.Number, out var tg) ? tg : new List<TaggedLap>();
            var greenList = allG0.Where(l => l.Tag == "green").Select(l => l.Time).OrderBy(x => x).ToList();
            // k is a quarter of the green laps rounded up, and at least 1: 9 laps give ceil(2.25)
            // = 3, so Top25 is the mean of the 3 fastest.
            int k = greenList.Count > 0 ? Math.Max(1, (int)Math.Ceiling(greenList.Count * 0.25)) : 0;
            double top25 = greenList.Count > 0 ? Stats.Mean(greenList.Take(k).ToList()) : 0;
            double pace = greenList.Count > 0 ? Stats.Mean(greenList) : 0;
            // A standard deviation needs at least two laps, so the spread is 0 otherwise.
            double consist = greenList.Count > 1 ? Stats.StdDev(greenList) : 0;
            var laps = d.Laps.TryGetValue(f.Number, out var ld) ? ld : Array.Empty<LapData>();
            var l1 = laps.FirstOrDefault(l => l.Lap == 1);
            int l1Pos = l1?.Pos ?? 0;
            // When lap 1 is invalid, the position on the first green or restart lap replaces it;
            // with no such lap, Lap1Pos is 0 and StartGain stays null.
            if (l1 != null && l1.Invalid)
            {
                var first = allG0.FirstOrDefault(l => l.Tag == "green" || l.Tag == "restart");
                l1Pos = first is { Lap: > 0 } ? first.Pos : 0;
            }
            bool classed = f.Pos < 999 && f.Laps > 0;
            // OK needs a classified result within one lap of the most laps: with maxLaps 20, both
            // 19 and 20 pass; fewer laps gives DNF, and no laps gives DNS.
            string stt = classed && f.Laps >= maxLaps - 1 ? "OK" : (f.Laps > 0 ? "DNF" : "DNS");
            int lapsBehind = f.GapLeadLaps ?? 0;
            rows.Add(new RaceRow
            {
                Pos = classed && stt != "DNS" ? f.Pos : 999,
                Number = f.Number,
                Driver = ci.Driver,
                Short = QualifyingAnalysis.ShortName(ci.Driver),
                Class = ci.Class,
                Grid = f.Grid,
                Laps = f.Laps,
                Gap = f.GapLead,
                GapLaps = lapsBehind,
                Best = f.FastTime > 0 ? f.FastTime : (greenList.Count > 0 ? greenList[0] : 0),
                BestLapNo = f.FastLap,
                Pace = pace,
                Top25 = top25,
                Sd = consist,
                NGreen = greenList.Count,
                Lap1Pos = l1Pos,
                StartGain = f.Grid > 0 && l1Pos > 0 ? f.Grid - l1Pos : null,
                PosGain = f.Grid > 0 && classed && stt != "DNS" ? f.Grid - f.Pos : null,
                Pits = f.PitStops,
                Status = stt,
                PointsMeeting = f.PointsMeeting,
                PaceDelta = pace == 0 ? null : pace - median,
                Top25Delta = top25 == 0 ? null : top25 - median,
                LapTimes = allG0,
            });
        }

        // Pace counts as available when the car with the most tagged laps has at least max(2,
        // maxLaps/2) of them: 10 for a 20-lap race.
        bool paceAvailable = (d.Final.Select(r => tagged.TryGetValue(r.Number, out var tl) ? tl.Count : 0).DefaultIfEmpty(0).Max()) >= Math.Max(2, maxLaps / 2);
        string defaultNote = "Timing feed for this race carried the final classification only, so lap-by-lap pace is not available.";
        // If there are enough laps but none is green, the note explains that neutralisation, not
        // the feed, removed the pace.
        if (paceAvailable && allG.Count == 0)
        {
            paceAvailable = false;
            defaultNote = "No green-flag laps were completed in this race (safety car / red flag), so there is no race pace to compare.";
        }
        if (!paceAvailable)
        {
            foreach (var r in rows)
            {
                // Clearing these fields leaves the consistency and top-25 picks below with no
                // candidates, because NGreen and Top25 are now 0.
                r.Pace = 0; r.Top25 = 0; r.Sd = 0; r.NGreen = 0; r.PaceDelta = null; r.Top25Delta = null; r.StartGain = null; r.Lap1Pos = 0;
            }
            allG = new List<double>();
        }

        // Unclassified rows all share 999, so sorting on -Laps puts those with more laps first.
        rows = rows.OrderBy(r => r.Pos).ThenBy(r => -r.Laps).ToList();
        foreach (var r in rows)
            r.PosDisplay = r.Pos < 999 && r.Status == "OK" ? r.Pos.ToString(System.Globalization.CultureInfo.InvariantCulture) : r.Status;

        // Best falls back to the fastest green lap when the feed gave no FastTime.
        var cls = rows.Where(r => r.Best > 0).MinBy(r => r.Best);
        // BigMover: most places gained start to finish among classified finishers
        var mover = rows.Where(r => r.PosGain != null).MaxBy(r => r.PosGain ?? int.MinValue);
        // Only rows with at least three green laps can count as most consistent.
        var consistent = rows.Where(r => r.NGreen >= 3).MinBy(r => r.Sd);
        var best25 = rows.Where(r => r.Top25 > 0).MinBy(r => r.Top25);
        var byLapRaw = new SortedDictionary<int, string>(); // lap → running-order leader on that lap
        var ledC = new Dictionary<string, int>();
        foreach (var r in rows)
        {
            // Each lap run in first place adds one to that car's laps led; if two rows both show
            // P1 on the same lap, byLapRaw keeps the later row in sorted order.
            foreach (var e in r.LapTimes)
                if (e.Pos == 1)
                {
                    ledC[r.Number] = ledC.GetValueOrDefault(r.Number) + 1;
                    byLapRaw[e.Lap] = r.Number;
                }
        }
        var ledLaps = byLapRaw.Values.ToList();
        // Counts neighbouring laps, in lap order, whose leaders differ: leaders A, A, B, A give 2
        // lead changes.
        int leadChanges = ledLaps.Zip(ledLaps.Skip(1)).Count(p => p.First != p.Second);

        var race = new SupportRace
        {
            Code = code,
            Label = label,
            Rows = rows,
            Winner = rows.Count > 0 ? rows[0].Number : "",
            Fastest = cls == null ? default((string, string, double, int)?) : (cls.Number, cls.Driver, cls.Best, cls.BestLapNo),
            Laps = maxLaps,
            ScPeriods = scPeriods,
            RedFlag = redFlag,
            FieldMedian = median,
            LeadChanges = leadChanges,
            LapsLed = ledC,
            BiggestMover = mover?.Number,
            MostConsistent = consistent?.Number,
            BestTop25 = best25?.Number,
            PaceAvailable = paceAvailable,
            GreenLapsField = allG.Count,
            Note = !string.IsNullOrEmpty(note) ? note! : (paceAvailable ? "" : defaultNote),
        };
        // Only OK rows count as classified; DNF and DNS rows are left out.
        race.Classified = rows.Count(r => r.Status == "OK");
        return race;
    }
}

/*
 * Builds the report for a championship race from one SessionData. Analyse tags every lap by flag
 * period, derives the field's green-lap medians and its safety-car laps, then walks the final
 * classification once. For each competitor it builds a CarSummary, and for each driver who drove a
 * lap of that car an ScDriver. The private helpers supply the pace quantiles, place changes,
 * stints and consecutive lap ranges. Figures that compare across the field, such as driver losses,
 * lap leaders and the safety-car ledger, are computed after that loop because they need every row.
 */
using Spreadsheet;

namespace WeldeRex.Reports.Analysis;

/// <summary>
/// A championship (Supercars) race: every lap tagged by flag period, then per car its pace (sustained, top 25 %,
/// consistency), stops and their cost, stints, lap-1 and green-lap places; per driver the same split by who drove;
/// and per safety-car period who pitted and who gained.
/// </summary>
public static class SupercarsRaceAnalysis
{
    /// <summary>A driver's name as the pages abbreviate it: "A. de Souza".</summary>
    public static string DriverAbbrev(DriverData driver) => QualifyingAnalysis.ShortName(SessionData.Name(driver.Name));

    /// <summary>
    /// Code, label and format are only copied onto the result; everything else comes from the
    /// session data.
    /// </summary>
    public static ScRace Analyse(SessionData d, string code, string label, string format)
    {
        var per = FlagTimeline.Periods(d.Flags);
        var tagged = SupportRaceAnalysis.Classify(d, per);
        List<double> allGreen = [.. tagged.Values.SelectMany(x => x).Where(l => l.Tag == "green").Select(l => l.Time)];
        // The median is 0 when no lap was green, and the later deltas test median > 0 to treat
        // that case as unknown.
        double median = allGreen.Count > 0 ? Stats.Median(allGreen) : 0;
        // The most laps any final row completed sets the bar for the OK status below.
        int maxLaps = d.Final.Select(f => f.Laps).DefaultIfEmpty(0).Max();
        // Field median per lap, for the gap trace's reference line and the sustained-pace comparison.
        Dictionary<int, double> medByLap = tagged.Values.SelectMany(x => x).Where(l => l.Tag == "green").GroupBy(l => l.Lap)
            .ToDictionary(g => g.Key, g => Stats.Median([.. g.Select(l => l.Time)]));
        // A lap is a safety-car lap when most of the field ran it neutralised.
        List<int> scLaps = [.. tagged.Values.SelectMany(x => x).Where(l => l.Lap > 1 && l.Time > 0).GroupBy(l => l.Lap)
            .Where(g => g.Count(l => l.Tag == "sc") * 2 > g.Count()).Select(g => g.Key).Order()];

        // Run once for the whole field; only its per-stop entry-road seconds are read, in each
        // driver's KpiEntry.
        PitLossSession pitLoss = PitLossAnalysis.Analyse(d);
        var rows = new List<CarSummary>();
        var drivers = new List<ScDriver>();
        foreach (FinalRow f in d.Final)
        {
            // A final row with no competitor entry is skipped, so it produces neither a car row
            // nor driver rows.
            if (!d.Competitors.TryGetValue(f.Number, out CompetitorData? comp)) continue;
            IReadOnlyList<LapData> laps = d.Laps.TryGetValue(f.Number, out var ld) ? ld : [];
            List<TaggedLap> tl = tagged.TryGetValue(f.Number, out var t) ? t : [];
            // Sorted fastest first, because Sustained, Top25, the Best fallback and the Skip for
            // Slow25 all take from the front or back of this order.
            List<double> green = [.. tl.Where(l => l.Tag == "green").Select(l => l.Time).Order()];
            // Mean of all green laps, or 0 with none; a pace of 0 makes every stop loss below
            // null.
            double pace = green.Count > 0 ? Stats.Mean(green) : 0;
            bool classed = f.Pos < 999 && f.Laps > 0;
            // A classified car within one lap of the most laps is OK; with maxLaps 50, 49 laps
            // gives OK and 48 gives DNF, while a car with no laps is DNS.
            string status = classed && f.Laps >= maxLaps - 1 ? "OK" : f.Laps > 0 ? "DNF" : "DNS";
            // A classified DNF keeps its place; unclassified cars get 999 so they sort last.
            int pos = classed && status != "DNS" ? f.Pos : 999;
            int? lap1 = laps.FirstOrDefault(l => l.Lap == 1)?.Pos is > 0 and var p1 ? p1 : null;

            List<ScStop> stops = [];
            // Every pit-in lap is a stop, and its out lap is simply the next lap number, which may
            // be absent.
            foreach (LapData inLap in laps.Where(l => l.PitIn))
            {
                LapData? outLap = laps.FirstOrDefault(l => l.Lap == inLap.Lap + 1);
                // Loss is lap time minus mean green pace; with pace 90, an in lap of 110 and an
                // out lap of 105 give 20 and 15, so a Cost of 35.
                double? inLoss = pace > 0 && inLap.Time > 0 ? inLap.Time - pace : null;
                // Cost is null whenever either loss is null, because nullable addition yields
                // null.
                double? outLoss = pace > 0 && outLap is { Time: > 0 } ? outLap.Time - pace : null;
                double lane = inLap.PitLaneTime > 0 ? inLap.PitLaneTime : outLap?.PitLaneTime ?? 0;
                stops.Add(new ScStop
                {
                    Lap = inLap.Lap, InLoss = inLoss, OutLoss = outLoss, Cost = inLoss + outLoss,
                    UnderSc = inLap.Sc || outLap is { Sc: true }, DriverIn = inLap.Driver, DriverOut = outLap?.Driver ?? inLap.Driver,
                    LaneTime = lane > 0 ? lane : null,
                });
            }
            // Stints is called after the stops are built, because each stop's lap ends a stint.
            List<ScStint> stints = Stints(laps, tl, stops);
            // Costs leave out stops touching a safety-car lap and stops without both losses, while
            // lane times below keep every stop that has one.
            List<double> costs = [.. stops.Where(s => !s.UnderSc && s.Cost.HasValue).Select(s => s.Cost!.Value)];
            List<double> lanes = [.. stops.Where(s => s.LaneTime.HasValue).Select(s => s.LaneTime!.Value)];
            // Both are null when the car has fewer than three green laps.
            double? sust = Sustained(green), top25 = Top25(green);
            var row = new CarSummary
            {
                Number = f.Number, Pos = pos, PosDisplay = pos < 999 && status == "OK" ? pos.ToString(System.Globalization.CultureInfo.InvariantCulture) : status,
                Status = status, Grid = f.Grid, Laps = f.Laps, RaceTime = f.RaceTime, Gap = f.GapLead, GapLaps = f.GapLeadLaps ?? 0,
                Drivers = comp.Drivers, Team = comp.Team, Vehicle = comp.Vehicle,
                NGreen = green.Count, Pace = pace, Sust = sust, SustDelta = sust - (medByLap.Count > 0 ? median : null),
                Top25 = top25, Top25Delta = top25 - (median > 0 ? median : null), Sd = green.Count > 1 ? Stats.StdDev(green) : 0,
                Best = f.FastTime > 0 ? f.FastTime : green.FirstOrDefault(), BestLapNo = f.FastLap,
                Stops = stops.Count, StopRows = stops,
                AvgCost = costs.Count > 0 ? Stats.Median(costs) : null, MeanCost = costs.Count > 0 ? costs.Average() : null,
                BestCost = costs.Count > 0 ? costs.Min() : null, TotalCost = costs.Count > 0 ? costs.Sum() : null,
                Stints = stints, Lap1Pos = lap1, StartGain = f.Grid > 0 && lap1 is { } l1 ? f.Grid - l1 : null,
                PosGain = f.Grid > 0 && pos < 999 ? f.Grid - pos : null,
                LapsByDriver = laps.GroupBy(l => l.Driver).ToDictionary(g => g.Key, g => g.Count()),
                LapTimes = tl,
                PosTrace = laps.Where(l => l.Pos > 0).GroupBy(l => l.Lap).ToDictionary(g => g.Key, g => g.Last().Pos),
                Traffic = Traffic(tl),
                Points = f.PointsMeeting, PointsMeeting = f.PointsMeeting,
                Fast25 = top25, Slow25 = green.Count >= 4 ? Stats.Mean([.. green.Skip(green.Count - Math.Max(1, green.Count / 4))]) : null,
                AvgDrop = stints.Where(s => s.Drop.HasValue).Select(s => s.Drop!.Value).DefaultIfEmpty().Average() is var drop && stints.Any(s => s.Drop.HasValue) ? drop : null,
                AvgDeg = stints.Where(s => s.Deg.HasValue).Select(s => s.Deg!.Value).DefaultIfEmpty().Average() is var deg && stints.Any(s => s.Deg.HasValue) ? deg : null,
                LaneN = lanes.Count, LaneTotal = lanes.Sum(), LaneAvg = lanes.Count > 0 ? lanes.Average() : 0,
                LaneSc = stops.Count(s => s.UnderSc && s.LaneTime.HasValue),
            };
            // Spread is null below four green laps, since Slow25 needs four.
            row.Spread = row.Slow25 - row.Fast25;
            rows.Add(row);

            // One driver row per driver who drove a lap of this car.
            foreach (var g in tl.Where(l => l.Driver > 0).GroupBy(l => l.Driver))
            {
                // Driver numbers on laps start at 1, matching the comp.Drivers[g.Key - 1] lookup
                // below.
                List<double> dg = [.. g.Where(l => l.Tag == "green").Select(l => l.Time).Order()];
                // A driver number beyond the list falls back to a record named from the
                // competitor's single driver field.
                DriverData dd = g.Key <= comp.Drivers.Count ? comp.Drivers[g.Key - 1] : new DriverData { Name = comp.Driver };
                // In-lap losses go to the driver of the in lap and out-lap losses to the driver of
                // the out lap, so a driver change at a stop splits the cost between them.
                List<ScStop> ins = [.. stops.Where(s => !s.UnderSc && s.DriverIn == g.Key && s.InLoss.HasValue)];
                List<ScStop> outs = [.. stops.Where(s => !s.UnderSc && s.DriverOut == g.Key && s.OutLoss.HasValue)];
                // Only the driver of the car's first tagged lap counts as the starter and inherits
                // the car's start gain.
                bool started = tl.Count > 0 && tl[0].Driver == g.Key;
                double? dSust = Sustained(dg), dTop25 = Top25(dg);
                double? inLossAvg = ins.Count > 0 ? ins.Average(s => s.InLoss!.Value) : null;
                double? outLossAvg = outs.Count > 0 ? outs.Average(s => s.OutLoss!.Value) : null;
                // KpiEntry averages the car's non-outlier entry-road times on laps where this
                // driver made the in lap; a nullable Average gives null when no stop matches.
                drivers.Add(new ScDriver
                {
                    Number = f.Number, CarPos = pos, DriverIdx = g.Key, Name = SessionData.Name(dd.Name), Abbrev = DriverAbbrev(dd),
                    Role = g.Key == 1 ? "Main" : g.Key == 2 ? "Co" : "", Team = comp.Team, NGreen = dg.Count, Laps = g.Count(),
                    Sust = dSust, SustDelta = dSust - (median > 0 ? median : null), Top25 = dTop25, Top25Delta = dTop25 - (median > 0 ? median : null),
                    Avg = dg.Count > 0 ? dg.Average() : 0, Best = dg.FirstOrDefault(), Sd = dg.Count > 1 ? Stats.StdDev(dg) : 0,
                    InLoss = inLossAvg, OutLoss = outLossAvg,
                    Traffic = Traffic(g), Started = started, L1Gain = started ? row.StartGain : null,
                    Fast25 = dTop25, Slow25 = dg.Count >= 4 ? Stats.Mean([.. dg.Skip(dg.Count - Math.Max(1, dg.Count / 4))]) : null,
                    L1Places = started ? row.StartGain : null,
                    KpiIn = inLossAvg,
                    KpiEntry = pitLoss.Stops.Where(s => s.Number == f.Number && !s.Outlier && ins.Any(i => i.Lap == s.Lap)).Select(s => (double?)s.EntryS).Average(),
                    KpiOut = outLossAvg,
                    NIn = ins.Count, NOut = outs.Count,
                });
            }
        }
        // Rows are ordered by position, and among equal positions, such as the 999 of unclassified
        // cars, the car with more laps comes first.
        rows = [.. rows.OrderBy(r => r.Pos).ThenBy(r => -r.Laps)];
        // Each driver's loss is the gap of their fastest quarter to the quickest driver's.
        double? best25 = drivers.Where(x => x.Fast25.HasValue).Select(x => x.Fast25).Min();
        // A driver without a fastest quarter gets a null loss, and every loss is null when no
        // driver has one.
        foreach (ScDriver x in drivers) x.Loss = x.Fast25 - best25;

        // Only cars with a positive best lap can be fastest, and MinBy returns null when there are
        // none.
        CarSummary? fastest = rows.Where(r => r.Best > 0).MinBy(r => r.Best);
        SortedDictionary<int, string> leaders = [];
        // Each lap maps to the car shown in first place; if two rows claim first on one lap, the
        // later row wins.
        foreach (CarSummary r in rows)
            foreach (var (lap, p) in r.PosTrace)
                if (p == 1) leaders[lap] = r.Number;
        // SortedDictionary yields leaders in lap order, so this list is the lead sequence.
        List<string> led = [.. leaders.Values];
        // LeadChanges counts neighbouring entries that differ; the sequence A, A, B, A gives 2.
        List<(int A, int B)> periods = Ranges(scLaps);
        return new ScRace
        {
            Code = code, Label = label, Format = format, Laps = maxLaps, Rows = rows, Drivers = drivers,
            Winner = rows.Count > 0 ? rows[0].Number : "",
            Fastest = fastest is null ? null : (fastest.Number, fastest.Best, fastest.BestLapNo),
            FieldMedian = median, FieldMedByLap = medByLap, ScLaps = scLaps, ScPeriods = periods,
            Ledger = [.. periods.Select(p => Ledger(p, rows))],
            LapsLed = led.GroupBy(n => n).ToDictionary(g => g.Key, g => g.Count()),
            LeadChanges = led.Zip(led.Skip(1)).Count(x => x.First != x.Second),
            Classified = rows.Count(r => r.Status == "OK"), GreenLapsField = allGreen.Count,
            RaceTime = rows.FirstOrDefault()?.RaceTime ?? 0,
            Note = allGreen.Count == 0 ? "No green-flag laps were completed in this race, so there is no race pace to compare." : "",
        };
    }

    /// <summary>Average of the fastest half of the green laps, at least three.</summary>
    private static double? Sustained(List<double> sorted) => sorted.Count >= 3 ? Stats.Mean([.. sorted.Take(Math.Max(3, sorted.Count / 2))]) : null;

    /// <summary>Average of the fastest quarter of the green laps, at least three.</summary>
    private static double? Top25(List<double> sorted) => sorted.Count >= 3 ? Stats.Mean([.. sorted.Take(Math.Max(3, sorted.Count / 4))]) : null;

    /// <summary>Places gained (positive) or lost on green laps: the change of position over each green lap.</summary>
    private static int Traffic(IEnumerable<TaggedLap> laps)
    {
        int total = 0;
        TaggedLap? prev = null;
        // Laps are taken in the order given, each compared with the one just before it.
        foreach (TaggedLap l in laps)
        {
            // Only a green lap with known positions on both laps counts; going from 8th to 6th
            // adds 2, and going from 6th to 8th subtracts 2.
            if (prev is { Pos: > 0 } p && l.Pos > 0 && l.Tag == "green") total += p.Pos - l.Pos;
            prev = l;
        }
        return total;
    }

    /// <summary>Consecutive laps as (first, last) ranges.</summary>
    private static List<(int A, int B)> Ranges(IReadOnlyList<int> laps)
    {
        // Expects laps in ascending order; 5, 6, 7, 12 gives (5, 7) and (12, 12).
        List<(int, int)> r = [];
        foreach (int lap in laps)
            if (r.Count > 0 && r[^1].Item2 == lap - 1) r[^1] = (r[^1].Item1, lap);
            else r.Add((lap, lap));
        return r;
    }

    /// <summary>One safety-car period: who pitted under it and the places each car made or lost from the lap before it to the lap after.</summary>
    private static ScLedgerRow Ledger((int A, int B) p, List<CarSummary> rows)
    {
        List<(string Number, int Delta)> moves = [];
        // Only cars with a position on both the lap before and the lap after the period enter the
        // gainers and losers.
        foreach (CarSummary r in rows)
            if (r.PosTrace.TryGetValue(p.A - 1, out int before) && r.PosTrace.TryGetValue(p.B + 1, out int after))
                moves.Add((r.Number, before - after));
        // A car counts as pitted when any of its stops falls on a lap inside the period.
        return new ScLedgerRow
        {
            From = p.A, To = p.B, Laps = p.B - p.A + 1,
            Pitted = [.. rows.Where(r => r.StopRows.Any(s => s.Lap >= p.A && s.Lap <= p.B)).Select(r => r.Number)],
            Gainers = [.. moves.Where(m => m.Delta > 0).OrderByDescending(m => m.Delta)],
            Losers = [.. moves.Where(m => m.Delta < 0).OrderBy(m => m.Delta)],
        };
    }

    /// <summary>Stints from the start or a pit exit to the next pit entry or the flag, with their green-lap pace.</summary>
    private static List<ScStint> Stints(IReadOnlyList<LapData> laps, List<TaggedLap> tagged, List<ScStop> stops)
    {
        List<ScStint> result = [];
        // A car with no laps has no stints.
        if (laps.Count == 0) return result;
        // The first stint starts at the car's first recorded lap, which assumes the laps are in
        // lap order.
        int from = laps[0].Lap, n = 0;
        // Each in lap closes a stint and the final lap closes the last one; Distinct stops a stop
        // on the final lap from making an empty stint.
        List<int> ends = [.. stops.Select(s => s.Lap), laps[^1].Lap];
        foreach (int to in ends.Distinct().Order())
        {
            // An end before the current start, such as a stop lap earlier than the first recorded
            // lap, produces no stint.
            if (to < from) continue;
            List<TaggedLap> span = [.. tagged.Where(l => l.Lap >= from && l.Lap <= to)];
            List<double> g = [.. span.Where(l => l.Tag == "green").Select(l => l.Time)];
            List<double> sorted = [.. g.Order()];
            // The stint's driver is the one with the most laps in it, or 0 when no lap names a
            // driver.
            int driver = span.Where(l => l.Driver > 0).GroupBy(l => l.Driver).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault();
            // Degradation: the least-squares slope of the green laps against their order in the stint.
            double? deg = g.Count >= 5 ? Stats.Slope([.. Enumerable.Range(0, g.Count).Select(i => (double)i)], g) : null;
            // Peak is the mean of the three fastest green laps, and last is the mean of the final
            // three in running order, needing six green laps; a peak of 90.0 and a last of 91.2
            // give a Drop of 1.2, null if either is missing.
            double? peak = sorted.Count >= 3 ? sorted.Take(3).Average() : null;
            double? last = g.Count >= 6 ? g.Skip(g.Count - 3).Average() : null;
            result.Add(new ScStint
            {
                StintNumber = ++n, From = from, To = to, Laps = to - from + 1, Green = g.Count, Driver = driver,
                Avg = g.Count > 0 ? g.Average() : 0, Best = sorted.FirstOrDefault(), Sust = Sustained(sorted),
                UnderSc = span.Count > 0 && span.All(l => l.Tag == "sc"),
                Median = g.Count > 0 ? Stats.Median(g) : 0, Slowest = sorted.LastOrDefault(), Fast25 = Top25(sorted),
                Peak = peak, Drop = last - peak, Deg = deg,
                PosFrom = span.FirstOrDefault(l => l.Pos > 0) is { Pos: > 0 } a ? a.Pos : null,
                PosTo = span.LastOrDefault(l => l.Pos > 0) is { Pos: > 0 } b ? b.Pos : null,
            });
            // The next stint starts with the lap after the in lap, which is the out lap.
            from = to + 1;
        }
        return result;
    }
}

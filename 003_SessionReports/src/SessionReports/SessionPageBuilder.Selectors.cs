/*
 * Small selector, predicate and HTML-fragment helpers that the session page builder passes to LINQ
 * queries to filter, sort and render its tables of stints, pit stops, track limits, qualifying and
 * shootout sectors, points and first laps. DelegateCache holds selectors that keep no state. Each
 * other nested class carries its inputs in public fields, and those fields must be set before its
 * methods run. Several sort keys turn missing data into 9e9 or 999, so those cars or groups sort
 * after every real value in an ascending order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;
using Spreadsheet;

namespace SessionReports;

internal sealed partial class SessionPageBuilder
{
    sealed partial class DelegateCache
    {
        /// <summary>
        /// Keeps only stops with a positive, non-estimated lane time and pairs each with its car. A
        /// null LaneTime fails the &gt; 0 test, so it is dropped. Example: stops with 22.1
        /// (measured), null, and 20.0 (estimated) leave only the 22.1 stop.
        /// </summary>
        internal IEnumerable<ValueTuple<WeldeRex.Reports.Analysis.CarSummary, ScStop>> SelectStopPairs(
            CarSummary c) {
            return c.StopRows
                .Where(x => x.LaneTime > 0 && !x.LaneEst)
                .Select(x => (c, x));
        }

        /// <summary>
        /// GetValueOrDefault would give 0 for null, but pairs from SelectStopPairs always carry a
        /// positive lane time.
        /// </summary>
        internal double LaneTimeOfPair(ValueTuple<WeldeRex.Reports.Analysis.CarSummary, ScStop> cx) => cx.Item2.LaneTime.GetValueOrDefault();

        internal double LaneTotalOf(WeldeRex.Reports.Analysis.CarSummary c) => c.LaneTotal;

        internal double LaneCountOf(WeldeRex.Reports.Analysis.CarSummary c) => c.LaneN;

        /// <summary>
        /// Adds the three KPIs through .Value, so every driver passed in must have all three set or
        /// an InvalidOperationException is thrown. Example: 1.2 + 0.4 + 0.9 gives the pair (x,
        /// 2.5).
        /// </summary>
        internal ValueTuple<WeldeRex.Reports.Analysis.ScDriver, double> SumKpiPair(
            ScDriver x) {
            return (x,
                x.KpiIn.Value +
                x.KpiEntry.Value +
                x.KpiOut.Value);
        }

        internal double PairValue(ValueTuple<WeldeRex.Reports.Analysis.ScDriver, double> x) => x.Item2;
        internal double? KpiInOf(ScDriver x) => x.KpiIn;
        internal double? KpiEntryOf(ScDriver x) => x.KpiEntry;

        internal double? KpiOutOf(ScDriver x) => x.KpiOut;

        internal double PairScoreValue(ValueTuple<WeldeRex.Reports.Analysis.ScDriver, double> x) => x.Item2;

        internal double PairTotalValue(ValueTuple<WeldeRex.Reports.Analysis.ScDriver, double> x) => x.Item2;

        internal double? PairKpiIn(ValueTuple<WeldeRex.Reports.Analysis.ScDriver, double> x) => x.Item1.KpiIn;

        internal double? PairKpiEntry(ValueTuple<WeldeRex.Reports.Analysis.ScDriver, double> x) => x.Item1.KpiEntry;

        internal double? PairKpiOut(ValueTuple<WeldeRex.Reports.Analysis.ScDriver, double> x) => x.Item1.KpiOut;

        /// <summary>
        /// A null Fast25 compares false, so only a present, positive value counts.
        /// </summary>
        internal bool HasFast25(WeldeRex.Reports.Analysis.CarSummary c) => c.Fast25 > 0;

        internal double? Fast25Of(WeldeRex.Reports.Analysis.CarSummary c) => c.Fast25;

        internal double? SpreadOf(WeldeRex.Reports.Analysis.CarSummary c) => c.Spread;

        internal double? AvgDropOf(WeldeRex.Reports.Analysis.CarSummary c) => c.AvgDrop;

        internal double? AvgDegOf(WeldeRex.Reports.Analysis.CarSummary c) => c.AvgDeg;

        /// <summary>
        /// Take(7) caps the result at the first seven stints in stored order; a car with fewer
        /// stints yields all of them.
        /// </summary>
        internal IEnumerable<WeldeRex.Reports.Analysis.ScStint> FirstSevenStints(
            WeldeRex.Reports.Analysis.CarSummary c) {
            return c.Stints.Take(7);
        }

        /// <summary>
        /// Reads Drop through .Value, so a stint with no drop throws; callers must pass only stints
        /// that have one.
        /// </summary>
        internal double StintDropValue(WeldeRex.Reports.Analysis.ScStint s) => s.Drop.Value;

        internal IEnumerable<WeldeRex.Reports.Analysis.ScStint> TopStints(
            WeldeRex.Reports.Analysis.CarSummary c) {
            return c.Stints.Take(7);
        }

        internal double StintPeakValue(WeldeRex.Reports.Analysis.ScStint s) => s.Peak.Value;

        /// <summary>
        /// Two header cells per stint number j. For example, j = 2 gives a Peak S2 cell followed by
        /// a Drop S2 cell.
        /// </summary>
        internal string PeakDropHeaders(
            int j) {
            return
                $"<th class='c'>Peak<small>S{j}</small></th>" + $"<th class='c'>Drop<small>S{j}</small></th>";
        }

        internal string FinalNumber(WeldeRex.Reports.Analysis.FinalRow f) => f.Number;

        /// <summary>
        /// Needs at least three entries with each of the first three positive; any entries after
        /// the third are ignored.
        /// </summary>
        internal bool HasThreeSectorBests(CarView c) {
            return c.SectorBest.Count >= 3 && c.SectorBest.Take(3).All(v => v > 0);
        }

        /// <summary>
        /// A car with no positive ideal lap gets 9e9, so in an ascending sort it lands after every
        /// real lap time.
        /// </summary>
        internal double IdealOrMax(CarView c) => c.Ideal > 0 ? c.Ideal : 9e9;

        /// <summary>
        /// k is zero-based: k = 0 labels the column "S1 loss".
        /// </summary>
        internal string LossHeader(
            int k) {
            return $"<th>S{k + 1} loss</th>";
        }

        internal bool HasTrapBest(CarView c) => c.TrapBestKmh > 0;

        internal double? TrapBestOf(CarView c) => c.TrapBestKmh;

        /// <summary>
        /// Negates a lifted comparison, so both a null and a zero trap speed give true. This makes
        /// it the exact complement of HasTrapBest.
        /// </summary>
        internal bool NoTrapBest(CarView c) => !(c.TrapBestKmh > 0);

        internal bool HasTrapKmh(LapView l) => l.TrapKmh > 0;

        internal double? TrapKmhOf(LapView l) => l.TrapKmh;

        internal bool LapHasTrapKmh(LapView l) => l.TrapKmh > 0;
        /// <summary>
        /// True for a positive stop count, or for a non-null PitEvents list with at least one
        /// entry, even when PitStops is 0.
        /// </summary>
        internal bool HasPitEvents(CarView c) => c.PitStops > 0 || c.PitEvents is { Count: > 0 };

        internal int PitStopCount(CarView c) => c.PitStops;

        /// <summary>
        /// Only null becomes 9e9; a stored 0 stays 0 and sorts first.
        /// </summary>
        internal double PitLaneTotalOrMax(CarView c) => c.PitLaneTotalS ?? 9e9;

        /// <summary>
        /// A position of 0 or below becomes 999, so unclassified cars sort after every classified
        /// one.
        /// </summary>
        internal int PosOrLast(CarView c) => c.Pos > 0 ? c.Pos : 999;

        internal bool HasLaneTime(PitEventView p) => p.LaneTime > 0;

        /// <summary>
        /// Throws on a null lane time; guard with HasLaneTime.
        /// </summary>
        internal double LaneTimeValue(PitEventView p) => p.LaneTime.Value;

        /// <summary>
        /// Example: Lap 12 with LaneTime 23.45 gives "L12 " plus 23.45 formatted with "0.0". A null
        /// or zero lane time gives just "L12".
        /// </summary>
        internal string PitEventLabel(
            PitEventView p) {
            return $"L{p.Lap}" + (p.LaneTime > 0 ? " " + HtmlFormat.Fixed(p.LaneTime.Value, "0.0") : "");
        }

        internal bool IsNotOutlier(
            WeldeRex.Reports.Analysis.PitLossStop s) {
            return !s.Outlier;
        }

        internal string StopNumber(
            WeldeRex.Reports.Analysis.PitLossStop s) {
            return s.Number;
        }

        /// <summary>
        /// Each group becomes (key, all stops, non-outlier stops). Both lists are materialised, so
        /// later passes do not re-run the grouping.
        /// </summary>
        internal ValueTuple<string, List<PitLossStop>, List<PitLossStop>> GroupStops(
            IGrouping<string, PitLossStop> g) {
            return (g.Key, g.ToList(), g.Where(s => !s.Outlier).ToList());
        }

        /// <summary>
        /// Passes the TotalS of the non-outlier stops to Stats.Median. A group whose stops are all
        /// outliers gets 9e9, so it sorts last.
        /// </summary>
        internal double MedianTotal(ValueTuple<string, List<PitLossStop>, List<PitLossStop>> c) {
            return c.Item3.Count > 0 ? Stats.Median(c.Item3.Select(s => s.TotalS).ToList()) : 9e9;
        }

        internal string GroupKey(ValueTuple<string, List<PitLossStop>, List<PitLossStop>> c) => c.Item1;

        internal double StopTotal(PitLossStop s) => s.TotalS;

        internal double StopTotalSeconds(PitLossStop s) => s.TotalS;

        internal double StopTotalS(PitLossStop s) => s.TotalS;

        internal double EntrySeconds(
            WeldeRex.Reports.Analysis.PitLossStop s) => s.EntryS;

        internal double ExitRoadSeconds(
            WeldeRex.Reports.Analysis.PitLossStop s) => s.ExitRoadS;

        internal double LaneSeconds(WeldeRex.Reports.Analysis.PitLossStop s) => s.LaneS;

        internal double LaneSecondsAlt(WeldeRex.Reports.Analysis.PitLossStop s) => s.LaneS;

        internal int StopNumberLength(WeldeRex.Reports.Analysis.PitLossStop s) => s.Number.Length;

        internal string StopNumberText(WeldeRex.Reports.Analysis.PitLossStop s) => s.Number;

        internal int StopLap(
            WeldeRex.Reports.Analysis.PitLossStop s) => s.Lap;

        /// <summary>
        /// Same test MedianTotal uses to decide between a real median and the 9e9 fallback.
        /// </summary>
        internal bool HasNonOutlierStops(
            ValueTuple<string, List<PitLossStop>, List<PitLossStop>> c) {
            return c.Item3.Count > 0;
        }

        internal double TotalSecondsAlt(WeldeRex.Reports.Analysis.PitLossStop s) => s.TotalS;

        internal bool HasCutsOrHops(
            CarView c) => c.KerbHops > 0 || c.ShortCuts > 0;

        internal string TrackLimitCar(TrackLimitView e) => e.Car;

        internal string GroupCar(IGrouping<string, TrackLimitView> g)
            =>
                g.Key;

        /// <summary>
        /// Orders one car's track-limit events by time of day. OrderBy is stable, so events with
        /// the same Tod keep their input order.
        /// </summary>
        internal List<TrackLimitView> GroupLimitsByTime(IGrouping<string, TrackLimitView> g)
            =>
                g
                    .OrderBy(e => e.Tod)
                    .ToList();

        /// <summary>
        /// Total track-limit count per car, hops and cuts weighted equally; for example, 2 hops and
        /// 3 cuts give 5.
        /// </summary>
        internal int KerbAndCuts(CarView c) => c.KerbHops + c.ShortCuts;

        /// <summary>
        /// Same rule as PosOrLast: a non-positive position sorts as 999.
        /// </summary>
        internal int SortPosition(CarView c) => c.Pos > 0 ? c.Pos : 999;

        /// <summary>
        /// Only invalid laps whose reason is exactly "kerb_hop" or "shortcut" match; laps
        /// invalidated for any other reason are excluded.
        /// </summary>
        internal bool IsCutInvalid(
            LapView l) =>
            l.Invalid &&
            (l.InvalidBy == "kerb_hop" || l.InvalidBy == "shortcut");

        /// <summary>
        /// Any Kind other than "kerb_hop" is shown as "cut". Example: lap 5, kerb_hop, Turn "7",
        /// Estimated gives "L5 hop T7 †". An empty Turn drops both the turn and the dagger, even
        /// for an estimated event.
        /// </summary>
        internal string TrackLimitLabel(
            TrackLimitView e) {
            return
                $"L{e.Lap} {(e.Kind == "kerb_hop" ? "hop" : "cut")}" + (e.Turn.Length > 0 ? " T" + e.Turn : "") +
                (e.Estimated && e.Turn.Length > 0 ? " †" : "");
        }

        internal bool HasRuns(CarView c)
        => c.Runs is { Count: > 0 };

        /// <summary>
        /// A car with no recorded runs still qualifies once it has completed laps.
        /// </summary>
        internal bool HasRunsOrLaps(CarView c)
        => c.Runs is { Count: > 0 } || c.LapsDone > 0;

        /// <summary>
        /// Example: LapCount 6, StartLap 3, EndLap 8, Best 0 gives "6 (L3–8)". A positive Best adds
        /// the formatted lap time before the closing parenthesis.
        /// </summary>
        internal string RunLabel(
            WeldeRex.Contracts.State.RunView r) {
            return
                $"{r.LapCount}" + $" (L{r.StartLap}–{r.EndLap}" +
                (r.Best > 0 ? " " + HtmlFormat.LapTime(r.Best) : "") + ")";
        }

        internal string RunLapCountText(WeldeRex.Contracts.State.RunView r) => HtmlFormat.Int(r.LapCount);

        internal string DriverDisplayName(DriverView d) => SessionData.Name(d.Name);

        internal string DriverLabel(DriverView d) => SessionData.Name(d.Name);
    }

    /// <summary>
    /// The rows field must be set before MinValidSector is called.
    /// </summary>
    sealed class ShootoutMinima
    {
        public IReadOnlyList<WeldeRex.Reports.Analysis.ShootoutRow> rows;

        /// <summary>
        /// Ignores non-positive sector times. DefaultIfEmpty(0) makes an empty or all-missing
        /// sector return 0 instead of Min throwing. Example: 31.2, 0, 30.9 gives 30.9.
        /// </summary>
        internal double MinValidSector(int k) {
            return rows.Select(r => r.Sector(k)).Where(v => v > 0).DefaultIfEmpty(0).Min();
        }
    }

    sealed class QualiSectorCell
    {
        public QualiRow Row;

        /// <summary>
        /// A non-positive sector time is shown as "–", but the rank is still passed to RankCell.
        /// </summary>
        internal string SectorCellText(int k) {
            return HtmlFormat.RankCell(Row.SectorRank(k), Row.Sector(k) > 0 ? HtmlFormat.Fixed(Row.Sector(k), "0.000") : "–");
        }
    }

    sealed class ClassFilter
    {
        /// <summary>
        /// Rows match only when Class equals this field exactly, using ordinary string equality.
        /// </summary>
        public string second;

        internal bool SameClass(QualiRow r) => r.Class == second;
    }

    sealed class SectorHeaderBuilder
    {
        public double[] BestSectors;

        /// <summary>
        /// Header label is S{k+1}, so k is zero-based and BestSectors must have an entry at k.
        /// </summary>
        internal string SectorHeader(
            int k) {
            return $"<th class='c'>S{k + 1}<small>{(HtmlFormat.Fixed(BestSectors[k], "0.000"))}</small></th>";
        }
    }

    /// <summary>
    /// Row and Headers must both be set; the delta cells read the best times from Headers.
    /// </summary>
    sealed class QualiSectorDeltaCells
    {
        public QualiRow Row;
        public SectorHeaderBuilder Headers;

        /// <summary>
        /// Unlike QualiSectorCell, formats the sector time with no dash fallback for a missing
        /// value.
        /// </summary>
        internal string SectorRankCell(int k) => HtmlFormat.RankCell(Row.SectorRank(k), HtmlFormat.Fixed(Row.Sector(k), "0.000"));

        /// <summary>
        /// Delta is the row time minus the field best. Example: 30.512 − 30.400 = +0.112.
        /// </summary>
        internal string SectorDeltaCell(int k) => "<td>" + HtmlFormat.Delta(Row.Sector(k) - Headers.BestSectors[k], true) + "</td>";
    }

    sealed class QualiLeaderRows
    {
        public double[] BestSectors;
        public List<QualiRow> field;

        /// <summary>
        /// The top-three flag uses the list index i, not r.Pos, so it marks the first three rows in
        /// the order given. The array holds S1–S3 minus BestSectors[0..2].
        /// </summary>
        internal ValueTuple<string, bool, double[]> LeaderRow(QualiRow r, int i) {
            return ($"{r.Pos}. #{r.Number} {r.Short}",
                i < 3, new[] { r.S1 - BestSectors[0], r.S2 - BestSectors[1], r.S3 - BestSectors[2] });
        }

        /// <summary>
        /// MaxBy picks the row with the largest gap to the best time in sector k, that is the
        /// slowest, so field must be non-empty. Example: best 30.400 and slowest 31.000 give
        /// "+0.600".
        /// </summary>
        internal string BestDeltaLabel(
            int k) {
            QualiRow f = field.MaxBy(r => r.Sector(k) - BestSectors[k]);
            return $"S{k + 1} #{(HtmlFormat.Esc(f.Number))} {(HtmlFormat.Esc(f.Short))} +{(HtmlFormat.Fixed(f.Sector(k) - BestSectors[k], "0.000"))}";
        }
    }

    /// <summary>
    /// Compares shootout rows with qualifying results looked up by car number in qpos. srank maps
    /// (car number, sector index) to a sector rank.
    /// </summary>
    sealed class ShootoutComparer
    {
        public SessionPageBuilder Formatter;
        public IReadOnlyList<WeldeRex.Reports.Analysis.ShootoutRow> rows;
        public double[] BestSectors;
        public Dictionary<(string, int), int> srank;
        public Dictionary<string, QualiRow> qpos;

        /// <summary>
        /// Selects sessions that have qualifying data and whose SortKey orders before the report
        /// being built.
        /// </summary>
        internal bool IsQualiBefore(SessionReportModel s)
        => s.Quali != null && s.SortKey.CompareTo(Formatter.sessionReport.SortKey) < 0;

        internal double MinSector(int k) {
            return rows.Select(r => r.Sector(k)).Where(v => v > 0).DefaultIfEmpty(0).Min();
        }

        internal string SectorHeaderText(
            int k) {
            return
                $"<th class='c'>S{k + 1}<small>{(HtmlFormat.Fixed(BestSectors[k], "0.000"))}</small></th>";
        }

        /// <summary>
        /// True only when the car has a qualifying entry and its shootout best is strictly faster.
        /// </summary>
        internal bool BeatQuali(WeldeRex.Reports.Analysis.ShootoutRow r) =>
            qpos.TryGetValue(r.Number, out QualiRow q) && r.Best < q.Best;

        internal bool HasQualiEntry(WeldeRex.Reports.Analysis.ShootoutRow r) => qpos.ContainsKey(r.Number);

        /// <summary>
        /// Indexes qpos directly and throws for a car with no qualifying entry, so guard with
        /// HasQualiEntry. Positive means the car gained places: quali P8 and shootout P5 give 3.
        /// </summary>
        internal int PosDelta(WeldeRex.Reports.Analysis.ShootoutRow r) => qpos[r.Number].Pos - r.Pos;

        /// <summary>
        /// Requires all six sector times to be positive, so that every delta built by
        /// ShootoutRowValues compares two real times.
        /// </summary>
        internal bool HasAllSectors(WeldeRex.Reports.Analysis.ShootoutRow r) =>
            qpos.TryGetValue(r.Number, out QualiRow q) && q.S1 > 0 && q.S2 > 0 && q.S3 > 0 && r.FastS1 > 0 &&
            r.FastS2 > 0 && r.FastS3 > 0;

        /// <summary>
        /// Deltas are shootout sector minus qualifying sector, so a negative value means faster in
        /// the shootout. The top-three flag here uses r.Pos &lt;= 3, unlike LeaderRow.
        /// </summary>
        internal
            ValueTuple<string, bool, double[]>
            ShootoutRowValues(WeldeRex.Reports.Analysis.ShootoutRow
                r)
        {
            return (
                $"{r.Pos}. #{r.Number} {r.Short}",
                r.Pos <= 3,
                new[] { r.FastS1 - qpos[r.Number].S1, r.FastS2 - qpos[r.Number].S2, r.FastS3 - qpos[r.Number].S3 });
        }
    }

    sealed class SectorFilter
    {
        public int SectorIndex;
        public Func<WeldeRex.Reports.Analysis.ShootoutRow, bool> RowFilter;
        public Func<WeldeRex.Reports.Analysis.ShootoutRow, double> SectorSelector;

        /// <summary>
        /// Both methods read the sector chosen by SectorIndex.
        /// </summary>
        internal bool SectorPositive(
            WeldeRex.Reports.Analysis.ShootoutRow r) =>
            r.Sector(SectorIndex) > 0;

        internal double SectorValue(
            WeldeRex.Reports.Analysis.ShootoutRow r) =>
            r.Sector(SectorIndex);
    }

    sealed class ShootoutRankCell
    {
        public WeldeRex.Reports.Analysis.ShootoutRow Shootout;
        public ShootoutComparer Comparer;

        internal string RankCellText(int k) {
            // A missing (number, sector) rank passes null to RankCell. A non-positive sector time
            // is shown as "–".
            return HtmlFormat.RankCell(Comparer.srank.TryGetValue((Shootout.Number, k), out int x) ? x : null,
                Shootout.Sector(k) > 0 ? HtmlFormat.Fixed(Shootout.Sector(k), "0.000") : "–");
        }
    }

    sealed class PointsFilter
    {
        public PointsView Points;

        internal bool HasPoints(PointsDriverView d) {
            // The null-coalescing operator binds tighter than the conditional. For an "ended"
            // source only Total counts; otherwise LiveTotal counts, falling back to Total when it
            // is null. A null result fails the pattern. Example: live source, LiveTotal null,
            // Total 12 gives true.
            return (Points.Source == "ended" ? d.Total : d.LiveTotal ?? d.Total) is > 0;
        }
    }

    sealed class LapCache
    {
        public WeldeRex.Reports.Analysis.SupportRace Race;

        /// <summary>
        /// The three matchers find the row whose car number equals the race's named highlight.
        /// </summary>
        internal bool MatchesBiggestMover(WeldeRex.Reports.Analysis.RaceRow x) => x.Number == Race.BiggestMover;

        internal bool MatchesBestTop25(WeldeRex.Reports.Analysis.RaceRow x) => x.Number == Race.BestTop25;

        internal bool MatchesMostConsistent(WeldeRex.Reports.Analysis.RaceRow x) => x.Number == Race.MostConsistent;
    }

    sealed class FinalRowFilter
    {
        public CarEntry Car;

        internal bool MatchesNumber(WeldeRex.Reports.Analysis.FinalRow f) => f.Number == Car.Number;
    }

    sealed class FastLapState
    {
        public WeldeRex.Reports.Analysis.ScRace Race;

        internal List<double> GreenLapTimes(
            ScDriver x) {
            // First throws if no race row has the driver's number. Keeps only "green" laps. A
            // driver whose Role is "Driver" gets all of the car's green laps; anyone else gets
            // only laps whose Driver index equals their own.
            return Race.Rows.First(c => c.Number == x.Number).LapTimes
                .Where(l => l.Tag == "green" && (x.Role == "Driver" || l.Driver == x.DriverIdx))
                .Select(l => l.Time)
                .ToList();
        }
    }

    sealed class FirstLapState
    {
        public List<ScDriver> started;
        public SessionPageBuilder Formatter;
        public Dictionary<string, CarSummary> CarsByNumber;

        /// <summary>
        /// The indexed Select gives DriverRow a zero-based i, which is shown as position i + 1.
        /// </summary>
        internal string BuildTable() {
            return
                "<table><tr><th class='l'>#</th><th class='l'>Driver</th><th class='l'>Car</th><th class='c'>Grid → L1</th><th class='c'>Places</th><th>Lap 1 vs ±3 grid<small>s</small></th></tr>" +
                string.Concat(started.Select(DriverRow)) + "</table>";
        }

        internal string DriverRow(
            WeldeRex.Reports.Analysis.ScDriver
                x, int i) {
            // CarsByNumber must hold every started car's number, or the indexer throws.
            return
                $"<tr {Formatter.CarRowAttributes(x.Number, false)}><td class='pos'>{i + 1}</td><td class='drv'>{(HtmlFormat.Esc(x.Name))}</td><td class='no'>#{(HtmlFormat.Esc(x.Number))}</td>" +
                $"<td class='c'>P{CarsByNumber[x.Number].Grid} → P{CarsByNumber[x.Number].Lap1Pos}</td><td class='c'>{(HtmlFormat.IntOrDash(x.L1Places))}</td><td>{(HtmlFormat.Fixed(x.L1TimeVs, 2))}</td></tr>";
        }

        internal string BuildTrafficTable(
            IEnumerable<ScDriver>
                rr,
            int start) {
            // Position numbers are start + i, so start is the number shown on the first row. For
            // example, start 11 numbers the rows 11, 12, and so on.
            TrafficRowBuilder builder = new TrafficRowBuilder();
            builder.Owner = this;
            builder.start = start;
            return
                "<table><tr><th class='l'>#</th><th class='l'>Driver</th><th class='l'>Car</th><th class='c'>Places</th></tr>"
                + string.Concat(rr.Select(builder.TrafficRow)) + "</table>";
        }
    }

    sealed class TrafficRowBuilder
    {
        public int start;
        public FirstLapState Owner;

        /// <summary>
        /// Reads CarRowAttributes through Owner.Formatter, so Owner must be set before rows are
        /// built.
        /// </summary>
        internal string TrafficRow(WeldeRex.Reports.Analysis.ScDriver
                x, int i) =>
            $"<tr {Owner.Formatter.CarRowAttributes(x.Number, false)}><td class='pos'>{start + i}</td><td class='drv'>{(HtmlFormat.Esc(x.Name))}</td><td class='no'>#{(HtmlFormat.Esc(x.Number))}</td><td class='c'>{(HtmlFormat.Int(x.Traffic))}</td></tr>";
    }

    sealed class SectorBestContext
    {
        public List<CarView> cars;
        public double[] best;
        public Dictionary<(string, int), int> rank;

        internal double MinSectorBest(int k) {
            // Unlike MinValidSector, this keeps zero or negative sector bests, and Min throws if
            // cars is empty.
            return cars.Min(c => c.SectorBest[k]);
        }

        internal string SectorBestHeader(
            int k) {
            return $"<th class='c'>S{k + 1}<small>{(HtmlFormat.Fixed(best[k], "0.000"))}</small></th>";
        }
    }

    sealed class SectorBestSelector
    {
        public int SectorIndex;
        public Func<CarView, double> SectorSelector;

        internal double SectorBestOf(CarView c) => c.SectorBest[SectorIndex];
    }

    sealed class CarSectorCell
    {
        public CarView Car;
        public SectorBestContext Context;

        /// <summary>
        /// Indexes rank directly, so every car must have an entry for (number, k) or a
        /// KeyNotFoundException is thrown.
        /// </summary>
        internal string RankCell(int k) => HtmlFormat.RankCell(Context.rank[(Car.Number, k)], HtmlFormat.Fixed(Car.SectorBest[k], "0.000"));

        /// <summary>
        /// Example: a sector best of 28.730 against a field best of 28.500 gives +0.230.
        /// </summary>
        internal string DeltaCell(int k) => "<td>" + HtmlFormat.Delta(Car.SectorBest[k] - Context.best[k], true) + "</td>";
    }

    sealed partial class LapColumns
    {
        public IReadOnlyList<LapView> laps;
        public double[] fieldBest;
    }
}

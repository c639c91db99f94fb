using System.Globalization;
using WeldeRex.Contracts.State;

namespace SessionReports;

/// <summary>The report builder's shared figures: pace bands, pit-lane facts, per-stop losses, the useful-figure
/// estimates and the chart layouts they rest on.</summary>
internal sealed partial class ReportBuilder
{
    // ---------- pace -------------------------------------------------------------

    /// <summary>A car's green lap times, fastest first.</summary>
    private List<double> Green(string n) => [.. session.GreenLaps(n).Select(l => l.Time!.Value).Order()];

    /// <summary>
    /// Mean of the fastest <paramref name="fraction"/> of the sorted laps; a negative fraction takes the laps beyond
    /// the fastest |fraction| instead (-0.7 = slowest 30 %). Null when the share holds no lap.
    /// </summary>
    private static double? MeanOfShare(List<double> sorted, double fraction)
    {
        if (sorted.Count == 0) return null;
        int n = Math.Max(1, (int)Math.Round(sorted.Count * Math.Abs(fraction)));
        IEnumerable<double> part = fraction >= 0 ? sorted.Take(n) : sorted.Skip(Math.Min(n, sorted.Count - 1));
        return part.Average();
    }

    /// <summary>The average of a car's clean race laps; null with none.</summary>
    private double? WeightedLapTime(string car) => CleanRaceLapTimes(car).ToList() is { Count: > 0 } l ? l.Average() : null;

    /// <summary>Median and count of the values; null when there are none.</summary>
    private static Estimate? Summarize(IEnumerable<double> values)
    {
        List<double> list = [.. values];
        return list.Count == 0 ? null : new Estimate(Spreadsheet.Stats.Median(list), list.Count);
    }

    /// <summary>A car with a valid timed lap.</summary>
    private bool HasValidLap(string n) => session.ValidLaps(n).Any(l => l.Time > 0);

    /// <summary>A car with a best lap, so one that takes a grid place.</summary>
    private bool HasBestLap(string n) => session.BestLapTime(n) is not null;


    /// <summary>Cell shade for a value's place within a range, green at none to red at all of it.</summary>
    private static string ShadeStyle(double value, double range) => ChartHtml.HeatStyle(value, range);

    // ---------- pit stops --------------------------------------------------------

    /// <summary>In-lap time against the driver's race pace.</summary>
    private static double? InLapLossFor(string car, PitStop p, double? pace) => p.InLap is { } t && pace is { } r ? t - r : null;

    /// <summary>Out-lap time against the driver's race pace.</summary>
    private static double? OutLapLossFor(string car, PitStop p, double? pace) => p.OutLap is { } t && pace is { } r ? t - r : null;

    /// <summary>The pit lane's length in metres: the track file's, else the timing feed's.</summary>
    internal static double? PitLaneLength(SessionReportViewModel s) =>
        s.Map?.PitLengthM is > 0 ? s.Map.PitLengthM : s.Session.Track.PitLengthMetres is > 0 and var m ? m : null;

    /// <summary>The pit speed limit in km/h and where it came from.</summary>
    internal static (double? Limit, string Source) PitSpeedLimit(SessionReportViewModel s)
    {
        if (s.Map?.PitSpeedKmh is > 0 and var map) return (map, "track file");
        string text = new([.. s.Session.Track.PitSpeed.TakeWhile(c => char.IsDigit(c) || c == '.')]);
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double kmh) && kmh > 0 ? (kmh, "timing feed") : (null, "");
    }

    internal static double? PitLaneEntry(SessionReportViewModel s) => PitLaneLength(s);

    internal static (double? Limit, string Source) PitLimit(SessionReportViewModel s) => PitSpeedLimit(s);

    /// <summary>Seconds to drive the pit lane at the limit.</summary>
    private double? LaneTransitSeconds() =>
        PitLaneLength(session) is { } m && PitSpeedLimit(session).Limit is { } kmh ? m / (kmh / 3.6) : null;

    /// <summary>The field's median lap under the safety car (no pit laps); null when there were none.</summary>
    private double? SafetyCarLapSeconds()
    {
        List<double> laps = [.. session.Cars.Keys.SelectMany(n => ScLaps(n))];
        return laps.Count == 0 ? null : Spreadsheet.Stats.Median(laps);
    }

    private IEnumerable<double> ScLaps(string n) =>
        session.Laps[n].Where(l => l.Sc && !l.InLap && !l.OutLap && !l.Red && l.Time > 0).Select(l => l.Time!.Value);

    // ---------- useful figures ---------------------------------------------------

    /// <summary>Practice run-plan figures: runs, laps per run and the longest run.</summary>
    private IEnumerable<FigureDefinition> RunPlanFigures()
    {
        yield return new FigureDefinition("Run plan", "Runs", FigureFormat.TertiaryAlt, 0,
            n => GetRuns(n).Count is > 0 and var c ? new Estimate(c, 1) : null, null, false, true);
        yield return new FigureDefinition("Run plan", "Laps per run", FigureFormat.Tertiary, 0,
            n => Summarize(GetRuns(n).Select(r => (double)r.LapCount)));
        yield return new FigureDefinition("Run plan", "Best lap", FigureFormat.Primary, -1, GetRaceSummary, null, false, true);
    }

    /// <summary>A figure's value in its format.</summary>
    private static string FormatValue(double value, FigureFormat format) => format switch
    {
        FigureFormat.Primary => ChartHtml.FormatTime(value),
        FigureFormat.PrimaryAlt => ChartHtml.FormatNumber(value, "0.0"),
        FigureFormat.Secondary => ChartHtml.FormatNumber(value, "0.00"),
        FigureFormat.SecondaryAlt => ChartHtml.FormatSigned(value, 3),
        FigureFormat.Tertiary => ChartHtml.FormatNumber(value, "0.00"),
        _ => ChartHtml.FormatNumber(value, "0"),
    };

    /// <summary>The per-car estimates of the useful-figures table.</summary>
    private sealed class BuildContext
    {
        public ReportBuilder Owner = null!;
        public double SafetyLapSeconds;

        private SessionReportViewModel S => Owner.session;
        private IEnumerable<LapRecord> Timed(string n) => S.Laps[n].Where(l => l.Time > 0 && !l.Invalid && !l.Red);
        private IEnumerable<PitStop> Regular(string n) => Owner.GetRegularStops(n);

        public bool HasStops(string n) => Owner.HasStops(n);

        /// <summary>Laps ended before the session started (the formation lap).</summary>
        public Estimate? GetFormationEstimate(string n) =>
            S.SessionStartTod > 0 ? Summarize(Timed(n).Where(l => l.TodEnd > 0 && l.TodEnd <= S.SessionStartTod + 1).Select(l => l.Time!.Value)) : null;

        public Estimate? GetOutLapEstimate(string n) => Summarize(Timed(n).Where(l => l.OutLap && l.Lap <= 1).Select(l => l.Time!.Value));

        public Estimate? GetFirstLapEstimate(string n) => Timed(n).FirstOrDefault(l => l.Lap == 1) is { } l ? new Estimate(l.Time!.Value, 1) : null;

        /// <summary>Laps started after the chequered flag.</summary>
        public Estimate? GetCoolDownEstimate(string n) =>
            S.Session.EndedTod > 0 ? Summarize(Timed(n).Where(l => l.TodStart >= S.Session.EndedTod).Select(l => l.Time!.Value)) : null;

        public Estimate? GetGapEstimate(string n) => Owner.GetRaceSummary(n);

        public Estimate? GetTop20Estimate(string n) => S.LapStats(n) is { } b ? new Estimate(b.F20, b.N) : null;

        public Estimate? GetTop70Estimate(string n) => S.LapStats(n) is { } b ? new Estimate(b.F70, b.N) : null;

        public Estimate? GetTopRemainderEstimate(string n) => S.LapStats(n) is { S30: { } s } b ? new Estimate(s, b.N) : null;

        public Estimate? GetFastestEstimate(string n) => Owner.GetWeightedSummary(n);

        public Estimate? GetStintEstimate(string n) => Summarize(Owner.StintFigs[n].Where(f => f.Deg.HasValue).Select(f => f.Deg!.Value));

        public Estimate? GetStopEstimate(string n) => Summarize(Regular(n).Where(p => p.InLap.HasValue).Select(p => p.InLap!.Value));

        public Estimate? GetStopTimeEstimate(string n) => Summarize(Regular(n).Where(p => p.OutLap.HasValue).Select(p => p.OutLap!.Value));

        public Estimate? GetStopLaneEstimate(string n) =>
            Summarize(Regular(n).Select(p => InLapLossFor(n, p, Owner.DriverPace(n, p.DriverIn))).Where(v => v.HasValue).Select(v => v!.Value));

        public Estimate? GetStopCostEstimate(string n) =>
            Summarize(Regular(n).Select(p => OutLapLossFor(n, p, Owner.DriverPace(n, p.DriverOut))).Where(v => v.HasValue).Select(v => v!.Value));

        /// <summary>Laps after the out lap until the car is back within a second of its race pace.</summary>
        public Estimate? GetStopCountEstimate(string n)
        {
            if (S.LapStats(n) is not { } pace) return null;
            List<double> counts = [];
            foreach (PitStop p in Regular(n))
            {
                int count = 0;
                foreach (LapRecord l in S.Laps[n].Where(l => l.Lap > p.Lap + 1).OrderBy(l => l.Lap))
                {
                    if (!l.Green || l.Time > pace.F70 + 1.0) { if (l.InLap || l.Sc || l.Red) break; count++; continue; }
                    counts.Add(count);
                    break;
                }
            }
            return Summarize(counts);
        }

        public Estimate? GetStopSpanEstimate(string n) => Owner.GetFilteredStopSummary(n);

        public Estimate? GetLaneEstimate(string n) => Owner.GetStopLaneSummary(n);

        public Estimate? GetCostEstimate(string n) => Summarize(Regular(n).Where(p => p.Cost.HasValue).Select(p => p.Cost!.Value));

        public Estimate? GetLongLapEstimate(string n) => Summarize(Owner.ScLaps(n));

        public Estimate? GetRelativeEstimate(string n) =>
            Summarize(Owner.ScLaps(n)) is { } sc && S.LapStats(n) is { } b && b.F70 > 0 ? new Estimate(sc.Value / b.F70, sc.Count) : null;

        /// <summary>In lap plus out lap of a stop under the safety car, minus two safety-car laps.</summary>
        public Estimate? GetStopDeltaEstimate(string n) =>
            Summarize(Owner.Stops[n].Where(p => p.SafetyCarPeriod && p.InLap.HasValue && p.OutLap.HasValue)
                .Select(p => p.InLap!.Value + p.OutLap!.Value - 2 * SafetyLapSeconds));

        public Estimate? GetRunEstimate(string n) => Owner.StintFigs[n].Count > 0 ? new Estimate(Owner.StintFigs[n].Max(f => f.Laps), 1) : null;

        public Estimate? GetPitStopEstimate(string n) => new Estimate(Owner.CountStops(n), 1);

        public Estimate? GetLapsDoneEstimate(string n) => S.Cars[n].LapsDone > 0 ? new Estimate(S.Cars[n].LapsDone, 1) : null;
    }

    /// <summary>The in/out-lap figures with the lane transit time.</summary>
    private sealed class InOutLapContext
    {
        public BuildContext Builder = null!;
        public double LaneOffset;

        /// <summary>Stationary time: the pit-lane time minus the transit at the limit.</summary>
        public Estimate? GetRelativeLaneEstimate(string n) =>
            Builder.GetLaneEstimate(n) is { } lane ? new Estimate(lane.Value - LaneOffset, lane.Count) : null;
    }

    /// <summary>The drive-through penalty: lane transit and road losses against the track the lane bypasses at race pace.</summary>
    private sealed class BypassPaceCalc
    {
        public InOutLapContext LaneBuilder = null!;
        public double? bypass;

        public Estimate? GetBypassEstimate(string n)
        {
            ReportBuilder owner = LaneBuilder.Builder.Owner;
            if (bypass is not { } metres || owner.session.TrackLength <= 0 || owner.session.LapStats(n) is not { } pace) return null;
            Estimate? roads = owner.GetFilteredStopSummary(n);
            double cost = LaneBuilder.LaneOffset - pace.F70 * metres / owner.session.TrackLength + (roads?.Value ?? 0);
            return new Estimate(cost, roads?.Count ?? 1);
        }
    }

    private sealed class FigureRowScope
    {
        public FigureDefinition Source = null!;

        public (string, Estimate?) PairWithEstimate(string car) => (car, Source.PerCar?.Invoke(car));
    }

    private sealed class FigureScope
    {
        public FigureDefinition Source = null!;

        public (string, Estimate?) PairNameWithEstimate(string car) => (car, Source.PerCar?.Invoke(car));
    }

    private sealed class CarNameScope
    {
        public string CarName = "";

        public bool MatchesCar((string, Estimate) x) => x.Item1 == CarName;
    }

    private sealed class CarNameLookup
    {
        public string CarName = "";

        public bool MatchesCar((string, Estimate) x) => x.Item1 == CarName;
    }

    // ---------- the pole holder and chart layouts ---------------------------------

    private sealed partial class PoleHolder
    {
        public ReportBuilder Owner = null!;
        public double? pole;
    }

    /// <summary>The best-lap timeline's scales and which dots get a label.</summary>
    private sealed class LabelLayout
    {
        public ReportBuilder Owner = null!;
        public double tmax;
        public double y0;
        public double y1;
        public HashSet<string> labelled = [];

        public double ScaleX(double t) => 52 + (tmax > 0 ? t / tmax : 0) * 698;

        /// <summary>Fastest at the bottom; laps beyond the axis sit on its edge.</summary>
        public double ScaleYClamped(double v) => 274 - Math.Clamp(y1 > y0 ? (v - y0) / (y1 - y0) : 0, 0, 1) * 266;

        public bool IsLabelled((double X, double Y, string Car, bool Pb) p) => labelled.Contains(p.Car);

        public bool ShouldLabel((double X, double Y, string Car, bool Pb) p) => p.Pb && p.Y <= y1 && labelled.Contains(p.Car);

        public int GetLabelPriority((double X, double Y, string Car, bool Pb) p) => Owner.session.IsTeamOrReference(p.Car) ? 0 : 1;
    }

    /// <summary>The run plan's time scale, right of the car labels.</summary>
    private sealed class RunCountChart
    {
        public ReportBuilder Owner = null!;
        public double tmax;

        public bool HasNoRuns(string car) => Owner.GetRuns(car).Count == 0;

        public double ScaleX(double t) => 110 + (tmax > 0 ? t / tmax : 0) * 640;
    }

    // ---------- sections B5, B7, B8 ------------------------------------------------

    /// <summary>B5: the track map with each micro sector in the colour of the car best through it.</summary>
    private ReportSection? BuildSectionB5(bool race)
    {
        if (session.Nseg <= 0) return null;
        IEnumerable<string> field = session.Team.Count > 0 ? session.Team.Concat(session.Reference) : session.Order;
        List<(string Car, double?[] Micro)> cars = [.. field.Where(session.Cars.ContainsKey).Select(n => (n, race ? session.AverageMicroTimes(n) : session.MicroBestTimes(n)))];
        var best = Enumerable.Range(0, session.Nseg)
            .Select(k => cars.Where(c => k < c.Micro.Length && c.Micro[k] is > 0).OrderBy(c => c.Micro[k]).Select(c => c.Car).FirstOrDefault())
            .ToList();
        if (best.All(c => c is null)) return null;
        string? map = TrackMapSvg.RenderMap(session, [.. best.Select(c => c is null ? SessionReportViewModel.NeutralColour : session.ColourFor(c))],
            [.. best.Select(c => c is null ? "" : "#" + c)], [.. best.Select(c => c is not null && session.IsTeamMember(c))], 760, 420, [.. best.Select(c => c ?? "")]);
        if (map is null) return null;
        string legend = string.Join(" ", best.Where(c => c is not null).Distinct().Select(c =>
            $"<span data-car='{ChartHtml.HtmlEncode(c!)}'><i style='background:{session.ColourFor(c!)}'></i>#{ChartHtml.HtmlEncode(c!)} {best.Count(b => b == c)}</span>"));
        return new ReportSection("B5", "Micro-sector track map", (race ? "average green-lap micro sectors" : "best micro sectors") + " · each in the colour of the quickest car through it",
            map + "<div class='lg'>" + legend + "</div>", "");
    }

    /// <summary>B7: each car's best and average speed-trap reading.</summary>
    private ReportSection? BuildSectionB7()
    {
        var rows = session.Order
            .Select(n => (n, traps: session.Laps[n].Where(l => l.Trap is > 0 && !l.Invalid).Select(l => l.Trap!.Value).ToList()))
            .Where(x => x.traps.Count > 0)
            .Select(x => (x.n, top: x.traps.Max(), avg: x.traps.Average(), count: x.traps.Count))
            .OrderByDescending(x => x.top).ToList();
        if (rows.Count == 0) return null;
        double fastest = rows[0].top;
        List<ReportRow> table = [.. rows.Select((x, i) => CreateRow(session, x.n, [i + 1, HashedCarId(x.n), DriverName(x.n),
            new ReportCell(ChartHtml.FormatNumber(x.top, "0.0"), x.top == fastest ? "sb" : "", "", x.top),
            new ReportCell(ChartHtml.FormatNumber(x.avg, "0.0"), "", "", x.avg),
            new ReportCell(ChartHtml.FormatNumber(x.top - fastest, "0.0"), "", "", x.top - fastest), x.count]))];
        return new ReportSection("B7", "Speed traps, best and average", "km/h at the speed trap · valid laps · fastest first",
            ChartHtml.RenderTableColumns(["Rank", "Car", "Driver", "Best<small>km/h</small>", "Average<small>km/h</small>", "To best<small>km/h</small>", "Laps"], table, 3, "", (3, "desc")), "");
    }

    /// <summary>B8: each car's best sectors against the field's best, and the lap they leave there.</summary>
    private ReportSection? BuildSectionB8()
    {
        var cars = session.Order.Select(n => (n, s: session.SectorBestTimes(n))).Where(x => x.s.All(v => v is > 0)).ToList();
        if (cars.Count < 2) return null;
        double[] fieldBest = [.. Enumerable.Range(0, 3).Select(k => cars.Min(c => c.s[k]!.Value))];
        List<(double, ReportRow)> rows = [];
        foreach (var (n, s) in cars)
        {
            double[] loss = [.. Enumerable.Range(0, 3).Select(k => s[k]!.Value - fieldBest[k])];
            double total = loss.Sum();
            List<ReportCell> cells = [HashedCarId(n), DriverName(n)];
            cells.AddRange(loss.Select(l => new ReportCell(l < 0.0005 ? "best" : "+" + ChartHtml.FormatNumber(l, "0.000"), l < 0.0005 ? "sb" : "", "", l)));
            cells.Add(new ReportCell("+" + ChartHtml.FormatNumber(total, "0.000"), "", "", total));
            cells.Add(new ReportCell(ChartHtml.FormatTime(s.Sum(v => v!.Value)), "", "", s.Sum(v => v!.Value)));
            rows.Add((total, CreateRow(session, n, cells)));
        }
        return new ReportSection("B8", "Sector loss to the best", "each car's best sectors against the field's best · ideal lap = its best three sectors",
            ChartHtml.RenderTableColumns(["Car", "Driver", "S1", "S2", "S3", "Total", "Ideal lap"], rows.OrderBy(r => r.Item1).Select(r => r.Item2), 2, "", (5, "asc")), "");
    }
}

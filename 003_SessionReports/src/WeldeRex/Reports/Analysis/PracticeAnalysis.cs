/*
 * Builds the practice report for each finishing car from session data. It reuses the qualifying
 * analysis for best laps and sectors, takes pace statistics from clean laps, and copies stint data
 * from the live snapshot. Rows are then ranked by best lap, and gaps to the leader are filled in.
 * Valid timed laps across the field are also reduced to a time-of-day series of successive
 * field-best improvements.
 */
using WeldeRex.Contracts.State;
using Spreadsheet;

namespace WeldeRex.Reports.Analysis;

/// <summary>
/// One stint, copied field for field from the car's snapshot runs. Nothing in it is recomputed
/// here.
/// </summary>
public sealed class PracticeRun
{
    public int RunNumber { get; init; }
    public int StartLap { get; init; }
    public int EndLap { get; init; }
    public int Laps { get; init; }
    public int Flying { get; init; }
    public double Best { get; init; }
    public double Avg { get; init; }
    public double Stdev { get; init; }
    public double Deg { get; init; }
    public string Tyre { get; init; } = "";
}

/// <summary>
/// Pos, Gap and GapPct are settable because they can only be filled once all rows exist and have
/// been sorted.
/// </summary>
public sealed class PracticeRow
{
    public string Number { get; init; } = "";
    public string Driver { get; init; } = "";
    public string Short { get; init; } = "";
    public string Abbrev { get; init; } = "";
    public string Class { get; init; } = "";
    public int Pos { get; set; }
    public double Best { get; init; }
    public int BestLapNo { get; init; }
    public double? Gap { get; set; }
    public double? GapPct { get; set; }
    public int Laps { get; init; }
    public double? TrapBest { get; init; }
    public double? TrapAvg { get; init; }
    public int NFlying { get; init; }
    public double? Top25 { get; init; }
    public double? Pace { get; init; }
    public double Sd { get; init; }
    public IReadOnlyList<PracticeRun> Runs { get; init; } = [];
    public PracticeRun? LongRun { get; init; }
    public bool Partial { get; init; }
    /// <summary>
    /// Holds every lap with a positive time. Core is the lap's Clean flag, so non-clean laps stay
    /// in the list but are marked.
    /// </summary>
    public IReadOnlyList<(int No, double T, double Tod, bool Core)> LapTimes { get; init; } = [];
}

public sealed class PracticeSession
{
    public string Code { get; init; } = "";
    public string Label { get; init; } = "";
    public IReadOnlyList<PracticeRow> Rows { get; init; } = [];
    public required QualiSession Sectors { get; init; }
    public IReadOnlyList<(double Tod, double Time, string No)> FieldBestSteps { get; init; } = [];
    public double FirstTod { get; init; }
    public double LastTod { get; init; }
}

public static class PracticeAnalysis
{
    /// <summary>
    /// A run needs at least this many flying laps and a positive average to be picked as the long
    /// run.
    /// </summary>
    public const int LongRunLaps = 5;

    public static PracticeSession Analyse(SessionData s, string code, string label)
    {
        // Runs first because its rows supply each car's Best and BestLapNo. The whole result is
        // also returned as Sectors.
        var qs = QualifyingAnalysis.Analyse(s, code, label);
        var rows = new List<PracticeRow>();
        var steps = new List<(double Tod, double Time, string No)>();
        foreach (var r in s.Final)
        {
            var comp = s.Competitors[r.Number];
            var laps = s.Laps.GetValueOrDefault(r.Number, []);
            var times = laps.Where(Clean).Select(l => l.Time).ToList();
            var order = times.Order().ToList();
            // Takes a quarter of the clean laps, rounded up, with a minimum of one. For example, 7
            // laps gives ceil(1.75) = 2, and 2 laps gives 1.
            var n25 = times.Count > 0 ? Math.Max(1, (int)Math.Ceiling(times.Count * 0.25)) : 0;
            // A car missing from the snapshot, or one whose runs are null, gets an empty run list.
            var runs = ((s.Snapshot.Cars.TryGetValue(r.Number, out var cv) ? cv.Runs : null) ?? [])
                .Select(x => new PracticeRun { RunNumber = x.N, StartLap = x.StartLap, EndLap = x.EndLap,
                                               Laps = x.LapCount, Flying = x.Flying, Best = x.Best,
                                               Avg = x.Avg, Stdev = x.Stdev, Deg = x.Deg, Tyre = x.Tyre })
                .ToList();
            // With no matching qualifying row, Best and BestLapNo fall back to 0.
            var qrow = qs.Rows.FirstOrDefault(x => x.Number == r.Number);
            rows.Add(new PracticeRow
            {
                Number = r.Number, Driver = comp.Driver, Short = QualifyingAnalysis.ShortName(comp.Driver),
                Abbrev = comp.Abbrev, Class = comp.Class,
                Best = qrow?.Best ?? 0, BestLapNo = qrow?.BestLapNo ?? 0,
                Laps = r.Laps, TrapBest = r.SpeedTrapBest, TrapAvg = r.TrapAvg,
                NFlying = times.Count,
                Top25 = order.Count > 0 ? order.Take(n25).ToList().Mean() : null,
                Pace = times.Count > 0 ? times.Mean() : null,
                Sd = times.Count > 1 ? times.StdDev() : 0,
                Runs = runs,
                LongRun = runs.Where(x => x.Flying >= LongRunLaps && x.Avg > 0).MinBy(x => x.Avg),
                Partial = cv?.Partial ?? false,
                LapTimes = [.. laps.Where(l => l.Time > 0).Select(l => (l.Lap, l.Time, l.Tod, Clean(l)))],
            });
            // field-best step chart: valid timed laps
            steps.AddRange(laps.Where(l => l.Time > 0 && !l.Invalid)
                               .Select(l => (l.Tod, l.Time, r.Number)));
        }
        // Rows with no best lap (0) sort last through the 9e9 key. OrderBy is stable, so ties keep
        // the order of s.Final.
        rows = [.. rows.OrderBy(x => x.Best > 0 ? x.Best : 9e9)];
        var fb = rows.Count > 0 ? rows[0].Best : 0.0;
        for (int i = 0; i < rows.Count; i++)
        {
            rows[i].Pos = i + 1;
            rows[i].Gap = rows[i].Best > 0 ? rows[i].Best - fb : null;
            // For example, a best of 90.0 against a leader's 88.0 gives a gap of 2.0, which is
            // about 2.27%.
            rows[i].GapPct = rows[i].Gap is { } g && fb > 0 ? 100.0 * g / fb : null;
        }
        // running field best in time-of-day order
        var fbSteps = new List<(double Tod, double Time, string No)>();
        // A lap becomes a step only if it is strictly faster than the last step. Times 92, 91,
        // 91.5, 90 give steps 92, 91, 90.
        foreach (var x in steps.OrderBy(x => x.Tod))
            if (fbSteps.Count == 0 || x.Time < fbSteps[^1].Time) fbSteps.Add(x);
        return new PracticeSession
        {
            Code = code, Label = label, Rows = rows, Sectors = qs, FieldBestSteps = fbSteps,
            FirstTod = steps.Count > 0 ? steps.Min(x => x.Tod) : 0,
            LastTod = steps.Count > 0 ? steps.Max(x => x.Tod) : 0,
        };
    }

    /// <summary>
    /// A named wrapper so the filter can be passed as a method group and reused for the Core flag.
    /// </summary>
    static bool Clean(LapData b) => b.Clean;
}

/*
 * Derives per-car figures for session reports from the shared session state: stint figures from
 * the green laps in each run, quartile averages of lap times, and the lap, position and pit series
 * that charts and tables draw from. Each method reads the session's lap lists for a named car and
 * filters them on flags such as green, valid, derived, in and out laps. The lap chosen by
 * GetFirstTimedLap feeds the results-table row. A car therefore needs at least one lap with a
 * positive time and a positive start time before that row is built, and HasTimedLaps tests exactly
 * that condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeldeRex.Contracts;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;

namespace SessionReports;

internal sealed partial class ReportBuilder
{
    /// <summary>Per-stint green-lap figures: peak (mean of the three fastest laps), drop (last three laps
    /// against the peak) and degradation (from five green laps on).</summary>
    private List<StintFigure> BuildStints(string name)
	{
		var   car = name;
		return GetRuns(car).Select(run =>
		{
			// Keeps this car's green laps inside the run's inclusive lap range, ordered by lap, so
			// that TakeLast below takes the run's closing laps.
			var     green         = session.GreenLaps(car).Where(l => run.StartLap <= l.Lap && l.Lap <= run.EndLap).OrderBy(l => l.Lap).ToList();
			var       peak             = green.Count < 3 ? (double?)null : green.Select(l => l.Time!.Value).Order().Take(3).Average();
			// Drop is positive when the closing laps are slower than the peak. For example, a last
			// three averaging 91.0 against a peak of 90.2 gives 0.8. Drop is null whenever peak is
			// null.
			double? drop      = peak is { } best ? green.TakeLast(3).Average(l => l.Time!.Value) - best : null;
			int   number = run.N, from = run.StartLap, to = run.EndLap, laps = run.LapCount;
			double?          deg   = green.Count < 5 ? null : ComputeQuartiles(green);
			return new StintFigure(number, from, to, laps, green, peak, drop, deg);
		}).ToList();
	}

    private (string Name, List<StintFigure> Stints) GetStintEntry(string name)
	{
		return (name, StintFigs[name]);
	}

    /// <summary>Average of the fastest and of the slowest quarter of a car's green laps; none below four laps.</summary>
    private (double? Fast, double? Slow) QuartileAverages(string name)
	{
		var times = session.GreenLaps(name).Select(l => l.Time!.Value).Order().ToList();
		if (times.Count < 4)
			return (null, null);
		// The quarter size is a quarter of the count, rounded with halves going to even, and never
		// less than one: 4 laps give 1, 6 laps give 2 (1.5 rounds to 2), 10 laps give 2 (2.5
		// rounds to 2).
		int quarter = Math.Max(1, (int)Math.Round(times.Count * 0.25));
		return (times.Take(quarter).Average(), times.TakeLast(quarter).Average());
	}

    private (double? Fast, double? Slow) QuartilesOf((string Name, List<StintFigure> Stints) entry)
	{
		return QuartileAverages(entry.Name);
	}

    // ------------------------------ Helpers ---------------------------------

    private string DescribeStints(string name)
	{
		    // Lists each stint's lap range, for example "#7 stints: L1–18, L19–40."
		    return "#" + ChartHtml.HtmlEncode(name) + " stints: " + string.Join(", ", StintFigs[name].Select(f => $"L{f.From}–{f.To}")) + ".";
	}

    /// <summary>Maps a value between the bounds onto the chart's vertical pixel range.</summary>
    private static double ScaleToPixels(double value, ref Bounds bounds)
	{
		// The high bound maps to pixel 8 and the low bound to 246, so larger values sit nearer the
		// top; a value midway between the bounds lands at 127.
		return 8d + 238d * (1d - (value - bounds.low) / (bounds.high - bounds.low));
	}

    private IEnumerable<double> GetLapTimes(string name)
	{
			return session.GreenLaps(name).Select(l =>
			{
				return l.Time!.Value;
			});
		}

    /// <summary>(Lap, Time) points for one car, null time for derived or untimed laps.</summary>
    private List<(double, double?)> GetLapPoints(string name)
	{
		return session.Laps[name].Select(l =>
		{
			double lap   = l.Lap;
			// A time is kept only when it is positive and measured rather than derived; every
			// other lap gives a null, which leaves a gap at that lap.
			return (lap, l.Time is > 0 && !l.Derived ? l.Time : null);
		}).ToList();
	}

    private List<(double Lap, double? Pos)> GetPositionPoints(string name)
	{
		var points = new List<(double, double?)>();
		// A positive grid slot becomes a point at lap 0, ahead of the per-lap positions; lap
		// positions of zero or below become null.
		if (session.Cars[name].Grid > 0)
			points.Add((0d, session.Cars[name].Grid));
		points.AddRange(session.Laps[name].Select(l =>
		{
			double lap = l.Lap;
			return (lap, l.Pos > 0 ? (double?)l.Pos : null);
		}));
		return points;
	}

    private	 IEnumerable<double> GetFilteredTimes(string name)
	{
			return session.ValidLaps(name).Select(l =>
			{		return l.Time!.Value;
			});
		}

    /// <summary>Laps that pit (in or out).</summary>
    private	 HashSet<int> GetPitLaps(string name)
	{
		// Collects the lap numbers of in-laps and out-laps; a lap that is both appears only once
		// in the set.
		return session.Laps[name].Where(l => l.InLap || l.OutLap).Select(l => l.Lap).ToHashSet();
	}

    private	 Dictionary<int, int> GetLapPositions(string name)
	{
		// Only laps with a positive position are kept, and a lap number that appears twice among
		// them makes ToDictionary throw.
		return session.Laps[name].Where(l => l.Pos > 0).ToDictionary(l => l.Lap, l => l.Pos);
	}

    private (string Drv, double? Best, string Kind) GetDriverSummary(string name) =>
        (name, session.BestLapTime(name), "");

    /// <summary>True for a qualifying session that sorts before the current one.</summary>
    private bool IsQualifyingBefore(SessionReportModel model) =>
        model.Kind == "Q" && model.SortKey.CompareTo(session.Model.SortKey) < 0;

    /// <summary>
    /// Uses the same lap filter as GetFirstTimedLap, whose First throws when no lap passes it; the
    /// car must also have a best lap time.
    /// </summary>
    private bool HasTimedLaps(string name) =>
        session.BestLapTime(name).HasValue && session.Laps[name].Any(l => l.Time > 0 && l.TodStart > 0);

    /// <summary>
    /// Orders by lap time, so this returns the fastest lap with a positive time and a positive
    /// start time of day, not the earliest such lap.
    /// </summary>
    private LapRecord GetFirstTimedLap(string name) =>
        session.Laps[name].Where(l => l.Time > 0 && l.TodStart > 0).OrderBy(l => l.Time).First();

    private double GetFirstTimedLapStart(string name) => GetFirstTimedLap(name).TodStart;

    /// <summary>
    /// The index is zero-based and is shown one-based. The lap-time cell also carries the raw time,
    /// and a car without a positive finishing position shows a dash.
    /// </summary>
    private ReportRow BuildTableRow(string name, int index) =>
        CreateRow(session, name, [
            (ReportCell)(index + 1),
            (ReportCell)HashedCarId(name),
            (ReportCell)DriverName(name),
            (ReportCell)ChartHtml.FormatClockSpan(GetFirstTimedLap(name).TodStart),
            new ReportCell(ChartHtml.FormatLapTime(GetFirstTimedLap(name).Time), "", "", GetFirstTimedLap(name).Time),
            session.Cars[name].Pos > 0 ? (ReportCell)session.Cars[name].Pos : (ReportCell)"–"]);

    private readonly record struct Estimate(double Value, int Count);

    private sealed record FigureDefinition(string Group, string Label, FigureFormat Fmt, int Better,
        Func<string, Estimate?>? PerCar = null, double? Track = null, bool Est = false, bool Single = false);

    internal sealed record CarRow(string Group, string Label, bool Track, ReportCell Median,
        IReadOnlyDictionary<string, ReportCell> Cars);

    private sealed partial record StintFigure(int Number, int From, int To, int Laps, IReadOnlyList<LapRecord> Green,
        double? Peak, double? Drop, double? Deg)
    {
        /// <summary>
        /// Builds a new ascending list of the green lap times on each access.
        /// </summary>
        public IReadOnlyList<double> Times => [.. Green.Select(l => l.Time!.Value).Order()];
    }
}

/*
 * Per-car lookups that report templates call on a built view model: colours, CSS classes, display
 * names, lap filters, best and second-best laps, grid order, per-segment bests and averages, and a
 * time-ordered list of line crossings. Several results are computed once and memoised in fields
 * declared with the constructor (_fc, _base, _micro, _driving, _cross), so they are not refreshed
 * later on the same instance. Most methods index Cars[n] or Laps[n] directly and so expect n to be
 * a car the constructor kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Templates;

namespace SessionReports;

internal sealed partial class SessionReportViewModel
{
    /// <summary>
    /// The counter goes up on every call, so key "chart" gives "chart1" and then "chart2"; names
    /// are unique only within one view model.
    /// </summary>
    public string NextUniqueName(string k) => k + (++_slot).ToString(Inv);

    public bool IsTeamMember(string n) => Team.Contains(n);
    public bool IsReferenceCar(string n) => Reference.Contains(n);
    public bool IsTeamOrReference(string n) => IsTeamMember(n) || IsReferenceCar(n);

    /// <summary>
    /// Team cars use their team colour; reference cars take a race slot by their index in Reference
    /// (the first gets slot 0, the second slot 1); every other car gets the neutral colour.
    /// </summary>
    public string ColourFor(string n) => IsTeamMember(n) ? TeamColour(n)
        : Reference.ToList().IndexOf(n) is var i and >= 0 ? RaceSlots[i % RaceSlots.Length]
        : NeutralColour;

    public string TeamColour(string n) => IsTeamMember(n) && TeamColours.TryGetValue(n, out var c) ? c : NeutralColour;

    /// <summary>
    /// Cars that are neither team nor reference share one assignment from PickColours.Assign, built
    /// on first call and cached in _fc. Candidates are Order followed by car keys in ordinal order,
    /// the palette is the race slots plus purple and green, and team colours are passed as a third
    /// argument. Returns null when the car received no colour.
    /// </summary>
    public string? ExtraColour(string n) => IsTeamOrReference(n) ? null
        : (_fc ??= PickColours.Assign(Order.Concat(Cars.Keys.Order(StringComparer.Ordinal))
            .Where(x => !IsTeamOrReference(x)), RaceSlots.Append(PurpleColour).Append(GreenColour), Team.Select(TeamColour)))
            .TryGetValue(n, out var c) ? c : null;

    public string TeamCssClass(string n)
    {
        var i = Team.ToList().IndexOf(n);
        // The suffix is 1-based, so the second team car gets "team o o2"; a car not in the team
        // gets an empty string.
        return i < 0 ? "" : $"team o o{(i + 1).ToString(Inv)}";
    }

    public string DisplayName(string n)
    {
        if (!Cars.TryGetValue(n, out var c)) return "";
        // For shared cars with several drivers, shows the last word of each driver's name, so "Ann
        // Lee" and "Bo Kim" give "Lee / Kim".
        if (Multi && c.Drivers.Count > 1)
        {
            return string.Join(" / ", c.Drivers.Select(d =>
                SessionData.Name(d.Name).Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? ""));
        }

        return AbbreviateName(SessionData.Name(c.Drivers.Count > 0 ? c.Drivers[0].Name : c.Driver));
    }

    /// <summary>
    /// "Ann Marie Lee" becomes "A. Marie Lee"; a single word is returned unchanged and null becomes
    /// "".
    /// </summary>
    public static string AbbreviateName(string full)
    {
        var p = (full ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return p.Length <= 1 ? (full ?? "")
            : $"{p[0][0]}. {string.Join(' ', p.Skip(1))}";
    }

    public string DriverDisplayName(string n, string driver)
    {
        if (Cars.TryGetValue(n, out var c))
        {
            // Tries the driver id first and then the name, because a lap's Driver holds the id
            // when one exists and the name otherwise.
            var entry = c.Drivers.FirstOrDefault(x => x.Id == driver) ??
                        c.Drivers.FirstOrDefault(x => x.Name == driver);
            if (entry != null)
                return SessionData.Name(entry.Name);
        }

        return SessionData.Name(driver);
    }

    /// <summary>
    /// Time is already null for non-positive values, so this keeps laps with a positive time that
    /// are not flagged invalid.
    /// </summary>
    public IEnumerable<LapRecord> ValidLaps(string n) =>
        Laps[n].Where(l => l.Time is > 0 && !l.Invalid);

    public IEnumerable<LapRecord> GreenLaps(string n) =>
        Laps[n].Where(l => l.Green);

    /// <summary>
    /// Prefers the car's reported best; otherwise the smallest positive valid lap time, or null
    /// when there is none.
    /// </summary>
    public double? BestLapTime(string n) =>
        Cars[n].Best.Time > 0 ? Cars[n].Best.Time
        : MinPositive(ValidLaps(n).Select(l => l.Time));

    /// <summary>
    /// Only qualifying can have two grids, signalled by a published "second-fastest" grid or by the
    /// category format.
    /// </summary>
    public bool TwoGrids =>
        Kind == "Q" &&
        (Session.Grids?.Any(g => g.Rule == "second-fastest") == true ||
         Model.Category.Format == "two_grids");

    public (double Time, int Lap)? SecondBestLap(string n)
    {
        var t = Cars[n].SecondBest;
        if (t is { Time: > 0 }) return (t.Time, t.Lap);
        // The fallback ignores derived laps and breaks equal times by end time of day and then by
        // lap number, so the earlier lap wins; the second entry is the answer.
        var timed = ValidLaps(n).Where(l => !l.Derived).OrderBy(x => x.Time).ThenBy(x => x.TodEnd).ThenBy(x => x.Lap)
            .ToList();
        return timed.Count >= 2 ? (timed[1].Time!.Value, timed[1].Lap) : null;
    }

    public IReadOnlyList<(string Car, double? Time, string Note)> BuildGridRows(bool second)
    {
        var rule = second ? "second-fastest" : "fastest";
        var grid = Session.Grids?.FirstOrDefault(g => g.Rule == rule);
        // A published grid with rows takes precedence; rows for cars not kept in Cars are dropped.
        if (grid?.Rows is { Count: > 0 })
            return new ReadOnlyList<(string Car, double? Time, string Note)>(
                [.. grid.Rows.Where(r => Cars.ContainsKey(r.Car)).Select(r => (r.Car, r.Time, r.Note))]);

        var eligible = Order.Where(n => Cars.ContainsKey(n)).ToList();
        if (!second)
        {
            return new ReadOnlyList<(string Car, double? Time, string Note)>(
                [.. eligible.Select(n => (n, BestLapTime(n), ""))]);
        }

        // Tie-break key is the time of day the second-best lap ended; a missing lap or a
        // non-positive end sorts last through double.MaxValue.
        double Did(string n, int lap) =>
            Laps[n].FirstOrDefault(l => l.Lap == lap)?.TodEnd is > 0 and var t ? t : double.MaxValue;

        var ranked = eligible.Where(n => SecondBestLap(n).HasValue)
            .OrderBy(n => SecondBestLap(n)!.Value.Time)
            .ThenBy(n => Did(n, SecondBestLap(n)!.Value.Lap))
            .ThenBy(n => n, StringComparer.Ordinal)
            .Select(n => (n, (double?)SecondBestLap(n)!.Value.Time, ""));

        // Cars without two usable laps follow all ranked cars, in Order sequence, with no time.
        var tail = eligible.Where(n => SecondBestLap(n) == null).Select(n => (n, (double?)null, "needs a second lap"));
        return new ReadOnlyList<(string Car, double? Time, string Note)>([.. ranked.Concat(tail)]);
    }

    public int BestLapNumber(string n)
    {
        if (Cars[n].Best.Time > 0 && Cars[n].Best.Lap > 0) return Cars[n].Best.Lap;
        var b = BestLapTime(n);
        // Without a reported lap number, takes the first lap whose time is within 1e-6 of the best
        // time; 0 when none matches.
        return b is { } v ? Laps[n].FirstOrDefault(l => l.Time is { } lt && Math.Abs(lt - v) < 1e-6)?.Lap ?? 0 : 0;
    }

    public BestLapInfo LapStats(string n) =>
        _base.TryGetValue(n, out var b) ? b : _base[n] = BestLapInfo.From(GreenLaps(n).Select(l => l.Time!.Value), 5);

    public double?[] MicroBestTimes(string n)
    {
        if (_micro.TryGetValue(n, out var m)) return m;
        var c = Cars[n];

        double?[] r;
        // Reported micro bests are used only in "MS" mode, when their count equals Nseg and at
        // least one is positive; non-positive entries become null.
        if (TimingModeName == "MS" && c.MicroBest.Count == Nseg &&
            c.MicroBest.Any(x => x > 0))
        {
            r = [.. c.MicroBest.Select(x => x > 0 ? (double?)x : null)];
        }
        else
        {
            // In "S" mode the segments are the sectors; otherwise each segment takes the minimum
            // over laps not flagged invalid, or null when no lap has a positive time there.
            r = TimingModeName == "S"
                ? SectorBestTimes(n)
                : [.. Enumerable.Range(0, Nseg)
                    .Select(i => Laps[n].Where(l => !l.Invalid && l.Micro[i] is > 0).Min(l => l.Micro[i]))];
        }

        return _micro[n] = r;
    }

    public double?[] SectorBestTimes(string n)
    {
        var c = Cars[n];
        // Reported sector bests are used when there are exactly three and one is positive;
        // otherwise each sector's minimum skips laps listing that 1-based sector in NoBestSectors.
        return c.SectorBest.Count == 3 && c.SectorBest.Any(x => x > 0)
            ? [.. c.SectorBest.Select(x => x > 0 ? (double?)x : null)]
            : [.. Enumerable.Range(0, 3)
                .Select(k => Laps[n].Where(l => !l.Invalid && !l.NoBestSectors.Contains(k + 1) && l.SectorTime(k) is > 0)
                    .Min(l => l.SectorTime(k)))];
    }

    public double?[] AverageMicroTimes(string n)
    {
        if (_driving.TryGetValue(n, out var c)) return c;
        c = new double?[Nseg];
        var laps = GreenLaps(n).ToList();
        for (var i = 0; i < Nseg; i++)
        {
            var v = laps.Where(l => l.Micro[i] is > 0).Select(l => l.Micro[i]!.Value).Order().ToList();
            if (v.Count < 3) continue;
            // Averages the fastest 70 % of a segment's times: 10 times give 7, and 5 times give
            // 3.5, which rounds to 4. Segments with fewer than three times stay null.
            var n3 = Math.Max(1, (int)Math.Round(v.Count * .7, MidpointRounding.ToEven));
            c[i] = v.Take(n3).Average();
        }

        return _driving[n] = c;
    }

    /// <summary>
    /// Every lap start with a positive time of day, paired with its car and sorted by time and then
    /// by car number; cached in _cross.
    /// </summary>
    public IReadOnlyList<(double T, string C)> Crossings =>
        _cross ??= Laps.SelectMany(kv => kv.Value.Where(l => l.TodStart > 0).Select(l => (T: l.TodStart, C: kv.Key)))
            .OrderBy(x => x.T).ThenBy(x => x.C, StringComparer.Ordinal).ToList();

    public (string? Who, double? Gap) GapSincePreviousCrossing(string n, double t)
    {
        (double T, string C)? a = null;
        // The list is sorted, so the loop stops at the first crossing at or after t and keeps the
        // last crossing by another car. The gap is t minus that crossing's time, or (null, null)
        // when no such crossing exists.
        foreach (var (tt, kk) in Crossings)
        {
            if (tt >= t) break;
            if (kk != n) a = (tt, kk);
        }

        return a is { } v ? (v.C, t - v.T) : (null, null);
    }

    /// <summary>
    /// Highest lap number across all cars, or 1 when there are no laps.
    /// </summary>
    public int MaxLap => Laps.Values.SelectMany(x => x).Select(l => l.Lap).DefaultIfEmpty(1).Max();

    public static double? MinPositive(IEnumerable<double?> v)
    {
        // With no positive values, DefaultIfEmpty yields one null and Min returns null; {null, 0,
        // 82.4, 81.9} gives 81.9.
        var m = v.Where(x => x is > 0).DefaultIfEmpty().Min();
        return m > 0 ? m : null;
    }
}

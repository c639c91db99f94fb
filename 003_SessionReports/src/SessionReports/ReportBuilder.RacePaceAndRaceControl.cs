/*
 * Builds the driver-focused and race-control sections of a session report. Race pace,
 * main-versus-co-driver deltas and driving-time splits all walk session.Order, read each car's
 * laps per driver, and return null when no car has several drivers. Pace figures come from
 * BestLapInfo.FromTimes over a driver's own green laps. The race-control section merges messages,
 * safety-car and red-flag periods into one time-sorted table. In a race, a safety-car ledger comes
 * first, with lap numbers taken from LapAtTime.
 */
using System.Text;
using WeldeRex.Contracts;

namespace SessionReports;

internal sealed partial class ReportBuilder
{
    /// <summary>
    /// Makes one row per driver run, or one row per car when the car has no named drivers. Rows
    /// sort by the fastest-70 % time, so the quickest race pace comes first.
    /// </summary>
    private ReportSection? BuildRacePace()
    {
        if (!session.Order.Any(this.HasMultipleDrivers)) return null;
        var outRows = new List<(double Sort, ReportRow R)>();
        var leader = double.MaxValue;
        var runs = new List<(string Combo, string Name, string Occup, int N, double Total, BestLapInfo? Run, double? Best)>();
        foreach (var cc in session.Order)
        {
            List<string> names = this.GetCarDrivers(cc);
            // A car without named drivers gets a single empty name, and the lap filters below then
            // match all of its laps.
            var shown = names.Count > 0 ? names : [""];
            foreach (string dn in shown)
            {
                var runLaps = session.Laps[cc].Where(l => l.Driver == dn || (dn.Length == 0 && names.Count == 0)).ToList();
                if (runLaps.Count == 0) continue;
                // pace can be null, and every pace column then shows a dash; the 5 passed here
                // matches the subtitle's "fewer than 5 green laps: no pace".
                var pace = BestLapInfo.FromTimes(session.GreenLaps(cc).Where(l => l.Driver == dn || (dn.Length == 0 && names.Count == 0)).Select(l => l.Time!.Value).ToList(), 5);
                // Only valid laps with a positive time count toward the best lap. With none,
                // DefaultIfEmpty yields 0, which is stored as null below.
                double bestRun = runLaps.Where(l => l.Time is > 0 && !l.Invalid).Select(l => l.Time!.Value).DefaultIfEmpty().Min();
                // Main is the first name in the car's driver list, and any other name is Co; a
                // single-driver car is always Main.
                runs.Add((cc, dn, !this.HasMultipleDrivers(cc) ? "Main" : (names.IndexOf(dn) == 0 ? "Main" : "Co"), runLaps.Count,
                    runLaps.Sum(l => l.Time ?? 0.0), pace, bestRun > 0 ? bestRun : null));
                // leader ends as the lowest F70 over all runs in the session, so the Gap column
                // compares every driver with the fastest race pace.
                if (pace is not null) leader = Math.Min(leader, pace.F70);
            }
        }
        // Each car's total is the sum of its listed runs, with a floor of 1 s so the division
        // never hits zero. Example: runs of 3600 s and 1800 s give 5400 s, so the shares are 67 %
        // and 33 %.
        var sframe = runs.GroupBy(p => p.Combo).ToDictionary(g => g.Key, g => Math.Max(1.0, g.Sum(x => x.Total)));
        foreach (var (combo, name, occup, nLaps, total, pace, bestRun) in runs)
        {
            string drv = name.Length > 0 ? SessionReportViewModel.AbbreviateName(session.DriverDisplayName(combo, name)) : session.DisplayName(combo);
            var row = new List<ReportCell>
            {
                this.HashedCarId(combo), ChartHtml.HtmlEncode(drv), occup,
                session.Cars[combo].Pos > 0 ? (ReportCell)session.Cars[combo].Pos : "–",
                nLaps,
                new ReportCell(ChartHtml.FormatMinutesSeconds(total), "", "", total),
                new ReportCell(ChartHtml.FormatNumber(total / sframe[combo] * 100, "0") + " %", "", "", total / sframe[combo] * 100),
                pace?.N ?? 0,
                new ReportCell(ChartHtml.FormatLapTime(bestRun), "", "", bestRun),
                pace is null ? "–" : new ReportCell(ChartHtml.FormatLapTime(pace.F20), "", "", pace.F20),
                pace is null ? "–" : new ReportCell(ChartHtml.FormatLapTime(pace.F70), Math.Abs(pace.F70 - leader) < 1e-9 ? "sb" : "", "", pace.F70),
                pace is null ? "–" : pace.F70 - leader < 1e-9 ? "—" : new ReportCell("+" + ChartHtml.FormatNumber(pace.F70 - leader, "0.000"), "", "", pace.F70 - leader),
                pace?.S30 is { } l30 ? new ReportCell(ChartHtml.FormatLapTime(l30), "", "", l30) : "–",
                pace?.Spread is { } spr ? new ReportCell(ChartHtml.FormatNumber(spr, "0.00"), "", ChartHtml.HeatStyle(spr, 2.5), spr) : "–"
            };
            // Runs without pace get a sort key of 1e9, which puts them below every ranked driver.
            outRows.Add((pace?.F70 ?? 1e9, CreateRow(session, combo, row)));
        }
        string note = session.Partial ? $"The recording stops at lap {session.LastLap}: laps and time at the wheel are the totals at that point." : "";
        return new("F2", "Race pace by driver",
            "each driver's own green laps · Main = the car's first-named driver, Co = the co-driver · laps and time at the wheel and their share of the car's race · ranked on fastest 70 % (race pace) · fewer than 5 green laps: no pace",
            ChartHtml.RenderTableColumns(["Car", "Driver", "Main/Co", "Fin", "Laps", "Time", "Share", "Green laps", "Best", "Fastest 20 %", "Fastest 70 %", "Gap", "Slowest 30 %", "Spread"],
                outRows.OrderBy(x => x.Sort).Select(x => x.R), 3, "", (10, "asc"), -1, -1, 1), note);
    }
    /// <summary>
    /// Every delta is the co-driver minus the main driver, so a negative value means the co-driver
    /// was quicker.
    /// </summary>
    private ReportSection? BuildMainVsCoDriver()
    {
        var shared = session.Order.Where(this.HasMultipleDrivers).ToList();
        if (shared.Count == 0) return null;
        var rows = new List<ReportRow>();
        foreach (var n in shared)
        {
            var car = new CarRef { name = n };
            // Relies on GetCarDrivers returning at least two names for any car that
            // HasMultipleDrivers accepts; only the first two are compared.
            var names = this.GetCarDrivers(car.name); var main = names[0]; var co = names[1];
            var mainPace = BestLapInfo.FromTimes(session.GreenLaps(car.name).Where(l => l.Driver == main).Select(l => l.Time!.Value), 5);
            var coPace = BestLapInfo.FromTimes(session.GreenLaps(car.name).Where(l => l.Driver == co).Select(l => l.Time!.Value), 5);
            // Example: a main F70 of 100.2 s and a co F70 of 100.9 s give +0.700. If either driver
            // has no pace, the cell shows a dash.
            double? dPace = mainPace is not null && coPace is not null ? coPace.F70 - mainPace.F70 : null;
            double? dBest = this.FastestLapForDriver(main, car.name) is { } mainBest && this.FastestLapForDriver(co, car.name) is { } coBest ? coBest - mainBest : null;
            var mainB = this.BestSectorAverages(car.name, main); var coB = this.BestSectorAverages(car.name, co);
            var stats = new List<ReportCell>
            {
                this.HashedCarId(car.name),
                ChartHtml.HtmlEncode(SessionReportViewModel.AbbreviateName(session.DriverDisplayName(car.name, main))),
                ChartHtml.HtmlEncode(SessionReportViewModel.AbbreviateName(session.DriverDisplayName(car.name, co))),
                dPace is null ? "–" : new ReportCell(ChartHtml.FormatSigned(dPace.Value, 3), "", ChartHtml.HeatStyle(Math.Abs(dPace.Value), 1.0), dPace),
                dBest is null ? "–" : new ReportCell(ChartHtml.FormatSigned(dBest.Value, 3), "", "", dBest)
            };
            // Each timing segment gets one column, filled only when both drivers have an average
            // for it. Its heat scale of 0.15 s is tighter than the 1.0 s used for whole-lap pace.
            for (int lo = 0; lo < session.Nseg; lo++)
                stats.Add(mainB[lo] is { } a && coB[lo] is { } b ? new ReportCell(ChartHtml.FormatSigned(b - a, 3), "", ChartHtml.HeatStyle(Math.Abs(b - a), 0.15), b - a) : "–");
            rows.Add(CreateRow(session, car.name, stats));
        }
        // Notes follow the order of session.Team, restricted to shared cars, and drop cars whose
        // description is empty.
        string tn = string.Join(" ", session.Team.Where(shared.Contains).Select(this.DescribeRacePace).Where(s => s.Length > 0));
        string sh = "shared cars · the co-driver minus the main driver, each from their own green laps · race pace = fastest 70 % · then each " + (session.TimingModeName == "MS" ? "micro-sector" : "sector") + " (average of the fastest 70 % through it) · negative = the co-driver quicker · green close, red far apart";
        return new("F4", "Main vs co-driver",
            sh,
            ChartHtml.RenderTableColumns(["Car", "Main", "Co-driver", "Race pace<small>co − main</small>", "Best lap<small>co − main</small>",
                .. Enumerable.Range(0, session.Nseg).Select(this.LapLabel)], rows, 3, "", (3, "asc"), -1, -1, 1), tn);
    }

    /// <summary>
    /// Shows only the first two drivers of each shared car, while each share divides by the time of
    /// all its drivers.
    /// </summary>
    private ReportSection? BuildDrivingTime()
    {
        if (!session.Multi) return null;
        var rows = new List<ReportRow>();
        foreach (string n in session.Order.Where(this.HasMultipleDrivers))
        {
            var by = this.GetCarDrivers(n);
            var lapsOf = by.Select(d => session.Laps[n].Count(l => l.Driver == d)).ToList();
            var timeOf = by.Select(d => session.Laps[n].Where(l => l.Driver == d).Sum(l => l.Time ?? 0.0)).ToList();
            // The floor of 1 s keeps the share division safe when no lap carries a time.
            double sum = Math.Max(1, timeOf.Sum());
            int vsp = 1; var all = session.Laps[n];
            // Counts spells as one plus each change between consecutive laps that both name a
            // driver. Example: A, A, B, B, A gives 3. A lap with an empty name breaks the
            // comparison on both sides, so A, "", B stays at 1.
            for (int i = 1; i < all.Count; i++) if (all[i].Driver.Length > 0 && all[i - 1].Driver.Length > 0 && all[i].Driver != all[i - 1].Driver) vsp++;
            // Unclassified cars show DNF with a sort value of 999, so they sink under the
            // ascending position sort.
            rows.Add(CreateRow(session, n, [session.Cars[n].Pos > 0 ? (ReportCell)session.Cars[n].Pos : new ReportCell("DNF", "", "", 999), this.HashedCarId(n),
                ChartHtml.HtmlEncode(SessionReportViewModel.AbbreviateName(session.DriverDisplayName(n, by[0]))), lapsOf[0],
                new ReportCell(ChartHtml.FormatMinutesSeconds(timeOf[0]), "", "", timeOf[0]), new ReportCell(ChartHtml.FormatNumber(timeOf[0] / sum * 100, "0") + " %", "", "", timeOf[0] / sum * 100),
                ChartHtml.HtmlEncode(SessionReportViewModel.AbbreviateName(session.DriverDisplayName(n, by[1]))), lapsOf[1],
                new ReportCell(ChartHtml.FormatMinutesSeconds(timeOf[1]), "", "", timeOf[1]), new ReportCell(ChartHtml.FormatNumber(timeOf[1] / sum * 100, "0") + " %", "", "", timeOf[1] / sum * 100), vsp]));
        }
        // Multi can be set while no car lists several drivers; then there is nothing to show.
        if (rows.Count == 0) return null;
        string note = session.Partial ? $"The recording stops at lap {session.LastLap}, so these are the totals at that point, not the full race." : "";
        return new("F3", "Driving time and laps per driver",
            "laps and time at the wheel for each driver · spells = driver spells in the car",
            ChartHtml.RenderTableColumns(["Pos", "Car", "Main", "Laps", "Time", "Share", "Co-driver", "Laps", "Time", "Share", "Spells"], rows, 3, "", (0, "asc"), -1, -1, 1), note);
    }
    /// <summary>
    /// Gives the highest lap number of the first car in Order whose start time is positive and at
    /// or before tod, or 0 if there is none. Example: laps starting at 100, 190 and 280 s; tod 200
    /// returns lap 2.
    /// </summary>
    private int LapAtTime(double tod)
    {
        if (session.Order.Count == 0) return 0;
        return session.Laps[session.Order[0]].Where(l => l.TodStart > 0 && l.TodStart <= tod).Select(l => l.Lap).DefaultIfEmpty(0).Max();
    }
    private ReportSection? BuildRaceControl()
    {
        var parts = new StringBuilder();
        if (Race && session.SafetyCarRanges.Count > 0)
        {
            var rows = new List<ReportRow>();
            int k = 0;
            foreach (var (a, b) in session.SafetyCarRanges)
            {
                k++;
                // Adds one entry per stop within 5 s of the period, so a car stopping twice counts
                // twice in "Stops under it".
                var near = session.Cars.Keys.SelectMany(n => Stops[n].Where(x => x.TimeOfDay >= a - 5 && x.TimeOfDay <= b + 5).Select(_ => n)).ToList();
                // Unlike the stop count, team cars are listed once each.
                var ours = near.Distinct().Where(session.IsTeamMember).ToList();
                int inL = this.LapAtTime(a), outL = this.LapAtTime(b);
                var msgs = session.Snap.Messages.Where(m => m.Tod >= a - 90 && m.Tod <= a + 90).Select(m => m.Text).ToList();
                string why = msgs.Count > 0 ? string.Join(" · ", msgs.Take(2)) : "";
                // The text is cut to 90 characters before HTML encoding, so the cut never splits
                // an entity.
                if (why.Length > 90) why = why[..90] + "…";
                // Laps under the safety car include both end laps. Example: from L12 to L15 gives
                // 4. The count is shown only when both laps are known and in order.
                rows.Add(new ReportRow(null, "", [k, new ReportCell(ChartHtml.FormatClockSpan(a), "", "", a), ChartHtml.FormatMinutesSeconds(a - session.SessionStartTod),
                inL > 0 ? new ReportCell("L" + inL, "", "", inL) : "–",
                outL > 0 ? new ReportCell("L" + outL, "", "", outL) : "–",
                inL > 0 && outL >= inL ? (ReportCell)(outL - inL + 1) : "–",
                new ReportCell(ChartHtml.FormatMinutesSeconds(b - a), "", "", b - a), near.Count, ours.Count > 0 ? string.Join(" ", ours.Select(n => "#" + ChartHtml.HtmlEncode(n))) : "", ChartHtml.HtmlEncode(why)]));
            }
            CaptureContext.SetNextTitle("Safety car ledger");
            parts.Append("<h3 class='h3'>Safety car ledger</h3>").Append(ChartHtml.RenderTableColumns(["SC", "Clock", "Into race", "From", "To", "Laps", "Length", "Stops under it", "Ours", "Race control near the start"], rows, 0, "", (0, "asc"), -1, -1, 1));
        }
        // Builds one event list keyed by start time-of-day, so messages and periods interleave in
        // clock order.
        var ev = new List<(double Sort, ReportRow Row)>();
        foreach (var m in session.Snap.Messages)
            ev.Add((m.Tod, new ReportRow(m.Cars.Count == 1 && session.Cars.ContainsKey(m.Cars[0]) ? m.Cars[0] : null, "",
                [new ReportCell(ChartHtml.FormatClockSpan(m.Tod), "", "", m.Tod), m.Tod > 0 ? ChartHtml.FormatMinutesSeconds(m.Tod - session.SessionStartTod) : "–", ChartHtml.HtmlEncode(m.Text)])));
        foreach (var (a, b) in session.SafetyCarRanges) ev.Add((a, new ReportRow(null, "", [new ReportCell(ChartHtml.FormatClockSpan(a), "", "", a), ChartHtml.FormatMinutesSeconds(a - session.SessionStartTod), "Safety car period, " + ChartHtml.FormatMinutesSeconds(b - a) + " long"])));
        foreach (var (a, b) in session.Red) ev.Add((a, new ReportRow(null, "", [new ReportCell(ChartHtml.FormatClockSpan(a), "", "", a), ChartHtml.FormatMinutesSeconds(a - session.SessionStartTod), "Red flag, " + ChartHtml.FormatMinutesSeconds(b - a) + " stopped"])));
        // ev holds every safety-car range, so it is empty only when no ledger was built either,
        // and nothing in parts is lost here.
        if (ev.Count == 0) return new("G1", "Race control and penalties", "messages, penalties, safety car and red flag periods", "<p class='sub'>No race control messages, safety cars or red flags in this session.</p>", "");
        // The second heading is added only when the ledger sits above it.
        if (parts.Length > 0) { CaptureContext.SetNextTitle("Messages"); parts.Append("<h3 class='h3'>Messages and periods</h3>"); }
        parts.Append(ChartHtml.RenderTableColumns(["Clock", "Into session", "Message"], ev.OrderBy(r => r.Sort).Select(r => r.Row), 3, "", (0, "asc"), -1, -1, 1));
        return new("G1", "Race control and penalties",
            Race && session.SafetyCarRanges.Count > 0 ? "the safety-car ledger (laps by the leader's count), then every message, penalty, safety car and red flag period" : "messages, penalties, safety car and red flag periods",
            parts.ToString(), "") { Long = true };
    }
}

/*
 * Builds the "Classification and race pace" report section. It turns each car's finishing
 * position, grid slot, lap-1 place, lap-time statistics, pit-stop cost and gap into one table row.
 * Pit stops are rebuilt once per builder and cached through the Stops property. BuildStopsByCar
 * uses pit-loss model stops where they exist and otherwise falls back to field medians. The
 * race-pace credit for the track the pit lane bypasses comes from PitLaneDistance and
 * MedianRacePace. MakeCell formats a one-decimal value with optional estimate, highlight and
 * tooltip markup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;
using Spreadsheet;
using static SessionReports.ChartHtml;
namespace SessionReports;
sealed partial class ReportBuilder
{
    ReportSection BuildRpClassification()
    {
        // With no classified order there is no winner to measure gaps against, so the section is
        // left out.
        if (session.Order.Count == 0)
        {
            return null;
        }
        string winner    = session.Order[0];
        // This is the smallest positive best lap across the field, not a median; the Best column
        // marks the car that matches it.
        double? laneMed  = SessionReportViewModel.MinPositive(session.Cars.Keys.Select(session.BestLapTime));
        List<BestLapInfo> paces = session.Cars.Keys.Select(session.LapStats).Where(w => w != null)
                               .Select(w => w).ToList();
        double? bestPace = paces.Count  > 0 ? paces.Min(w => w.F70) : null;
        double? bestF20  = paces.Count  > 0 ? paces.Min(w => w.F20) : null;
        // Only positive spreads are kept, sorted ascending, so the first and last entries give the
        // shading range.
        List<double> meanLaps = paces.Where(w => w.Spread > 0).Select(w => (double)w.Spread).Order().ToList();
        bool anyPoints   = session.Cars.Values.Any(c => (c.PointsMeeting ?? 0) > 0);
        List<ReportRow> rows = [];
        foreach (string car in session.Order)
        {
            CarView cv = session.Cars[car];
            ReportCell gapCell;
            if (car == winner)
            {
                gapCell = "—";
            }
            else if (cv.GapLeadLaps is > 0)
            {
                // The sort key puts lapped cars after any time gap. For example, 2 laps sorts as
                // 200000 seconds.
                gapCell = new(cv.GapLeadLaps + " lap" + (cv.GapLeadLaps > 1 ? "s" : ""),
                              "", "", (double)cv.GapLeadLaps * 100000);
            }
            else if (cv.GapLead is { } gl)
            {
                gapCell = new ReportCell(FormatNumber(gl, "0.000"), "", "", gl);
            }
            else
            {
                gapCell = "–";
            }
            ReportCell timeCell = gapCell;
            // A retirement only replaces the gap when the car finished more than three laps short
            // of the winner.
            if ((cv.Out || cv.Stopped || cv.PosStatus.Length > 0)
                && cv.LapsDone < session.Cars[winner].LapsDone - 3)
            {
                // This key sorts every DNF after every gap, and a DNF with more laps sorts
                // earlier: 40 laps gives 9999960 and 12 laps gives 9999988.
                timeCell = new($"DNF ({cv.LapsDone} laps)", "", "", 10000000 - cv.LapsDone);
            }
            BestLapInfo pace = session.LapStats(car);
            double? alp = session.BestLapTime(car);
            LapRecord firstLap = session.Laps[car].FirstOrDefault(l => l.Lap == 1);
            List<PitStop> stops = Stops[car];
            List<PitStop> stopsClose = stops.Where(x => x.Cost.HasValue).ToList();
            List<ReportCell> cells = [];
            // An unclassified car shows its status text, or "DNF", and sorts as position 999.
            cells.Add(cv.Pos > 0 ? new(cv.Pos.ToString(culture), "", "", null) : new(cv.PosStatus.Length > 0 ? HtmlEncode(cv.PosStatus) : "DNF", "", "", 999));
            cells.Add(HashedCarId(car));
            cells.Add(DriverName(car));
            int grid = cv.Grid;
            cells.Add(grid > 0 ? (ReportCell)grid : "–");
            // This is places gained. Grid 8 finishing 5th shows +3 and gets the "pb" class.
            cells.Add(grid > 0 && cv.Pos > 0 ? new ReportCell(FormatSigned(cv.Grid - cv.Pos, 0), cv.Grid > cv.Pos ? "pb" : "", "", cv.Grid - cv.Pos) : "–");
            cells.Add(firstLap is { Pos: > 0 } ? (ReportCell)firstLap.Pos : "–");
            cells.Add(pace is not null ? new ReportCell(FormatLapTime(pace.F70), bestPace is { } bp && Math.Abs(pace.F70 - bp) < 1e-9 ? "sb" : "", "", pace.F70) : "–");
            cells.Add(pace is not null ? new ReportCell(FormatLapTime(pace.F20), bestF20 is { } bf && Math.Abs(pace.F20 - bf) < 1e-9 ? "sb" : "", "", pace.F20) : "–");
            cells.Add(pace?.S30 is { } sl3 ? new ReportCell(FormatLapTime(sl3), "", "", sl3) : "–");
            // The shade is taken relative to the smallest spread over the field range. It is
            // skipped when fewer than two positive spreads exist, since the range would be zero.
            cells.Add(pace?.Spread is { } sp ? new ReportCell(FormatNumber(sp, "0.00"), "", meanLaps.Count > 1 ? ShadeStyle(sp - meanLaps[0], meanLaps[meanLaps.Count - 1] - meanLaps[0]) : "", sp) : "–");
            cells.Add(new(FormatLapTime(alp), alp is { } a1 && laneMed is { } a2 && Math.Abs(a1 - a2) < 1e-6 ? "sb" : "", "", alp));
            cells.Add(cv.PitStops);
            // A total is shown only when every stop of the car has a cost. One uncosted stop gives
            // "–".
            int costN = stops.Count == stopsClose.Count && stopsClose.Count > 0 ? 1 : 0;
            cells.Add(costN > 0
                ? new ReportCell(FormatNumber(stopsClose.Sum(x => x.Cost!.Value), "0.0"), stopsClose.Any(x => x.CostEstimated) ? "est" : "", "", stopsClose.Sum(x => x.Cost!.Value))
                : "–");
            cells.Add(timeCell);
            // The row is copied so the optional points cell can be appended. The header list below
            // grows the same way so that columns stay aligned.
            List<ReportCell> tail = [.. cells];
            if (anyPoints)
            {
                tail.Add(cv.PointsMeeting is { } pts ? (ReportCell)pts : "–");
            }
            rows.Add(CreateRow(session, car, tail));
        }
        // This can still be null when no car passes HasSummary, and the take-away sentence is then
        // empty.
        string fastest = paces.Count > 0 ? session.Cars.Keys.Where(HasSummary).MinBy(GetSummaryValue) : null;
        List<string> heads = ["Pos", "Car", "Driver", "Grid", "±", "L1",
                              "Race pace<small>fastest 70 %</small>", "Fastest 20 %", "Slowest 30 %",
                              "Spread", "Best", "Stops",
                              "Stop cost<small>total s, est.</small>",
                              "Gap"];
        if (anyPoints)
        {
            heads.Add("Pts");
        }

        string mid = session.Partial
            ? $"order at lap {session.LastLap} (the recording stops there)"
            : "finishing order";
        string note = mid +
            " · grid, places gained and place at the end of lap 1 · race pace from " +
            "green laps only (no lap 1, in or out laps, safety car or red-flag laps) · " +
            "spread = slowest 30 % minus fastest 70 % · stop cost = every stop's entry " +
            "loss + pit lane + exit-road loss minus the track the lane bypasses · gap to the winner";
        string take = fastest != null
            ? $"#{HtmlEncode(fastest)} {DriverName(fastest)} had the best race pace ({FormatLapTime(session.LapStats(fastest).F70)})."
            : "";
        return new("A3", "Classification and race pace", note, RenderTableColumns(heads, rows, 3, "", (0, "asc"), -1, -1, 1), take);
    }

    /// <summary>
    /// This is built lazily on first use and then reused for the rest of this builder's life.
    /// </summary>
    Dictionary<string, List<PitStop>> Stops => stopsByCar ??= BuildStopsByCar();

    /// <summary>Distance along the main line from pit entry to pit exit, when it is under half a lap.</summary>
    double? PitLaneDistance()
    {
        TrackView tk = session.Session.Track;
        if (tk.PitEntryFromMain is not { } entry || tk.PitExitFromMain is not { } exit || session.TrackLength <= 0)
        {
            return null;
        }
        // The double modulo wraps negative differences. With a 5000 m track, entry at 4800 and
        // exit at 200: (−4600 % 5000 + 5000) % 5000 = 400.
        double exitRoad = ((exit - entry) % session.TrackLength + session.TrackLength) % session.TrackLength;
        // A zero distance, or one of half a lap or more, is treated as unusable.
        return exitRoad > 0 && exitRoad < session.TrackLength / 2 ? exitRoad : null;
    }

    /// <summary>Median race pace over the cars that have one.</summary>
    double? MedianRacePace() => session.Cars.Keys.Select(session.LapStats).Where(w => w != null)
                             .Select(w => w.F70).ToList() is [_, ..] all
        ? Stats.Median(all)
        : null;
    /// <summary>
    /// Key collisions in either ToDictionary call throw. These are a car and lap pair among
    /// non-outlier model stops, or a repeated lap number for one car.
    /// </summary>
    Dictionary<string, List<PitStop>> BuildStopsByCar()
    {
        Dictionary<string, List<PitStop>> dict = new(StringComparer.Ordinal);
        Dictionary<(string Car, int Lap), PitLossStop> stops = session.Model.PitLoss?.Stops
            .Where(x => !x.Outlier).ToDictionary(x => (x.Number, x.Lap)) ?? new Dictionary<(string Car, int Lap), PitLossStop>();
        PitLossSession pl = session.Model.PitLoss;
        // Field medians stand in for entry and exit-road losses when a stop has no model entry. In
        // that case the stop is flagged CostEstimated.
        double? clean  = pl?.FieldEntryMedianS;
        double? erod   = pl?.FieldExitMedianS;
        double? exitRoad = PitLaneDistance();
        double? q = MedianRacePace();
        foreach (string co in session.Cars.Keys)
        {
            Dictionary<int, LapRecord> laps = session.Laps[co].ToDictionary(l => l.Lap);
            BestLapInfo pace = session.LapStats(co);
            // A car without lap statistics is credited at the field median pace.
            double? star = pace?.F70 ?? q;
            List<PitStop> ns = [];
            foreach (PitEventView pc in session.Cars[co].PitEvents ?? [])
            {
                if (pc.LaneTime is not { } pt || pc.Entry is not { } et)
                {
                    continue;
                }
                // The in-lap is the pit lap or the lap before it if either is flagged as an
                // in-lap. Otherwise it is the latest lap that started more than one second before
                // pit entry.
                LapRecord lap = new[] { pc.Lap, pc.Lap - 1 }.Select(k => laps.GetValueOrDefault(k)).FirstOrDefault(l => l is { InLap: true })
                        ?? session.Laps[co].Where(l => l.TodStart > 0 && l.TodStart < et - 1).MaxBy(l => l.TodStart);
                if (lap is null)
                {
                    continue;
                }
                // oo is the out lap, o3 the lap after it, and io the lap before the in-lap.
                laps.TryGetValue(lap.Lap + 1, out LapRecord oo);
                laps.TryGetValue(lap.Lap + 2, out LapRecord o3);
                laps.TryGetValue(lap.Lap - 1, out LapRecord io);
                double? entryTod = lap.TodStart > 0 ? et - lap.TodStart : null;
                double? inT = oo?.Time;
                // A missing out-lap time is derived from the start times of the out lap and the
                // following lap.
                if (oo is not null && inT is null && o3?.TodStart > 0 && oo.TodStart > 0)
                {
                    inT = o3.TodStart - oo.TodStart;
                }

                // This is the time of day at which the out lap ends, taken from the first source
                // that is available.
                double? inLap = oo switch
                {
                    null => null,
                    { TodEnd: > 0 } => oo.TodEnd,
                    _ when o3?.TodStart > 0 => o3.TodStart,
                    _ when oo.TodStart > 0 && inT is { } t => oo.TodStart + t,
                    _ => null
                };
                // This is the time from pit exit to the end of the out lap, stored as OutPart.
                double? cost = pc.Exit is { } ex && inLap is { } ip && ip > ex ? ip - ex : null;
                // The model is looked up by the event's lap first and then by the resolved in-lap
                // number.
                if (!stops.TryGetValue((co, pc.Lap), out PitLossStop model))
                {
                    stops.TryGetValue((co, lap.Lap), out model);
                }
                double? edge = model?.EntryS     ?? clean;
                double? xo   = model?.ExitRoadS  ?? erod;
                double? total = edge is { } eg && xo is { } xr
                             ? eg + pt + xr
                             : null;
                // The time for the bypassed track is subtracted at the car's pace. Total 30 s at
                // 90 s pace with 400 m bypassed on 5000 m gives 30 − 7.2 = 22.8 s.
                double? cost2 = total is { } tg && exitRoad is { } tor && star is { } s && session.TrackLength > 0
                        ? tg - s * tor / session.TrackLength
                        : null;
                // Entry time is kept only below four lane times plus 300 s, for example under 380
                // s for a 20 s lane. OutPart must be under 600 s. Positions before and after come
                // from the lap before the in-lap and the lap two after it, falling back to the
                // in-lap and out-lap.
                ns.Add(new PitStop
                {
                    Lap     = lap.Lap,
                    Lane    = pt,
                    InLap   = lap.Time,
                    OutLap  = inT,
                    Entry   = entryTod is { } k0 && k0 > 0 && k0 < pt * 4 + 300 ? entryTod : null,
                    OutPart = cost  is > 0 and < 600 ? cost : null,
                    PosIn   = (io ?? lap).Pos is > 0 and var k1 ? k1 : null,
                    PosOut  = (o3 ?? oo)?.Pos is > 0 and var k2 ? k2 : null,
                    TimeOfDay = et,
                    SafetyCarPeriod = lap.Sc || (oo?.Sc ?? false),
                    EntryLoss = model?.EntryS, ExitLoss = model?.ExitRoadS,
                    DriverIn  = lap.Driver,
                    DriverOut = oo?.Driver ?? lap.Driver, Total = total, Cost = cost2, CostEstimated = model is null
                });
            }
            dict[co] = ns;
        }
        return dict;
    }

    /// <summary>
    /// A missing value still carries the highlight background but has no sort value.
    /// </summary>
    static ReportCell MakeCell(double? value, bool highlight, bool estimated = false, string title = "") => value.HasValue
        ? new(
            title.Length > 0 ? $"<span title='{HtmlEncode(title)}'>{FormatNumber(value.GetValueOrDefault(), "0.0")}</span>" : FormatNumber(value.GetValueOrDefault(), "0.0"),
            estimated ? "est" : "",
            highlight ? "background:#fbefc4" : "",
            value.GetValueOrDefault()) : new("–", "", highlight ? "background:#fbefc4" : "", null);
}

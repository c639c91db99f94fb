/*
 * Builds HTML report sections from one session's timing data: kerb hops and shortcuts per car,
 * laps per stint or run, every lap of the team's cars, data-quality notes, fixed definitions and
 * race pace. Each builder reads the shared session state and returns a ReportSection, or null when
 * there is nothing to show; the data-quality and definitions builders always return one. Tables
 * are lists of ReportRow values made of ReportCell entries, which carry display text, a style
 * marker such as "pb", "sb" or "del", an optional bar and the raw value. The rows are rendered
 * through ChartHtml.RenderTableColumns. A per-car dictionary is built on first read and cached in
 * a field, and a static helper fits a least-squares slope of lap time against lap number.
 */
using System.Text;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;

namespace SessionReports;

/// <summary>Builds the report's sections.</summary>
internal sealed partial class ReportBuilder
{
    /// <summary>
    /// Built on first read from every key in session.Cars through BuildStints, then stored in
    /// sectorsByCar so later reads reuse the same dictionary.
    /// </summary>
    private Dictionary<string, List<StintFigure>> StintFigs => sectorsByCar ?? (sectorsByCar = session.Cars.Keys.ToDictionary(n => n, BuildStints));

    // ---- kerb hops & shortcuts -------------------------------------------

    private ReportSection? BuildKerbHopsSection()
    {
        // "N" in both flags hides the section outright. "Y" in either flag forces a placeholder
        // section when no events exist. Any other value shows the section only when events are
        // present.
        var tl = session.Snap.TrackLimits;
        if (tl.ShowCurbHops == "N" && tl.ShowShortCut == "N") return null;
        // Per-car tally: kerb hop count, shortcut count, distinct laps in ascending order, and
        // distinct turn labels.
        var agg = new Dictionary<string, (int hops, int cuts, SortedSet<int> laps, SortedSet<string> where)>(StringComparer.Ordinal);
        foreach (var ev in tl.Events)
        {
            // A car seen for the first time starts at zero counts with empty sets. The tuple is a
            // value type, so the updated copy must be written back into the dictionary.
            if (!agg.TryGetValue(ev.Car, out var a)) a = (0, 0, new(), new(StringComparer.Ordinal));
            // Any event kind other than "kerb_hop" is counted as a shortcut. For example, two
            // kerb_hop events and one other event, all on lap 5, give 2 hops, 1 cut and laps {5}.
            a = ev.Kind == "kerb_hop" ? (a.hops + 1, a.cuts, a.laps, a.where) : (a.hops, a.cuts + 1, a.laps, a.where);
            a.laps.Add(ev.Lap);
            // Events with an empty turn add no location. An estimated turn gets a dagger, so "T4"
            // and "T4 †" stay separate entries.
            if (ev.Turn.Length > 0) a.where.Add("T" + ev.Turn + (ev.Estimated ? " †" : ""));
            agg[ev.Car] = a;
        }
        if (agg.Count == 0)
            return tl.ShowCurbHops != "Y" && tl.ShowShortCut != "Y" ? null
                : new ReportSection("G2", "Kerb hops and shortcuts", "counted from the Natsoft feed",
                    "<p class='sub'>No kerb hops or shortcuts in this session.</p>", "");

        // Cars are ranked by hops plus shortcuts, highest first, with ties broken by ordinal car
        // id.
        var rows = agg.OrderByDescending(kv => kv.Value.hops + kv.Value.cuts).ThenBy(kv => kv.Key, StringComparer.Ordinal).Select(BuildTimingRow);
        return new ReportSection("G2", "Kerb hops and shortcuts",
            "counted from the Natsoft feed · laps struck through · † turn estimated",
            ChartHtml.RenderTableColumns(["Car", "Driver", "Kerb hops", "Shortcuts", "Laps", "Where"], rows, 2, "", (2, "desc"), -1, -1, 1),
            "");
    }

    // ---- laps per stint ----------------------------------------------------

    private ReportSection? BuildStintLapsSection()
    {
        // Sessions of kind "S" get no stint or run table.
        if (session.Kind == "S") return null;
        var body = new List<ReportRow>();
        // One row per run per car, with cars in session order.
        foreach (var n in session.Order) foreach (var r in GetRuns(n))
        {
            // The From and To cells show "L" plus the lap number but keep the plain number as
            // their sort value. A zero best lap, a missing or non-positive pit-lane time, and a
            // non-positive position all show as a dash.
            body.Add(CreateRow(session, n,
                [HashedCarId(n), DriverName(n), r.N, new ReportCell("L" + r.StartLap, "", "", r.StartLap), new ReportCell("L" + r.EndLap, "", "", r.EndLap), r.LapCount,
                r.Best > 0 ? new ReportCell(ChartHtml.FormatLapTime(r.Best), "", "", r.Best) : "–",
                r.PitLaneBefore is > 0 ? new ReportCell(ChartHtml.FormatClockSpan(r.PitLaneBefore.Value), "", "", r.PitLaneBefore) : "–",
                session.Cars[n].Pos > 0 ? (ReportCell)session.Cars[n].Pos : "–"]));
        }
        // Returns null when no car has any runs.
        if (body.Count == 0) return null;
        return new ReportSection("G4", Race ? "Laps per stint" : "Laps per run", "how each car's laps split up",
            ChartHtml.RenderTableColumns(["Car", "Driver", Race ? "Stint" : "Run", "From", "To", "Laps", "Best", "Pit lane before", "Pos"], body, 2, "", (8, "asc"), -1, -1, 1), "");
    }

    // ---- laps, team cars ---------------------------------------------------

    private ReportSection? BuildTeamLapsSection()
    {
        if (session.Team.Count == 0) return null;
        // Session-best time of each of the three sectors, used to mark matching sector cells "sb".
        var best = new[] { 0, 1, 2 }.Select(SectorBest).ToArray();
        var sb = new StringBuilder();
        foreach (var n in session.Team)
        {
            var pb = session.BestLapTime(n);
            var rows = new List<ReportRow>();
            foreach (var l in session.Laps[n])
            {
                // Only notes of kind info, pit, limit or warn are kept. They are joined and cut to
                // 60 characters before encoding, so the cut cannot split an HTML entity.
                var note = string.Join(", ", l.Notes.Where(x => x.Kind is "info" or "pit" or "limit" or "warn").Select(x => x.Text));
                if (note.Length > 60) note = note[..60];
                // Each prefix is prepended in turn, so a deleted in lap under safety car reads
                // "Deleted. SC. In lap. …". Trim removes the trailing space when the note was
                // empty. The "In lap" and "Out lap" prefixes are skipped when the note already
                // says so.
                if (l.InLap && !note.Contains("In lap", StringComparison.Ordinal)) note = ("In lap. " + note).Trim();
                if (l.OutLap && !note.Contains("Out lap", StringComparison.Ordinal)) note = ("Out lap. " + note).Trim();
                if (l.Sc) note = ("SC. " + note).Trim();
                if (l.Invalid) note = ("Deleted. " + note).Trim();
                List<ReportCell> r = new() { l.Lap };
                // A lap time within 1e-6 s of the car's best is marked "pb". Otherwise an invalid
                // lap is marked "del". Derived times get a dagger.
                r.Add(new ReportCell(ChartHtml.FormatLapTime(l.Time) + (l.Derived ? " †" : ""), l.Time is { } t && pb is { } p && Math.Abs(t - p) < 1e-6 ? "pb" : l.Invalid ? "del" : "", "", l.Time));
                for (var i = 0; i < 3; i++) { var s = l.SectorTime(i); r.Add(new ReportCell(ChartHtml.FormatLapTime(s), s is { } x && best[i] is { } y && Math.Abs(x - y) < 1e-6 ? "sb" : "", "", s)); }
                r.AddRange([l.Pos > 0 ? (ReportCell)l.Pos : "–", l.Trap is { } tr ? ChartHtml.FormatNumber(tr, "0") : "–", ChartHtml.FormatClockSpan(l.TodStart), ChartHtml.HtmlEncode(note)]);
                rows.Add(new ReportRow(null, "", r));
            }
            // Set just before each car's heading and table are appended, so the title "#" plus the
            // car number goes with that car's table.
            CaptureContext.SetNextTitle("#" + n);
            sb.Append($"<h3 class='h3' style='color:{session.TeamColour(n)}'>#{ChartHtml.HtmlEncode(n)} {DriverName(n)}</h3>")
              .Append(ChartHtml.RenderTableColumns(["Lap", "Time", "S1", "S2", "S3", "Pos", "Trap", "Started", "Note"], rows, 1, "", (0, "asc"), -1, -1, 1));
        }
        // Long is set because this section holds a full lap table for every team car.
        return new ReportSection("G3", "All laps, team cars", "every lap of our cars · green = car's best · purple = session-best sector · † = derived time", sb.ToString(), "") { Long = true };
    }

    // ---- data quality ------------------------------------------------------

    private ReportSection BuildDataQualitySection()
    {
        var c = session.Snap.Counters;
        // Cars with no LapsNotCaptured value count as zero in the sum.
        var lap = new List<string> { $"Laps recorded: {c.Laps} · feed gaps: {c.FeedGaps} · laps not captured: {session.Cars.Values.Sum(c => c.LapsNotCaptured ?? 0)} · unrecognised records: {c.Unrecognised}" };
        // The lines built here contain their own markup and are not encoded. Lines taken from the
        // model and circuit figures are HTML-encoded.
        if (session.Partial) lap.Add($"<b>Recording stops at lap {session.LastLap} of {session.Session.LengthLaps}</b>: positions, gaps, stints and driving times are as they stood at lap {session.LastLap}.");
        lap.AddRange(session.Model.DataQuality.Select(ChartHtml.HtmlEncode));
        var od = session.Snap.OrderDiscrepancies;
        if (od.Count > 0) lap.Add($"Order checks against Natsoft: {od.Count} of {od.Checked} lap records differed in a field (mostly intermediate splits).");
        if (session.TimingModeName == "S") lap.Add("No micro-sector splits are sent in this session, so the three sectors stand in for micro-sectors.");
        // This line is added only when at least one stop was under caution or unmeasured.
        if (session.Model.PitLoss is { } pl && (pl.CautionStops > 0 || pl.UnmeasuredStops > 0))
            lap.Add($"Pit entry and exit-road loss: {pl.Stops.Count} green stops measured; {pl.CautionStops} under a caution and {pl.UnmeasuredStops} without the loops either side were not measured (the field's median stands in for them, marked est.).");
        // Uses the session's own track figures when there are any, otherwise the map's figures,
        // which may be null when there is no map.
        var circuit = (session.Session.Track.SessionFigures is { Count: > 0 } f ? f : session.Map?.Figures);
        lap.AddRange(WeldeRex.Tracks.CircuitFigures.DataQualityLines(circuit).Select(ChartHtml.HtmlEncode));
        lap.Add("Source: the Natsoft timing feed as this laptop timed it, replayed through the Allavel engine.");
        return new ReportSection("G6", "Data quality", "what is missing from the data, and where",
            "<ul class='dq'>" + string.Concat(lap.Select(x => "<li>" + x + "</li>")) + "</ul>", "");
    }

    /// <summary>
    /// Fixed text describing the measures used across the report; it depends on no session data.
    /// </summary>
    private static ReportSection BuildDefinitionsSection() => new("G5", "Definitions and data sources", "how every number in this report is measured",
        """
        <ul class='dq'>
        <li><b>Source</b>: the Natsoft timing feed as this laptop timed it: the leaderboard (positions, lap and sector times, pit flags, gaps, meeting points), loop crossings (micro-sectors), pit-lane passings, flags and race-control messages. Every figure belongs to this session alone.</li>
        <li><b>Green lap</b>: a timed, valid lap that is not lap 1, an in lap, an out lap, or under safety car or red flag.</li>
        <li><b>Fastest 20 % / fastest 70 % / slowest 30 %</b>: each car's green laps sorted; the average of the quickest 20 % (ultimate pace), the quickest 70 % (race pace) and the slowest 30 % (mistakes, traffic, bad luck). <b>Spread</b> = slowest 30 % minus fastest 70 %. Practice long runs use the same splits on runs of 8 or more green laps.</li>
        <li><b>Best lap, gap, gap %</b>: best valid lap; gap to the session's best; gap as a percentage of it. <b>Best sectors</b> as Natsoft keeps them: the best of each sector on any lap, except a sector struck by a kerb hop or shortcut.</li>
        <li><b>Ideal lap</b>: best S1 + S2 + S3 (best micro-sectors added where they are sent). <b>Rolling lap</b>: best three sectors in a row, which may cross the control line. <b>Left on table</b> = best lap minus ideal.</li>
        <li><b>Micro-sectors</b>: the track split at every timing loop (positions in the header). The first segment of an out lap starts at the pit exit and is not timed.</li>
        <li><b>Pit stop</b>: <b>in lap</b> = control line to the pit entry line; <b>pit lane</b> = pit entry line to pit exit line, the stop included (Natsoft sends no stationary time); <b>out lap</b> = pit exit line to the control line. <b>Entry loss</b> = last loop before the pit entry to the entry line, and <b>exit-road loss</b> = pit exit line to the first loop at least 400 m past it, each minus the car's own green pace over that road (est.). <b>Stop cost</b> = entry loss + pit lane + exit-road loss minus the car's race pace over the track the pit lane bypasses: what the stop costs against staying out (est.). Whole in and out laps are not used for it.</li>
        <li><b>Stint</b>: the laps between pit stops. <b>Peak</b> = average of the stint's 3 fastest green laps; <b>drop-off</b> = its last 3 green laps minus the peak; <b>deg</b> = slope of its green lap times, seconds per lap.</li>
        <li><b>Positions</b>: grid is the car's slot on Natsoft's grid for this race; lap 1 places = grid minus position at the end of lap 1; lead changes = laps on which a different car led at the line.</li>
        <li><b>Points</b>: Natsoft's meeting points at the flag.</li>
        <li><b>Honest values</b>: – = not known or not measured; est. = estimated (italic in a table); † = inferred or derived (a time Natsoft blanked, a turn worked out from the loops); a grey value comes from fewer than 3 samples.</li>
        <li><b>Sort arrows</b>: ▲ in a column header means the table is ordered on that column, smallest first; ▼ largest first. In the HTML, click any header to re-sort.</li>
        <li><b>Head to head</b> (HTML only): click any car in a table or chart to compare it with our cars. Every chart and table then greys out the rest. Click more cars to add them, click again to remove. The track maps stay as they are. Hover a line for the car, the lap and the value.</li>
        </ul>
        """, "");

    // ---- pace --------------------------------------------------------------

    private ReportSection? BuildRacePaceSection()
    {
        // Only cars with at least 3 green laps are kept. That keeps the fastest-20 % and
        // fastest-70 % means non-null, so .Value is read directly. The "is var" patterns always
        // match, so spread is the MeanOfShare(-0.7) value minus the fastest-70 % mean, and it is
        // null when the first is null.
        var rows = session.Order.Select(n => new { n, g = session.BestLapTime(n), seg = Green(n) }).Where(x => x.seg.Count >= 3)
            .Select(x => new { x.n, x.g, x.seg, p = MeanOfShare(x.seg, 0.2).Value, p70 = MeanOfShare(x.seg, 0.7).Value, sl = MeanOfShare(x.seg, -0.7), spread = MeanOfShare(x.seg, 0.7) is var f && MeanOfShare(x.seg, -0.7) is var s1 ? s1 - f : null })
            .ToList();
        if (rows.Count == 0) return null;

        // bestA and bestF are the field's lowest fastest-20 % and fastest-70 % means, marked "sb"
        // by exact equality. leader is the lowest positive best lap.
        var bestA = rows.Min(r => r.p); var bestF = rows.Min(r => r.p70); var leader = SessionReportViewModel.MinPositive(rows.Select(r => r.g));
        // Sorted spreads are used to scale each spread bar from the smallest spread to the
        // largest. For spreads 0.4, 1.0 and 1.6, the car at 1.0 gets a bar of 0.6 out of 1.2.
        var sp = rows.Where(x => x.spread is not null).Select(x => x.spread!.Value).Order().ToList();
        // Rows are ordered by fastest-70 % mean. The car on bestF shows an em dash in the Gap
        // column; every other car shows its margin with a leading "+".
        var body = rows.OrderBy(x => x.p70).ThenBy(x => x.n, StringComparer.Ordinal).Select(x => CreateRow(session, x.n,
            [HashedCarId(x.n), DriverName(x.n), session.Cars[x.n].Pos > 0 ? (ReportCell)session.Cars[x.n].Pos : "–",
            new ReportCell(ChartHtml.FormatLapTime(x.g), x.g is { } g && leader is { } lb && Math.Abs(g - lb) < 1e-6 ? "sb" : "", "", x.g),
            new ReportCell(ChartHtml.FormatLapTime(x.p), x.p == bestA ? "sb" : "", "", x.p),
            new ReportCell(ChartHtml.FormatLapTime(x.p70), x.p70 == bestF ? "sb" : "", "", x.p70),
            x.p70 == bestF ? "—" : new ReportCell("+" + ChartHtml.FormatNumber(x.p70 - bestF, "0.000"), "", "", x.p70 - bestF),
            new ReportCell(ChartHtml.FormatLapTime(x.sl), "", "", x.sl),
            x.spread is { } sx ? new ReportCell(ChartHtml.FormatNumber(sx, "0.00"), "", sp.Count > 1 ? ChartHtml.FormatBar(sx - sp[0], sp[^1] - sp[0]) : "", sx) : "–",
            x.seg.Count])).ToList();
        // When cars tie, MinBy keeps the first one in session order.
        var tb = rows.MinBy(r => r.p70)!.n;
        var full = rows.Max(r => r.seg.Count);
        // Only cars with the highest green-lap count compete for the spread mention, and the first
        // one in spread order is named. When no car qualifies, the reading names only the pace
        // leader.
        var first = rows.Where(x => x.seg.Count == full).OrderBy(r => r.spread).FirstOrDefault()?.n;
        var reading = $"#{ChartHtml.HtmlEncode(tb)} {DriverName(tb)} had the best race pace.{(first is null ? "" : $" #{ChartHtml.HtmlEncode(first)} {DriverName(first)} had the smallest spread, the cleanest race.")}";
        return new ReportSection("D1", "Race pace",
            "green laps only (no lap 1, in or out laps, safety car or red-flag laps) · ranked on fastest 70 % · spread = slowest 30 % minus own fastest 70 %, the cost of mistakes and bad luck",
            ChartHtml.RenderTableColumns(["Car", "Driver", "Fin", "Best", "Fastest 20 %", "Fastest 70 %", "Gap", "Slowest 30 %", "Spread", "Green laps"], body, 2, "", (5, "asc"), -1, -1, 1),
            reading);
    }

    /// <summary>
    /// Returns the least-squares slope of lap time against lap number, in seconds per lap; for
    /// example, laps 1, 2 and 3 at 90.0, 90.2 and 90.4 give 0.4 / 2 = 0.2. It returns 0 when every
    /// lap number is the same, so a single lap gives 0. Every Time must have a value, and an empty
    /// list throws from Average.
    /// </summary>
    private static double ComputeQuartiles(IReadOnlyList<LapRecord> xs)
    {
        var mx = xs.Average(l => l.Lap);
        var my = xs.Average(l => l.Time!.Value);
        var den = xs.Sum(l => (l.Lap - mx) * (l.Lap - mx));
        return den <= 0 ? 0 : xs.Sum(l => (l.Lap - mx) * (l.Time!.Value - my)) / den;
    }
}

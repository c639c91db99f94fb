/*
 * Builds two optional report pages as HTML inside PageSpec objects: the pit-lane time lost per car
 * and per stop, and each car's kerb hops and shortcuts. Each builder returns null when the session
 * has nothing to show. Otherwise it concatenates table markup in a StringBuilder, using the shared
 * HtmlFormat helpers and the partial class's row, class-cell and driver formatters. Medians come
 * from Stats.Median over non-outlier ("green") stops only. Outlier stops are still listed, but
 * kept out of every median and out of the shading range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeldeRex.Contracts.State;
using WeldeRex.Reports;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;
using Spreadsheet;

namespace SessionReports;

internal sealed partial class SessionPageBuilder {
/// <summary>
/// Returns null when there is no pit-loss data or no stops, so a session without pit stops gets no
/// page.
/// </summary>
private PageSpec BuildPitLossPage() {
PitLossSession p = sessionReport.PitLoss;
if (p == null || p.Stops == null || p.Stops.Count <= 0) {
return null;
}
// Green stops feed the field medians, the shading range and the stop count in the KPI row and
// hero.
List<PitLossStop> green = p.Stops.Where((PitLossStop s) => !s.Outlier).ToList();
// Each car keeps all its stops and its green ones, ranked by the median total of the green ones. A
// car with no green stops sorts with a key of 9e9, so it lands after every measured car; ties go
// by car number in ordinal order.
List<(string Car, List<PitLossStop> All, List<PitLossStop> Green)> cars = p.Stops.GroupBy((PitLossStop s) => s.Number).Select(g => (g.Key, g.ToList(), g.Where((PitLossStop s) => !s.Outlier).ToList())).OrderBy(c => c.Item3.Count <= 0 ? 9e9 : Stats.Median(c.Item3.Select((PitLossStop s) => s.TotalS).ToList())).ThenBy(c => c.Key, StringComparer.Ordinal)
	.ToList();
// The shading range runs from the fastest to the slowest green total. With no green stops it falls
// back to 0..1, so ShadedCell still gets a non-empty span.
double scale = ((green.Count > 0) ? green.Min((PitLossStop s) => s.TotalS) : 0.0);
double max = ((green.Count > 0) ? green.Max((PitLossStop s) => s.TotalS) : 1.0);
System.Text.StringBuilder rows = new System.Text.StringBuilder("<h3>Per car (median over its stops)</h3><table><tr><th class='l'>#</th><th class='l'>Car</th><th class='l'>Drivers</th>" + ClassHeader + "<th class='c'>Stops</th><th class='c'>Entry<small>s, est.</small></th><th class='c'>Exit road<small>s, est.</small></th><th class='c'>Total<small>s, est.</small></th><th class='c'>Lane<small>s, incl. stop</small></th></tr>");
for (int i = 0; i < cars.Count; i++) {
(string Car, List<PitLossStop> All, List<PitLossStop> Green) c = cars[i];
var (Car, All, Green) = c;
PitStopState state;
// FormatPitLoss takes this state by ref, so each column's median is taken over this car's green
// stops only.
state.Stops = Green;
double? total = ((state.Stops.Count > 0) ? new double? (Stats.Median(state.Stops.Select((PitLossStop s) => s.TotalS).ToList())) : null);
// For example, 4 stops of which 3 are green gives "3 +1 outlier" in the Stops column.
int outliers = All.Count - state.Stops.Count;
string cls = (sessionReport.Data.Competitors.TryGetValue(Car, out CompetitorData co) ? co.Class : "");
// Rank i+1 is shown only for cars with green stops. Because those cars sort first, the ranks run
// 1..k without gaps, and the rest show "–".
rows.Append($"<tr {CarRowAttributes(Car, false)}><td class='pos'>{((state.Stops.Count > 0) ? HtmlFormat.Int(i + 1) : "–")}</td><td class='no'>#{HtmlFormat.Esc(Car)}</td><td class='drv'>{HtmlFormat.Esc(DriverNames(Car))}</td>{ClassCell(cls)}<td class='c'>{state.Stops.Count}{((outliers <= 0) ? "" : $" <small>+{outliers} outlier</small>")}</td><td class='c'>{FormatPitLoss((PitLossStop s) => s.EntryS, ref state)}</td><td class='c'>{FormatPitLoss((PitLossStop s) => s.ExitRoadS, ref state)}</td>" + HtmlFormat.ShadedCell(total, scale, max, (!total.HasValue) ? "–" : FormatOneDecimal(total.GetValueOrDefault()), true) + $"<td class='c'>{FormatPitLoss((PitLossStop s) => s.LaneS, ref state)}</td></tr>");
}
// Lane time is computed here from the green stops. The other field medians come ready-made on the
// pit-loss data.
string fieldLane = ((green.Count > 0) ? FormatOneDecimal(Stats.Median(green.Select((PitLossStop s) => s.LaneS).ToList())) : "–");
rows.Append("</table>");
rows.Append(HtmlFormat.KpiRow([("Field median", $"{green.Count} stop{((green.Count == 1) ? "" : "s")}", "every car's green stops, outliers out"), ("Entry", FormatSeconds(p.FieldEntryMedianS), "est."), ("Exit road", FormatSeconds(p.FieldExitMedianS), "est."), ("Total", FormatSeconds(p.FieldMedianS), "est."), ("Lane", fieldLane + ((green.Count > 0) ? " s" : ""), "incl. the stop")]));
rows.Append("<h3>Every stop</h3><table><tr><th class='l'>#</th><th class='l'>Car</th><th class='c'>Lap</th><th class='c'>Entry loss<small>s, est.</small></th><th class='c'>Exit-road loss<small>s, est.</small></th><th class='c'>Total<small>s, est.</small></th><th class='c'>Lane time<small>s, incl. stop</small></th><th class='l'>Note</th></tr>");
int r = 0;
// Sorting by number length before ordinal order puts digit-only numbers in numeric order, e.g. "7"
// before "12" before "100". Each car's stops then follow in lap order.
foreach (PitLossStop s in p.Stops.OrderBy((PitLossStop s) => s.Number.Length).ThenBy((PitLossStop s) => s.Number, StringComparer.Ordinal).ThenBy((PitLossStop s) => s.Lap)) {
rows.Append($"<tr {CarRowAttributes(s.Number, false)}{((!s.Outlier) ? "" : " style='opacity:.6'")}><td class='pos'>{HtmlFormat.Int(++r)}</td><td class='no'>#{HtmlFormat.Esc(s.Number)}</td><td class='c'>{HtmlFormat.Int(s.Lap)}</td>" + $"<td class='c'>{FormatOneDecimal(s.EntryS)}</td><td class='c'>{FormatOneDecimal(s.ExitRoadS)}</td>" + (s.Outlier ? ("<td class='c'>" + FormatOneDecimal(s.TotalS) + "</td>") : HtmlFormat.ShadedCell(new double? (s.TotalS), scale, max, FormatOneDecimal(s.TotalS), true)) + $"<td class='c'>{FormatOneDecimal(s.LaneS)}</td><td class='l'>{(s.Outlier ? "outlier: not in the medians" : "")}</td></tr>");
}
rows.Append("</table>");
(string Car, List<PitLossStop> All, List<PitLossStop> Green) cleanest = cars.FirstOrDefault<(string, List<PitLossStop>, List<PitLossStop>)>(((string Car, List<PitLossStop> All, List<PitLossStop> Green) c) => c.Green.Count > 0);
double? fieldTotal = p.FieldMedianS;
List<string> parts = new List<string>();
// Left-out counts are listed only when non-zero. With none, the reading text gets no "Left out"
// sentence at all.
if (p.CautionStops > 0) {
parts.Add($"{p.CautionStops} under a caution or with the field over 12 % slow");
}
if (p.UnmeasuredStops > 0) {
parts.Add($"{p.UnmeasuredStops} not measured (a loop missed either side, no green pace for the road, or a lane time over 300 s)");
}
// The extra note appears only when the exit road is shorter than 400 m, the distance the text
// names for getting back to race pace.
string reading = "<b>Reading:</b> <i>Entry loss</i> = the time from the last track loop before the pit entry to the pit-entry line, minus the car's own green pace over that road; <i>Exit-road loss</i> = the time from the pit-exit line to the first track loop at least 400 m past it (nearer, the car is still getting back to race pace), minus the car's green pace over that road. The pace is the median of the car's last five green loop-to-loop times before the stop (else the field's over the previous 15 minutes), pro-rated by distance where the road splits a loop segment, so every loss is an estimate (est.). <i>Lane time</i> = pit entry to pit exit; Natsoft sends no stationary time, so it includes the stop. Green race stops only. A stop more than 3 × MAD from the field's median total is an outlier (a slow entry, a repair): listed, not in the medians." + ((parts.Count > 0) ? (" Left out: " + HtmlFormat.Esc(string.Join("; ", parts)) + ".") : "") + ((p.ExitRoadM < 400) ? (" This track has no loop 400 m past the exit; the exit road ends at the last one, " + HtmlFormat.Int(p.ExitRoadM) + " m past it.") : "");
PageSpec pageSpec = new PageSpec();
	pageSpec.Title = "Pit entry and exit-road loss";
	pageSpec.Sub = "every green stop · slowing for the pit entry, getting back to race pace · est., lower is better";
	PageSpec result = pageSpec;
	// The hero shows the field median total with two decimals and the per-car tables use one.
	// Every missing median renders as "–".
	result.Body = string.Concat(HtmlFormat.Hero((fieldTotal.HasValue) ? (FormatTwoDecimals(fieldTotal.GetValueOrDefault()) + "<small> s est.</small>") : "–", "Field median, entry + exit road", [$"{green.Count} green stop{((green.Count == 1) ? "" : "s")}", $"entry {((p.FieldEntryMedianS.HasValue) ? FormatTwoDecimals(p.FieldEntryMedianS.GetValueOrDefault()) : "–")} · exit road {((p.FieldExitMedianS.HasValue) ? FormatTwoDecimals(p.FieldExitMedianS.GetValueOrDefault()) : "–")}"], [HtmlFormat.Kpi("Entry road", $"{HtmlFormat.Int(p.LoopBeforeEntryM)} → {HtmlFormat.Int(p.PitEntryM)} m", "loop before the entry → pit entry", ""), HtmlFormat.Kpi("Exit road", $"{HtmlFormat.Int(p.PitExitM)} → {HtmlFormat.Int(p.LoopAfterExitM)} m", $"to loop {HtmlFormat.Int(p.LoopAfterExitM)} m, {HtmlFormat.Int(p.ExitRoadM)} m past exit", ""), HtmlFormat.Kpi("Least loss", (cleanest.Car == null) ? "–" : (FormatOneDecimal(Stats.Median(cleanest.Green.Select((PitLossStop s) => s.TotalS).ToList())) + " s"), (cleanest.Car == null) ? "" : $"#{HtmlFormat.Esc(cleanest.Car)} · median of {cleanest.Green.Count}", "")]), rows.ToString(), "<div class='read'>" + reading + "</div>");
result.Metrics = new SingleItemList<int>(79);
return result;
}

/// <summary>
/// Returns null only when there are no track-limit events and no car has a kerb-hop or shortcut
/// count above zero.
/// </summary>
private PageSpec BuildKerbHopPage() {
SessionSnapshot s = sessionReport.Data.Snapshot;
IReadOnlyList<TrackLimitView> evs = s.TrackLimits.Events;
var cars = EnumerateCars().ToList();
if (evs.Count == 0 && !cars.Any((CarView c) => c.KerbHops > 0 || c.ShortCuts > 0)) {
return null;
}
// Each car's events are sorted by time of day, so the per-event list reads in the order they
// happened.
Dictionary<string, List<TrackLimitView>> byCar = evs.GroupBy((TrackLimitView e) => e.Car).ToDictionary(g => g.Key, (IGrouping<string, TrackLimitView> g) => g.OrderBy((TrackLimitView e) => e.Tod).ToList());
System.Text.StringBuilder tb = new System.Text.StringBuilder("<table><tr><th class='l'>#</th><th class='l'>Car</th><th class='l'>Driver</th>" + ClassHeader + "<th class='c'>Kerb hops</th><th class='c'>Shortcuts</th><th class='c'>Laps not counted</th><th class='l'>Each one (lap · where)</th></tr>");
int n = 0;
// Cars with the most hops plus shortcuts come first. Within equal counts they go by position, and
// cars without a position (Pos of 0 or less) go last as 999.
foreach (CarView c2 in from c in cars
orderby c.KerbHops + c.ShortCuts descending, (c.Pos > 0) ? c.Pos : 999
	select c) {
// A car with counts but no listed events gets an empty list, and its event cell shows "–".
List<TrackLimitView> mine = byCar.GetValueOrDefault(c2.Number) ?? new List<TrackLimitView>();
// Counts only laps invalidated by a kerb hop or shortcut, not those invalid for other reasons. A
// null lap list counts as zero.
int invalidated = (c2.Laps ?? Array.Empty<LapView>()).Count((LapView l) => l.Invalid && (l.InvalidBy == "kerb_hop" || l.InvalidBy == "shortcut"));
// The rank advances only for cars with a hop or cut. Those cars sort ahead of the rest, so ranks
// stay contiguous.
bool hit = c2.KerbHops + c2.ShortCuts > 0;
// Any kind other than "kerb_hop" is written as "cut". For example, an estimated kerb hop on lap 5
// at turn "3" gives "L5 hop T3 †". The dagger is added only when a turn is present.
string what = string.Join(" · ", mine.Select((TrackLimitView e) => "L" + e.Lap + " " + ((e.Kind == "kerb_hop") ? "hop" : "cut") + ((e.Turn.Length > 0) ? (" T" + e.Turn) : "") + (e.Estimated && e.Turn.Length > 0 ? " †" : "")));
tb.Append($"<tr {CarRowAttributes(c2.Number, false)}><td class='pos'>{(hit ? HtmlFormat.Int(++n) : "–")}</td><td class='no'>#{HtmlFormat.Esc(c2.Number)}</td><td class='drv'>{HtmlFormat.Esc(FormatDriverNames(c2))}</td>{ClassCell(c2.Class)}<td class='c'>{((c2.KerbHops > 0) ? HtmlFormat.Int(c2.KerbHops) : "–")}</td><td class='c'>{((c2.ShortCuts > 0) ? HtmlFormat.Int(c2.ShortCuts) : "–")}</td><td class='c'>{((invalidated > 0) ? HtmlFormat.Int(invalidated) : "–")}</td><td class='l' style='white-space:normal;min-width:220px'>{((what.Length > 0) ? HtmlFormat.Esc(what) : "–")}</td></tr>");
}
tb.Append("</table>");
// The reading text states whether kerb-hop laps count, based on the track-limit setting in the
// snapshot.
return new PageSpec(){Title = "Kerb hops and shortcuts", Sub = "every car · Natsoft's counts · the lap and the turn of each", Body = tb.ToString() + "<div class='read'><b>Reading:</b> Natsoft's running counts of kerb hops and shortcuts this session, and each event with its lap and turn († = the turn is placed from the timing loops, not the detection loop's own passing). <i>Laps not counted</i> = the car's laps made invalid by them: " + HtmlFormat.Esc(s.TrackLimits.KerbHopsInvalidate ? "a kerb-hop lap does not count (the setting)" : "a kerb-hop lap still counts (the setting)") + "; a shortcut lap never counts. None in a race when Natsoft does not send them there.</div>", Metrics = new SingleItemList<int>(26)};
}
}

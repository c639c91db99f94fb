/*
 * Builds the "Useful figures" report section and the per-car rows from one ordered list of figure
 * definitions. BuildFigureDefinitions chooses which figures apply to the session. Track-wide
 * figures carry a fixed value. Per-car figures carry a method bound to a shared BuildContext, and
 * that method is called only after the list is returned. The two consumers pair every car in the
 * session with each estimate, drop cars that have none, and take the median. FormatCell renders
 * each value with its sample count, and BuildPitLossNote explains the pit inputs under the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SessionReports {
    internal sealed partial class ReportBuilder {
        /// <summary>
        /// Run-plan figures are only added when includeRunPlan is set and the session is not a
        /// race; BuildCarRows passes false, so its list drops them and gains the "Best lap" and
        /// pit-lane rows gated on !runPlan. The per-figure methods are only called by the caller
        /// after this returns, so state set on context or laps further down (SafetyLapSeconds,
        /// LaneOffset) is in place before any figure is evaluated. The fourth argument picks the
        /// best value: -1 means lowest wins, 0 means no field best.
        /// </summary>
        private List<FigureDefinition> BuildFigureDefinitions(bool includeRunPlan = true) {
            var context = new BuildContext();
            context.Owner = this;
            var figures = new List<FigureDefinition>();
            bool runPlan = includeRunPlan && !Race;
            if (runPlan) figures.AddRange(RunPlanFigures());
            // Track-wide figures pass null for the per-car method and put the value in the sixth
            // argument, which consumers read as figure.Track.
            if (session.TrackLength > 0) figures.Add(new FigureDefinition("Track", "Lap length (m)", FigureFormat.TertiaryAlt, 0, null, session.TrackLength, false, false));
            if (PitLaneLength(session) is double laneLength) figures.Add(new FigureDefinition("Track", "Pit lane length (m)", FigureFormat.TertiaryAlt, 0, null, laneLength, false, false));
            var (limit, limitSource) = PitSpeedLimit(session);
            if (limit is double limitKmh) figures.Add(new FigureDefinition("Track", "Pit limit (km/h, " + limitSource + ")", FigureFormat.Quaternary, 0, null, limitKmh, false, false));
            figures.Add(new FigureDefinition("Laps", "Formation lap", FigureFormat.Primary, 0, context.GetFormationEstimate, null, false, false));
            if (!Race) figures.Add(new FigureDefinition("Laps", "Session out lap", FigureFormat.Primary, -1, context.GetOutLapEstimate, null, false, false));
            else figures.Add(new FigureDefinition("Laps", "Lap 1", FigureFormat.Primary, -1, context.GetFirstLapEstimate, null, false, true));
            figures.Add(new FigureDefinition("Laps", "Cool-down lap", FigureFormat.Primary, 0, context.GetCoolDownEstimate, null, false, false));
            if (!runPlan) figures.Add(new FigureDefinition("Pace", "Best lap", FigureFormat.Primary, -1, context.GetGapEstimate, null, false, true));
            figures.Add(new FigureDefinition("Pace", "Fastest 20 %", FigureFormat.Primary, -1, context.GetTop20Estimate, null, false, false));
            figures.Add(new FigureDefinition("Pace", "Race pace (fastest 70 %)", FigureFormat.Primary, -1, context.GetTop70Estimate, null, false, false));
            figures.Add(new FigureDefinition("Pace", "Slowest 30 %", FigureFormat.Primary, -1, context.GetTopRemainderEstimate, null, false, false));
            figures.Add(new FigureDefinition("Pace", "Average green lap", FigureFormat.Primary, -1, context.GetFastestEstimate, null, false, false));
            figures.Add(new FigureDefinition("Pace", "Degradation (s/lap)", FigureFormat.SecondaryAlt, -1, context.GetStintEstimate, null, false, false));
            // The in/out-lap and pit-stop blocks, and the SC pit-loss and stop-count rows, appear
            // only if at least one car in the session has a stop.
            bool hasStops = session.Cars.Keys.Any(context.HasStops);
            if (hasStops) {
                var laps = new InOutLapContext();
                // laps.Builder is the same context object, so these figures read the same per-car
                // state as the lap and pace figures.
                laps.Builder = context;
                figures.Add(new FigureDefinition("In and out laps", "In lap (control line to pit entry line)", FigureFormat.Primary, -1, laps.Builder.GetStopEstimate, null, false, false));
                figures.Add(new FigureDefinition("In and out laps", "Out lap (pit exit line to control line)", FigureFormat.Primary, -1, laps.Builder.GetStopTimeEstimate, null, false, false));
                figures.Add(new FigureDefinition("In and out laps", "In-lap loss (control line to pit entry, against race pace)", FigureFormat.PrimaryAlt, -1, laps.Builder.GetStopLaneEstimate, null, true, false));
                figures.Add(new FigureDefinition("In and out laps", "Out-lap loss (pit exit to control line, against race pace)", FigureFormat.PrimaryAlt, -1, laps.Builder.GetStopCostEstimate, null, true, false));
                figures.Add(new FigureDefinition("In and out laps", "Laps to race pace after the out lap", FigureFormat.Tertiary, -1, laps.Builder.GetStopCountEstimate, null, false, false));
                double? transit = LaneTransitSeconds();
                if (!runPlan) {
                    figures.Add(new FigureDefinition("Pit stop", "Entry + exit road loss", FigureFormat.PrimaryAlt, -1, laps.Builder.GetStopSpanEstimate, null, true, false));
                    figures.Add(new FigureDefinition("Pit stop", "Pit lane time (entry to exit line)", FigureFormat.PrimaryAlt, -1, laps.Builder.GetLaneEstimate, null, false, false));
                }
                if (transit is double transitSeconds) {
                    // LaneOffset is set before the next figure is built because that figure takes
                    // it as a fixed track value rather than a method.
                    laps.LaneOffset = transitSeconds;
                    var driveThrough = new BypassPaceCalc();
                    driveThrough.LaneBuilder = laps;
                    figures.Add(new FigureDefinition("Pit stop", "Lane transit at the limit (drive-through)", FigureFormat.PrimaryAlt, 0, null, driveThrough.LaneBuilder.LaneOffset, true, false));
                    // The drive-through cost estimate reads bypass when it is called later, so
                    // assigning it after the transit row is added still takes effect.
                    driveThrough.bypass = PitLaneDistance();
                    figures.Add(new FigureDefinition("Pit stop", "Drive-through penalty cost", FigureFormat.PrimaryAlt, -1, driveThrough.GetBypassEstimate, null, true, false));
                    figures.Add(new FigureDefinition("Pit stop", "Stationary (pit lane minus transit)", FigureFormat.PrimaryAlt, -1, driveThrough.LaneBuilder.GetRelativeLaneEstimate, null, true, false));
                }
                figures.Add(new FigureDefinition("Pit stop", "Total stop cost", FigureFormat.PrimaryAlt, -1, laps.Builder.GetCostEstimate, null, true, false));
            }
            // Outside a race no safety-car lap is looked up, so the whole safety-car group is
            // skipped.
            double? safetyLap = Race ? SafetyCarLapSeconds() : null;
            if (safetyLap is double safetyLapSeconds) {
                context.SafetyLapSeconds = safetyLapSeconds;
                figures.Add(new FigureDefinition("Safety car", "Safety car lap", FigureFormat.Primary, 0, context.GetLongLapEstimate, null, false, false));
                figures.Add(new FigureDefinition("Safety car", "SC ratio (SC lap ÷ race pace)", FigureFormat.Tertiary, 0, context.GetRelativeEstimate, null, false, false));
                if (hasStops) figures.Add(new FigureDefinition("Safety car", "Pit loss under the SC (in + out lap minus 2 SC laps)", FigureFormat.PrimaryAlt, -1, context.GetStopDeltaEstimate, null, true, false));
            }
            if (Race) {
                figures.Add(new FigureDefinition("Stints", "Longest stint (laps)", FigureFormat.TertiaryAlt, 0, context.GetRunEstimate, null, false, true));
                if (hasStops) figures.Add(new FigureDefinition("Stints", "Stops", FigureFormat.TertiaryAlt, 0, context.GetPitStopEstimate, null, false, true));
                figures.Add(new FigureDefinition("Stints", "Laps in race time", FigureFormat.TertiaryAlt, 0, context.GetLapsDoneEstimate, null, false, true));
            }
            return figures;
        }
        /// <summary>
        /// Columns are Figure, Field median, Field best, Best by, then one per team or reference
        /// car; width counts them so that every row, including blank-padded track and group rows,
        /// has the same number of cells.
        /// </summary>
        private ReportSection BuildUsefulFiguresSection() {
            var cars = session.Team.Concat(session.Reference).ToList();
            var rows = new List<ReportRow>();
            string group = null;
            int width = 4 + cars.Count;
            int figureRows = 0;
            foreach (var figure in BuildFigureDefinitions(true)) {
                var scope = new FigureRowScope();
                scope.Source = figure;
                var cells = new List<ReportCell>();
                // A track-wide figure fills only the label and value columns, and the remaining
                // width - 2 cells are left blank.
                if (figure.Track is double trackValue) {
                    cells.Add((ReportCell)(ChartHtml.HtmlEncode(figure.Label) + (figure.Est ? " <small>est.</small>" : "")));
                    cells.Add(new ReportCell(FormatValue(trackValue, figure.Fmt), figure.Est ? "est" : "", "", trackValue));
                    cells.AddRange(Enumerable.Repeat((ReportCell)"", width - 2));
                } else {
                    // Each car in the session is paired with its estimate, and cars whose estimate
                    // is null are dropped. The surviving value carries both the number and its
                    // sample count.
                    var values = session.Cars.Keys.Select(scope.PairWithEstimate).Where(c => c.Item2.HasValue).Select(c => (c.Item1, c.Item2.Value)).ToList();
                    // A figure that no car has is skipped before the group header check, so a
                    // group whose figures are all empty gets no header row.
                    if (values.Count == 0) continue;
                    double median = Spreadsheet.Stats.Median(values.Select(c => c.Value.Value).ToList());
                    cells.Add((ReportCell)(ChartHtml.HtmlEncode(figure.Label) + (figure.Est ? " <small>est.</small>" : "")));
                    // The median cell is built with field = true, so its count means cars rather
                    // than samples and it is never greyed. For example, values 80.1, 80.5 and 81.0
                    // give a median of 80.5 over 3 cars.
                    cells.Add(FormatCell(median, values.Count, figure, true));
                    if (figure.Better != 0) {
                        // With Better = -1 the lowest value wins, e.g. the 80.1 above. The "Best
                        // by" cell is marked "ours" when that car is a team or reference car.
                        var best = figure.Better < 0 ? values.MinBy(c => c.Value.Value) : values.MaxBy(c => c.Value.Value);
                        cells.Add(FormatCell(best.Value.Value, best.Value.Count, figure, false));
                        cells.Add(new ReportCell("#" + ChartHtml.HtmlEncode(best.Item1), session.IsTeamOrReference(best.Item1) ? "bc ours" : "bc", "", null));
                    } else {
                        cells.AddRange([(ReportCell)"–", (ReportCell)""]);
                    }
                    foreach (string car in cars) {
                        var match = new CarNameScope();
                        match.CarName = car;
                        // When no entry matches, FirstOrDefault returns the default tuple, whose
                        // null name makes the cell show a dash.
                        var hit = values.FirstOrDefault(match.MatchesCar);
                        cells.Add(hit.Item1 != null ? FormatCell(hit.Value.Value, hit.Value.Count, figure, false) : (ReportCell)"–");
                    }
                }
                // Definitions of one group are added next to each other, so one header row is
                // emitted when the group changes, ahead of its first shown figure.
                if (figure.Group != group) {
                    group = figure.Group;
                    rows.Add(new ReportRow(null, "grp", [(ReportCell)("<b>" + ChartHtml.HtmlEncode(group) + "</b>"), .. Enumerable.Repeat((ReportCell)"", width - 1)]));
                }
                rows.Add(new ReportRow(null, "", cells));
                figureRows++;
            }
            // With fewer than three figure rows, for example only the lap and pit-lane lengths, no
            // section is produced.
            if (figureRows < 3) return null;
            var heads = new List<string> { "Figure", "Field median", "Field best", "Best by" };
            heads.AddRange(cars.Select(CarLabel));
            return new ReportSection("A4", "Useful figures", (Race ? "" : "the run-plan figures first · ") + "this session only · field median and field best over every car with the figure · our cars" + (session.Reference.Count > 0 ? " and the reference cars" : "") + " · in lap = control line to pit entry line, out lap = pit exit line to control line · green-flag stops only for the pit figures · grey = fewer than 3 samples · sample count on hover (small in the PDF) · est. = estimated", ChartHtml.RenderTableColumns(heads, rows, 1, "uf", null, -1, -1, 1), BuildPitLossNote());
        }
        /// <summary>
        /// Returns the same figures without run-plan rows, keyed by the requested car names, for
        /// use outside the section table. Track-wide rows carry an empty cell map and true for the
        /// third argument.
        /// </summary>
        internal IReadOnlyList<CarRow> BuildCarRows(IEnumerable<string> carNames)
        {
            var names = carNames.ToList();
            var rows = new List<CarRow>();
            foreach (var figure in BuildFigureDefinitions(false))
            {
                var scope = new FigureScope();
                scope.Source = figure;
                string label = ChartHtml.HtmlEncode(figure.Label) + (figure.Est ? " <small>est.</small>" : "");
                if (figure.Track is double trackValue)
                {
                    rows.Add(new CarRow(figure.Group, label, true, new ReportCell(FormatValue(trackValue, figure.Fmt), figure.Est ? "est" : "", "", trackValue), new Dictionary<string, ReportCell>()));
                    continue;
                }
                var values = session.Cars.Keys.Select(scope.PairNameWithEstimate).Where(c => c.Item2.HasValue).Select(c => (c.Item1, c.Item2.Value)).ToList();
                if (values.Count == 0) continue;
                // Only requested cars that have the figure get an entry, so callers must handle
                // missing keys. Keys compare ordinally.
                var cells = new Dictionary<string, ReportCell>(StringComparer.Ordinal);
                foreach (var name in names) { var lookup = new CarNameLookup(); lookup.CarName = name; var hit = values.FirstOrDefault(lookup.MatchesCar); if (hit.Item1 != null) cells[name] = FormatCell(hit.Value.Value, hit.Value.Count, figure, false); }
                rows.Add(new CarRow(figure.Group, label, false, FormatCell(Spreadsheet.Stats.Median(values.Select(c => c.Value.Value).ToList()), values.Count, figure, true), cells));
            }
            return rows;
        }
        /// <summary>
        /// Single figures show a bare value in per-car cells. Other cells wrap the value in a hover
        /// title of "N cars" for field cells or "N samples" for per-car cells, plus a count marker.
        /// Per-car cells with fewer than 3 samples get the "few" class. For example, 2 samples on
        /// an estimated figure gives "few est", and 5 samples on a measured one gives an empty
        /// class after Trim.
        /// </summary>
        private static ReportCell FormatCell(double value, int count, FigureDefinition figure, bool field = false) { string flag = figure.Est ? "est" : ""; if (figure.Single && !field) return new ReportCell(FormatValue(value, figure.Fmt), flag, "", value); return new ReportCell($"<span title='{count} {(field ? (count == 1 ? "car" : "cars") : (count == 1 ? "sample" : "samples"))}'>{FormatValue(value, figure.Fmt)}</span><span class='cnt' data-n='{count}'></span>", ((!field && count < 3 ? "few " : "") + flag).Trim(), "", value); }
        /// <summary>
        /// Builds the note shown under the table from whichever pit inputs exist. It returns an
        /// empty string when neither the entry/exit loss nor the lane transit can be stated.
        /// </summary>
        private string BuildPitLossNote()
        {
            var bits = new List<string>();
            // A loss from the track map takes priority. Only without it does the note fall back to
            // the typed value and quote this race's measured field median.
            if (session.Map?.PitEntryExitLossS is double loss) bits.Add("entry and exit loss " + ChartHtml.FormatNumber(loss, "0.0") + " s (the track file's measured figure, unless one is typed)");
            else if (session.Model.PitLoss?.FieldMedianS is double measured) bits.Add("entry and exit loss as typed in Setup (this race measured " + ChartHtml.FormatNumber(measured, "0.0") + " s)");
            (double? limit, string source) = PitSpeedLimit(session);
            // Transit is length over speed in m/s. For example, 400 m at 60 km/h is 60 / 3.6 ≈
            // 16.67 m/s, giving 24.0 s. Without a length or limit, the track's drive-through
            // seconds are used only when positive.
            if (PitLaneLength(session) is double laneLength && limit is double limitKmh)
                bits.Add($"pit lane {ChartHtml.FormatNumber(laneLength, "0")} m at {ChartHtml.FormatNumber(limitKmh, "0")} km/h ({source}) = {ChartHtml.FormatNumber(laneLength / (limitKmh / 3.6), "0.0")} s transit");
            else if (session.Session.Track.DriveThruS is int driveThrough && driveThrough > 0) bits.Add($"Natsoft's drive-through {driveThrough} s transit");
            return bits.Count == 0 ? "" : "What Pit option uses here: " + string.Join("; ", bits) + "; plus the stationary time typed for the stop.";
        }
    }
}

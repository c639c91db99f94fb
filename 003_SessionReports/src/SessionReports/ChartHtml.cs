/*
 * Builds the HTML and SVG fragments for session reports: invariant-culture number and time
 * formatting, data tables, and line charts with legends, end labels and a car picker.
 * RenderTableColumns hands each table to CaptureContext and then draws it with RenderTable. A wide
 * table is drawn once whole, then again as column blocks inside a 'prn' div. RenderLapChart hands
 * each chart to CaptureContext, scales the series into a fixed plot rectangle and picks cars to
 * label through SelectLabelledCars, InterpolateCrossing and RenderEndLabels. It then wraps the
 * chart with RenderCarLegend and RenderCarPicker. Car lists follow the model's Team, Reference and
 * Order sequences, and cars missing from Order are sorted ordinally after them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SessionReports;

static partial class ChartHtml
{
    /// <summary>
    /// Dash for a missing value; FormatLapTime and FormatClockSpan return the same dash as a
    /// literal.
    /// </summary>
    public const string EmptyMarker = "–";
    /// <summary>
    /// Column limit per printed table; RenderTableColumns compares against the literal 18.
    /// </summary>
    public const int MaxColumnsPerTable = 18;
    /// <summary>
    /// Header count from which a table gets the 'cw' class; RenderTableColumns uses the literal 11.
    /// </summary>
    public const int WideColumnThreshold = 11;
    /// <summary>
    /// Car count up to which every car gets a label; SelectLabelledCars uses the literal 25.
    /// </summary>
    public const int MaxLabelledCars = 25;

    /// <summary>
    /// Every formatted number goes through the invariant culture, so decimals always use a dot, as
    /// SVG coordinates and data-v attributes need.
    /// </summary>
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static string HtmlEncode(string s) => HtmlFormat.Esc(s);

    public static string FormatNumber(double value, string format) => value.ToString(format, Invariant);

    public static string FormatOneDecimal(double value) => value.ToString("0.0", Invariant);

    public static string FormatValue(double? value) => HtmlFormat.LapTime(value);

    /// Seconds as M:SS.S, or S.S under a minute.
    public static string FormatLapTime(double? seconds)
    {
        // Null, zero, negative and NaN all give the dash.
        if (seconds is not { } value || value <= 0 || double.IsNaN(value))
        {
            return "–";
        }

        // Rounding to tenths comes before the minute split, so 59.96 becomes 60.0 and prints as
        // 1:00.0, not 0:60.0.
        var rounded = System.Math.Round(value, 1);
        var minutes = (int)(rounded / 60);
        // For example, 83.46 rounds to 83.5, giving 1 minute and a rest of 23.5, which prints as
        // 1:23.5.
        var rest = rounded - (minutes * 60);
        if (minutes <= 0)
        {
            // Under a minute there is no minute part, so 45.25 prints as 45.3.
            return rest.ToString("0.0", Invariant);
        }

        // The "00.0" format pads the seconds to two digits, so 65.2 prints as 1:05.2.
        return $"{minutes}:{rest.ToString("00.0", Invariant)}";
    }

    /// Signed number with the given decimals.
    public static string FormatSigned(double value, int decimals = 3) => (value >= 0 ? "+" : "") + value.ToString("F" + decimals.ToString(Invariant), Invariant);

    /// <summary>
    /// Prints seconds as an HH:MM:SS clock reading; zero or below gives the dash.
    /// </summary>
    public static string FormatClockSpan(double seconds)
    {
        if (seconds <= 0)
        {
            return "–";
        }

        // The modulo wraps the value at one day, so 90000 prints as 01:00:00. The TimeSpan
        // components drop fractions of a second.
        var span = System.TimeSpan.FromSeconds(seconds % 86400);
        return $"{span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}";
    }

    /// Seconds as M:SS.
    public static string FormatMinutesSeconds(double seconds)
    {
        // Negative input is clamped, so it prints 0:00.
        if (seconds < 0)
        {
            seconds = 0;
        }

        // Both parts truncate, so 125.9 prints as 2:05.
        return $"{(int)(seconds / 60)}:{(int)(seconds % 60):00}";
    }

    /// Cell background from the value's share of the maximum, green at none to red at all of it.
    public static string HeatStyle(double? value, double max)
    {
        // A missing value or a non-positive maximum gives no style at all, not a colour.
        if (value is not { } current || max <= 0)
        {
            return "";
        }

        // The ratio is clamped to 0..1 and maps hue 120 (green) down to 0 (red). For value 3 and
        // max 4, the ratio 0.75 gives hue 120 − 90 = 30.
        var hue = (int)System.Math.Round(120 - (120 * System.Math.Min(1, System.Math.Max(0, current / max))));
        return $"background:hsl({hue} 60% 88%)";
    }

    /// CSS class for a stint type.
    public static string StintClass(int kind) => kind switch
    {
        1 => "sb",
        2 => "r2",
        3 => "r3",
        _ => ""
    };

    /// <summary>
    /// Draws a table, splitting it into print blocks of at most 18 columns when it is wider.
    /// keyColumns are repeated in every block. From groupFrom on, columns move between blocks only
    /// in runs of groupSize.
    /// </summary>
    public static string RenderTableColumns(System.Collections.Generic.IReadOnlyList<string> head, System.Collections.Generic.IEnumerable<ReportRow> rowSource, int labelColumns = 2, string cssClass = "", (int Col, string Dir)? sort = null, int keyColumns = -1, int groupFrom = -1, int groupSize = 1)
    {
        // The rows are materialised once, because they are read for the capture, the screen table
        // and every block.
        var rows = rowSource as System.Collections.Generic.IReadOnlyList<ReportRow> ?? [.. rowSource];
        CaptureContext.AddTable(head, rows, null);
        if (head.Count <= 18)
        {
            return RenderTable(head, rows, labelColumns, (cssClass + (head.Count >= 11 ? " cw" : "")).Trim(), sort);
        }

        // The key count defaults to labelColumns. It is clamped so that at least one column is
        // left over for the blocks.
        var keys = System.Math.Clamp(keyColumns < 0 ? labelColumns : keyColumns, 0, head.Count - 1);
        var groups = new System.Collections.Generic.List<System.Collections.Generic.List<int>>();
        // Columns before this index move one at a time. A negative groupFrom sets it to
        // head.Count, which turns grouping off. It never falls below the key count.
        var grouped = groupFrom < 0 ? head.Count : System.Math.Max(groupFrom, keys);
        // With 30 columns, 2 keys, groupFrom 4 and groupSize 3, the groups are [2], [3], [4,5,6] …
        // [25,26,27], [28,29]. The last group is cut short at the end of the header.
        for (var i = keys; i < head.Count; i += i >= grouped ? System.Math.Max(1, groupSize) : 1)
        {
            groups.Add([.. System.Linq.Enumerable.Range(i, System.Math.Min(i >= grouped ? System.Math.Max(1, groupSize) : 1, head.Count - i))]);
        }

        var blocks = new System.Collections.Generic.List<System.Collections.Generic.List<int>>();
        var current = new System.Collections.Generic.List<int>();
        foreach (var group in groups)
        {
            // A new block starts when the next group would push the keys plus the block past 18
            // columns. The Count check stops an empty block from being closed, so a group larger
            // than the limit still gets a block of its own.
            if (current.Count > 0 && keys + current.Count + group.Count > 18)
            {
                blocks.Add(current);
                current = [];
            }

            current.AddRange(group);
        }

        if (current.Count > 0)
        {
            blocks.Add(current);
        }

        var html = new StringBuilder();
        // The full table keeps the sort marker and gets the 'scr' class. The print blocks that
        // follow are drawn without a sort.
        html.Append(RenderTable(head, rows, labelColumns, (cssClass + " scr").Trim(), sort));
        html.Append("<div class='prn'>");
        foreach (var block in blocks)
        {
            // Each block shows the key columns first, then its own columns.
            var cols = new System.Collections.Generic.List<int>([.. System.Linq.Enumerable.Range(0, keys), .. block]);
            var blockHead = new System.Collections.Generic.List<string>([.. System.Linq.Enumerable.Select(cols, i => head[i])]);
            var blockRows = new System.Collections.Generic.List<ReportRow>([.. System.Linq.Enumerable.Select(rows, r =>
            {
                // Each row goes through Copy and gets a fresh cell list picked by cols. A row with
                // too few cells gets an empty cell for each missing index.
                var copy = r.Copy();
                var cells = new System.Collections.Generic.List<ReportCell>();
                cells.AddRange(System.Linq.Enumerable.Select(cols, i => i < r.Cells.Count ? r.Cells[i] : (ReportCell)""));
                copy.Cells = new ReadOnlyList<ReportCell>(cells);
                return copy;
            })]);
            // Only key columns can be label columns inside a block, so labelColumns is capped at
            // the key count.
            html.Append(RenderTable(blockHead, blockRows, System.Math.Min(labelColumns, keys), (cssClass + " cw blk").Trim(), null));
        }

        return html.Append("</div>").ToString();
    }

    /// <summary>
    /// Writes one table. Header and body cells before labelColumns get class 'l'. The sorted column
    /// gets data-sort, a title and an arrow.
    /// </summary>
    static string RenderTable(System.Collections.Generic.IReadOnlyList<string> head, System.Collections.Generic.IReadOnlyList<ReportRow> rows, int labelColumns, string cssClass, (int Col, string Dir)? sort)
    {
        var html = new StringBuilder();
        html.Append("<table class='t").Append(cssClass.Length > 0 ? " " + cssClass : "").Append("'><thead><tr>");
        for (var col = 0; col < head.Count; col++)
        {
            // Header titles are appended without encoding, which is how the arrow span below ends
            // up inside the th.
            var title = head[col];
            var attributes = "";
            if (sort is { } sorted && sorted.Col == col)
            {
                // "asc" gives the smallest-first title and an up arrow; any other Dir gives
                // largest-first and a down arrow.
                attributes = $" data-sort='{sorted.Dir}' title='sorted on this column, {(sorted.Dir == "asc" ? "smallest" : "largest")} first'";
                title += "<span class='ar'>" + (sorted.Dir == "asc" ? "▲" : "▼") + "</span>";
            }

            html.Append("<th").Append(col < labelColumns ? " class='l'" : "").Append(attributes).Append('>').Append(title).Append("</th>");
        }

        html.Append("</tr></thead><tbody>");
        foreach (var row in rows)
        {
            html.Append("<tr");
            // The row class is written as is; the car number is encoded into data-car.
            if (row.Cls.Length > 0)
            {
                html.Append(" class='").Append(row.Cls).Append('\'');
            }

            if (row.Car is { Length: > 0 })
            {
                html.Append(" data-car='").Append(HtmlEncode(row.Car)).Append('\'');
            }

            html.Append('>');
            // Each row writes as many cells as it holds, however many header columns there are.
            for (var i = 0; i < row.Cells.Count; i++)
            {
                var cell = row.Cells[i];
                // The 'l' class and cell.feh are joined and trimmed, so a cell with neither gets
                // no class attribute.
                var cls = ((i < labelColumns ? "l " : "") + cell.feh).Trim();
                html.Append("<td");
                if (cls.Length > 0)
                {
                    html.Append(" class='").Append(cls).Append('\'');
                }

                if (cell.St.Length > 0)
                {
                    html.Append(" style='").Append(cell.St).Append('\'');
                }

                // A numeric value is written with up to four decimals, so 83.45678 becomes
                // "83.4568". A null or NaN value writes no data-v.
                if (cell.Sv is { } v && !double.IsNaN(v))
                {
                    html.Append(" data-v='").Append(v.ToString("0.####", Invariant)).Append('\'');
                }

                // Cell content is appended as is, without encoding.
                html.Append('>').Append(cell.V).Append("</td>");
            }

            html.Append("</tr>");
        }

        return html.Append("</tbody></table>").ToString();
    }

    /// Responsive SVG with a fixed viewBox.
    public static string RenderSvgFrame(double width, double height, string content, string cssClass = "ch") => $"<svg class='{cssClass}' viewBox='0 0 {FormatNumber(width, "0.#")} {FormatNumber(height, "0.#")}' role='img'>{content}</svg>";

    /// <summary>
    /// Draws the x axis along y = height − bottom, from left to width − right, and the y axis from
    /// top down to that same baseline.
    /// </summary>
    public static string RenderAxes(double width, double height, double left, double bottom, double top = 8d, double right = 8d) => $"<line x1='{FormatNumber(left, "0.#")}' y1='{FormatNumber(height - bottom, "0.#")}' x2='{FormatNumber(width - right, "0.#")}' y2='{FormatNumber(height - bottom, "0.#")}' class='axl'/><line x1='{FormatNumber(left, "0.#")}' y1='{FormatNumber(top, "0.#")}' x2='{FormatNumber(left, "0.#")}' y2='{FormatNumber(height - bottom, "0.#")}' class='axl'/>";

    /// Coordinate with one decimal.
    public static string FormatCoordinate(double value) => value.ToString("0.0", Invariant);

    /// Legend of our cars in their colours, then one swatch for all other cars.
    public static string RenderTeamLegend(SessionReportViewModel model, string extra = "")
    {
        // Adds one swatch per team car in its team colour, then a single grey swatch for all other
        // cars. The extra markup goes inside the closing div.
        var html = new StringBuilder("<div class='lg'>");
        foreach (var car in model.Team)
        {
            html.Append("<span><i style='background:").Append(model.TeamColour(car)).Append("'></i>#").Append(HtmlEncode(car)).Append(' ').Append(HtmlEncode(model.DisplayName(car))).Append("</span>");
        }

        _ = html.Append("<span><i style='background:").
            Append("#b9b4c8").
            Append("'></i>other cars</span>").Append(extra).Append("</div>");
        return html.ToString();
    }

    /// Cars that get a label: all of them up to 25, otherwise our and the reference cars plus the first ten in running order.
    public static System.Collections.Generic.HashSet<string> SelectLabelledCars(SessionReportViewModel model, System.Collections.Generic.IEnumerable<string> cars)
    {
        var list = System.Linq.Enumerable.ToList(cars);
        // With 25 cars or fewer, every car gets a label.
        if (list.Count <= 25)
        {
            var full = new System.Collections.Generic.HashSet<string>();
            foreach (var car in list) { full.Add(car); }
            return full;
        }
        // Otherwise the set holds the team and reference cars plus the first ten cars of Order
        // that appear in the list. The set drops repeats, so with 40 cars, 3 of them ours, and 2
        // of those in the top ten, 11 cars get a label.
        var set = new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Where(list, model.IsTeamOrReference));
        foreach (var car in System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(model.Order, list.Contains), 10))
        {
            set.Add(car);
        }

        return set;
    }

    /// Legend for a chart: our cars, the reference cars, then every other car in running order, those without a label marked.
    public static string RenderCarLegend(SessionReportViewModel s, System.Collections.Generic.IEnumerable<string> cars, System.Collections.Generic.ISet<string> labelled, string colour = "")
    {
        var all = System.Linq.Enumerable.ToList(cars);
        var legend = new StringBuilder("<div class='lg cl'>");
        // Team cars appear in Team order, and only if this chart has them.
        foreach (var car in System.Linq.Enumerable.Where(s.Team, all.Contains))
        {
            legend.Append("<span data-car='").Append(HtmlEncode(car)).Append("'><i style='background:").Append(s.TeamColour(car)).Append("'></i>#").Append(HtmlEncode(car)).Append(' ').Append(HtmlEncode(s.DisplayName(car))).Append("</span>");
        }

        // Reference cars follow in Reference order, coloured by ColourFor and tagged "reference".
        foreach (var car in System.Linq.Enumerable.Where(s.Reference, all.Contains))
        {
            legend.Append("<span data-car='").Append(HtmlEncode(car)).Append("'><i style='background:").Append(s.ColourFor(car)).Append("'></i>#").Append(HtmlEncode(car)).Append(' ').Append(HtmlEncode(s.DisplayName(car))).Append(" <small>reference</small></span>");
        }

        // The remaining cars take their Order position first; cars absent from Order follow,
        // sorted ordinally. Team and reference cars are left out here.
        var beside = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(System.Linq.Enumerable.Where(s.Order, n => all.Contains(n) && !s.IsTeamOrReference(n)), System.Linq.Enumerable.Order(System.Linq.Enumerable.Where(all, n => !System.Linq.Enumerable.Contains(s.Order, n) && !s.IsTeamOrReference(n)), System.StringComparer.Ordinal)));
        if (beside.Count > 0)
        {
            legend.Append("<span class='others'><i style='background:").Append("#b9b4c8").Append("'></i>");
            // The other cars share one grey swatch. Cars not in the labelled set get the 'nl'
            // class.
            legend.Append(string.Join(" ", System.Linq.Enumerable.Select(beside, n => $"<b data-car='{HtmlEncode(n)}'{(labelled.Contains(n) ? "" : " class='nl'")}>#{HtmlEncode(n)}</b>")));
            legend.Append("</span>");
        }
        // The colour argument is raw markup appended last; RenderLapChart passes its extra string
        // here.
        legend.Append(colour).Append("</div>");
        return legend.ToString();
    }

    /// Line chart with one line per car, optional shaded x ranges, and a label at the end of each labelled line.
    ///
    /// <c>hover</c> sets the chart's data-fmt; without it, lap times are assumed unless a y formatter is given.
    public static string RenderLapChart(SessionReportViewModel model, System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.List<(double X, double? V)>> series, double xMax, double yMin, double yMax, string yLabel, string xLabel, bool invert = true, System.Collections.Generic.IEnumerable<(double A, double B)>? shade = null, double width = 760, double height = 300, System.Func<double, string>? xfmt = null, System.Func<double, string>? yfmt = null, int yTicks = 5, double xMin = 0, string? hover = null, string extra = "")
    {
        var s = model;
        // Only series with at least one value count as cars, and these feed the labels, the legend
        // and the picker.
        var cars = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(series, kv => kv.Value.Any(p => p.V.HasValue)), kv => kv.Key));
        var labelled = SelectLabelledCars(s, cars);
        // This value is the right margin, not a top offset. It is 50 when labels are drawn there
        // and 10 when none are.
        var top = labelled.Count > 0 ? 50d : 10d;
        var captured = new System.Collections.Generic.List<WeldeRex.Reports.Templates.CapturedSeries>();
        // Captured series follow the drawing order: other cars first, then reference cars that are
        // not team cars, then team cars, each group by key. The team lines are therefore painted
        // last, on top.
        captured.AddRange(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(
                System.Linq.Enumerable.OrderBy(series, kv => s.IsTeamOrReference(kv.Key)),
                kv => s.IsTeamMember(kv.Key)),
                kv => kv.Key, StringComparer.Ordinal),
            kv => new WeldeRex.Reports.Templates.CapturedSeries("#" + kv.Key, s.ColourFor(kv.Key), s.IsTeamMember(kv.Key),
                kv.Value)));
        var capturedShade = new System.Collections.Generic.List<(double A, double B)>();
        capturedShade.AddRange(shade ?? []);
        // The capture receives invert negated and a flag that is set when no y formatter was
        // given.
        CaptureContext.AddChart(new WeldeRex.Reports.Templates.CapturedChart(
            "", xLabel, yLabel, !invert, yfmt == null,
            new ReadOnlyList<WeldeRex.Reports.Templates.CapturedSeries>(captured), new ReadOnlyList<(double A, double B)>(capturedShade), []));

        // An empty or reversed range is widened by 1, so the scale functions never divide by zero.
        if (xMax <= xMin)
        {
            xMax = xMin + 1;
        }

        if (yMax <= yMin)
        {
            yMax = yMin + 1;
        }

        // The plot rectangle runs from x 52 to plotRight and from y 8 to height − 26.
        var plotRight = width - top;

        // With width 760 and a margin of 50, plotRight is 710. For an x range of 0..20, x = 10
        // maps to 52 + 658 × 0.5 = 381.
        double ScaleX(double x) => 52 + ((plotRight - 52) * (x - xMin) / (xMax - xMin));

        // With invert, yMin lands on the bottom edge (274 at height 300) and yMax on the top edge
        // (8). Without invert this is reversed, so smaller values sit higher.
        double ScaleY(double v) => invert
            ? 8 + ((height - 8 - 26) * (1 - ((v - yMin) / (yMax - yMin))))
            : 8 + ((height - 8 - 26) * (v - yMin) / (yMax - yMin));

        var svg = new StringBuilder();
        foreach (var (from, to) in shade ?? [])
        {
            // Shaded ranges span the full plot height. The minimum width of 1 keeps a zero-length
            // range visible.
            svg.Append($"<rect x='{FormatCoordinate(ScaleX(from))}' y='{FormatCoordinate(8)}' width='{FormatCoordinate(System.Math.Max(1, ScaleX(to) - ScaleX(from)))}' height='{FormatCoordinate(height - 34)}' fill='#f3d36b' opacity='.5'/>");
        }

        // Draws yTicks + 1 grid lines, labelled by yfmt or else as lap times.
        for (var i = 0; i <= yTicks; i++)
        {
            var val = yMin + ((yMax - yMin) * i / yTicks);
            var y = ScaleY(val);
            _ = svg.Append($"<line x1='{FormatCoordinate(52)}' x2='{FormatCoordinate(plotRight)}' y1='{FormatCoordinate(y)}' y2='{FormatCoordinate(y)}' class='grid'/><text x='{FormatCoordinate(48)}' y='{FormatCoordinate(y + 3)}' text-anchor='end' class='ax'>{(yfmt ?? (z => FormatLapTime(z)))(val)}</text>");
        }

        // Writes eleven evenly spaced x labels, rounded to whole numbers unless xfmt is given.
        for (var i = 0; i <= 10; i++)
        {
            var xpos = xMin + ((xMax - xMin) * i / 10);
            _ = svg.Append($"<text x='{FormatCoordinate(ScaleX(xpos))}' y='{FormatCoordinate(height - 26 + 13)}' text-anchor='middle' class='ax'>{(xfmt ?? (x => System.Math.Round(x).ToString(Invariant)))(xpos)}</text>");
        }

        svg.Append(RenderAxes(width, height, 52, 26, 8, top));
        _ = svg.Append($"<text x='{FormatCoordinate(plotRight)}' y='{FormatCoordinate(height - 2)}' text-anchor='end' class='ax'>{HtmlEncode(xLabel)}</text><text x='10' y='{FormatCoordinate(height / 2)}' text-anchor='middle' class='ax' transform='rotate(-90 10 {FormatCoordinate(height / 2)})'>{HtmlEncode(yLabel)}</text>");
        // A nested svg whose viewBox matches its position clips the lines to the plot without
        // changing coordinates.
        _ = svg.Append($"<svg x='{FormatCoordinate(52)}' y='{FormatCoordinate(8)}' width='{FormatCoordinate(plotRight - 52)}' height='{FormatCoordinate(height - 8 - 26)}' viewBox='{FormatCoordinate(52)} {FormatCoordinate(8)} {FormatCoordinate(plotRight - 52)} {FormatCoordinate(height - 8 - 26)}' overflow='hidden'>");
        var ends = new System.Collections.Generic.List<(string Car, double X, double Y)>();
        foreach (var (name, points) in System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(series, kv => s.IsTeamOrReference(kv.Key)), kv => s.IsTeamMember(kv.Key)), kv => kv.Key, StringComparer.Ordinal))
        {
            var path = new StringBuilder();
            var drawing = false;
            foreach (var (x, v) in points)
            {
                // A missing value breaks the line, and the next value starts a new subpath with M.
                if (v is not { } value)
                {
                    drawing = false;
                    continue;
                }

                path.Append(drawing ? 'L' : 'M');
                path.Append(FormatCoordinate(ScaleX(x)));
                path.Append(',');
                path.Append(FormatCoordinate(ScaleY(value)));
                drawing = true;
            }

            // A series with no values draws no path and gets no label.
            if (path.Length == 0)
            {
                continue;
            }

            // Stroke width depends on the car: team 2.6, reference 1.8, others 1. Other cars are
            // also drawn at 0.8 opacity.
            _ = svg.Append($"<path data-car='{HtmlEncode(name)}' class='cc' d='{path}' fill='none' stroke='{s.ColourFor(name)}' stroke-width='{(s.IsTeamMember(name) ? "2.6" : s.IsReferenceCar(name) ? "1.8" : "1")}' opacity='{(s.IsTeamOrReference(name) ? "1" : ".8")}'><title>#{HtmlEncode(name)} {HtmlEncode(s.DisplayName(name))}</title></path>");
            // A labelled car gets an anchor only if some point of its line lies inside the plot.
            if (labelled.Contains(name) && InterpolateCrossing(points, ScaleX, ScaleY, 52, plotRight, 8, height - 26) is { } p)
            {
                ends.Add((name, p.X, p.Y));
            }
        }

        svg.Append("</svg>");
        // End labels are written outside the clipping svg, so the stacked ones can sit in the
        // right margin.
        svg.Append(RenderEndLabels(s, ends, 52, plotRight, 8, height - 26));
        // An explicit hover format wins; otherwise "lap" is used without yfmt and "num" with it.
        var fmt = hover ?? (yfmt == null ? "lap" : "num");
        // data-lc holds the x and y ranges, the invert flag and the plot rectangle's left, top,
        // width and height, to three decimals.
        var data = string.Join(",", System.Linq.Enumerable.Select(new double[] { xMin, xMax, yMin, yMax, invert ? 1 : 0, 52, 8, plotRight - 52, height - 8 - 26 }, v => v.ToString("0.###", Invariant)));
        var chart = $"<svg class='ch lc' viewBox='0 0 {FormatNumber(width, "0.#")} {FormatNumber(height, "0.#")}' role='img' data-lc='{data}' data-fmt='{fmt}'>{svg}</svg>";
        return RenderCarPicker(s, cars, chart + RenderCarLegend(s, cars, labelled, extra));
    }

    /// Wraps a chart with buttons that highlight or grey each car.
    public static string RenderCarPicker(SessionReportViewModel model, System.Collections.Generic.IEnumerable<string> carSource, string chart)
    {
        var s = model;
        // Repeated cars are removed. With fewer than two cars the chart is returned without the
        // picker.
        var cars = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(carSource));
        if (cars.Count < 2)
        {
            return chart;
        }

        // Buttons follow the legend order: team, reference, the other cars by Order, then the rest
        // ordinally. Distinct drops a car listed twice.
        var order = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Concat(System.Linq.Enumerable.Concat(System.Linq.Enumerable.Concat(System.Linq.Enumerable.Where(s.Team, cars.Contains), System.Linq.Enumerable.Where(s.Reference, cars.Contains)), System.Linq.Enumerable.Where(s.Order, n => cars.Contains(n) && !s.IsTeamOrReference(n))), System.Linq.Enumerable.Order(System.Linq.Enumerable.Where(cars, n => !System.Linq.Enumerable.Contains(s.Order, n) && !s.IsTeamOrReference(n)), System.StringComparer.Ordinal))));
        var html = new StringBuilder("<div class='lcw'><div class='lcm'>").Append(chart).
            Append("</div><div class='cp' role='group' aria-label='Cars shown'><div class='cpq'>").
            Append("<button type='button' data-cpq='all' title='Highlight every car'>All</button>").
            Append("<button type='button' data-cpq='ours' title='Highlight our cars and the reference cars, grey the rest'>Ours</button>").
            Append("<button type='button' data-cpq='none' title='Grey every car'>None</button></div><div class='cpl'>");
        foreach (var car in order)
        {
            // Team cars get class 'o' and reference cars 'rf'.
            var cls = s.IsTeamMember(car) ? " o" : s.IsReferenceCar(car) ? " rf" : "";
            var extraColour = s.ExtraColour(car);
            // Team and reference buttons use ColourFor. Other cars use ExtraColour or grey, and
            // data-pc is written only when ExtraColour is present.
            var colour = s.IsTeamOrReference(car)
                ? s.ColourFor(car)
                : extraColour ?? "#b9b4c8";
            var data = extraColour == null ? "" : " data-pc='" + extraColour + "'";
            html.Append($"<button type='button' class='cpc{cls}' data-cpn='{HtmlEncode(car)}'{data} aria-pressed='true' title='#{HtmlEncode(car)} {HtmlEncode(s.DisplayName(car))}: highlight or grey'><i style='background:{colour}'></i>{HtmlEncode(car)}</button>");
        }

        return html.Append("</div></div></div>").ToString();
    }

    /// <summary>
    /// Finds a label anchor: the last point inside the plot, allowing 0.01 of slack, or the point
    /// where the line leaves the plot right after it. It returns null when no point is inside.
    /// </summary>
    internal static (double X, double Y)? InterpolateCrossing(System.Collections.Generic.List<(double X, double? Y)> pts, System.Func<double, double> scaleX, System.Func<double, double> scaleY, double left, double right, double top, double bottom)
    {
        (double X, double Y)? inside = null;
        (double X, double Y)? outside = null;
        foreach (var (x, y) in pts)
        {
            if (y is not { } value)
            {
                continue;
            }

            var point = (X: scaleX(x), Y: scaleY(value));
            // Each inside point clears the outside point, so only the first outside point after
            // the latest inside one is kept.
            if (point.Y >= top - .01 && point.Y <= bottom + .01 && point.X >= left - .01 && point.X <= right + .01)
            {
                inside = point;
                outside = null;
            }
            else if (inside is not null && outside is null)
            {
                outside = point;
            }
        }

        if (inside is not { } last)
        {
            return null;
        }

        // Where the line leaves the plot after its last inside point, end it at the edge it crosses.
        if (outside is not { } next)
        {
            return last;
        }

        // An exit through the top or bottom ends at that edge. For last (600,20), next (620,−10)
        // and top 8, share is (8 − 20)/(−10 − 20) = 0.4, giving (608, 8). A sideways exit keeps
        // last.Y, so share is 0, or 1 when both Y values match.
        var edge = next.Y < top ? top : next.Y > bottom ? bottom : last.Y;
        var share = Math.Abs(next.Y - last.Y) < 1e-9 ? 1 : Math.Clamp((edge - last.Y) / (next.Y - last.Y), 0, 1);
        return (Math.Min(right, last.X + ((next.X - last.X) * share)), edge);
    }

    /// Labels at the line ends: stacked in the right margin for lines reaching the right edge, beside the line for the others.
    static string RenderEndLabels(SessionReportViewModel model, System.Collections.Generic.List<(string Car, double X, double Y)> ends, double left, double right, double top, double bottom)
    {
        if (ends.Count == 0)
        {
            return "";
        }

        var html = new StringBuilder();
        // Lines that end within the last 4% of the plot width are stacked in the margin. For left
        // 52 and right 710, that means from x 683.68 on.
        var reach = right - ((right - left) * .04);
        var stacked = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(ends, e => e.X >= reach), e => e.Y), e => e.Car, StringComparer.Ordinal));
        // Stacked labels are sorted by Y, then by car. Each baseline sits 3 below its line end and
        // is clamped between top + 7 and bottom + 6.
        var labelY = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(stacked, e => System.Math.Clamp(e.Y + 3, top + 7, bottom + 6)));
        // Each label is pushed down to at least 10 below the one above it.
        for (var i = 1; i < labelY.Length; i++)
        {
            labelY[i] = System.Math.Max(labelY[i], labelY[i - 1] + 10);
        }

        // Those after an edge-pinned neighbour can land past the pane bottom
        if (labelY.Length > 0 && labelY[^1] > bottom + 16)
        {
            // If the stack runs past bottom + 16, the last label is pinned there and the labels
            // above are pulled up 10 apart. With bottom 274, the last label sits at 290 and the
            // one above it at 280 or higher.
            labelY[^1] = bottom + 16;
            for (var i = labelY.Length - 2; i >= 0; i--)
            {
                labelY[i] = Math.Min(labelY[i], labelY[i + 1] - 10);
            }
        }

        for (var i = 0; i < stacked.Count; i++)
        {
            var (car, x, y) = stacked[i];
            var colour = LabelColour(model, car);
            // A thin leader runs from the line end into the margin, with the text at right + 8.
            _ = html.Append($"<g data-car='{HtmlEncode(car)}' class='el'><polyline points='{FormatCoordinate(x)},{FormatCoordinate(y)} {FormatCoordinate(right + 3)},{FormatCoordinate(labelY[i] - 3)} {FormatCoordinate(right + 6)},{FormatCoordinate(labelY[i] - 3)}' fill='none' stroke='{colour}' stroke-width='.6' opacity='.7'/><text x='{FormatCoordinate(right + 8)}' y='{FormatCoordinate(labelY[i])}' class='cn{(model.IsTeamOrReference(car) ? " cnb" : "")}' fill='{colour}'>#{HtmlEncode(car)}</text></g>");
        }

        var placed = new System.Collections.Generic.List<(double X0, double Y0, double X1, double Y1)>();
        // The remaining labels sit beside their lines. Team and reference cars are placed first,
        // so they get first choice of space; then the others in x order.
        foreach (var (car, endX, endY) in System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(ends, e => e.X < reach), e => model.IsTeamOrReference(e.Car) ? 0 : 1), e => e.X))
        {
            // Estimates the label width for overlap tests at a font size of 9.5.
            var width = WeldeRex.Reports.Templates.MapLabels.TextWidth("#" + car, 9.5);
            var x = endX + 3;
            // The label starts 3 right of and 3 above the line end, kept inside the plot.
            var y = Math.Clamp(endY - 3, top + 9, bottom - 1);
            // Tries shifts alternating up and down, up to 30. The label's box, from y − 8 to y +
            // 1, must stay inside the plot and miss every placed box. If no shift fits, the
            // unshifted y is kept.
            foreach (var shift in new double[] { 0, -10, 10, -20, 20, -30, 30 })
            {
                var y0 = y + shift - 8;
                var y1 = y + shift + 1;
                if (y0 < top || y1 > bottom || placed.Any(box => box.X0 < x + width && x < box.X1 && box.Y0 < y1 && y0 < box.Y1))
                {
                    continue;
                }

                y += shift;
                break;
            }

            // Each placed box is recorded, so later labels avoid it.
            placed.Add((x, y - 8, x + width, y + 1));
            _ = html.Append($"<text data-car='{HtmlEncode(car)}' x='{FormatCoordinate(x)}' y='{FormatCoordinate(y)}' class='cn ci{(model.IsTeamOrReference(car) ? " cnb" : "")}' fill='{LabelColour(model, car)}'>#{HtmlEncode(car)}</text>");
        }

        return html.ToString();
    }

    /// <summary>
    /// Other cars get grey labels; team and reference cars use their own colour.
    /// </summary>
    static string LabelColour(SessionReportViewModel model, string car) => !model.IsTeamOrReference(car) ? "#6f6a85" : model.ColourFor(car);
}

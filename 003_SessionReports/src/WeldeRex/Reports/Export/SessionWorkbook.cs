using System.Globalization;
using System.Text.RegularExpressions;
using SessionReports;
using Spreadsheet;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Templates;

namespace WeldeRex.Reports.Export;

/// <summary>
/// The Excel workbook of a session: first the report itself, tab for tab, its charts as
/// native Excel charts and its drawings as pictures of the report's own SVG, then the
/// session's raw data, still as native columns and numbers. Nothing is computed for it.
/// </summary>
public static partial class SessionWorkbook
{
    private const string Ink = "1B1828";
    private const string Violet = "5A2AE0";
    private const string Faint = "6B6880";

    /// <summary>The raw-data tabs, in the same order as the app's Export sheets.</summary>
    public static readonly IReadOnlyList<string> LastTabs = ["Raw laps", "Sectors", "Pit stops", "Track limits", "About"];

    const int picCols = 760, picRows = 340, dataCols = 900;
    const double pointsPerRow = 20;

    private static readonly CultureInfo inv = CultureInfo.InvariantCulture;
    private static readonly CellFormat titleStyle = new(true, false, Ink, null, null, false, 15, false);
    private static readonly CellFormat headStyle = new(true, false, Violet, null, null, false, 12, false);
    private static readonly CellFormat fieldStyle = new(false, true, Faint, null, null, true, 11, false);
    private static readonly CellFormat labelStyle = new(false, false, null, null, null, true, 11, false);
    private static readonly CellFormat headerStyle = new(true, false, null, null, null, false, 11, false);
    private static readonly CellFormat noteStyle = new(false, true, Faint, null, null, false, 11, false);

    /// <summary>The sheet names the workbook will have for these section titles, exactly
    /// as written, after any shortening and clash handling.</summary>
    public static IReadOnlyList<string> SheetNames(IEnumerable<string> sectionTitles)
    {
        var book = new Workbook();
        // Reserving the raw-data tab names first makes a section titled like one of them get a
        // different name, so the later AddSheet calls for those tabs do not clash.
        foreach (string tab in LastTabs) book.ReserveSheetName(tab);
        // Built on a scratch workbook with the same reservations as Write, so these names match
        // the ones Write will produce for the same titles.
        IReadOnlyList<string> names = [.. sectionTitles.Select(t => book.AddUniqueSheet(t).Name)];
        return names;
    }

    public static void Write(Stream stream, WorkbookSpec spec)
    {
        var book = new Workbook();
        foreach (string tab in LastTabs) book.ReserveSheetName(tab);

        // Every picture of the exported report: the images read out of the
        // sections' content (strip charts, timelines).
        List<SvgPicture> all = [.. spec.Sections
            .SelectMany(s => s.Content?.Images ?? [])
            .Select(Pictured)];
        // Pictures are rendered in one batch before any sheet is written; a caller-supplied
        // renderer replaces the default, and no renderer runs when there are no images.
        var pngs = all.Count == 0 ? [] :
            (spec.Pictures ?? (p => XlsxPictures.Render(p, spec.Css ?? "")))(all);
        // The sections hand out PNGs in the same order the images were collected above, so each
        // image receives its own render; once the list runs out null comes back and the SVG itself
        // is embedded over a blank PNG.
        int next = 0;
        foreach (var section in spec.Sections)
            WriteSection(book.AddUniqueSheet(section.Title), section, () =>
                next < pngs.Count ? pngs[next++] : null);

        // The raw data: the app's own tables, as Natsoft delivered and the engine
        // finished them, so nothing here can drift from the report.
        var tables = spec.Snapshot is null ? [] : SessionExport.Tables(spec.Snapshot);
        WriteData(book.AddSheet("Raw laps"), tables.Count > 0 ? [tables[0]] : []);
        WriteData(book.AddSheet("Sectors"), tables.Count > 1 ? [tables[1]] : []);
        WriteData(book.AddSheet("Pit stops"), tables.Count > 2 ? [tables[2]] : []);
        // Track limits takes the fourth and fifth tables together, and only when both exist; with
        // four tables or fewer the sheet says there is no data.
        WriteData(book.AddSheet("Track limits"), tables.Count > 4 ? [tables[3], tables[4]] : []);
        WriteSummary(book.AddSheet("About"), spec);
        book.WriteXlsx(stream);
    }

    private static SvgPicture Pictured(CapturedImage image) =>
        new(image.Svg,
            Math.Clamp((int)Math.Round(image.Width > 0 ? image.Width : 760), 40, 4000),
            Math.Clamp((int)Math.Round(image.Height > 0 ? image.Height : 400), 40, 4000));

    /// <summary>One report section: its code and title, the report's own explanation
    /// and reading, then whatever the template captured (tables in the report's
    /// colours, charts with their real axes, images), or, failing that, the plain
    /// reading lines.</summary>
    private static void WriteSection(Worksheet sh, WorkbookSection section, Func<byte[]?> nextPng)
    {
        int r = 0;
        List<int> readingRows = [];
        sh.SetCell(r, 0, section.Code + " · " + section.Title, titleStyle);
        sh.SetRowHeight(r, 22);
        r++;

        // Empty texts are skipped so no blank merged rows appear; each written line is merged
        // across twelve columns and its row height is fitted at the end.
        foreach ((string text, var style) in (ReadOnlySpan<(string, CellFormat)>)[
                     (section.Explain ?? "", fieldStyle),
                     (section.Sub, labelStyle),
                     (section.Reading, labelStyle with { Bold = true })])
        {
            if (text.Length == 0) continue;
            sh.SetCell(r, 0, text, style);
            sh.AddMergeRange(r, 0, 11);
            readingRows.Add(r);
            r++;
        }
        r++;

        // What this section contributed to the chosen workbook: its full tables, its
        // charts with their real axes, its images. Every number of it is a native
        // cell; a chart is a native Excel chart of the same figures.
        CapturedSection? content = section.Content;
        bool wrote = false;
        if (content is not null)
        {
            for (var ti = 0; ti < content.Tables.Count; ti++)
            {
                var table = content.Tables[ti];
                // A heading is only invented when there is more than one table, numbered from 1;
                // an untitled lone table gets none.
                string? heading = table.Title ?? (content.Tables.Count <= 1 ? null : "Table " + (ti + 1).ToString(inv));
                if (heading is not null) { sh.SetCell(r, 0, heading, headStyle); r++; }
                r = WriteCapturedTable(sh, r, table) + 2;
                wrote = true;
            }
            for (var ci = 0; ci < content.Charts.Count; ci++)
            {
                r = WriteChart(sh, r, content.Charts[ci], ci, content.Charts.Count) + 2;
                wrote = true;
            }
            foreach (var image in content.Images)
            {
                var pic = Pictured(image);
                byte[]? png = nextPng();
                if (image.Title.Length > 0) { sh.SetCell(r, 0, image.Title, headStyle); r++; }
                // Pictures wider than 900 are scaled down keeping their proportions, e.g. 1200 by
                // 600 becomes 900 by 450.
                double s = pic.Width > 900 ? 900.0 / pic.Width : 1.0;
                int w = (int)Math.Round(pic.Width * s), h = (int)Math.Round(pic.Height * s);
                if (png is not null) sh.AddPicture(r, 0, w, h, image.Title, png, null);
                else sh.AddPicture(r, 0, w, h, image.Title, XlsxPictures.CreateBlankPng(), XlsxPictures.NormalizeSvg(pic));
                // Rows are skipped by the picture height at 20 points a row, plus two spare, so
                // the next block starts below it; 450 high moves on 23 + 2 rows.
                r += (int)Math.Ceiling(h / pointsPerRow) + 2;
                wrote = true;
            }
        }
        // The plain reading lines are written only when nothing captured was written, including
        // when a section's content holds no tables, charts or images.
        if (!wrote)
            foreach (string line in section.Lines)
            {
                sh.SetCell(r, 0, line, labelStyle);
                sh.AddMergeRange(r, 0, 11);
                readingRows.Add(r);
                r++;
            }
        double width = Enumerable.Range(0, 12).Sum(sh.GetColumnWidth);
        foreach (int line in readingRows)
        {
            int length = sh.GetRowLabel(line)?.Length ?? 0;
            // Rough wrap estimate: characters times 1.08 over the combined width of the twelve
            // merged columns, at least 20; e.g. 300 characters over 100 width wrap to 4 lines, 62
            // points high, capped at 400.
            int wrapped = Math.Max(1, (int)Math.Ceiling(length * 1.08 / Math.Max(20, width)));
            sh.SetRowHeight(line, Math.Min(400, 15 * wrapped + 2));
        }
    }

    /// <summary>A table captured out of the report, exactly as the report lists it:
    /// our cars bold, coloured cells as the report colours them, italic and grey
    /// where the timing was worked out rather than delivered.</summary>
    private static int WriteCapturedTable(Worksheet sh, int r, CapturedTable source)
    {
        var t = source;
        // The column count is the widest of the header and every row, so a short header still gets
        // columns for longer rows; a table with no columns writes nothing.
        int cols = Math.Max(t.Head.Count, t.Rows.Select(r => r.Cells.Count).DefaultIfEmpty(0).Max());
        if (cols == 0) return r;
        var headers = new List<string>(Enumerable.Range(0, cols).Select(i => i < t.Head.Count ? t.Head[i] : ""));
        // The extra Estimated column is added only when at least one cell is estimated, and names
        // the columns estimated in that row.
        bool flagged = t.Rows.Any(r => r.Cells.Any(x => x.Estimated));
        if (flagged) headers.Add("Estimated");
        var names = sh.AddTable(r, 0, r + t.Rows.Count, headers, headerStyle);
        var widths = names.Select(h => h.Length * 1.1 + 3).ToArray();
        for (var i = 0; i < t.Rows.Count; i++)
        {
            var row = t.Rows[i];
            List<string> flags = [];
            // Cells past the column count are dropped so they cannot fall under the Estimated
            // column.
            for (var s = 0; s < row.Cells.Count && s < cols; s++)
            {
                CapturedCell cell = row.Cells[s];
                (object? value, var style) = ToCellValue(cell, row.Team);
                sh.SetCell(r + 1 + i, s, value, style);
                widths[s] = Math.Max(widths[s], cell.Text.Length + 2);
                if (cell.Estimated) flags.Add(names[s]);
            }
            if (flagged && flags.Count > 0)
            {
                string note = "estimated: " + string.Join(", ", flags);
                sh.SetCell(r + 1 + i, cols, note, noteStyle);
                widths[cols] = Math.Max(widths[cols], note.Length + 2);
            }
        }
        for (var i = 0; i < widths.Length; i++) sh.SetColumnWidth(i, Math.Clamp(Math.Ceiling(widths[i]), 6, 48));
        // At least one row is counted even for an empty table, matching the header-only table just
        // added.
        return r + Math.Max(1, t.Rows.Count);
    }

    /// <summary>A table cell in native form, the way <see cref="CapturedCell"/> promises:
    /// lap times as time values (m:ss with the report's own decimals), deltas
    /// as signed numbers, percentages as %, ranks and counts as whole numbers; our
    /// cars in bold; worked-out values italic and grey; the report's heat colours
    /// behind.</summary>
    internal static (object? Value, CellFormat Style) ToCellValue(CapturedCell c, bool team)
    {
        var fill = ColorConverter.ToHexColor(c.Fill);
        var style = new CellFormat(team, c.Estimated, c.Estimated ? Faint : null, fill, null, false, 11, false);
        // The report's own text is the display form; the decimals its number shows
        // are the places the text shows after its point, so a tenth-second shows .1
        // and never pads to .100.
        if (fill is not null && ColorConverter.IsDark(fill)) { style = style with { Colour = "FFFFFF", Bold = true }; }
        string text = Normal(c.Text);
        // Decimals come from the cleaned text, so "1:23.4†" gives one place and the cell shows .4,
        // never .400.
        int decimals = Decimals(text);
        switch (c.Kind)
        {
            case CellKind.Blank: return (null, style);
            case CellKind.Integer when c.Value is { } whole:
                return (whole, style with { NumFmt = "0", Right = true });
            case CellKind.Number when c.Value is { } number:
                return (number, style with { NumFmt = decimals == 0 ? "0" : "0." + new string('0', decimals), Right = true });
            case CellKind.Delta when c.Value is { } delta:
                {
                    string place = decimals == 0 ? "0" : "0." + new string('0', decimals);
                    // Three-part format: positives get a leading +, negatives a -, zero shows
                    // unsigned, e.g. 0.25 with two places shows +0.25.
                    return (delta, style with { NumFmt = $"+{place};-{place};{place}", Right = true });
                }
            case CellKind.Percent when c.Value is { } percent:
                return (percent, style with
                {
                    NumFmt = decimals == 0 ? "0%" : "0." + new string('0', decimals) + "%",
                    Right = true
                });
            // A lap time signed with + or -, or below zero, is a difference and is written as
            // signed seconds; any other lap time becomes a fraction of a day, so 83.456 s is
            // stored as 83.456 / 86400 and shown [m]:ss.000 as 1:23.456.
            case CellKind.LapTime when c.Value is { } seconds:
                    // A difference worked out of times, signed as the report
                    // signs it, stays in seconds.
                    if (text.StartsWith('+') || text.StartsWith('-') || seconds < 0)
                    {
                        string place = decimals == 0 ? "0" : "0." + new string('0', decimals);
                        return (seconds, style with { NumFmt = $"+{place};-{place};{place}", Right = true });
                    }
                    return (seconds / 86400.0, style with
                    {
                        NumFmt = decimals == 0 ? "[m]:ss" : "[m]:ss." + new string('0', decimals),
                        Right = true
                    });
        }
        // Kinds without a value, and any kind not handled above, fall back to the report's text;
        // empty text becomes a blank cell rather than an empty string.
        return (c.Text.Length > 0 ? c.Text : null, style);
    }

    /// <summary>The report's own text stripped of its marks († and ~) and trimmed.</summary>
    private static string Normal(string text) =>
        text.Replace("†", "", StringComparison.Ordinal)
            .Replace("~", "", StringComparison.Ordinal)
            .Trim();

    /// <summary>How many digits after the point the report's own text shows, capped
    /// at four.</summary>
    private static int Decimals(string text)
    {
        int dot = text.LastIndexOf('.');
        if (dot < 0) return 0;
        int n = 0;
        // Only the digit run right after the last point counts, so "12.5s" gives 1 and "1.2.34"
        // gives 2; the cap keeps formats at most four places.
        for (int i = dot + 1; i < text.Length && char.IsAsciiDigit(text[i]); i++) n++;
        return Math.Min(4, n);
    }

    /// <summary>A chart captured out of the report, drawn as a native Excel chart of the
    /// same figures: the samples written as columns on this sheet, a series for
    /// each captured line, with the report's own axes and, for reversed axes,
    /// the report's own reversal.</summary>
    private static int WriteChart(Worksheet sh, int r, CapturedChart chart, int index, int count)
    {
        string title = chart.Title.Length > 0 ? chart.Title :
            Heading(chart.YLabel.Length > 0 && chart.XLabel.Length > 0 ? chart.YLabel + " by " + chart.XLabel :
             count > 1 ? "Chart " + (index + 1).ToString(inv) : "Chart");
        sh.SetCell(r, 0, title, headStyle);
        r++;

        int top = r;
        // Rows are left free for the chart drawn at the top: 340 points at 20 a row is 17 rows,
        // plus one.
        r += (int)Math.Ceiling(picRows / pointsPerRow) + 1;

        if (chart.Shade.Count > 0)
        {
            sh.SetCell(r, 0, "Shaded in the report (safety car): " +
                string.Join(", ", chart.Shade.Select(s => Lap(s.From, s.To))), noteStyle);
            r++;
        }
        r++;

        // The chart's own data, as the report draws it, so the reader can see the
        // figures; the chart above is built from exactly these numbers.
        var drawn = chart.Series.Where(s => s.Points.Any(p => p.Y is not null)).ToList();
        // The x axis holds every x that has a value in any series, each once and sorted; series
        // with no values at all are left out of the chart.
        var xs = drawn.SelectMany(s => s.Points.Where(p => p.Y is not null).Select(p => p.X))
            .Distinct().OrderBy(x => x).ToList();
        // Lap-time y values are divided by 86400 so they are stored as Excel times like the
        // tables' lap times.
        double scale = chart.YIsLapTime ? 1.0 / 86400.0 : 1;
        string format = chart.YIsLapTime ? "[m]:ss.000" : "0.000";
        sh.SetCell(r, 0, "Chart data", headStyle);
        r++;
        string xName = chart.XLabel.Length > 0 ? Heading(chart.XLabel) : "x";
        var cols = sh.AddTable(r, 0, r + Math.Max(1, xs.Count),
            [xName, .. drawn.Select(s => s.Name)], headerStyle);
        var index2 = xs.Select((x, i) => (x, i)).ToDictionary(p => p.x, p => p.i);
        for (var i = 0; i < xs.Count; i++)
            sh.SetCell(r + 1 + i, 0, xs[i], new CellFormat(false, false, null, null,
                Math.Abs(xs[i] - Math.Round(xs[i])) < 1e-9 ? "0" : "0.###", false, 11, false));
        List<ChartSeries> plots = [];
        var catRef = Workbook.QuoteSheetName(sh.Name) + "!";
        int first = r + 1, last = r + Math.Max(1, xs.Count);
        string cats = catRef + Workbook.CellReference(r + 1, 0, true) + ":" + Workbook.CellReference(last, 0, true);
        for (var c = 0; c < drawn.Count; c++)
        {
            var series = drawn[c];
            var column = new double?[xs.Count];
            foreach ((double x, double? y) in series.Points)
            {
                if (y is null) continue;
                // Each y lands on the row of its x; samples missing from a series stay blank and
                // their slot stays null.
                if (!index2.TryGetValue(x, out var i)) continue;
                column[i] = y.Value * scale;
                sh.SetCell(r + 1 + i, c + 1, y.Value * scale, new CellFormat(false, false, null, null, format, false, 11, false));
            }
            int col = c + 1;
            plots.Add(new ChartSeries(
                cols[col],
                catRef + Workbook.CellReference(r, col, true),
                cats,
                catRef + Workbook.CellReference(first, col, true) + ":" + Workbook.CellReference(last, col, true),
                [.. xs.Select(x => (double?)x)],
                column,
                ColorConverter.ToHexColor(series.Colour) ?? "9A96AD",
                series.Team ? 2.25 : 0.75,
                false));
            // Series columns are kept between 9 and 14 wide so long names do not widen the sheet.
            sh.SetColumnWidth(col, Math.Clamp(cols[col].Length + 3, 9, 14));
        }
        sh.SetColumnWidth(0, Math.Clamp(xName.Length + 3, 8, 16));

        // Reference lines span from the first to the last x and need at least one x; the first is
        // drawn solid in ink and heavier, the others dashed in grey.
        if (xs.Count > 0)
        {
            double x0 = xs[0], x1 = xs[^1];
            // The report's own reference lines, drawn the way it draws them.
            for (var i = 0; i < chart.Lines.Count; i++)
            {
                (double v, string name) = chart.Lines[i];
                plots.Add(new ChartSeries(
                    name.Length > 0 ? name : "line " + (i + 1).ToString(inv),
                    null,
                    null,
                    null,
                    [x0, x1],
                    [v * scale, v * scale],
                    i == 0 ? Ink : Faint, i == 0 ? 1.5 : 1, i > 0));
            }
        }

        sh.AddChart(top, 0, picCols, picRows, new ChartSpec(
            title,
            Heading(chart.XLabel),
            Heading(chart.YLabel),
            chart.ReverseY,
            chart.YIsLapTime ? "[m]:ss.0" : "General",
            plots,
            xs.Count > 0 ? xs[0] : null,
            xs.Count > 0 ? xs[^1] : null));
        // Returns the last data row, or the first row below the header when there are no x values,
        // so the caller's gap is counted from there.
        return last;
    }

    private static string Lap(double from, double until) =>
        Math.Round(from, 1).ToString("0.#", inv) == Math.Round(until, 1).ToString("0.#", inv)
            ? "lap " + Math.Round(from, 1).ToString("0.#", inv)
            : "laps " + Math.Round(from, 1).ToString("0.#", inv) + "–" + Math.Round(until, 1).ToString("0.#", inv);

    private static string Heading(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>The app's own tables, one block per table: the header bold and, for a
    /// lone table, frozen while scrolling; lap times as Excel times shown m:ss.000,
    /// seconds as 0.000, whole numbers as such, flagged cells italic and grey.</summary>
    private static void WriteData(Worksheet sheet, IReadOnlyList<ExportTable> tables)
    {
        var r = 0;
        if (tables.Count == 0) { sheet.SetCell(0, 0, "No data for this session.", noteStyle); return; }
        foreach (var table in tables)
        {
            // Several tables on one sheet each get their file name as a heading; only a lone table
            // has its header row frozen.
            if (tables.Count > 1)
            {
                sheet.SetCell(r, 0, Heading(table.File), headStyle);
                r++;
            }
            else sheet.FreezeRow = r;

            var widths = sheet.AddTable(r, 0, r + table.Rows.Count,
                [.. table.Columns.Select(c => c.Header)], headerStyle)
                .Select(h => h.Length * 1.1 + 3).ToArray();
            for (var i = 0; i < table.Rows.Count; i++)
            {
                var row = table.Rows[i];
                for (var c = 0; c < row.Length && c < table.Columns.Count; c++)
                {
                    var cell = row[c];
                    if (cell.IsEmpty) continue;
                    var kind = table.Columns[c].Kind;
                    var style = new CellFormat(false, cell.Estimated, cell.Estimated ? Faint : null, null, null, false, 11, false);
                    object? value = cell.Text;
                    // Only cells without text are written as numbers; a cell with text keeps the
                    // text as it stands.
                    if (cell.Text is null && cell.Number is { } n)
                        (value, style) = kind switch
                        {
                            ExportKind.LapTime => (n / 86400.0, style with { NumFmt = "[m]:ss.000" }),
                            ExportKind.Seconds => (n, style with { NumFmt = "0.000" }),
                            ExportKind.Int => (n, style with { NumFmt = "0" }),
                            _ => (n, style)
                        };
                    sheet.SetCell(r + 1 + i, c, value, style);
                    widths[c] = Math.Max(widths[c], cell.Display(kind).Length + 2);
                }
            }
            for (var i = 0; i < widths.Length; i++) sheet.SetColumnWidth(i, Math.Clamp(Math.Ceiling(widths[i]), 6, 48));
            // Three blank rows separate stacked tables; an empty table still takes one row under
            // its header.
            r += Math.Max(1, table.Rows.Count) + 3;
        }
    }

    private static void WriteSummary(Worksheet sheet, WorkbookSpec spec)
    {
        var session = spec.Snapshot?.Session;
        List<(string Item, string Value)> rows =
        [
            ("Session", spec.Title.Length > 0 ? spec.Title : session?.Description ?? ""),
            ("Meeting", session?.Meeting.Description ?? ""),
            ("Circuit", session is null ? "" : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(session.Track.Name.ToLowerInvariant())),
            ("Date", session is null ? "" : session.ScheduledDate.Length > 0 ? session.ScheduledDate : session.Meeting.Date),
            ("Natsoft event", session?.Code ?? ""),
            ("Report", spec.Status),
            ("Template", spec.Template),
            ("Sections", spec.Sections.Count == 0 ? "none: this session's report has no template sections"
                : string.Join(", ", spec.Sections.Select(x => x.Code))),
            ("Hidden sections", spec.Hidden.Count == 0 ? "none"
                : string.Join(", ", spec.Hidden) + " (hidden in Setup > Reports: not in this workbook)"),
            ("Built by", ReportHtml.Product),
            ("Exported", spec.GeneratedUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", inv)),
            ("Sheets", "one per visible section of the report, in its order, then the session's raw data: Raw laps, Sectors, Pit stops, Track limits"),
            ("Lap times", "numbers: Excel time shown m:ss.000 (multiply by 86400 for seconds); the (s) columns are seconds"),
            ("Deltas and gaps", "numbers in seconds, shown +0.000"),
            ("Estimated", "italic and grey: worked out by the app, not timed by Natsoft (shown † or est. in the report); the row's Estimated column says which"),
            ("Blank cell", "unknown or none (never 0)"),
            ("Colours", "the report's colours: session best purple, personal best green, the heat shading as in the report; our cars bold"),
            ("Charts", "native Excel charts drawn from the Chart data table under each one; a series per car named by its number"),
            ("Pictures", "maps, strip charts and timelines as pictures of the report's own drawing"),
            ("Data", "Natsoft timing data, as WeldeRex's engine finished the session; private to the team, not for publication"),
        ];
        sheet.SetCell(0, 0, "WeldeRex · session workbook", titleStyle);
        sheet.SetRowHeight(0, 22);
        sheet.AddTable(2, 0, 2 + rows.Count, ["Item", "Value"], headerStyle);
        for (var i = 0; i < rows.Count; i++)
        {
            sheet.SetCell(3 + i, 0, rows[i].Item, new CellFormat(true, false, null, null, null, false, 11, false));
            // Empty values are left as blank cells, not empty strings.
            sheet.SetCell(3 + i, 1, rows[i].Value.Length > 0 ? rows[i].Value : null, labelStyle);
        }
        sheet.SetColumnWidth(0, 18);
        sheet.SetColumnWidth(1, 110);
    }

    /// <summary>The session report's own text, as the workbook writes it: its words in
    /// reading order, tags and SVG drawings removed, entities decoded as the
    /// screen does, blank runs collapsed.</summary>
    public static string Plain(string html) => CaptureContext.CleanText(html);

    /// <summary>The session report's own text, one reading at a time (one line per
    /// block, table row and list item), SVG drawings and empty lines removed, at
    /// most 400 lines.</summary>
    public static IReadOnlyList<string> Lines(string html)
    {
        if (string.IsNullOrEmpty(html)) return [];
        // Drawings are removed first so their text does not turn into lines; the lazy match stops
        // at the first closing tag.
        var noPictures = Pictures().Replace(html, " ");
        // Splitting at block tags and line breaks makes every block, row and list item its own
        // line before the tags are stripped.
        string[] blocks = LineBreaks().Split(noPictures);
        // Empty lines are dropped before the 400-line cap is applied, so the cap counts only lines
        // with text.
        IReadOnlyList<string> lines = [.. blocks.Select(Plain).Where(l => l.Length > 0).Take(400)];
        return lines;
    }

    [GeneratedRegex(@"<svg\b.*?</svg>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Pictures();

    [GeneratedRegex(@"<(?:/?(?:p|div|li|tr|h[1-6]|ul|ol|table|section)\b[^>]*|br\s*/?)>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreaks();
}

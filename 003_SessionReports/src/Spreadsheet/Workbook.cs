/*
 * Builds a spreadsheet package in memory and writes it as a zip of SpreadsheetML parts. Worksheets
 * are created with a reference to the workbook, which exposes internal methods for registering
 * shared strings, cell formats, and chart, drawing and table ids. Sheet names pass through one
 * sanitiser, and the unique path also records them in a case-insensitive set so later duplicates
 * get numbered suffixes. Each part is first serialised by XmlWriter into a byte array and only
 * then copied into a zip entry with a fixed timestamp. Shared strings and styles are written last,
 * after every worksheet, table, drawing and chart part, so anything registered while those parts
 * are written still reaches them. StyleTable assigns its font, fill and number-format ids only
 * during that final write.
 */
using SessionReports;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Spreadsheet;

/// <summary>Writes a workbook as an ECMA-376 SpreadsheetML xlsx file.</summary>
internal sealed class Workbook
{
    /// <summary>
    /// The main and relationships namespaces are internal so other types in the assembly can write
    /// elements in them; the private ones are used only inside this class.
    /// </summary>
    internal const string MainNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    internal const string RelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
    private const string DrawingNs = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
    private const string Dml = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private const string Cns = "http://schemas.openxmlformats.org/drawingml/2006/chart";
    private const string Svg = "http://schemas.microsoft.com/office/drawing/2016/SVG/main";
    /// <summary>
    /// Multiplier from pixels to the units of drawing extents: 640 pixels give 640 × 9525 =
    /// 6,096,000.
    /// </summary>
    internal const long PixelToEmu = 9525;

    /// <summary>
    /// Sheets in package order. A sheet's position decides its part name, its sheetId, its rId and
    /// the number of its drawing part.
    /// </summary>
    private readonly List<Worksheet> sheetsValue = [];
    /// <summary>
    /// Names claimed through AddUniqueSheet or ReserveSheetName, compared case-insensitively so
    /// "Data" and "DATA" collide. AddSheet does not add to this set.
    /// </summary>
    private readonly HashSet<string> sheetNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each distinct string, compared ordinally and so case-sensitively, to its position in
    /// sstItems.
    /// </summary>
    private readonly Dictionary<string, int> sstIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Distinct shared strings in first-seen order; a string's index here is the value cells refer
    /// to.
    /// </summary>
    private readonly List<string> sstItems = [];
    private readonly StyleTable styles = new();
    /// <summary>
    /// Total number of lookups, duplicates included, written as the count attribute; sstItems.Count
    /// gives uniqueCount.
    /// </summary>
    private int sstCount;
    /// <summary>
    /// Last ids handed out. Each Next*Id method pre-increments, so the first id is 1.
    /// </summary>
    private int chartCount;
    private int drawingCount;
    private int tableCount;

    /// <summary>
    /// Sets the invariant culture used for all number formatting and the fixed timestamp given to
    /// every zip entry.
    /// </summary>
    static Workbook()
    {
        invariant = CultureInfo.InvariantCulture;
        dosEpoch = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    }

    /// <summary>The sheets added so far.</summary>
    public IReadOnlyList<Worksheet> Sheets => sheetsValue;

    /// <summary>Adds a worksheet under a name unique in the workbook, returning it for population.</summary>
    public Worksheet AddUniqueSheet(string name)
    {
        // The name is sanitised and claimed in sheetNames before the sheet is created. The sheet
        // is then appended, so its position fixes its part number.
        var sheet = new Worksheet(this, MakeSheetName(name));
        sheetsValue.Add(sheet);
        return sheet;
    }

    /// <summary>
    /// Reserves a sheet name, so a sheet added later under a unique name does not take it.
    /// </summary>
    public void ReserveSheetName(string name) => sheetNames.Add(SanitizeSheetName(name));

    /// <summary>Adds a worksheet under the sanitised <paramref name="name"/>, without making it unique.</summary>
    public Worksheet AddSheet(string name)
    {
        // Unlike AddUniqueSheet, this name is neither checked against sheetNames nor added to it.
        // Two AddSheet calls, or an AddSheet followed by AddUniqueSheet, can therefore produce
        // equal names unless the name was reserved first.
        var sheet = new Worksheet(this, SanitizeSheetName(name));
        sheetsValue.Add(sheet);
        return sheet;
    }

    /// <summary>
    /// A name that Excel accepts for a worksheet.
    /// Names must not exceed 31 characters, as enforced by Excel, or the document
    /// will not open.
    /// </summary>
    public static string SanitizeSheetName(string name)
    {
        // Replaces each of * / : ? [ \ ] with a hyphen, and each control character, tabs and line
        // breaks included, with a space. Null is treated as empty.
        var clean = new string([.. (name ?? "").Select(c =>
            c is '*' or '/' or ':' or '?' or '[' or '\\' or ']' ? '-'
                : char.IsControl(c) ? ' ' : c)]);
        // Collapses runs of spaces into one and strips spaces and apostrophes from both ends. For
        // example, "  Q1: 'Data' " becomes "Q1- 'Data"; the leading Q stops the trim at the start.
        clean = string.Join(' ', clean.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '\'');
        if (clean.Length > 31)
        {
            // Truncation can expose a trailing space or apostrophe, so the trim is repeated, and
            // the result may end up shorter than 31.
            clean = Truncate(clean, 31).TrimEnd(' ', '\'');
        }

        if (clean.Length == 0)
        {
            // Input that is null, empty, or made only of spaces and apostrophes ends here.
            clean = "Sheet";
        }

        // Excel reserves "History" as a sheet name and will not open the file.
        return string.Equals(clean, "History", StringComparison.OrdinalIgnoreCase)
            ? "History (1)" : clean;
    }

    /// <summary>
    /// Sanitises the name, then tries it and numbered variants until one is new to sheetNames; the
    /// successful Add both tests and reserves the name. Suppose a 30-character base is taken:
    /// adding " (2)" would give 34 characters, so the base is cut to 27, trailing spaces are
    /// trimmed, and the result stays at most 31.
    /// </summary>
    private string MakeSheetName(string name)
    {
        var baseName = SanitizeSheetName(name);
        var result = baseName;
        var suffix = 2;
        while (!sheetNames.Add(result))
        {
            var tail = $" ({suffix})";
            result = (baseName.Length + tail.Length > 31
                ? Truncate(baseName, 31 - tail.Length).TrimEnd()
                : baseName) + tail;
            suffix++;
        }

        return result;
    }

    /// <summary>Returns the truncated text, cutting no surrogate pair in two.</summary>
    public static string Truncate(string s, int max)
    {
        if (s.Length <= max)
        {
            return s;
        }

        // If the last kept character would be the high half of a surrogate pair, the cut moves
        // back one. With max 31 and a high surrogate at index 30, only 30 characters are kept;
        // with max 0 the result is empty.
        var cut = max > 0 && char.IsHighSurrogate(s[max - 1]) ? max - 1 : max;
        return s[..cut];
    }

    private static readonly CultureInfo invariant;

    /// <summary>
    /// Returns the shared-string index for s, adding the string the first time it is seen. Strings
    /// that differ only in case are distinct entries. Calls with "a", "b", "a" return 0, 1, 0 and
    /// leave count 3 and uniqueCount 2.
    /// </summary>
    internal int GetSharedStringIndex(string s)
    {
        sstCount++;
        if (!sstIndex.TryGetValue(s, out var i))
        {
            i = sstItems.Count;
            sstIndex[s] = i;
            sstItems.Add(s);
        }

        return i;
    }

    /// <summary>
    /// Delegates to StyleTable. The returned index is the cell's position in cellXfs, where 0 is
    /// the default format.
    /// </summary>
    internal int GetStyleIndex(CellFormat style) => styles.GetOrAddCellFormat(style);

    /// <summary>
    /// Each counter starts at zero, so ids run 1, 2, 3 across the whole workbook rather than per
    /// sheet. Chart and table ids name their parts; for example, chart 2 is written to
    /// xl/charts/chart2.xml.
    /// </summary>
    internal int NextChartId() => ++chartCount;

    internal int NextDrawingId() => ++drawingCount;

    internal int NextTableId() => ++tableCount;

    /// <summary>A 0-based column rendered as a spreadsheet column letter.</summary>
    public static string ColumnName(int column)
    {
        // Bijective base 26 with no zero digit. n is the 1-based column; each step takes the last
        // letter from (n - 1) % 26 and continues with (n - 1) / 26. Column 27 gives n = 28, last
        // letter B, then n = 1 gives A, so the result is "AB". Column 25 gives "Z", column 26
        // gives "AA", and a negative column gives an empty string.
        var s = "";
        for (var n = column + 1; n > 0; n = (n - 1) / 26)
        {
            s = (char)('A' + (n - 1) % 26) + s;
        }

        return s;
    }

    /// <summary>A cell reference such as "B7", absolute when asked.</summary>
    public static string CellReference(int row, int col, bool absolute = false) =>
        absolute ? "$" + ColumnName(col) + "$" + (row + 1).ToString(invariant)
            : ColumnName(col) + (row + 1).ToString(invariant);

    /// <summary>Quotes a sheet name for a reference, as Excel does.</summary>
    public static string QuoteSheetName(string name) => "'" + name.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>Writes the workbook to a stream as an xlsx (zip) package.</summary>
    public void WriteXlsx(Stream stream)
    {
        // An empty workbook is given a sheet named "Sheet" before writing, and that sheet stays in
        // Sheets afterwards.
        if (sheetsValue.Count == 0)
        {
            AddUniqueSheet("Sheet");
        }

        // The caller keeps ownership of the stream. Disposing the archive at the end of the method
        // completes the zip but leaves the stream open.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        // Every picture is written with a PNG part, so any picture at all adds the png default.
        // The svg default is added only when some picture carries SVG text.
        var hasPng = sheetsValue.Any(s => s.Pictures.Count > 0);
        var hasSvg = sheetsValue.Any(s => s.Pictures.Any(p => p.Svg != null));

        // Declares defaults for the rels, xml and image extensions, plus one override per named
        // part. Sheets and drawings are numbered by sheet position, tables and charts by their own
        // ids; these names must match the entries written below.
        WriteEntry(zip, "[Content_Types].xml", w =>
        {
            w.WriteStartElement("Types", ContentTypes);
            Default(w, "rels", "application/vnd.openxmlformats-package.relationships+xml");
            Default(w, "xml", "application/xml");
            if (hasPng)
            {
                Default(w, "png", "image/png");
            }

            if (hasSvg)
            {
                Default(w, "svg", "image/svg+xml");
            }

            Override(w, "/xl/workbook.xml",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
            Override(w, "/xl/styles.xml",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
            Override(w, "/xl/sharedStrings.xml",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml");
            Override(w, "/docProps/app.xml", "application/vnd.openxmlformats-officedocument.extended-properties+xml");
            Override(w, "/docProps/core.xml", "application/vnd.openxmlformats-package.core-properties+xml");
            for (var i = 0; i < sheetsValue.Count; i++)
            {
                var sheet = sheetsValue[i];
                Override(w, $"/xl/worksheets/sheet{i + 1}.xml",
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
                foreach (var table in sheet.Tables)
                {
                    Override(w, $"/xl/tables/table{table.Id}.xml",
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.table+xml");
                }

                if (sheet.HasDrawing)
                {
                    Override(w, $"/xl/drawings/drawing{i + 1}.xml",
                        "application/vnd.openxmlformats-officedocument.drawing+xml");
                }

                foreach (var chart in sheet.Charts)
                {
                    Override(w, $"/xl/charts/chart{chart.Id}.xml",
                        "application/vnd.openxmlformats-officedocument.drawingml.chart+xml");
                }
            }

            w.WriteEndElement();
        });

        // Package-level relationships pointing to the workbook and the two property parts.
        WriteEntry(zip, "_rels/.rels", w =>
        {
            w.WriteStartElement("Relationships", PackageRelationships);
            WriteRelationship(w, "rId1", RelationshipsNamespace + "/officeDocument", "xl/workbook.xml");
            WriteRelationship(w, "rId2", PackageRelationships + "/metadata/core-properties",
                "docProps/core.xml");
            WriteRelationship(w, "rId3", RelationshipsNamespace + "/extended-properties", "docProps/app.xml");
            w.WriteEndElement();
        });
        // The application and core property parts hold only fixed application and creator values.
        WriteEntry(zip, "docProps/app.xml", w =>
        {
            w.WriteStartElement("Properties", "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties");
            w.WriteElementString("Application", "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties", "WeldeRex");
            w.WriteEndElement();
        });
        WriteEntry(zip, "docProps/core.xml", w =>
        {
            w.WriteStartElement("cp", "coreProperties", "http://schemas.openxmlformats.org/package/2006/metadata/core-properties");
            w.WriteAttributeString("xmlns", "dc", null, "http://purl.org/dc/elements/1.1/");
            w.WriteElementString("dc", "creator", "http://purl.org/dc/elements/1.1/", "WeldeRex");
            w.WriteEndElement();
        });

        // Lists the sheets in order: sheet i gets sheetId i + 1 and r:id rId{i + 1}, which must
        // resolve in xl/_rels/workbook.xml.rels. activeTab 0 makes the first sheet the selected
        // tab.
        WriteEntry(zip, "xl/workbook.xml", w =>
        {
            w.WriteStartElement("workbook", MainNamespace);
            w.WriteAttributeString("xmlns", "r", null, RelationshipsNamespace);
            w.WriteStartElement("bookViews", MainNamespace);
            w.WriteStartElement("workbookView", MainNamespace);
            w.WriteAttributeString("activeTab", "0");
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteStartElement("sheets", MainNamespace);
            for (var i = 0; i < sheetsValue.Count; i++)
            {
                w.WriteStartElement("sheet", MainNamespace);
                w.WriteAttributeString("name", sheetsValue[i].Name);
                w.WriteAttributeString("sheetId", (i + 1).ToString(invariant));
                w.WriteAttributeString("id", RelationshipsNamespace, $"rId{i + 1}");
                w.WriteEndElement();
            }

            w.WriteEndElement();
            w.WriteEndElement();
        });

        // Worksheet relationships take rId1 to rIdN, so styles and shared strings follow as rIdN+1
        // and rIdN+2. With three sheets, they are rId4 and rId5.
        WriteEntry(zip, "xl/_rels/workbook.xml.rels", w =>
        {
            w.WriteStartElement("Relationships", PackageRelationships);
            for (var i = 0; i < sheetsValue.Count; i++)
            {
                WriteRelationship(w, $"rId{i + 1}", RelationshipsNamespace + "/worksheet", $"worksheets/sheet{i + 1}.xml");
            }

            WriteRelationship(w, $"rId{sheetsValue.Count + 1}", RelationshipsNamespace + "/styles", "styles.xml");
            WriteRelationship(w, $"rId{sheetsValue.Count + 2}", RelationshipsNamespace + "/sharedStrings", "sharedStrings.xml");
            w.WriteEndElement();
        });

        // Every worksheet is serialised into memory before any of its tables, drawings or related
        // parts is written.
        var sheetEntries = new List<(string Name, byte[] Content)>();
        for (var i = 0; i < sheetsValue.Count; i++)
        {
            var sheet = sheetsValue[i];
            // The lambda runs at once inside WriteXmlPart, so it reads the current i. The flag is
            // true only for the first sheet, the one marked as the active tab.
            sheetEntries.Add(($"xl/worksheets/sheet{i + 1}.xml", WriteXmlPart(w => sheet.WriteWorksheet(w, i == 0))));
        }

        foreach (var (name, content) in sheetEntries)
        {
            WriteEntry(zip, name, content);
        }

        // A relationships part is written only for sheets that report relationships, with each
        // type appended to the relationships namespace.
        for (var i = 0; i < sheetsValue.Count; i++)
        {
            var sheet = sheetsValue[i];
            var rels = sheet.GetRelationships();
            if (rels.Count > 0)
            {
                WriteEntry(zip, $"xl/worksheets/_rels/sheet{i + 1}.xml.rels", w =>
                {
                    w.WriteStartElement("Relationships", PackageRelationships);
                    foreach (var (id, type, target) in rels)
                    {
                        WriteRelationship(w, id, RelationshipsNamespace + "/" + type, target);
                    }

                    w.WriteEndElement();
                });
            }

            // Each table part is named by the table's own id, the same one used in its
            // content-types override.
            foreach (var table in sheet.Tables)
            {
                WriteEntry(zip, $"xl/tables/table{table.Id}.xml", w => WriteTable(w, table));
            }

            // The drawing part is numbered by sheet position, as in its content-types override.
            if (sheet.HasDrawing)
            {
                var partNumber = i + 1;
                WriteEntry(zip, $"xl/drawings/drawing{partNumber}.xml", w => sheet.WriteDrawing(w));
                // The chart and picture relationship ids written here are the ones that frames and
                // pictures embed in the drawing XML, so RelId and SvgRelId must be distinct within
                // one drawing.
                WriteEntry(zip, $"xl/drawings/_rels/drawing{partNumber}.xml.rels", w =>
                {
                    w.WriteStartElement("Relationships", PackageRelationships);
                    foreach (var chart in sheet.Charts)
                    {
                        WriteRelationship(w, chart.RelId, RelationshipsNamespace + "/chart", $"../charts/chart{chart.Id}.xml");
                    }

                    foreach (var pic in sheet.Pictures)
                    {
                        WriteRelationship(w, pic.RelId, RelationshipsNamespace + "/image", $"../media/image{pic.Id}.png");
                        if (pic.Svg != null)
                        {
                            WriteRelationship(w, pic.SvgRelId, RelationshipsNamespace + "/image", $"../media/image{pic.Id}.svg");
                        }
                    }

                    w.WriteEndElement();
                });
                // Chart and media parts are written only for sheets with HasDrawing set.
                foreach (var chart in sheet.Charts)
                {
                    WriteEntry(zip, $"xl/charts/chart{chart.Id}.xml", w => WriteChart(w, chart.Chart));
                }

                foreach (var pic in sheet.Pictures)
                {
                    // PNG bytes are stored unchanged. SVG text is stored as UTF-8, and GetBytes
                    // adds no byte-order mark.
                    WriteEntry(zip, $"xl/media/image{pic.Id}.png", pic.Png);
                    if (pic.Svg != null)
                    {
                        WriteEntry(zip, $"xl/media/image{pic.Id}.svg", Encoding.UTF8.GetBytes(pic.Svg));
                    }
                }
            }
        }

        // Written after every other part that could add strings. count is the number of lookups
        // and uniqueCount the number of distinct items, listed in index order.
        WriteEntry(zip, "xl/sharedStrings.xml", w =>
        {
            w.WriteStartElement("sst", MainNamespace);
            w.WriteAttributeString("count", sstCount.ToString(invariant));
            w.WriteAttributeString("uniqueCount", sstItems.Count.ToString(invariant));
            foreach (var item in sstItems)
            {
                w.WriteStartElement("si", MainNamespace);
                w.WriteStartElement("t", MainNamespace);
                // Marks strings with leading or trailing whitespace, or a line break, as
                // xml:space="preserve" so readers keep their whitespace as written. Empty strings
                // skip the check.
                if (item.Length > 0 && (char.IsWhiteSpace(item[0]) || char.IsWhiteSpace(item[^1]) || item.Contains('\n')))
                {
                    w.WriteAttributeString("xml", "space", null, "preserve");
                }

                // EscapeXmlText only removes characters XML cannot hold; the writer itself escapes
                // &, < and >.
                w.WriteString(EscapeXmlText(item));
                w.WriteEndElement();
                w.WriteEndElement();
            }

            w.WriteEndElement();
        });

        // Styles come last, so formats registered by any earlier part are included.
        WriteEntry(zip, "xl/styles.xml", styles.WriteStyles);
    }

    /// <summary>
    /// Writes a table part whose range runs from (Row, Col) down to LastRow, with one column per
    /// name. Row 0, Col 1, LastRow 9 and three columns give "B1:D10". The name serves as both name
    /// and display name, column ids are 1-based, the autoFilter covers the same range, and no
    /// totals row is shown.
    /// </summary>
    private static void WriteTable(XmlWriter w, Worksheet.TableDef table)
    {
        var range = CellReference(table.Row, table.Col) + ":" + CellReference(table.LastRow, table.Col + table.Columns.Count - 1);
        w.WriteStartElement("table", MainNamespace);
        w.WriteAttributeString("id", table.Id.ToString(invariant));
        w.WriteAttributeString("name", table.Name);
        w.WriteAttributeString("displayName", table.Name);
        w.WriteAttributeString("ref", range);
        w.WriteAttributeString("totalsRowShown", "0");
        w.WriteStartElement("autoFilter", MainNamespace);
        w.WriteAttributeString("ref", range);
        w.WriteEndElement();
        w.WriteStartElement("tableColumns", MainNamespace);
        w.WriteAttributeString("count", table.Columns.Count.ToString(invariant));
        for (var i = 0; i < table.Columns.Count; i++)
        {
            w.WriteStartElement("tableColumn", MainNamespace);
            w.WriteAttributeString("id", (i + 1).ToString(invariant));
            w.WriteAttributeString("name", EscapeXmlText(table.Columns[i]));
            w.WriteEndElement();
        }

        w.WriteEndElement();
        w.WriteStartElement("tableStyleInfo", MainNamespace);
        w.WriteAttributeString("name", "TableStyleLight1");
        w.WriteAttributeString("showFirstColumn", "0");
        w.WriteAttributeString("showLastColumn", "0");
        w.WriteAttributeString("showRowStripes", "1");
        w.WriteAttributeString("showColumnStripes", "0");
        w.WriteEndElement();
        w.WriteEndElement();
    }

    /// <summary>Writes a chart part.</summary>
    private static void WriteChart(XmlWriter w, ChartSpec chart)
    {
        // Builds a scatter chart drawn as lines without markers: an optional bold title, one
        // series per entry, two value axes and a legend on the right. Blank points show as gaps.
        w.WriteStartElement("c", "chartSpace", Cns);
        w.WriteAttributeString("xmlns", "a", null, Dml);
        w.WriteAttributeString("xmlns", "r", null, RelationshipsNamespace);
        Val(w, "roundedCorners", "0");
        w.WriteStartElement("c", "chart", Cns);
        // With no title, autoTitleDeleted is 1 so no automatic title is drawn.
        if (chart.Title.Length > 0)
        {
            ChartText(w, chart.Title, 1200, true);
            Val(w, "autoTitleDeleted", "0");
        }
        else
        {
            Val(w, "autoTitleDeleted", "1");
        }

        w.WriteStartElement("c", "plotArea", Cns);
        w.WriteElementString("c", "layout", Cns, "");
        w.WriteStartElement("c", "scatterChart", Cns);
        Val(w, "scatterStyle", "lineMarker");
        Val(w, "varyColors", "0");
        for (var i = 0; i < chart.Series.Count; i++)
        {
            Series(w, chart.Series[i], i);
        }

        // These two ids tie the chart to its axes. Each Axis call writes one as its own axId and
        // the other as crossAx, so changing a value means changing all four uses.
        Val(w, "axId", "500000001");
        Val(w, "axId", "500000002");
        w.WriteEndElement();
        // The X axis sits at the bottom, is never reversed, has no gridlines and takes optional
        // limits. When ReverseY is set, the Y scale runs from max to min and the X axis crosses Y
        // at its maximum. On the reversed scale that maximum is the bottom edge, so the X axis
        // stays below the plot.
        Axis(w, "500000001", "500000002", "b", chart.XTitle, "General", false, chart.ReverseY, false, chart.XMin, chart.XMax);
        // The Y axis sits on the left, with gridlines, the chart's number format and no limits.
        Axis(w, "500000002", "500000001", "l", chart.YTitle, chart.YFormat, chart.ReverseY, false, true, null, null);
        w.WriteEndElement();
        w.WriteStartElement("c", "legend", Cns);
        Val(w, "legendPos", "r");
        Val(w, "overlay", "0");
        w.WriteEndElement();
        Val(w, "plotVisOnly", "1");
        Val(w, "dispBlanksAs", "gap");
        w.WriteEndElement();
        w.WriteEndElement();
    }

    /// <summary>
    /// idx and order both use the series position, so series are drawn and listed in the order
    /// given.
    /// </summary>
    private static void Series(XmlWriter w, SessionReports.ChartSeries series, int index)
    {
        w.WriteStartElement("c", "ser", Cns);
        Val(w, "idx", index.ToString(invariant));
        Val(w, "order", index.ToString(invariant));
        w.WriteStartElement("c", "tx", Cns);
        // With a NameRef, the name is a formula reference plus a one-point cache whose value is
        // the current Name; otherwise Name is written as a literal.
        if (series.NameRef is { } nameRef)
        {
            w.WriteStartElement("c", "strRef", Cns);
            w.WriteElementString("c", "f", Cns, nameRef);
            w.WriteStartElement("c", "strCache", Cns);
            Val(w, "ptCount", "1");
            w.WriteStartElement("c", "pt", Cns);
            w.WriteAttributeString("idx", "0");
            w.WriteElementString("c", "v", Cns, EscapeXmlText(series.Name));
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
        }
        else
        {
            w.WriteElementString("c", "v", Cns, EscapeXmlText(series.Name));
        }

        w.WriteEndElement();
        w.WriteStartElement("c", "spPr", Cns);
        w.WriteStartElement("a", "ln", Dml);
        // Width is multiplied by 12700 and rounded, so 1.5 becomes 19050 and 0.75 becomes 9525.
        w.WriteAttributeString("w", ((long)Math.Round(series.Width * 12700)).ToString(invariant));
        w.WriteAttributeString("cap", "rnd");
        w.WriteStartElement("a", "solidFill", Dml);
        w.WriteStartElement("a", "srgbClr", Dml);
        // Colour goes in as given, without the FF prefix that the styles part adds.
        w.WriteAttributeString("val", series.Colour);
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteStartElement("a", "prstDash", Dml);
        w.WriteAttributeString("val", series.Dashed ? "dash" : "solid");
        w.WriteEndElement();
        w.WriteElementString("a", "round", Dml, "");
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteStartElement("c", "marker", Cns);
        Val(w, "symbol", "none");
        w.WriteEndElement();
        // X and Y lists are written separately. Null or non-finite values become gaps at their own
        // index.
        NumSeq(w, "xVal", series.XRef, series.X);
        NumSeq(w, "yVal", series.YRef, series.Y);
        Val(w, "smooth", "0");
        w.WriteEndElement();
    }

    /// <summary>
    /// Writes an xVal or yVal element: a numRef with the formula and a numCache when there is a
    /// reference, otherwise a numLit. ptCount counts every entry, skipped ones included, and each
    /// written point keeps its original idx. For example, [1, null, 3] gives ptCount 3 with points
    /// 0 and 2.
    /// </summary>
    private static void NumSeq(XmlWriter w, string element, string? reference, IReadOnlyList<double?> v)
    {
        w.WriteStartElement("c", element, Cns);
        if (reference != null)
        {
            w.WriteStartElement("c", "numRef", Cns);
            w.WriteElementString("c", "f", Cns, reference);
            w.WriteStartElement("c", "numCache", Cns);
        }
        else
        {
            w.WriteStartElement("c", "numLit", Cns);
        }

        w.WriteElementString("c", "formatCode", Cns, "General");
        Val(w, "ptCount", v.Count.ToString(invariant));
        for (var i = 0; i < v.Count; i++)
        {
            if (v[i] is not { } value || double.IsNaN(value) || double.IsInfinity(value))
            {
                continue;
            }

            w.WriteStartElement("c", "pt", Cns);
            w.WriteAttributeString("idx", i.ToString(invariant));
            // "R" with the invariant culture gives a round-trippable value with a dot as decimal
            // separator.
            w.WriteElementString("c", "v", Cns, value.ToString("R", invariant));
            w.WriteEndElement();
        }

        w.WriteEndElement();
        // Closes numRef only if it was opened; the end just before this closed numCache or numLit.
        if (reference != null)
        {
            w.WriteEndElement();
        }

        w.WriteEndElement();
    }

    /// <summary>
    /// Writes one value axis. reversed flips the scale, and crossesMaxima makes this axis cross the
    /// other at its maximum instead of at the automatic zero. min and max are written only when
    /// given.
    /// </summary>
    private static void Axis(XmlWriter w, string id, string cross, string position, string title,
        string format, bool reversed, bool crossesMaxima, bool showGridlines, double? min, double? max)
    {
        w.WriteStartElement("c", "valAx", Cns);
        Val(w, "axId", id);
        w.WriteStartElement("c", "scaling", Cns);
        Val(w, "orientation", reversed ? "maxMin" : "minMax");
        // max is written before min, following the element order of the scaling schema.
        if (max is { } cappedMax)
        {
            Val(w, "max", cappedMax.ToString("R", invariant));
        }

        if (min is { } floored)
        {
            Val(w, "min", floored.ToString("R", invariant));
        }

        w.WriteEndElement();
        Val(w, "delete", "0");
        Val(w, "axPos", position);

        // Only the Y axis passes true for gridlines.
        if (showGridlines)
        {
            w.WriteStartElement("c", "majorGridlines", Cns);
            w.WriteStartElement("c", "spPr", Cns);
            w.WriteStartElement("a", "ln", Dml);
            w.WriteAttributeString("w", "6350");
            w.WriteStartElement("a", "solidFill", Dml);
            w.WriteStartElement("a", "srgbClr", Dml);
            w.WriteAttributeString("val", "ECEAF2");
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
        }

        if (title.Length > 0)
        {
            ChartText(w, title, 1000, false);
        }

        w.WriteStartElement("c", "numFmt", Cns);
        w.WriteAttributeString("formatCode", format);
        w.WriteAttributeString("sourceLinked", "0");
        w.WriteEndElement();
        Val(w, "majorTickMark", "out");
        Val(w, "minorTickMark", "none");
        Val(w, "tickLblPos", "low");
        Val(w, "crossAx", cross);
        Val(w, "crosses", crossesMaxima ? "max" : "autoZero");
        Val(w, "crossBetween", "midCat");
        w.WriteEndElement();
    }

    /// <summary>
    /// Writes a c:title with one rich-text run, setting size and bold on both the paragraph
    /// defaults and the run properties. Chart titles use 1200 and bold; axis titles use 1000 and
    /// not bold.
    /// </summary>
    private static void ChartText(XmlWriter w, string text, int size, bool bold)
    {
        w.WriteStartElement("c", "title", Cns);
        w.WriteStartElement("c", "tx", Cns);
        w.WriteStartElement("c", "rich", Cns);
        w.WriteElementString("a", "bodyPr", Dml, "");
        w.WriteStartElement("a", "p", Dml);
        w.WriteStartElement("a", "pPr", Dml);
        w.WriteStartElement("a", "defRPr", Dml);
        w.WriteAttributeString("sz", size.ToString(invariant));
        w.WriteAttributeString("b", bold ? "1" : "0");
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteStartElement("a", "r", Dml);
        w.WriteStartElement("a", "rPr", Dml);
        w.WriteAttributeString("lang", "en-AU");
        w.WriteAttributeString("sz", size.ToString(invariant));
        w.WriteAttributeString("b", bold ? "1" : "0");
        w.WriteEndElement();
        w.WriteElementString("a", "t", Dml, EscapeXmlText(text));
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        // overlay 0 keeps the title out of the plot area.
        Val(w, "overlay", "0");
        w.WriteEndElement();
    }

    /// <summary>
    /// Shorthand for a chart-namespace element whose only content is a val attribute; most chart
    /// settings use it.
    /// </summary>
    private static void Val(XmlWriter w, string element, string value)
    {
        w.WriteStartElement("c", element, Cns);
        w.WriteAttributeString("val", value);
        w.WriteEndElement();
    }

    /// <summary>
    /// Opens the xdr:wsDr root and declares the a and r prefixes, leaving the root open. The caller
    /// writes the anchors and then closes it.
    /// </summary>
    internal static void WriteDrawingHeader(XmlWriter w)
    {
        w.WriteStartElement("xdr", "wsDr", DrawingNs);
        w.WriteAttributeString("xmlns", "a", null, Dml);
        w.WriteAttributeString("xmlns", "r", null, RelationshipsNamespace);
    }

    /// <summary>
    /// Opens a oneCellAnchor at the top-left corner of the given 0-based cell, with extent cx by
    /// cy, and leaves it open. The caller writes one frame or picture into it, each ending with
    /// clientData, and then closes the anchor.
    /// </summary>
    internal static void WriteOneCellAnchor(XmlWriter w, int row, int col, long cx, long cy)
    {
        w.WriteStartElement("xdr", "oneCellAnchor", DrawingNs);
        w.WriteStartElement("xdr", "from", DrawingNs);
        w.WriteElementString("xdr", "col", DrawingNs, col.ToString(invariant));
        w.WriteElementString("xdr", "colOff", DrawingNs, "0");
        w.WriteElementString("xdr", "row", DrawingNs, row.ToString(invariant));
        w.WriteElementString("xdr", "rowOff", DrawingNs, "0");
        w.WriteEndElement();
        w.WriteStartElement("xdr", "ext", DrawingNs);
        w.WriteAttributeString("cx", cx.ToString(invariant));
        w.WriteAttributeString("cy", cy.ToString(invariant));
        w.WriteEndElement();
    }

    /// <summary>
    /// Writes the graphicFrame for a chart. Its own offset and extent are zero, so the size comes
    /// from the anchor. relId must be the chart's id in the drawing's relationships part.
    /// </summary>
    internal static void WriteChartFrame(XmlWriter w, int id, string name, string relId)
    {
        w.WriteStartElement("xdr", "graphicFrame", DrawingNs);
        w.WriteAttributeString("macro", "");
        w.WriteStartElement("xdr", "nvGraphicFramePr", DrawingNs);
        w.WriteStartElement("xdr", "cNvPr", DrawingNs);
        w.WriteAttributeString("id", id.ToString(invariant));
        w.WriteAttributeString("name", EscapeXmlText(name));
        w.WriteEndElement();
        w.WriteElementString("xdr", "cNvGraphicFramePr", DrawingNs, "");
        w.WriteEndElement();
        w.WriteStartElement("xdr", "xfrm", DrawingNs);
        w.WriteStartElement("a", "off", Dml);
        w.WriteAttributeString("x", "0");
        w.WriteAttributeString("y", "0");
        w.WriteEndElement();
        w.WriteStartElement("a", "ext", Dml);
        w.WriteAttributeString("cx", "0");
        w.WriteAttributeString("cy", "0");
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteStartElement("a", "graphic", Dml);
        w.WriteStartElement("a", "graphicData", Dml);
        w.WriteAttributeString("uri", Cns);
        w.WriteStartElement("c", "chart", Cns);
        w.WriteAttributeString("id", RelationshipsNamespace, relId);
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        // clientData ends the anchor's content; the anchor itself is still open here.
        w.WriteElementString("xdr", "clientData", DrawingNs, "");
    }

    /// <summary>
    /// Writes a picture with its aspect ratio locked, embedding the PNG through relId. With an
    /// svgRelId, the SVG is attached in an extension list inside the blip while the PNG stays the
    /// main image. The shape extent repeats cx and cy. The name is "Picture" followed by the id,
    /// and the description is the alt text.
    /// </summary>
    internal static void WritePicture(XmlWriter w, int id, string alt, string relId, string? svgRelId,
        long cx, long cy)
    {
        w.WriteStartElement("xdr", "pic", DrawingNs);
        w.WriteStartElement("xdr", "nvPicPr", DrawingNs);
        w.WriteStartElement("xdr", "cNvPr", DrawingNs);
        w.WriteAttributeString("id", id.ToString(invariant));
        w.WriteAttributeString("name", "Picture " + id.ToString(invariant));
        w.WriteAttributeString("descr", EscapeXmlText(alt));
        w.WriteEndElement();
        w.WriteStartElement("xdr", "cNvPicPr", DrawingNs);
        w.WriteStartElement("a", "picLocks", Dml);
        w.WriteAttributeString("noChangeAspect", "1");
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteStartElement("xdr", "blipFill", DrawingNs);
        w.WriteStartElement("a", "blip", Dml);
        w.WriteAttributeString("embed", RelationshipsNamespace, relId);
        if (svgRelId != null)
        {
            w.WriteStartElement("a", "extLst", Dml);
            w.WriteStartElement("a", "ext", Dml);
            w.WriteAttributeString("uri", "{96DAC541-7B7A-43D3-8B79-37D633B846F1}");
            w.WriteStartElement("asvg", "svgBlip", Svg);
            w.WriteAttributeString("embed", RelationshipsNamespace, svgRelId);
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteStartElement("a", "stretch", Dml);
        w.WriteElementString("a", "fillRect", Dml, "");
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteStartElement("xdr", "spPr", DrawingNs);
        w.WriteStartElement("a", "xfrm", Dml);
        w.WriteStartElement("a", "off", Dml);
        w.WriteAttributeString("x", "0");
        w.WriteAttributeString("y", "0");
        w.WriteEndElement();
        w.WriteStartElement("a", "ext", Dml);
        w.WriteAttributeString("cx", cx.ToString(invariant));
        w.WriteAttributeString("cy", cy.ToString(invariant));
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteStartElement("a", "prstGeom", Dml);
        w.WriteAttributeString("prst", "rect");
        w.WriteElementString("a", "avLst", Dml, "");
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteElementString("xdr", "clientData", DrawingNs, "");
    }

    /// <summary>
    /// Content-type default keyed by file extension.
    /// </summary>
    private static void Default(XmlWriter w, string extension, string contentType)
    {
        w.WriteStartElement("Default", ContentTypes);
        w.WriteAttributeString("Extension", extension);
        w.WriteAttributeString("ContentType", contentType);
        w.WriteEndElement();
    }

    /// <summary>
    /// Content-type override for one part, named with a leading slash.
    /// </summary>
    private static void Override(XmlWriter w, string partName, string contentType)
    {
        w.WriteStartElement("Override", ContentTypes);
        w.WriteAttributeString("PartName", partName);
        w.WriteAttributeString("ContentType", contentType);
        w.WriteEndElement();
    }

    /// <summary>
    /// A relationship in the package-relationships namespace. Its target is relative to the source
    /// part's folder, as the "../charts/" targets show.
    /// </summary>
    private static void WriteRelationship(XmlWriter w, string id, string type, string target)
    {
        w.WriteStartElement("Relationship", PackageRelationships);
        w.WriteAttributeString("Id", id);
        w.WriteAttributeString("Type", type);
        w.WriteAttributeString("Target", target);
        w.WriteEndElement();
    }

    /// <summary>
    /// Fixed timestamp for every zip entry, set in the static constructor, so entry times do not
    /// depend on the clock.
    /// </summary>
    private static readonly DateTimeOffset dosEpoch;

    /// <summary>
    /// Serialises one part into a byte array: UTF-8 without a byte-order mark, no indentation, and
    /// a standalone="yes" declaration.
    /// </summary>
    private static byte[] WriteXmlPart(Action<XmlWriter> write)
    {
        using var stream = new MemoryStream();
        using (var w = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false }))
        {
            w.WriteStartDocument(true);
            write(w);
            w.WriteEndDocument();
        }

        // The writer has been disposed by this point, so all of its buffered output is in the
        // stream.
        return stream.ToArray();
    }

    /// <summary>
    /// The part is fully serialised before the zip entry is created, so an exception inside write
    /// leaves no entry for that part.
    /// </summary>
    private static void WriteEntry(ZipArchive zip, string name, Action<XmlWriter> write) =>
        WriteEntry(zip, name, WriteXmlPart(write));

    private static void WriteEntry(ZipArchive zip, string name, byte[] content)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        // Every entry gets the same fixed time, whatever the current clock says.
        entry.LastWriteTime = dosEpoch;
        using var stream = entry.Open();
        stream.Write(content);
    }

    /// <summary>Drops the characters that XML cannot hold, keeping valid surrogate pairs.</summary>
    internal static string EscapeXmlText(string text)
    {
        // Fast path that returns the same string when every character is valid. Surrogate halves
        // never pass IsXmlChar on their own, so text containing any surrogate pair takes the slow
        // path below.
        if (text.All(XmlConvert.IsXmlChar))
        {
            return text;
        }

        var builder = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (XmlConvert.IsXmlChar(text[i]))
            {
                builder.Append(text[i]);
            }
            else if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i]))
            {
                builder.Append(text[i]).Append(text[i + 1]);
                i++;
            }
        }

        return builder.ToString();
    }

    /// <summary>The cell formats, fonts, fills and number formats of the styles part.</summary>
    private sealed class StyleTable
    {
        /// <summary>
        /// Id given to the first custom number format; later codes follow, so the second custom
        /// code gets 165.
        /// </summary>
        private const int FirstCustomFormatId = 164;

        /// <summary>
        /// Format 0 is the default. It is seeded in both the list and the index so that an equal
        /// CellFormat resolves to 0 instead of being added again.
        /// </summary>
        private readonly List<CellFormat> formats = [new CellFormat(false, false, null, null, null, false, 11, false)];
        private readonly Dictionary<CellFormat, int> formatIndex = new()
        {
            [new CellFormat(false, false, null, null, null, false, 11, false)] = 0,
        };
        /// <summary>
        /// Font 0 is the default format's font, so default-looking cells map to fontId 0.
        /// </summary>
        private readonly List<(bool Bold, bool Italic, string? Colour, double Size)> fonts = [(false, false, null, 11)];
        /// <summary>
        /// Fill colours and number codes are collected only when WriteStyles converts formats, in
        /// order of first use.
        /// </summary>
        private readonly List<string> fills = [];
        private readonly List<string> numberFormats = [];

        /// <summary>
        /// Sizes of zero or below become 11 before lookup, so such a format shares an index with
        /// its size-11 twin. Lookup relies on CellFormat's value equality, so two separately
        /// created but equal formats share one index.
        /// </summary>
        public int GetOrAddCellFormat(CellFormat format)
        {
            if (format.Size <= 0)
            {
                format = format with { Size = 11 };
            }

            if (!formatIndex.TryGetValue(format, out var index))
            {
                index = formats.Count;
                formats.Add(format);
                formatIndex[format] = index;
            }

            return index;
        }

        /// <summary>
        /// Linear search over the font tuples; a new combination is appended and gets the next id.
        /// </summary>
        private int FontId(CellFormat format)
        {
            (bool, bool, string?, double) font = (format.Bold, format.Italic, format.Colour, format.Size);
            var index = fonts.IndexOf(font);
            if (index < 0)
            {
                fonts.Add(font);
                index = fonts.Count - 1;
            }

            return index;
        }

        /// <summary>
        /// null means no fill and maps to 0. The first colour gets 2, the next new colour 3.
        /// </summary>
        private int FillId(string? colour)
        {
            if (colour == null)
            {
                return 0;
            }

            var index = fills.IndexOf(colour);
            if (index < 0)
            {
                fills.Add(colour);
                index = fills.Count - 1;
            }

            // Fills 0 and 1 are the two that Excel requires.
            return index + 2;
        }

        /// <summary>
        /// null maps to 0 and "0" maps to 1, and neither needs a numFmt entry. Other codes get ids
        /// from 164 in order of first use, so "0.00" then "0%" get 164 and 165.
        /// </summary>
        private int NumberFormatId(string? code)
        {
            if (code == null)
            {
                return 0;
            }

            if (code == "0")
            {
                return 1;
            }

            var index = numberFormats.IndexOf(code);
            if (index < 0)
            {
                numberFormats.Add(code);
                index = numberFormats.Count - 1;
            }

            return FirstCustomFormatId + index;
        }

        /// <summary>
        /// Converts a format into the ids of its xf. The call registers the font, fill and number
        /// code if they are new.
        /// </summary>
        private (int FontId, int FillId, int NumFmtId, bool Wrap, bool Right) ToXf(CellFormat format) =>
            (FontId(format), FillId(format.Fill), NumberFormatId(format.NumFmt), format.Wrap, format.Right);

        public void WriteStyles(XmlWriter w)
        {
            // This must run before anything is written, because converting the formats fills
            // fonts, fills and numberFormats, whose counts and contents come next. Their ids
            // therefore follow the order of formats.
            var xfs = formats.Select(ToXf).ToList();
            w.WriteStartElement("styleSheet", MainNamespace);
            if (numberFormats.Count > 0)
            {
                w.WriteStartElement("numFmts", MainNamespace);
                w.WriteAttributeString("count", numberFormats.Count.ToString(invariant));
                for (var i = 0; i < numberFormats.Count; i++)
                {
                    w.WriteStartElement("numFmt", MainNamespace);
                    w.WriteAttributeString("numFmtId", (FirstCustomFormatId + i).ToString(invariant));
                    w.WriteAttributeString("formatCode", numberFormats[i]);
                    w.WriteEndElement();
                }

                w.WriteEndElement();
            }

            w.WriteStartElement("fonts", MainNamespace);
            w.WriteAttributeString("count", fonts.Count.ToString(invariant));
            foreach (var (bold, italic, colour, size) in fonts)
            {
                w.WriteStartElement("font", MainNamespace);
                if (bold)
                {
                    w.WriteElementString("b", MainNamespace, "");
                }

                if (italic)
                {
                    w.WriteElementString("i", MainNamespace, "");
                }

                w.WriteStartElement("sz", MainNamespace);
                // "0.#" keeps at most one decimal: 11 is written as "11" and 10.5 as "10.5".
                w.WriteAttributeString("val", size.ToString("0.#", invariant));
                w.WriteEndElement();
                if (colour != null)
                {
                    w.WriteStartElement("color", MainNamespace);
                    // FF is prefixed as an opaque alpha byte in front of the colour.
                    w.WriteAttributeString("rgb", "FF" + colour);
                    w.WriteEndElement();
                }

                w.WriteStartElement("name", MainNamespace);
                w.WriteAttributeString("val", "Calibri");
                w.WriteEndElement();
                w.WriteStartElement("family", MainNamespace);
                w.WriteAttributeString("val", "2");
                w.WriteEndElement();
                w.WriteEndElement();
            }

            w.WriteEndElement();
            w.WriteStartElement("fills", MainNamespace);
            // The count includes the two fixed pattern fills written first, which is why FillId
            // adds 2.
            w.WriteAttributeString("count", (fills.Count + 2).ToString(invariant));
            foreach (var pattern in new[] { "none", "gray125" })
            {
                w.WriteStartElement("fill", MainNamespace);
                w.WriteStartElement("patternFill", MainNamespace);
                w.WriteAttributeString("patternType", pattern);
                w.WriteEndElement();
                w.WriteEndElement();
            }

            foreach (var fill in fills)
            {
                w.WriteStartElement("fill", MainNamespace);
                w.WriteStartElement("patternFill", MainNamespace);
                w.WriteAttributeString("patternType", "solid");
                w.WriteStartElement("fgColor", MainNamespace);
                w.WriteAttributeString("rgb", "FF" + fill);
                w.WriteEndElement();
                w.WriteStartElement("bgColor", MainNamespace);
                w.WriteAttributeString("indexed", "64");
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }

            w.WriteEndElement();
            // A single empty border, the only borderId any xf uses.
            w.WriteStartElement("borders", MainNamespace);
            w.WriteAttributeString("count", "1");
            w.WriteStartElement("border", MainNamespace);
            foreach (var side in new[] { "left", "right", "top", "bottom", "diagonal" })
            {
                w.WriteElementString(side, MainNamespace, "");
            }

            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteStartElement("cellStyleXfs", MainNamespace);
            w.WriteAttributeString("count", "1");
            w.WriteStartElement("xf", MainNamespace);
            w.WriteAttributeString("numFmtId", "0");
            w.WriteAttributeString("fontId", "0");
            w.WriteAttributeString("fillId", "0");
            w.WriteAttributeString("borderId", "0");
            w.WriteEndElement();
            w.WriteEndElement();
            // One xf per registered format, in index order, so a cell's style index selects its xf
            // directly.
            w.WriteStartElement("cellXfs", MainNamespace);
            w.WriteAttributeString("count", xfs.Count.ToString(invariant));
            foreach (var (fontId, fillId, numFmtId, wrap, right) in xfs)
            {
                w.WriteStartElement("xf", MainNamespace);
                w.WriteAttributeString("numFmtId", numFmtId.ToString(invariant));
                w.WriteAttributeString("fontId", fontId.ToString(invariant));
                w.WriteAttributeString("fillId", fillId.ToString(invariant));
                w.WriteAttributeString("borderId", "0");
                w.WriteAttributeString("xfId", "0");
                // Each apply flag is written only when its id differs from the default 0.
                if (numFmtId != 0)
                {
                    w.WriteAttributeString("applyNumberFormat", "1");
                }

                if (fontId != 0)
                {
                    w.WriteAttributeString("applyFont", "1");
                }

                if (fillId != 0)
                {
                    w.WriteAttributeString("applyFill", "1");
                }

                // Right alignment and wrapping share one alignment element, and wrapped cells are
                // also aligned to the top.
                if (wrap || right)
                {
                    w.WriteAttributeString("applyAlignment", "1");
                    w.WriteStartElement("alignment", MainNamespace);
                    if (right)
                    {
                        w.WriteAttributeString("horizontal", "right");
                    }

                    if (wrap)
                    {
                        w.WriteAttributeString("vertical", "top");
                        w.WriteAttributeString("wrapText", "1");
                    }

                    w.WriteEndElement();
                }

                w.WriteEndElement();
            }

            w.WriteEndElement();
            w.WriteStartElement("cellStyles", MainNamespace);
            w.WriteAttributeString("count", "1");
            w.WriteStartElement("cellStyle", MainNamespace);
            w.WriteAttributeString("name", "Normal");
            w.WriteAttributeString("xfId", "0");
            w.WriteAttributeString("builtinId", "0");
            w.WriteEndElement();
            w.WriteEndElement();
            // Differential formats and table styles are written empty. Tables from WriteTable name
            // their own style in tableStyleInfo.
            w.WriteStartElement("dxfs", MainNamespace);
            w.WriteAttributeString("count", "0");
            w.WriteEndElement();
            w.WriteStartElement("tableStyles", MainNamespace);
            w.WriteAttributeString("count", "0");
            w.WriteAttributeString("defaultTableStyle", "TableStyleMedium2");
            w.WriteAttributeString("defaultPivotStyle", "PivotStyleLight16");
            w.WriteEndElement();
            w.WriteEndElement();
        }
    }
}

/*
 * Worksheet collects a sheet's cells, row heights, column widths, merges, tables, charts and
 * pictures in memory, then writes them out as SpreadsheetML XML. Cells are keyed by row and then
 * column in sorted dictionaries, so rows and cells come out in ascending order without a sort
 * step. Style indexes are looked up in the owning Workbook when a cell is set, but shared-string
 * indexes are only looked up at write time. The relationship ids returned by GetRelationships
 * ("rIdT" plus the table id, and "rIdD1") are the same ids that WriteWorksheet puts in its
 * tablePart and drawing elements, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using SessionReports;

namespace Spreadsheet;

internal sealed class Worksheet
{
    private readonly Workbook _book;
    /// <summary>
    /// Per-sheet counter for chart and picture relationship ids. A chart takes one id and a picture
    /// takes two (PNG and SVG), so ids run rId1, rId2, … in the order items are added.
    /// </summary>
    private int _relCounter;
    public List<TableDef> Tables { get; } = new List<TableDef>();
    public List<ChartDef> Charts { get; } = new List<ChartDef>();
    public List<PictureDef> Pictures { get; } = new List<PictureDef>();
    public string Name { get; }
    /// <summary>
    /// GetRelationships and WriteWorksheet both test this, so a drawing relationship and its
    /// drawing element are always written together.
    /// </summary>
    public bool HasDrawing => Charts.Count > 0 || Pictures.Count > 0;

    /// <summary>Row to freeze above (0-based), or -1 for no frozen header.</summary>
    public int FreezeRow { get; set; } = -1;

    /// <summary>
    /// Maps row to column to (value, style index), all 0-based. A styled blank cell holds
    /// DBNull.Value, which WriteWorksheet writes as a c element with no value.
    /// </summary>
    private readonly SortedDictionary<int, SortedDictionary<int, (object Value, int Style)>> _cells = new SortedDictionary<int, SortedDictionary<int, (object Value, int Style)>>();
    /// <summary>
    /// Heights in points, keyed by 0-based row, emitted as the row's ht attribute.
    /// </summary>
    private readonly Dictionary<int, double> _rowHeights = new Dictionary<int, double>();
    private readonly Dictionary<int, double> _columnWidths = new Dictionary<int, double>();
    /// <summary>
    /// Inclusive 0-based corners; AddMergeRange only ever adds single-row ranges.
    /// </summary>
    private readonly List<(int R1, int C1, int R2, int C2)> _merges = new List<(int R1, int C1, int R2, int C2)>();

    internal Worksheet(Workbook book, string name)
    {
        _book = book;
        Name = name;
    }

    /// <summary>The row that the next <see cref="SetCell"/> write will fill.</summary>
    public int NextRow => _cells.Count == 0 ? 0 : _cells.Keys.Max() + 1;

    /// <summary>A cell value with an optional style; NaN and infinity are written as blank.</summary>
    public void SetCell(int row, int col, object? value, CellFormat format = default)
    {
        // Non-finite doubles become null and then follow the same skip rule as any null value.
        if (value is double number && (double.IsNaN(number) || double.IsInfinity(number)))
        {
            value = null;
        }
        // Index 0 is the default style, which gets no s attribute. A null value with the default
        // style stores nothing, so no row is created and any cell already at that position is left
        // unchanged.
        int styleIndex = _book.GetStyleIndex(format);
        if (value == null && styleIndex == 0)
        {
            return;
        }
        if (!_cells.TryGetValue(row, out var columns))
        {
            _cells[row] = columns = new SortedDictionary<int, (object Value, int Style)>();
        }
        // Null is stored as DBNull so that a styled blank cell is kept and still carries its
        // style.
        columns[col] = (value ?? DBNull.Value, styleIndex);
    }

    /// <summary>Forces a row to render at the given height in points.</summary>
    public void SetRowHeight(int row, double heightPt)
    {
        _rowHeights[row] = heightPt;
    }

    /// <summary>Grows a column to fit text that is about to be written. Never shrinks.</summary>
    public void SetColumnWidth(int col, double chars)
    {
        // GetValueOrDefault gives 0 for a column with no width yet, so the first positive call
        // sets the width; a call with 12 followed by one with 9 leaves 12.
        _columnWidths[col] = Math.Max(_columnWidths.GetValueOrDefault(col), chars);
    }

    /// <summary>The column's width in characters, or Excel's default 8.43 when none was set.</summary>
    public double GetColumnWidth(int col)
    {
        if (!_columnWidths.TryGetValue(col, out var width))
        {
            return 8.43;
        }
        return width;
    }

    /// <summary>The cell's text value (column A), or null if the row has no text there.</summary>
    public string? GetRowLabel(int row)
    {
        // Column index 0 is column A; a number or DBNull in that cell also yields null because of
        // the as cast.
        if (!_cells.TryGetValue(row, out var columns) || !columns.TryGetValue(0, out var cell))
        {
            return null;
        }
        return cell.Value as string;
    }

    /// <summary>Merges cells across a row range (for title/section bars spanning the sheet).</summary>
    public void AddMergeRange(int row, int firstCol, int lastCol)
    {
        // A range with lastCol at or below firstCol would cover fewer than two cells, so it is
        // skipped.
        if (lastCol > firstCol)
        {
            _merges.Add((row, firstCol, row, lastCol));
        }
    }

    /// <summary>
    /// Registers an Excel table: writes its header row and records the range down to <paramref name="lastRow"/>.
    /// </summary>
    /// <remarks>Returns the column names, UNIQUELY renamed — an empty or duplicate header would make the .xlsx invalid.</remarks>
    public IReadOnlyList<string> AddTable(int row, int col, int lastRow, IReadOnlyList<string> columnNames, CellFormat headerFormat)
    {
        // Headers are de-duplicated first so the header cells and the stored TableDef columns use
        // the same names.
        List<string> headers = MakeUniqueHeaders(columnNames);
        for (int i = 0; i < headers.Count; i++)
        {
            SetCell(row, col + i, headers[i], headerFormat);
        }
        int tableId = _book.NextTableId();
        // The range always reaches at least one row below the header; a header at row 3 with
        // lastRow 3 records LastRow 4. The name comes from the workbook-wide table counter, e.g.
        // "Table2".
        Tables.Add(new TableDef(tableId, "Table" + tableId.ToString(Inv), row, col, Math.Max(lastRow, row + 1), headers));
        return headers;
    }

    /// <summary>
    /// Every column NEEDS a distinct, non-empty name: an empty/duplicate one is rejected by Excel and the
    /// whole workbook won't open. Blank names become <c>Column1</c>…, duplicates become <c>Header&nbsp;2</c>….
    /// </summary>
    /// <remarks>
    /// Also collapses internal whitespace and caps at Excel's 255-char header limit.
    /// </remarks>
    public static List<string> MakeUniqueHeaders(IReadOnlyList<string> columnNames)
    {
        HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> unique = new List<string>();
        for (int index = 0; index < columnNames.Count; index++)
        {
            // Splitting on null separators splits on whitespace and drops empty parts, so runs
            // collapse to single spaces: "  Total\t Cost " becomes "Total Cost". A null name
            // becomes empty.
            string name = string.Join(' ', (columnNames[index] ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (name.Length == 0)
            {
                // Uses the 1-based position, so a blank third column becomes "Column3" whatever
                // came before it.
                name = "Column" + (index + 1).ToString(Inv);
            }
            if (name.Length > 255)
            {
                // Truncation happens before de-duplication, so names that differ only after
                // character 255 collide and get suffixes.
                name = Workbook.Truncate(name, 255);
            }
            string candidate = name;
            int suffix = 2;
            // The set ignores case, so "Name", "name", "NAME" become "Name", "name 2", "NAME 3". A
            // generated name can also clash with a later literal: "A", "A", "A 2" become "A", "A
            // 2", "A 2 2".
            while (!used.Add(candidate))
            {
                candidate = name + " " + suffix.ToString(Inv);
                suffix++;
            }
            unique.Add(candidate);
        }
        return unique;
    }

    /// <summary>Anchors a native chart at <b>Row/Col</b>, sized in pixels.</summary>
    public void AddChart(int row, int col, int width, int height, ChartSpec chart)
    {
        int id = _book.NextDrawingId();
        // Pixels become EMUs at 9525 per pixel (914400 per inch at 96 dpi); a long keeps large
        // sizes from overflowing.
        Charts.Add(new ChartDef(id, "rId" + (++_relCounter).ToString(Inv), row, col, width * 9525L, height * 9525L, chart));
    }

    /// <summary>
    /// Adds an image (PNG, optionally with an SVG version) anchored at <b>Row/Col</b>, displayed at the given pixel size.
    /// </summary>
    public void AddPicture(int row, int col, int width, int height, string title, byte[] png, string? svg)
    {
        int id = _book.NextChartId();
        // Both ids are reserved even when svg is null. WriteDrawing then passes no SVG id, so that
        // numbering gap is never referenced.
        string relId = "rId" + (++_relCounter).ToString(Inv);
        string svgRelId = "rId" + (++_relCounter).ToString(Inv);
        Pictures.Add(new PictureDef(id, relId, svgRelId, row, col, width * 9525L, height * 9525L, title, png, svg));
    }

    /// <summary>Relationship entries this sheet needs in <c>xl/worksheets/_rels/sheetN.xml.rels</c>.</summary>
    internal List<(string Id, string Type, string Target)> GetRelationships()
    {
        List<(string, string, string)> relationships = new List<(string, string, string)>();
        foreach (TableDef table in Tables)
        {
            // Built from the workbook-wide table id, so it matches the tablePart id written by
            // WriteWorksheet and the table part file name.
            relationships.Add(("rIdT" + table.Id.ToString(Inv), "table", "../tables/table" + table.Id.ToString(Inv) + ".xml"));
        }
        if (HasDrawing)
        {
            // The drawing file number is this sheet's 1-based position in the workbook's Sheets,
            // so the drawing part must be written under that same number.
            relationships.Add(("rIdD1", "drawing", "../drawings/drawing" + (_book.Sheets.ToList().IndexOf(this) + 1).ToString(Inv) + ".xml"));
        }
        return relationships;
    }

    /// <summary>
    /// Elements are written in the order the SpreadsheetML schema requires: dimension, sheetViews,
    /// sheetFormatPr, cols, sheetData, mergeCells, pageMargins, drawing, tableParts.
    /// </summary>
    internal void WriteWorksheet(XmlWriter writer, bool selected)
    {
        writer.WriteStartElement("worksheet", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
        writer.WriteAttributeString("xmlns", "r", null, "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
        // The dimension spans from A1 to the largest row and the largest column found in any row;
        // cells at (0,0) and (9,3) give A1:D10. DefaultIfEmpty keeps Max from throwing if no row
        // has columns.
        int lastRow = _cells.Count == 0 ? 0 : _cells.Keys.Max();
        int lastCol = _cells.Count == 0 ? 0 : _cells.Values.Where(r => r.Count > 0).Select(r => r.Keys.Max()).DefaultIfEmpty(0).Max();
        writer.WriteStartElement("dimension", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
        writer.WriteAttributeString("ref", _cells.Count == 0 ? "A1" : "A1:" + Workbook.CellReference(lastRow, lastCol, false));
        writer.WriteEndElement();

        writer.WriteStartElement("sheetViews", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
        writer.WriteStartElement("sheetView", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
        if (selected)
        {
            writer.WriteAttributeString("tabSelected", "1");
        }
        writer.WriteAttributeString("workbookViewId", "0");
        // FreezeRow is the last frozen row, so ySplit counts FreezeRow + 1 rows; FreezeRow 0
        // freezes row 1 and puts the top-left cell and the selection at A2.
        if (FreezeRow >= 0)
        {
            string topLeft = Workbook.CellReference(FreezeRow + 1, 0, false);
            writer.WriteStartElement("pane", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            writer.WriteAttributeString("ySplit", (FreezeRow + 1).ToString(Inv));
            writer.WriteAttributeString("topLeftCell", topLeft);
            writer.WriteAttributeString("activePane", "bottomLeft");
            writer.WriteAttributeString("state", "frozen");
            writer.WriteEndElement();
            writer.WriteStartElement("selection", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            writer.WriteAttributeString("pane", "bottomLeft");
            writer.WriteAttributeString("activeCell", topLeft);
            writer.WriteAttributeString("sqref", topLeft);
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteEndElement();

        writer.WriteStartElement("sheetFormatPr", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
        writer.WriteAttributeString("defaultRowHeight", "15");
        writer.WriteEndElement();

        // Each width becomes its own col element with 1-based min and max equal, in ascending
        // column order.
        if (_columnWidths.Count > 0)
        {
            writer.WriteStartElement("cols", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            foreach (var (col, width) in _columnWidths.OrderBy(x => x.Key))
            {
                string columnNumber = (col + 1).ToString(Inv);
                writer.WriteStartElement("col", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                writer.WriteAttributeString("min", columnNumber);
                writer.WriteAttributeString("max", columnNumber);
                writer.WriteAttributeString("width", width.ToString("0.##", Inv));
                writer.WriteAttributeString("customWidth", "1");
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        writer.WriteStartElement("sheetData", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
        // The sorted dictionary gives ascending rows; the r attribute is the 1-based row number.
        foreach (var (row, columns) in _cells)
        {
            writer.WriteStartElement("row", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            writer.WriteAttributeString("r", (row + 1).ToString(Inv));
            if (_rowHeights.TryGetValue(row, out var height))
            {
                writer.WriteAttributeString("ht", height.ToString("0.##", Inv));
                writer.WriteAttributeString("customHeight", "1");
            }
            foreach (var (col, cell) in columns)
            {
                writer.WriteStartElement("c", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                writer.WriteAttributeString("r", Workbook.CellReference(row, col, false));
                if (cell.Style != 0)
                {
                    writer.WriteAttributeString("s", cell.Style.ToString(Inv));
                }
                // Strings go through the shared string table with t="s". Doubles use "R" so they
                // read back exactly. DBNull and any other value type write no v element, which
                // leaves an empty cell that keeps its style.
                switch (cell.Value)
                {
                    case string text:
                        writer.WriteAttributeString("t", "s");
                        writer.WriteElementString("v", "http://schemas.openxmlformats.org/spreadsheetml/2006/main", _book.GetSharedStringIndex(text).ToString(Inv));
                        break;
                    case double number:
                        writer.WriteElementString("v", "http://schemas.openxmlformats.org/spreadsheetml/2006/main", number.ToString("R", Inv));
                        break;
                    case int integer:
                        writer.WriteElementString("v", "http://schemas.openxmlformats.org/spreadsheetml/2006/main", integer.ToString(Inv));
                        break;
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        writer.WriteEndElement();

        if (_merges.Count > 0)
        {
            writer.WriteStartElement("mergeCells", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            writer.WriteAttributeString("count", _merges.Count.ToString(Inv));
            foreach (var (r1, c1, r2, c2) in _merges)
            {
                writer.WriteStartElement("mergeCell", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                writer.WriteAttributeString("ref", Workbook.CellReference(r1, c1, false) + ":" + Workbook.CellReference(r2, c2, false));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        // SpreadsheetML page margins are in inches.
        writer.WriteStartElement("pageMargins", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
        (string Name, string Value)[] margins =
        {
            ("left", "0.5"),
            ("right", "0.5"),
            ("top", "0.6"),
            ("bottom", "0.6"),
            ("header", "0.3"),
            ("footer", "0.3"),
        };
        foreach (var (marginName, marginValue) in margins)
        {
            writer.WriteAttributeString(marginName, marginValue);
        }
        writer.WriteEndElement();

        if (HasDrawing)
        {
            writer.WriteStartElement("drawing", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            // The r:id must equal the "rIdD1" entry that GetRelationships emits for this sheet.
            writer.WriteAttributeString("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships", "rIdD1");
            writer.WriteEndElement();
        }

        if (Tables.Count > 0)
        {
            writer.WriteStartElement("tableParts", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            writer.WriteAttributeString("count", Tables.Count.ToString(Inv));
            foreach (TableDef table in Tables)
            {
                writer.WriteStartElement("tablePart", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                writer.WriteAttributeString("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships", "rIdT" + table.Id.ToString(Inv));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }

    /// <summary>Writes the drawing part: chart frames first, then pictures.</summary>
    internal void WriteDrawing(XmlWriter writer)
    {
        Workbook.WriteDrawingHeader(writer);
        // shapeId is incremented before each use, so the first shape gets id 2 and pictures
        // continue numbering after the charts. An untitled chart uses shapeId - 1, so the first
        // chart is named "Chart 1".
        int shapeId = 1;
        foreach (ChartDef chart in Charts)
        {
            Workbook.WriteOneCellAnchor(writer, chart.Row, chart.Col, chart.Cx, chart.Cy);
            int frameId = ++shapeId;
            Workbook.WriteChartFrame(writer, frameId, chart.Chart.Title.Length > 0 ? chart.Chart.Title : $"Chart {shapeId - 1}", chart.RelId);
            writer.WriteEndElement();
        }

        foreach (PictureDef picture in Pictures)
        {
            Workbook.WriteOneCellAnchor(writer, picture.Row, picture.Col, picture.Cx, picture.Cy);
            // The SVG relationship id is passed only when SVG text exists, even though AddPicture
            // always reserved one.
            Workbook.WritePicture(writer, ++shapeId, picture.Title, picture.RelId, picture.Svg == null ? null : picture.SvgRelId, picture.Cx, picture.Cy);
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// Invariant culture keeps numbers and ids in XML attributes in "." decimal form with no
    /// grouping, whatever the thread's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Row and Col are the 0-based top-left header cell; LastRow is the last row covered by the
    /// table.
    /// </summary>
    internal sealed record TableDef(int Id, string Name, int Row, int Col, int LastRow, IReadOnlyList<string> Columns);

    /// <summary>
    /// Cx and Cy are the chart's size in EMUs, already converted from pixels by AddChart.
    /// </summary>
    internal sealed record ChartDef(int Id, string RelId, int Row, int Col, long Cx, long Cy, ChartSpec Chart);

    internal sealed record PictureDef(int Id, string RelId, string SvgRelId, int Row, int Col, long Cx, long Cy, string Title,
        byte[] Png, string? Svg);
}

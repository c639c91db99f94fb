using System.Collections.Generic;
using SessionReports;

namespace Spreadsheet;

/// <summary>An XY scatter chart: both axes are numeric.</summary>
internal sealed record class ChartSpec(
    string Title,
    string XTitle,
    string YTitle,
    bool ReverseY,
    string YFormat,
    IReadOnlyList<ChartSeries> Series,
    double? XMin = null,
    double? XMax = null);

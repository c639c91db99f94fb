using System.Collections.Generic;

namespace SessionReports;

/// <summary>One data series on the XY chart.
/// <paramref name="Name"/> is the series title.
/// <paramref name="NameRef"/>, when set, is a sheet-range formula for the series name.
/// <paramref name="X"/> and <paramref name="Y"/> hold the plotted values; entries may be null.</summary>
internal sealed record class ChartSeries(
    string Name,
    string? NameRef,
    string? XRef,
    string? YRef,
    IReadOnlyList<double?> X,
    IReadOnlyList<double?> Y,
    string Colour,
    double Width,
    bool Dashed = false);

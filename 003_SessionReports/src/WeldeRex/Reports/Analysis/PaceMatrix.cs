/*
 * Holds a pace comparison as data set only at initialization: a matrix carries code lists,
 * string-keyed lookups and rows, and each row holds string-keyed numeric cells plus an average and
 * a sample count.
 */
using System;
using System.Collections.Generic;

namespace WeldeRex.Reports.Analysis;

public sealed class PaceMatrix
{
    /// <summary>
    /// Collections default to empty instances, so an object built without them can be enumerated
    /// without null checks.
    /// </summary>
    public IReadOnlyList<PaceMatrixRow> Rows { get; init; } = Array.Empty<PaceMatrixRow>();
    public IReadOnlyList<string> Codes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> QCodes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RaceCodes { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, double> Best { get; init; } =
        new Dictionary<string, double>();
    public IReadOnlyDictionary<string, string> Labels { get; init; } =
        new Dictionary<string, string>();
    public int Need { get; init; }
}

public sealed class PaceMatrixRow
{
    /// <summary>
    /// Text fields default to an empty string rather than null.
    /// </summary>
    public string Number { get; init; } = "";
    public string Driver { get; init; } = "";
    public string Abbrev { get; init; } = "";
    public string Class { get; init; } = "";
    public IReadOnlyDictionary<string, double> Cells { get; init; } =
        new Dictionary<string, double>();
    public double AvgGap { get; init; }
    public int SampleCount { get; init; }
    public bool Ranked { get; init; }
}

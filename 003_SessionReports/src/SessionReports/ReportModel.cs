using System.Collections;
using System.Globalization;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;

namespace SessionReports;

/// <summary>One built report section: its code, title, sub-line, HTML body and reading note.</summary>
internal sealed record ReportSection(string Code, string Title, string Sub, string Body, string Reading)
{
    /// <summary>A long section (wide table or tall chart).</summary>
    public bool Long { get; init; }
}

/// <summary>One table cell: its HTML value, CSS classes, inline style and sort value.</summary>
internal sealed record ReportCell(string V, string cls, string St, double? Sv)
{
    /// <summary>The cell's CSS classes.</summary>
    public string feh => cls;

    public string CssClass => cls;

    public static implicit operator ReportCell(string v) => new(v, "", "", null);

    public static implicit operator ReportCell(int v) => new(v.ToString(CultureInfo.InvariantCulture), "", "", v);
}

/// <summary>One table row: its car (for data-car), row class and cells.</summary>
internal sealed record ReportRow(string Car, string Cls, IReadOnlyList<ReportCell> Cells)
{
    public IReadOnlyList<ReportCell> Cells { get; set; } = Cells;

    public ReportRow Copy() => this with { };
}

/// <summary>One lap of a car as the report reads it.</summary>
internal sealed record LapRecord
{
    public int Lap { get; init; }
    public double? Time { get; init; }
    public double? S1 { get; init; }
    public double? S2 { get; init; }
    public double? S3 { get; init; }
    public IReadOnlyList<double?> Micro { get; init; } = [];
    public double TodStart { get; init; }
    public double TodEnd { get; init; }
    public bool Invalid { get; init; }
    public bool InLap { get; init; }
    public bool OutLap { get; init; }
    public bool Sc { get; init; }
    public bool Red { get; init; }
    public bool Derived { get; init; }
    public double? Trap { get; init; }
    public int Pos { get; init; }
    public double? GapLead { get; init; }
    public int? GapLeadLaps { get; init; }
    public int Run { get; init; }
    public string Driver { get; init; } = "";
    public IReadOnlyList<LapNote> Notes { get; init; } = [];
    public IReadOnlyList<int> NoBestSectors { get; init; } = [];

    /// <summary>A timed, valid lap at racing speed: not the start lap, no safety car, red flag, pit lap or deletion.</summary>
    public bool Green => Lap > 1 && Time is > 0 && !Invalid && !InLap && !OutLap && !Sc && !Red;

    /// <summary>Sector k (0-based) of the lap.</summary>
    public double? SectorTime(int k) => k switch { 0 => S1, 1 => S2, 2 => S3, _ => null };

}

/// <summary>The spread of a car's lap times: mean of the fastest 20 % and 70 %, of the slowest 30 %, and the spread.</summary>
internal sealed class BestLapInfo
{
    public double F20 { get; init; }
    public double F70 { get; init; }
    public double? S30 { get; init; }
    public double? Spread { get; init; }
    public int N { get; init; }
    public IReadOnlyList<double> Laps { get; init; } = [];

    /// <summary>Null when fewer than <paramref name="min"/> laps are given.</summary>
    public static BestLapInfo? From(IEnumerable<double> times, int min)
    {
        List<double> laps = times.Where(t => t > 0).Order().ToList();
        if (laps.Count < Math.Max(1, min)) return null;
        double Mean(IEnumerable<double> xs) => xs.DefaultIfEmpty(laps[0]).Average();
        int n20 = Math.Max(1, (int)Math.Round(laps.Count * 0.2));
        int n70 = Math.Max(1, (int)Math.Round(laps.Count * 0.7));
        int n30 = laps.Count - n70;
        double f70 = Mean(laps.Take(n70));
        double? s30 = n30 > 0 ? Mean(laps.Skip(n70)) : null;
        return new BestLapInfo
        {
            F20 = Mean(laps.Take(n20)),
            F70 = f70,
            S30 = s30,
            Spread = s30 - f70,
            N = laps.Count,
            Laps = laps,
        };
    }

    public static BestLapInfo? FromTimes(IEnumerable<double> times, int min) => From(times, min);


    public static BestLapInfo? Best(IEnumerable<double> times, int min) => From(times, min);
}

/// <summary>A car's race as the gap trace reads it (also known as ResultRow).</summary>
internal sealed record CarEntry
{
    public string Number { get; init; } = "";
    public string Label { get; init; } = "";
    public string PosDisplay { get; init; } = "";
    public int Pos { get; init; }
    public int LapsDone { get; init; }
    public double RaceTime { get; set; }
    public IReadOnlyList<TaggedLap> Laps { get; init; } = [];

    public CarEntry Copy() => this with { };
}

/// <summary>Input of the gap trace: the cars in finishing order, race laps, safety-car laps and the reference lap times.</summary>
internal sealed record LapStore(IReadOnlyList<CarEntry> Cars, int RaceLaps, IReadOnlySet<int> ScLaps, IReadOnlyDictionary<int, double> Reference, string ReferenceLabel)
{
    public IReadOnlyList<CarEntry> Cars { get; set; } = Cars;

    public LapStore Copy() => this with { };
}

/// <summary>A read-only list over an array (the compiler's collection-expression wrapper).</summary>
internal sealed class ReadOnlyArray<T>(params T[] items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];
    public int Count => items.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}

/// <summary>A read-only view of a list.</summary>
internal sealed class ReadOnlyList<T>(List<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];
    public int Count => items.Count;
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}

/// <summary>A read-only list of one item.</summary>
internal sealed class SingleItemList<T>(T item) : IReadOnlyList<T>
{
    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));
    public int Count => 1;
    public IEnumerator<T> GetEnumerator() { yield return item; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

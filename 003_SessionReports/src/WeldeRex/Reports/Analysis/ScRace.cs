/*
 * Holds one race's analysis results as an immutable record. Every property is init-only, so values
 * are set once in an object initializer and only read afterwards. Strings default to empty and
 * collections to empty instances, never null.
 */
namespace WeldeRex.Reports.Analysis;

public sealed class ScRace
{
    public string Code { get; init; } = "";
    public string Label { get; init; } = "";
    public string Format { get; init; } = "";
    public int Laps { get; init; }
    public IReadOnlyList<CarSummary> Rows { get; init; } = Array.Empty<CarSummary>();
    public IReadOnlyList<ScDriver> Drivers { get; init; } = Array.Empty<ScDriver>();
    public string Winner { get; init; } = "";
    /// <summary>
    /// Nullable, so a race may carry no entry; callers must check HasValue before reading the
    /// tuple.
    /// </summary>
    public (string Number, double Time, int Lap)? Fastest { get; init; }
    public double FieldMedian { get; init; }
    /// <summary>
    /// Starts empty, so reads of absent laps need TryGetValue.
    /// </summary>
    public IReadOnlyDictionary<int, double> FieldMedByLap { get; init; } = new Dictionary<int, double>();
    public IReadOnlyList<int> ScLaps { get; init; } = Array.Empty<int>();
    public IReadOnlyList<(int A, int B)> ScPeriods { get; init; } = Array.Empty<(int, int)>();
    public IReadOnlyList<ScLedgerRow> Ledger { get; init; } = Array.Empty<ScLedgerRow>();
    public IReadOnlyDictionary<string, int> LapsLed { get; init; } = new Dictionary<string, int>();
    public int LeadChanges { get; init; }
    public int Classified { get; init; }
    public int GreenLapsField { get; init; }
    public double RaceTime { get; init; }
    public string Note { get; init; } = "";
}

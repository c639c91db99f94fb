namespace WeldeRex.Contracts.State;

/// <summary>Overall best lap, as reported by the feed.</summary>
public sealed record LapRecordView
{
    public double Time { get; init; }
    public string Driver { get; init; } = "";
    public string Vehicle { get; init; } = "";
}

/// <summary>
/// The fastest-lap set, with the ideal lap assembled from individual records by sector.
/// </summary>
public sealed record FastestView
{
    public double Time { get; init; }
    public string Car { get; init; } = "";
    public int Lap { get; init; }
    public string Driver { get; init; } = "";
    /// <summary>
    /// Separates a fastest lap given by the feed from one worked out from the sector records.
    /// </summary>
    public bool FeedReported { get; init; }
    /// <summary>
    /// Defaults to three zeroed sectors, so a consumer can index sectors 0 to 2 before any lap is
    /// recorded.
    /// </summary>
    public IReadOnlyList<double> Sectors { get; init; } = [0.0, 0.0, 0.0];
    /// <summary>
    /// Entry i names the car holding the record for sector i and lines up with Sectors by index.
    /// </summary>
    public IReadOnlyList<string> SectorCars { get; init; } = ["", "", ""];
    /// <summary>Micro splits of the ideal lap.</summary>
    public IReadOnlyList<double> Micro { get; init; } = Array.Empty<double>();
    public double IdealField { get; init; }
    public double IdealMicroField { get; init; }
}

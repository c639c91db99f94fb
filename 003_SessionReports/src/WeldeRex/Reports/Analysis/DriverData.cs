namespace WeldeRex.Reports.Analysis;

/// <summary>Förare i en delad bil.</summary>
public sealed class DriverData
{
    /// <summary>
    /// Matched against lap driver ids to find the driver index.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Abbrev { get; init; } = "";
}

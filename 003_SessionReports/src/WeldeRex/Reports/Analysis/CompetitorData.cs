/*
 * Describes one car entered in the session, with its main driver, its class, sponsor, vehicle and
 * team. Every string defaults to empty rather than null.
 */
namespace WeldeRex.Reports.Analysis;

/// <summary>Deltagare i sessionen.</summary>
public sealed class CompetitorData
{
    public string Number { get; init; } = "";
    public string Driver { get; init; } = "";
    public string Abbrev { get; init; } = "";
    /// <summary>
    /// For a participant, SessionData.From always fills this with at least one entry.
    /// LapData.Driver is a 1-based index into this list.
    /// </summary>
    public IReadOnlyList<DriverData> Drivers { get; init; } = Array.Empty<DriverData>();
    public string Class { get; init; } = "";
    public string ClassName { get; init; } = "";
    public string Sponsor { get; init; } = "";
    public string Vehicle { get; init; } = "";
    public string Team { get; init; } = "";
}

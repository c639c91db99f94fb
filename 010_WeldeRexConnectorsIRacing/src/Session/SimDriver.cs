/*
 * One immutable driver entry, with string members defaulting to "" so readers need no null checks.
 */
namespace WeldeRex.Connectors.IRacing.Session;

/// <summary>
/// One driver entry from iRacing's DriverInfo session YAML.
/// </summary>
public sealed record SimDriver
{
    public int CarIdx { get; init; }
    public string UserName { get; init; } = "";
    public string Initials { get; init; } = "";
    public string UserId { get; init; } = "";
    public string TeamId { get; init; } = "";
    public string TeamName { get; init; } = "";
    public string CarNumber { get; init; } = "";
    public string CarClassId { get; init; } = "";
    public string CarClassShortName { get; init; } = "";
    public string CarScreenName { get; init; } = "";
    public bool IsPaceCar { get; init; }
    public bool IsSpectator { get; init; }
    public bool IsAi { get; init; }
    public string CarClassColor { get; init; } = "";
    /// <summary>Estimated lap time of the car's class.</summary>
    public double CarClassEstLapTime { get; init; }
    /// <summary>
    /// Nullable, so a missing rating stays distinct from 0.
    /// </summary>
    public int? IRating { get; init; }
    public string LicString { get; init; } = "";
    public string LicColor { get; init; } = "";

    /// <summary>
    /// Excludes the pace car, spectators and any entry with an empty car number, even when neither
    /// flag is set.
    /// </summary>
    public bool IsCompetitor => !IsPaceCar && !IsSpectator && CarNumber.Length > 0;
}

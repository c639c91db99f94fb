/*
 * Immutable, init-only records carry an event, its categories with nested classes, and its
 * competitors with their drivers. Every string defaults to empty and every list to an empty array,
 * so unset text or lists are never null, while optional numbers are nullable and stay null when
 * not supplied.
 */
namespace WeldeRex.Contracts.Events;

/// <summary>Represents an event.</summary>
public sealed record EventInfo
{
    public string Code { get; init; } = "";
    public string ReportCode { get; init; } = "";
    public string Series { get; init; } = "";
    public string Description1 { get; init; } = "";
    public string Description2 { get; init; } = "";
    public string Type { get; init; } = "";
    /// <summary>
    /// Null when no serial is given; ScheduledDate is a separate string, and nothing here keeps the
    /// two in step.
    /// </summary>
    public int? ScheduledDateSerial { get; init; }
    public string ScheduledDate { get; init; } = "";
    public string ScheduledStart { get; init; } = "";
    public int? Laps { get; init; }
    public int? Seconds { get; init; }
    public double? LapRecordTime { get; init; }
    public string LapRecordDriver { get; init; } = "";
    public string LapRecordVehicle { get; init; } = "";
    public string ShowCurbHops { get; init; } = "";
    public string ShowShortCut { get; init; } = "";
}

/// <summary>Represents a category from the event.</summary>
public sealed record CategoryInfo
{
    public string Id { get; init; } = "";
    public string Code { get; init; } = "";
    public string Series { get; init; } = "";
    public string Description { get; init; } = "";
    public string PolePos { get; init; } = "";
    public string PointsPerClass { get; init; } = "";
    public string ShortCut { get; init; } = "";
    public string CurbHop { get; init; } = "";
    public int? CurbHopLimit { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two categories holding equal classes in
    /// different list instances are not equal.
    /// </summary>
    public IReadOnlyList<ClassInfo> Classes { get; init; } = Array.Empty<ClassInfo>();
}

/// <summary>Represents a class within a category.</summary>
public sealed record ClassInfo
{
    public string Id { get; init; } = "";
    public string Description { get; init; } = "";
}

/// <summary>Represents a competitor.</summary>
public sealed record CompetitorInfo
{
    public string CompId { get; init; } = "";
    public string Number { get; init; } = "";
    public string Category { get; init; } = "";
    public string Class { get; init; } = "";
    public string Transmitter { get; init; } = "";
    public string Sponsor { get; init; } = "";
    public string Vehicle { get; init; } = "";
    public string TeamCode { get; init; } = "";
    public string TeamName { get; init; } = "";
    /// <summary>
    /// As with Classes, equality compares the list reference, not the drivers inside it.
    /// </summary>
    public IReadOnlyList<DriverInfo> Drivers { get; init; } = Array.Empty<DriverInfo>();
}

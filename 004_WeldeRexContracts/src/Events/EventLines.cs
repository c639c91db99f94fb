/*
 * Plain data records for timing events: a competitor's driver, one line of a points table, and a
 * grid slot. String properties default to empty rather than null, and all numbers except
 * GridSlot.Line are nullable, so a missing number stays null.
 */
namespace WeldeRex.Contracts.Events;

/// <summary>A driver of a competitor.</summary>
public sealed record DriverInfo
{
    public string Id { get; init; } = "";
    public string Number { get; init; } = "";
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string AbbrevName { get; init; } = "";
    public string State { get; init; } = "";
    public string Transmitter { get; init; } = "";
    public bool? Active { get; init; }
}

/// <summary>One line of a points table.</summary>
public sealed record PointsLine
{
    public int? Line { get; init; }
    public string Category { get; init; } = "";
    public string Code { get; init; } = "";
    public string Class { get; init; } = "";
    public string Name { get; init; } = "";
    public int? Penalty { get; init; }
    public int? OtherRounds { get; init; }
    public int? ThisRound { get; init; }
    public int? Total { get; init; }
}

/// <summary>A competitor's grid line.</summary>
public sealed record GridSlot
{
    public string CompId { get; init; } = "";
    /// <summary>
    /// Unlike PointsLine.Line this is not nullable, so a slot built without a line reads 0.
    /// </summary>
    public int Line { get; init; }
}

namespace WeldeRex.Reports.Analysis;

/// <summary>A continuous spell behind one driver: laps, race positions, pace and degradation
/// figures, and the pace delta to a reference stint (<see cref="VsRef"/>). <c>UnderSc</c> flags
/// a spell run under a safety car.</summary>
public sealed class ScStint
{
    public int StintNumber { get; init; }
    public int From { get; init; }
    public int To { get; init; }
    public int Laps { get; init; }
    /// <summary>
    /// Green looks like a lap count, so it is presumably at most Laps, with the rest run under a
    /// safety car.
    /// </summary>
    public int Green { get; init; }
    public int Driver { get; init; }
    /// <summary>
    /// Inferred is set when the driver was deduced rather than reported by the feed.
    /// </summary>
    public bool Inferred { get; init; }
    public double Avg { get; init; }
    public double Best { get; init; }
    public double? Sust { get; init; }
    public double? Fade { get; init; }
    public bool UnderSc { get; init; }

    /// <summary>
    /// These figures are mutable because they are filled in after the stint is built.
    /// </summary>
    public double Median { get; set; }
    public double Slowest { get; set; }
    public double? Fast25 { get; set; }
    public double? Peak { get; set; }
    public double? Drop { get; set; }
    public double? Deg { get; set; }
    public double? VsRef { get; set; }
    public int? PosFrom { get; set; }
    public int? PosTo { get; set; }
}

/// <summary>The pit visit closing a stint: pit-entry loss (<see cref="InLoss"/>), pit-exit loss
/// (<see cref="OutLoss"/>), total cost (<see cref="Cost"/>), the drivers in and out, and the
/// lane-time estimate (<see cref="LaneTime"/>).</summary>
public sealed class ScStop
{
    public int Lap { get; init; }
    public double? InLoss { get; init; }
    public double? OutLoss { get; init; }
    public double? Cost { get; init; }
    public bool UnderSc { get; init; }
    public int DriverIn { get; init; }
    public int DriverOut { get; init; }
    /// <summary>
    /// LaneEst marks LaneTime as an estimate rather than a measured figure.
    /// </summary>
    public double? LaneTime { get; set; }
    public bool LaneEst { get; set; }
}

using System.Collections.Generic;

namespace WeldeRex.Contracts.State;

/// <summary>
/// One car's estimate-to-finish quality trace for the "estimate to go"
/// harness.
/// </summary>
public sealed record ToGoQualityRow
{
    /// <summary>
    /// Defaults to an empty string rather than null, so the record is never left without a car key.
    /// </summary>
    public string Car { get; init; } = "";

    public int LapsCompleted { get; init; }

    /// <summary>
    /// The per-lap points this harness emitted for the car.
    /// </summary>
    public IReadOnlyList<ToGoEstimatePoint> Points { get; init; } = [];

    /// <summary>
    /// Null when no error figure was recorded for the car; otherwise the largest absolute error,
    /// never negative.
    /// </summary>
    public int? MaxAbsErrorFrom3 { get; init; } = null;

    public bool Counted { get; init; }

    public string Note { get; init; } = "";
}

namespace WeldeRex.Contracts.State;

/// <summary>
/// One car's upstream-assumption input row for the "estimate to go" harness:
/// the numbers behind the car's estimate and the source each was taken from.
/// </summary>
public sealed record ToGoAssumptionRow
{
    public string Car { get; init; } = "";
    public double? LapS { get; init; }
    /// <summary>
    /// Each source string pairs with the value above it and stays empty when that value has no
    /// recorded source.
    /// </summary>
    public string LapSource { get; init; } = "";
    public double? OutLapS { get; init; }
    public string OutLapSource { get; init; } = "";
    public double? PitLaneS { get; init; }
    public string PitLaneSource { get; init; } = "";

    public double? SigmaS { get; init; }
    public string SigmaSource { get; init; } = "";
    public double? PaceMarginS { get; init; }
    public string PaceMarginSource { get; init; } = "";
    /// <summary>
    /// Starts as a fresh empty view, so readers never meet a null overrides object.
    /// </summary>
    public ToGoOverridesView Overrides { get; init; } = new();

    /// <summary>
    /// Null when the car had no estimate at the flag, which differs from an estimate of zero laps.
    /// </summary>
    public int? EstimateAtFlag { get; set; }

    public int CompletedAfterFlag { get; set; }

    /// <summary>
    /// Realised figures are nullable so a car without observed laps keeps them unset rather than
    /// zero.
    /// </summary>
    public double? RealisedLapS { get; set; }

    public double? RealisedOutLapS { get; set; }
    public double? RealisedPitLaneS { get; set; }
    public double? RealisedSigmaS { get; set; }
}

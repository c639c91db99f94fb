using WeldeRex.Connectors.Common;

namespace WeldeRex.Connectors.IRacing.Overlay;

/// <summary>
/// The tracker's readout: what the recent laps cost and how long they run.
/// <c>None</c> until there's a lap to learn it from.
/// </summary>
public sealed record FuelStats
{
    /// <summary>
    /// Counts every measured lap since the tracker was created, not just the ones inside the
    /// averaging window.
    /// </summary>
    public int Laps { get; init; }

    /// <summary>
    /// Averages and maximum cover only the last few measured laps; the last value is the single
    /// most recent lap.
    /// </summary>
    public double? PerLapAvg { get; init; }
    public double? PerLapLast { get; init; }
    public double? PerLapMax { get; init; }

    /// <summary>
    /// Early-lap estimate for the current lap, from the fraction into it.
    /// Becomes <see cref="PerLapAvg"/> the moment a full lap lands.
    /// Below a quarter of a lap: too little road to divide by.
    /// </summary>
    public double? PerLapEst { get; init; }

    public double? LapTimeAvg { get; init; }

    /// <summary>
    /// The number a plan is made of: the measured average, or before the
    /// first full lap is in, the estimate.
    /// </summary>
    public double? PerLap => PerLapAvg ?? PerLapEst;

    /// <summary>
    /// Shared empty readout with every value null and zero laps.
    /// </summary>
    public static readonly FuelStats None = new();
}

namespace WeldeRex.Connectors.IRacing.Session;

/// <summary>
/// A car's fuel and engine figures as the simulator reports them: the fuel tank, the rev band
/// and an estimated lap time.
/// </summary>
public sealed record SimCarSpec
{
    public double FuelMaxLtr { get; init; }
    /// <summary>
    /// Defaults to a full tank. With FuelMaxLtr 60 and 0.9 here, UsableLtr is 54 litres, while 0 or
    /// 1.5 both give the full 60.
    /// </summary>
    public double MaxFuelPct { get; init; } = 1.0;
    public double FuelKgPerLtr { get; init; }
    public double RedLine { get; init; }
    public double ShiftRpm { get; init; }
    public double EstLapTime { get; init; }
    public bool IsElectric { get; init; }

    /// <summary>The usable tank: <see cref="FuelMaxLtr"/> times the <see cref="MaxFuelPct"/>
    /// fraction, which counts as 1 when it lies outside (0, 1].</summary>
    public double UsableLtr => FuelMaxLtr * (MaxFuelPct is > 0 and <= 1 ? MaxFuelPct : 1.0);
}

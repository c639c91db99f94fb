/*
 * Offsets within one per-vehicle telemetry entry; entry i starts at the array base plus i *
 * Stride.
 */
namespace WeldeRex.Connectors.Sims.Layouts;

/// Offsets inside one per-vehicle telemetry entry.
public static class TelemetryLayout
{
    /// <summary>
    /// For vehicle 1, EngineRpm lies 1888 + 356 = 2244 bytes past the array base.
    /// </summary>
    public const int Stride = 1888;

    public const int Id = 0;
    public const int LapNumber = 20;
    public const int Pos = 160;
    public const int LocalVel = 184;
    public const int Gear = 352;
    public const int EngineRpm = 356;
    public const int Throttle = 388;
    public const int Brake = 396;
    public const int Steering = 404;
    public const int Clutch = 412;
    public const int Fuel = 524;
    public const int EngineMaxRpm = 532;
    public const int SpeedLimiter = 604;
    public const int FuelCapacity = 608;
    public const int SteeringWheelRange = 692;
}

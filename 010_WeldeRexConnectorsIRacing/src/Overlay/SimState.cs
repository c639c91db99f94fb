/*
 * Immutable records carry simulator telemetry for publishing: a small per-car value struct with
 * positional core fields plus init-only lap extras, and weather and energy records whose nullable
 * members can be left unset.
 */
namespace WeldeRex.Connectors.IRacing.Overlay;

/// <summary>
/// Per-car publish record — narrow <c>readonly struct</c>.
/// </summary>
public readonly record struct SimCar(short Idx, float Pct, float Est, short Lap, byte Pos,
                                     byte ClassPos, bool OnPit, sbyte Surface)
{
    /// <summary>
    /// These sit outside the positional constructor, so they are set with an object initializer and
    /// are left out of deconstruction.
    /// </summary>
    public float LastLap { get; init; }
    public float BestLap { get; init; }
    public short LapsDone { get; init; }
    public sbyte Tyre { get; init; }
}

/// <summary>Weather telemetry.</summary>
public sealed record SimWeather
{
    /// <summary>
    /// Each nullable member stays null unless it is assigned in an initializer.
    /// </summary>
    public float? WindDir { get; init; }
    public float? WindVel { get; init; }
    public float? Precipitation { get; init; }
    public float? Humidity { get; init; }
    public int? Skies { get; init; }
    public float? Fog { get; init; }
    public bool DeclaredWet { get; init; }
}

/// <summary>Energy / hybrid systems.</summary>
public sealed record SimEnergy
{
    public float? Battery { get; init; }
    public float? MgukKw { get; init; }
    public float? DeployLap { get; init; }
    public int? DeployMode { get; init; }
    public int? P2PCount { get; init; }
    /// <summary>
    /// This is not nullable, so an unset value reads as false rather than unknown; DeclaredWet
    /// behaves the same way.
    /// </summary>
    public bool P2PActive { get; init; }
    public int? Drs { get; init; }
}

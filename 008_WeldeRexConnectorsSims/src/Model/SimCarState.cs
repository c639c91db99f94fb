/*
 * Immutable snapshot records for sim telemetry: SimCarState carries one car's identity, timing,
 * standing, pit status, finish state and optional world position, while SimPlayer adds the local
 * driver's inputs, engine, fuel and lap-delta values. Both use init-only properties, so a changed
 * snapshot is made as a `with` copy rather than by mutation.
 */
using System;
using System.Collections.Generic;

namespace WeldeRex.Connectors.Sims.Model;

public sealed record SimCarState
{
    public int      Slot           { get; init; }
    public string   Number         { get; init; } = "";
    public string   Driver         { get; init; } = "";
    public IReadOnlyList<string> Drivers { get; init; } = Array.Empty<string>(); // driver lineup ("A, B")
    public string   Team           { get; init; } = "";
    public string   Car            { get; init; } = "";
    public string   Class          { get; init; } = "";
    /// <summary>
    /// Pct, Laps, LastLap, BestLap and PitStops start at -1 so that an unreported value stays
    /// distinguishable from a real zero; check for negatives before doing arithmetic on them.
    /// </summary>
    public double   Pct            { get; init; } = -1;
    public int      Laps           { get; init; } = -1;
    public double   LastLap        { get; init; } = -1;
    public IReadOnlyList<double> LastSectors { get; init; } = Array.Empty<double>();
    public double   BestLap        { get; init; } = -1;
    /// <summary>
    /// Null means the validity is not known, which differs from false, where the lap is known not
    /// to be invalid.
    /// </summary>
    public bool?    LapInvalid     { get; init; }
    public bool     InPitLane      { get; init; }
    public bool     InGarage       { get; init; }
    public int      Position       { get; init; }
    public int      ClassPosition  { get; init; }
    public int      PitStops       { get; init; } = -1;
    public SimFinish Finish        { get; init; } = SimFinish.None;
    public bool     IsPlayer       { get; init; }
    /// <summary>World X (game coordinates) — null if unknown; map snapping.</summary>
    public double?  WorldX         { get; init; }
    /// <summary>
    /// Paired with WorldX; no world Y is carried, so any use of the position works on the X/Z
    /// plane.
    /// </summary>
    public double?  WorldZ         { get; init; }
    public double?  Speed          { get; init; }                  // [km/h]
    public string   Tyre           { get; init; } = "";
}

/// <summary>Player-only sub-state — an own-car supplement
/// (pedals/RPM/steering), not a per-car field.</summary>
public sealed record SimPlayer
{
    public float Throttle      { get; init; }
    public float Brake         { get; init; }
    public float Clutch        { get; init; }
    public float Steer         { get; init; }   // [-1..1]
    public float SteerMax      { get; init; }   // [rad]
    public int   Gear          { get; init; }   // -1=R, 0=N
    public float Rpm           { get; init; }
    public float MaxRpm        { get; init; }
    public float Speed         { get; init; }   // [km/h]
    /// <summary>
    /// Litres in the tank, so the fraction left is Fuel / FuelCapacity, for example 20 / 80 =
    /// 0.25.
    /// </summary>
    public float Fuel          { get; init; }   // [L]
    public float FuelCapacity  { get; init; }   // [L]
    public bool  PitLimiter    { get; init; }
    public bool  Abs           { get; init; }
    /// <summary>
    /// Null when the value is not available, unlike the -1 sentinels used in SimCarState.
    /// </summary>
    public float? CurrentLapTime { get; init; } // [s]
    public float? DeltaBest      { get; init; } // [s], signed
}

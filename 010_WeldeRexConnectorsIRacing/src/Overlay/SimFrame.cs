namespace WeldeRex.Connectors.IRacing.Overlay;

/// <summary>One telemetry sample from the simulator. Immutable, created fresh for every sample.</summary>
public sealed record SimFrame
{
    public double Tod { get; init; }
    public double SessionTime { get; init; }            // seconds into the current session
    public int SessionNum { get; init; }
    public int SessionState { get; init; }
    public int PlayerIdx { get; init; } = -1;          // -1 until the sim has assigned one
    /// <summary>
    /// Defaults to -1 like PlayerIdx, so check for a negative value before using it as an index
    /// into Cars.
    /// </summary>
    public int CamIdx { get; init; } = -1;

    public bool OnTrack { get; init; }
    public bool InGarage { get; init; }
    public bool SimReplay { get; init; }
    /// <summary>
    /// A frame built without setting this is treated as metric.
    /// </summary>
    public bool Metric { get; init; } = true;

    public float Throttle { get; init; }
    public float Brake { get; init; }
    public float Clutch { get; init; }
    public float Steer { get; init; }
    public float SteerMax { get; init; }
    public int Gear { get; init; }                      // -1 reverse, 0 neutral, 1 and up forward gears
    public float Rpm { get; init; }
    public float Speed { get; init; }
    public bool Abs { get; init; }
    public float ShiftFirstRpm { get; init; }
    public float ShiftRpm { get; init; }
    public float ShiftBlinkRpm { get; init; }

    public float FuelLevel { get; init; }
    public float FuelPct { get; init; }                 // fraction of a full tank, 0-to-1
    public float FuelUsePerHour { get; init; }

    public double? TimeRemain { get; init; }            // seconds, time-based sessions; null is "no reading"
    public int? LapsRemain { get; init; }                // laps, lap-limited sessions; null is "no reading"

    public int Lap { get; init; }
    public float LapPct { get; init; }                   // 0 at the start line to 1 at the finish

    public float CurrentLapTime { get; init; }          // seconds into the current lap

    public bool OnPitRoad { get; init; }
    public int CarLeftRight { get; init; }
    public uint SessionFlags { get; init; }
    /// <summary>
    /// Null means no reading, which is different from a delta of zero; callers should keep the two
    /// apart when showing or averaging.
    /// </summary>
    public float? DeltaBest { get; init; }
    public float? DeltaSessionBest { get; init; }
    public float? DeltaOptimal { get; init; }
    public float? LastLapTime { get; init; }
    public float? BestLapTime { get; init; }
    public int Incidents { get; init; }
    public int Position { get; init; }
    public int ClassPosition { get; init; }
    public bool PitLimiter { get; init; }
    public bool PitsOpen { get; init; }
    public float? AirTemp { get; init; }
    public float? TrackTemp { get; init; }
    public int TrackWetness { get; init; }

    public float LatAccel { get; init; }
    public float LongAccel { get; init; }
    public float LapDist { get; init; }
    public bool InPitStall { get; init; }
    public int? TireSetsLeft { get; init; }
    public int? TireSetsUsed { get; init; }
    public int? FastRepairs { get; init; }

    public float? BrakeBias { get; init; }
    public int? TractionControl { get; init; }
    public int? AbsSetting { get; init; }

    /// <summary>
    /// Each frame gets its own default instance, so Weather is never null unless a caller sets it
    /// to null.
    /// </summary>
    public SimWeather Weather { get; init; } = new SimWeather();

    public SimEnergy Energy { get; init; }

    /// <summary>
    /// Defaults to an empty array so consumers can enumerate it without a null check. Record
    /// equality compares this list by reference, so two frames with equal cars but different list
    /// instances are not equal.
    /// </summary>
    public IReadOnlyList<SimCar> Cars { get; init; } = Array.Empty<SimCar>();

    /// <summary>
    /// Defaults to FuelStats.None rather than null, so consumers can read it without a null check.
    /// </summary>
    public FuelStats Fuel { get; init; } = FuelStats.None;
}

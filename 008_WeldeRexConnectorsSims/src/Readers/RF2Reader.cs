/*
 * Decodes rFactor 2 and Le Mans Ultimate shared-memory images into snapshots. In rF2 mode, a
 * "telemetry" region is only stored, and each "scoring" region is decoded together with the most
 * recently stored telemetry. So the player's inputs appear only once a telemetry image has
 * arrived. In LMU mode, one "lmu_data" map supplies both the scoring and the telemetry. Read
 * parses the session block and suppresses repeated paused frames, then walks the vehicle array and
 * matches the player's scoring slot against the telemetry records in Telemetry.
 */
using System.Buffers.Binary;
using WeldeRex.Connectors.Sims.Capture;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Layouts;
using WeldeRex.Connectors.Sims.Model;

namespace WeldeRex.Connectors.Sims.Readers;

/// <summary>
/// rFactor 2 and Le Mans Ultimate. Both publish through the same shared‑memory plugin so one reader
/// handles both, parameterized only by which memory map the raw wire carries.
/// </summary>
public sealed class RF2Reader : SimReader
{
    /// <summary>
    /// Selects the single-map LMU offsets instead of the two-map rF2 offsets, for both scoring and
    /// telemetry.
    /// </summary>
    private readonly bool lmu;
    private readonly SessionCounter session;
    /// <summary>
    /// Held by reference until the next telemetry region replaces it. It stays null until the first
    /// one arrives, and while it is null the Player field is null.
    /// </summary>
    private byte[] telemetry;
    private double lastElapsed;
    private int lastSessionId;

    public RF2Reader(bool lmu)
    {
        this.lmu = lmu;
        session = new SessionCounter();
        // These starting values can never equal a real frame, because NaN compares unequal to
        // everything. So the first frame always passes the duplicate check in Read.
        lastElapsed = double.NaN;
        lastSessionId = int.MinValue;
    }

    public override SimId Sim => lmu ? SimId.LeMansUltimate : SimId.RFactor2;

    // ── Layout ──
    // rF2: scoring info at 12 in the scoring map, then up to 128 vehicles from 560.
    // Le Mans Ultimate: one map carries scoring info at 1632, then up to 104 vehicles from 2192.
    private const int vehicleSize = ScoringLayout.VehicleStride;
    private const int scoring = RF2Layout.ScoringInfo;
    private const int vehicles = RF2Layout.Vehicles;
    private const int maxCars = RF2Layout.MaxVehicles;
    private const int lmuScoring = LmuLayout.ScoringInfo;
    private const int lmuVehicles = LmuLayout.Vehicles;
    private const int lmuMaxCars = LmuLayout.MaxVehicles;

    public override SimSnapshot? Region(string key, byte[] data, DateTime utc)
    {
        if (lmu)
        {
            // The same buffer is passed as the telemetry source, because the LMU map carries both.
            return key == "lmu_data" && data.Length >= lmuVehicles ?
                Read(data, lmuScoring, lmuVehicles, lmuMaxCars, utc, data) : null;
        }
        switch (key)
        {
            case "telemetry": telemetry = data;
                return null;
            case "scoring":
                // Requiring the length to reach the vehicle array offset keeps the whole session
                // block, which sits before it, inside the data.
                return data.Length >= vehicles ? Read(data, scoring, vehicles, maxCars, utc, telemetry) : null;
            default: return null;
        }
    }

    private SimSnapshot? Read(byte[] d, int rF, int firstCar, int ext, DateTime utc, byte[]? telem)
    {
        double et = F(d, rF + ScoringLayout.CurrentET);
        int sessionId = Fields.Int(d, rF + ScoringLayout.Session);
        // A corrupt count is bounded: -3 becomes 0, and 200 becomes 128 with the rF2 limit.
        int count = Math.Clamp(Fields.Int(d, rF + ScoringLayout.NumVehicles), 0, ext);
        string track = Fields.Ansi(d, rF + ScoringLayout.TrackName, ScoringLayout.TrackNameLen);
        // Not yet published on the first frame.
        if (!double.IsFinite(et) || track.Length == 0) return null;

        // Paused ticks arrive with an unchanged elapsed time and would publish the same snapshot
        // again. The same session with an elapsed time that fell back means a restart.
        if (et == lastElapsed && sessionId == lastSessionId) return null;
        // Example: the last frame had 600 s and this frame has 10 s, so it is a restart. If this
        // frame has 598 s, it is published as a normal frame. A change of session id needs no
        // flag, because SessionCounter counts it anyway.
        bool restarted = sessionId == lastSessionId && et < lastElapsed - 5;
        // Updated only after the duplicate check, so a skipped frame leaves the comparison base
        // unchanged.
        lastElapsed = et;
        lastSessionId = sessionId;

        int gamePhase = d[rF + ScoringLayout.GamePhase];
        double trackLength = F(d, rF + ScoringLayout.LapDist);
        var cars = new List<SimCarState>(count);
        int playerSlot = -1;
        for (int i = 0; i < count; i++)
        {
            int off = firstCar + i * vehicleSize;
            // A truncated image ends the walk early, so Cars can hold fewer entries than count.
            if (off + vehicleSize > d.Length) break;
            var car = ReadVehicle(d, off, trackLength);
            // If several vehicles carry the player flag, the last one read wins.
            if (car.IsPlayer) playerSlot = car.Slot;
            cars.Add(car);
        }
        (string? type, string name) = SessionName(sessionId);
        double scheduledEnd = F(d, rF + ScoringLayout.EndET);
        // Only LMU mode reads this float, and it reads it at a fixed offset from the LMU session
        // block regardless of rF.
        float strobe = lmu ? Fields.Float(d, lmuScoring + 340) : float.NaN;
        // Time remaining comes from the LMU float when it lies in range. Otherwise it is the
        // scheduled end minus elapsed time, floored at 0: end 3600 with et 3500 gives 100, and et
        // 3700 gives 0. With neither source it is null.
        double? remain = strobe is > 0 and < 604800 ? strobe :
            scheduledEnd is > 0 and < 604800 ? Math.Max(0, scheduledEnd - et) : null;
        // Lap counts outside 1 to 9999 become null in the session.
        int laps = Fields.Int(d, rF + ScoringLayout.MaxLaps);
        string server = Fields.Ansi(d, rF + ScoringLayout.ServerName, ScoringLayout.ServerNameLen);
        // Online requires game mode 1, 2 or 3 and a non-empty server name. Paused is set only for
        // phase 9, which Phase still reports as green.
        return new SimSnapshot
        {
            Utc = utc,
            Session = new SimSession
            {
                Sim = Sim,
                SessionId = session.Id(sessionId.ToString(System.Globalization.CultureInfo.InvariantCulture), restarted),
                Type = type, Name = name, Time = et, TimeRemain = remain,
                Duration = scheduledEnd is > 0 and < 604800 ? scheduledEnd : null,
                Laps = laps is > 0 and < 10000 ? laps : null,
                Phase = Phase(gamePhase, cars), Paused = gamePhase == 9,
                Track = track, TrackKey = Key(track),
                TrackLengthM = trackLength > 0 ? trackLength : 0,
                PlayerSlot = playerSlot,
                Online = d[rF + ScoringLayout.GameMode] is 1 or 2 or 3 && server.Length > 0, Server = server,
                AirTemp = F(F(d, rF + ScoringLayout.AmbientTemp)),
                TrackTemp = F(F(d, rF + ScoringLayout.TrackTemp)),
            },
            Cars = cars,
            Player = playerSlot >= 0 && telem != null ? Telemetry(telem, playerSlot) : null,
        };
    }

    /// <summary>
    /// Laps and PitStops read 16-bit fields as signed, so 0xFFFF yields -1. Any finish status other
    /// than 1 to 3, including negatives, maps to None.
    /// </summary>
    private static SimCarState ReadVehicle(byte[] b, int o, double trackLength)
    {
        (string car, string number) = SplitVehicleName(Fields.Ansi(b, o + ScoringLayout.VehVehicleName, ScoringLayout.VehicleNameLen));
        double lapDist = F(b, o + ScoringLayout.VehLapDist);
        // Wraps the lap distance into a fraction from 0 up to 1: with a 5000 m track, -250 gives
        // (-250 + 5000) % 5000 / 5000 = 0.95. An unknown track length or a non-finite distance
        // gives -1.
        double pct = trackLength > 0 && double.IsFinite(lapDist)
            ? (lapDist % trackLength + trackLength) % trackLength / trackLength : -1;
        double lap = F(b, o + ScoringLayout.VehLastLapTime), s1 = F(b, o + ScoringLayout.VehLastSector1), s2 = F(b, o + ScoringLayout.VehLastSector2), best = F(b, o + ScoringLayout.VehBestLapTime);
        // The sector times are cumulative and must rise strictly. For example, s1 30, s2 65 and
        // lap 100 split into [30, 35, 35]; any other shape yields no sectors.
        bool sane = lap > 0 && s1 > 0 && s2 > s1 && lap > s2;
        bool garage = b[o + ScoringLayout.VehInGarageStall] != 0;
        // The three local velocity doubles lie 8 bytes apart, and Speed is their magnitude.
        double vx = F(b, o + ScoringLayout.VehLocalVel), vy = F(b, o + ScoringLayout.VehLocalVel + 8), vz = F(b, o + ScoringLayout.VehLocalVel + 16);
        return new SimCarState
        {
            Slot = Fields.Int(b, o),
            Number = number,
            Driver = Fields.Ansi(b, o + ScoringLayout.VehDriverName, ScoringLayout.DriverNameLen),
            Team = Fields.Ansi(b, o + ScoringLayout.VehPitGroup, ScoringLayout.PitGroupLen),
            Car = car,
            Class = Fields.Ansi(b, o + ScoringLayout.VehVehicleClass, ScoringLayout.VehicleClassLen),
            Pct = pct,
            Laps = unchecked((short)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o + ScoringLayout.VehTotalLaps))),
            LastLap = lap > 0 ? lap : 0,
            LastSectors = !sane ? [] : [s1, s2 - s1, lap - s2],
            BestLap = best > 0 ? best : 0,
            // Count-lap flag: 2 = valid, anything else is not a legal lap.
            LapInvalid = b[o + ScoringLayout.VehCountLapFlag] != 2,
            InPitLane = b[o + ScoringLayout.VehInPits] != 0,
            InGarage = garage,
            Position = b[o + ScoringLayout.VehPlace],
            PitStops = unchecked((short)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o + ScoringLayout.VehNumPitstops))),
            Finish = unchecked((sbyte)b[o + ScoringLayout.VehFinishStatus]) switch
            {
                1 => SimFinish.Finished
                ,
                2 => SimFinish.Dnf
                ,
                3 => SimFinish.Disqualified
                ,
                _ => SimFinish.None
            },
            IsPlayer = b[o + ScoringLayout.VehIsPlayer] != 0,
            WorldX = F(F(b, o + ScoringLayout.VehPos)),
            WorldZ = F(F(b, o + ScoringLayout.VehPos + 16)),
            Speed = F(Math.Sqrt(vx * vx + vy * vy + vz * vz)),    // m/s
        };
    }

    // Session number: 0 test day, 1–4 practice, 5–8 qualifying, 9 warmup, 10–13 race.
    internal static (string? Type, string Name) SessionName(int id) => id switch
    {
        0 => ("Practice", "Test Day")
        ,
        1 => ("Practice", "Practice")
        ,
        >= 2 and <= 4 => ("Practice", $"Practice {id}")
        ,
        5 => ("Qualify", "Qualifying")
        ,
        >= 6 and <= 8 => ("Qualify", $"Qualifying {id - 4}")
        ,
        9 => ("Practice", "Warmup")
        ,
        10 => ("Race", "Race")
        ,
        >= 11 and <= 13 => ("Race", $"Race {id - 9}")
        ,
        _ => ("Practice", "Session")
    };

    /// <summary>
    /// Phase 5 reads as checkered as soon as any car has finished, otherwise green. Unlisted
    /// values, including 0, fall to WaitStart.
    /// </summary>
    internal static SimPhase Phase(int gamePhase, IReadOnlyList<SimCarState> cars) => gamePhase switch
    {
        1 or 2 or 3 or 4 => SimPhase.Formation
        ,
        // A finished car is the durable sign the session is over.
        5 when cars.Any(c => c.Finish == SimFinish.Finished) => SimPhase.Checkered
        ,
        5 or 9 => SimPhase.Green
        ,
        6 => SimPhase.FullCourseYellow
        ,
        7 => SimPhase.Red
        ,
        8 => SimPhase.Checkered
        ,
        _ => SimPhase.WaitStart
    };

    /// <summary>
    /// Finds the telemetry record whose leading int equals the scoring slot id. Records are ordered
    /// independently of scoring, so matching by position would pick the wrong car.
    /// </summary>
    private SimPlayer? Telemetry(byte[] b, int slot)
    {
        int basis, num;
        if (lmu)
        {
            // LMU telemetry is used only when the buffer reaches the telemetry block and the
            // player-has-vehicle flag is set. Its count is a single byte, capped at the LMU limit.
            if (b.Length < LmuLayout.TelemInfo || b[LmuLayout.TelemPlayerHasVehicle] == 0) return null;
            basis = LmuLayout.TelemInfo;
            num = Math.Min((int)b[LmuLayout.TelemActiveVehicles], lmuMaxCars);
        }
        else
        {
            basis = RF2Layout.TelemetryVehicles;
            num = Math.Clamp(Fields.Int(b, RF2Layout.TelemetryNumVehicles), 0, maxCars);
        }
        for (int i = 0; i < num; i++)
        {
            int o = basis + i * TelemetryLayout.Stride;
            // A record running past the buffer ends the search, which then returns null.
            if (o + TelemetryLayout.Stride > b.Length) break;
            if (Fields.Int(b, o) != slot) continue;
            double lx = F(b, o + TelemetryLayout.LocalVel), ly = F(b, o + TelemetryLayout.LocalVel + 8), lz = F(b, o + TelemetryLayout.LocalVel + 16);
            float steerLock = Fields.Float(b, o + TelemetryLayout.SteeringWheelRange);
            // Half the lock is converted from degrees to radians: a 540° lock gives 270°, about
            // 4.712 rad. A lock of zero, negative or NaN fails the test and gives 1. Steer is the
            // raw input scaled by this and with its sign flipped.
            float steerMax = steerLock > 0 ? (float)(steerLock / 2 * Math.PI / 180) : 1;
            return new SimPlayer
            {
                Throttle = (float)F(b, o + TelemetryLayout.Throttle),
                Brake = (float)F(b, o + TelemetryLayout.Brake),
                Clutch = (float)F(b, o + TelemetryLayout.Clutch),
                Steer = (float)(-F(b, o + TelemetryLayout.Steering) * steerMax),
                SteerMax = steerMax,
                Gear = Fields.Int(b, o + TelemetryLayout.Gear),
                Rpm = (float)F(b, o + TelemetryLayout.EngineRpm),
                MaxRpm = (float)F(b, o + TelemetryLayout.EngineMaxRpm),
                Speed = (float)Math.Sqrt(lx * lx + ly * ly + lz * lz),
                Fuel = (float)F(b, o + TelemetryLayout.Fuel),
                FuelCapacity = (float)F(b, o + TelemetryLayout.FuelCapacity),
                PitLimiter = b[o + TelemetryLayout.SpeedLimiter] != 0,
            };
        }
        // No record carried the player's slot, so no player data is published.
        return null;
    }

    /// <summary>
    /// Out-of-range offsets, negative ones included, yield NaN instead of throwing. The callers'
    /// IsFinite checks and comparisons such as &gt; 0 then reject the value, because NaN fails
    /// them.
    /// </summary>
    private static double F(byte[] b, int at)
    {
        if (at < 0 || at + 8 > b.Length) return double.NaN;
        return BinaryPrimitives.ReadDoubleLittleEndian(b.AsSpan(at));
    }
    /// <summary>
    /// Turns NaN and infinities into null for the optional snapshot fields.
    /// </summary>
    private static double? F(double v) => double.IsFinite(v) ? v : null;
}

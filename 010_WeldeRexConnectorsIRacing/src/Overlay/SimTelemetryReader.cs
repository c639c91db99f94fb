/*
 * Turns a stream of capture records into overlay frames. Push dispatches on the record type. A
 * header record builds the variable layout and a cache of channel handles. A session-info record
 * parses its YAML into a roster, which replaces the current one only when it differs. A telemetry
 * record is decoded into a SimFrame once a layout exists. The fuel tracker, the cached car array
 * and the tick counter carry over from call to call, so records must be pushed in capture order;
 * telemetry pushed before any header returns null.
 */
using WeldeRex.Connectors.IRacing.Decoding;
using WeldeRex.Connectors.IRacing.Sdk;
using WeldeRex.Connectors.IRacing.Session;

namespace WeldeRex.Connectors.IRacing.Overlay;

/// <summary>
/// Decodes telemetry records into <see cref="SimFrame"/>s.
///
/// Push one <see cref="CaptureRecord"/> at a time:
/// the variable headers arrive as a <see cref="RecordType.Header"/> record, the session
/// YAML as <see cref="RecordType.SessionInfo"/> and every telemetry pass as
/// <see cref="RecordType.Telemetry"/>.
/// </summary>
public sealed class SimTelemetryReader
{
    /// <summary>
    /// Stays null until the first header record arrives. While it is null, telemetry records fall
    /// through to the default case. Frame, ReadCars, V and Val dereference it with ! because they
    /// run only after it is set.
    /// </summary>
    private TelemetryLayout? lay;
    /// <summary>
    /// The null! placeholder is never read before a header record arrives. It is replaced together
    /// with lay on every header, so the cached handles always belong to the current layout.
    /// </summary>
    private TelemetryVars c = null!;
    private SimRoster? roster;
    /// <summary>
    /// SimRoster.From receives this value plus one, but the counter advances only when that roster
    /// is accepted. An identical session-info record therefore does not use up a number.
    /// </summary>
    private int sessionInfoUpdate;
    /// <summary>
    /// Counts decoded telemetry frames and decides when ReadCars runs. With carsEvery 3, the ticks
    /// are 0, 1, 2, 3 and the refreshes happen at 0 and 3. Tick 0 always refreshes, so the first
    /// frame has cars.
    /// </summary>
    private long carTick;
    /// <summary>
    /// A single tracker sees every decoded frame for the reader's lifetime. A later header record
    /// does not reset it.
    /// </summary>
    private readonly FuelTracker fuelTracker = new();
    private readonly int carsEvery;
    /// <summary>
    /// Starts empty. Frames between two refreshes reuse the array from the last refresh.
    /// </summary>
    private SimCar[] cars = [];

    /// <param name="carsEvery">refresh the car array every Nth telemetry record.</param>
    public SimTelemetryReader(int carsEvery = 1) => this.carsEvery = Math.Max(1, carsEvery);

    /// <summary>
    /// The effective refresh interval after the constructor's clamp, always at least 1. A requested
    /// 0 or -5 both become 1.
    /// </summary>
    public int CarsEvery => carsEvery;

    /// <summary>
    /// The roster most recently accepted. It is null until a session-info record of at least four
    /// bytes has been pushed.
    /// </summary>
    public SimRoster? Roster => roster;

    /// <summary>
    /// Only the telemetry path assigns this. Header and session-info records leave it holding the
    /// previous frame.
    /// </summary>
    public SimFrame? Last
    {
        get;
        private set;
    }

    /// <returns>The decoded frame, or <c>null</c> for records that carried no telemetry
    /// (variable header, session info).</returns>
    public SimFrame? Push(CaptureRecord record, double? tod)
    {
        switch (record.Type)
        {
            case RecordType.Header:
                // A new header replaces the layout and the channel cache. The car array, the
                // counters and the fuel tracker are kept.
                lay = TelemetryLayout.FromHeaderJson(record.Payload);
                c = new TelemetryVars(lay);
                return null;

            case RecordType.SessionInfo:
                // Payloads shorter than four bytes are ignored. Otherwise the first four bytes are
                // skipped before the rest is decoded as UTF-8 YAML.
                if (record.Payload.Length >= 4)
                {
                    string yaml = System.Text.Encoding.UTF8.GetString(record.Payload.AsSpan(4));
                    // The candidate carries the number it would receive. If SameAs matches the
                    // current roster, the candidate is discarded and the old object is kept.
                    // Consumers that compare rosters by reference, such as SimTimeline.Add, then
                    // record no change.
                    var next = SimRoster.From(SimSessionInfo.Parse(yaml), sessionInfoUpdate + 1);
                    if (roster is null || !roster.SameAs(next))
                    {
                        sessionInfoUpdate++;
                        roster = next;
                    }
                }

                return null;

            // The when guard sends telemetry that arrives before a header, or whose payload is
            // under four bytes, to the default branch, which returns null.
            case RecordType.Telemetry when lay != null && record.Payload.Length >= 4:
                return Frame(record.Payload.AsSpan(4), tod);

            default:
                return null;
        }
    }

    /// <summary>
    /// Reads every channel from the payload with the leading four bytes already removed. An absent
    /// channel reads as 0 unless a default is given.
    /// </summary>
    private SimFrame Frame(ReadOnlySpan<byte> b, double? tod)
    {
        var m = c;
        // These values are read once because both the fuel tracker and the frame use them.
        double sessTime = Val(b, m.SessionTime), laps = Val(b, m.Lap), lapPct = Val(b, m.LapDistPct);
        bool onTrack = Val(b, m.IsOnTrack) != 0, inPit = Val(b, m.OnPitRoad) != 0;
        // The lap count is truncated to int before it reaches the tracker.
        FuelStats fuel = fuelTracker.Observe(onTrack, (int)laps, lapPct, Val(b, m.FuelLevel), inPit, sessTime);

        var cars = this.cars;
        // The modulo tests the tick value from before the increment.
        if (carTick++ % carsEvery == 0)
            cars = this.cars = ReadCars(b);

        // The -1 defaults let absent channels fail the range checks in the initializer, so they
        // become null. TimeRemain is kept only in [0, 604800) and rounded to one decimal, so
        // 123.46 becomes 123.5. LapsRemain is kept only from 0 up to below short.MaxValue.
        double timeRemain = Val(b, m.SessionTimeRemain, defaultValue: -1);
        int lapsRemain = (int)Val(b, m.SessionLapsRemainEx, defaultValue: -1);

        // Several initializer fields need care. PlayerIdx falls back to the roster's player index,
        // then to -1. Clutch is inverted, so a raw 0.25 gives 0.75, and an absent clutch gives 0.
        // TireSetsLeft maps values of 255 or more to -1. MgukKw divides by 1000 and rounds, so
        // 81234 gives 81.2. Energy is built only when HasEnergy is true. The frame is both stored
        // in Last and returned.
        return Last = new SimFrame
        {
            Tod = tod ?? sessTime,
            SessionTime = sessTime,
            SessionNum = (int)Val(b, m.SessionNum),
            SessionState = (int)Val(b, m.SessionState),
            PlayerIdx = (int)Val(b, m.PlayerCarIdx, defaultValue: roster?.PlayerIdx ?? -1),
            CamIdx = (int)Val(b, m.CamCarIdx, defaultValue: -1),
            OnTrack = onTrack,
            SimReplay = Val(b, m.IsReplayPlaying) != 0,
            InGarage = Val(b, m.IsInGarage) != 0 || Val(b, m.IsGarageVisible) != 0,
            Metric = Val(b, m.DisplayUnits, defaultValue: 1) != 0,

            Throttle = Cl(Val(b, m.Throttle)),
            Brake = Cl(Val(b, m.Brake)),
            Clutch = m.Clutch is null ? 0f : Cl(1 - Val(b, m.Clutch, defaultValue: 1)),
            Steer = (float)Val(b, m.SteeringWheelAngle),
            SteerMax = (float)Val(b, m.SteeringWheelAngleMax),
            Gear = (int)Val(b, m.Gear),
            Rpm = (float)Val(b, m.Rpm),
            Speed = (float)Val(b, m.Speed),
            Abs = Val(b, m.BrakeAbsActive) != 0,
            ShiftFirstRpm = (float)Val(b, m.PlayerCarShiftFirstRpm),
            ShiftRpm = (float)Val(b, m.PlayerCarShiftRpm),
            ShiftBlinkRpm = (float)Val(b, m.PlayerCarShiftBlinkRpm),

            FuelLevel = (float)Val(b, m.FuelLevel),
            FuelPct = (float)Val(b, m.FuelLevelPct),
            FuelUsePerHour = (float)Val(b, m.FuelUsePerHour),

            TimeRemain = timeRemain is >= 0 and < 604800 ? Math.Round(timeRemain, 1) : null,
            LapsRemain = lapsRemain is >= 0 and < short.MaxValue ? lapsRemain : null,

            Lap = (int)laps,
            LapPct = (float)lapPct,
            CurrentLapTime = (float)Val(b, m.LapCurrentLapTime),
            OnPitRoad = inPit,
            CarLeftRight = (int)Val(b, m.CarLeftRight),
            SessionFlags = (uint)(long)Val(b, m.SessionFlags),
            DeltaBest = Val(b, m.LapDeltaToBestLap, m.LapDeltaToBestLapOk),
            DeltaSessionBest = Val(b, m.LapDeltaToSessionBestLap, m.LapDeltaToSessionBestLapOk),
            DeltaOptimal = Val(b, m.LapDeltaToOptimalLap, m.LapDeltaToOptimalLapOk),
            LastLapTime = Pos(Val(b, m.LapLastLapTime)),
            BestLapTime = Pos(Val(b, m.LapBestLapTime)),
            Incidents = (int)Val(b, m.PlayerCarMyIncidentCount),
            Position = (int)Val(b, m.PlayerCarPosition),
            ClassPosition = (int)Val(b, m.PlayerCarClassPosition),
            PitLimiter = ((int)Val(b, m.EngineWarnings) & 0x10) != 0,
            PitsOpen = Val(b, m.PitsOpen) != 0,
            AirTemp = m.AirTemp != null ? (float)Val(b, m.AirTemp) : null,
            TrackTemp = m.TrackTempCrew != null ? (float)Val(b, m.TrackTempCrew) : null,
            TrackWetness = (int)Val(b, m.TrackWetness),
            LatAccel = (float)Val(b, m.LatAccel),
            LongAccel = (float)Val(b, m.LongAccel),
            LapDist = (float)Val(b, m.LapDist),
            InPitStall = Val(b, m.PlayerCarInPitStall) != 0,

            TireSetsLeft = V(b, m.TireSetsAvailable) is double s and >= 0 ? s >= 255 ? -1 : (int)s : null,
            TireSetsUsed = V(b, m.TireSetsUsed) is double u and >= 0 ? (int)u : null,
            FastRepairs = V(b, m.FastRepairAvailable) is double f and >= 0 and < 255 ? (int)f : null,
            BrakeBias = V(b, m.DcBrakeBias) is double bb && double.IsFinite(bb) && bb > 0 ? (float)Math.Round(bb, 2) : null,
            TractionControl = V(b, m.DcTractionControl) is double tc ? (int)tc : null,
            AbsSetting = V(b, m.DcAbs) is double ab ? (int)ab : null,

            Weather = new SimWeather
            {
                WindDir = U(V(b, m.WindDir)),
                WindVel = U(V(b, m.WindVel)),
                Precipitation = U(V(b, m.Precipitation)),
                Humidity = U(V(b, m.RelativeHumidity)),
                Skies = V(b, m.Skies) is double sk ? (int)sk : null,
                Fog = U(V(b, m.FogLevel)),
                DeclaredWet = Val(b, m.WeatherDeclaredWet) != 0
            },

            Energy = m.HasEnergy
                ? new SimEnergy
                {
                    Battery = U(V(b, m.EnergyErsBatteryPct)),
                    MgukKw = V(b, m.PowerMguK) is double p && double.IsFinite(p)
                        ? (float)Math.Round(p / 1000, 1)
                        : null,
                    DeployLap = U(V(b, m.EnergyMguKLapDeployPct)),
                    DeployMode = V(b, m.DcMguKDeployMode) is double dm ? (int)dm : null,
                    P2PCount = V(b, m.P2PCount) is double c2 ? (int)c2 : null,
                    P2PActive = Val(b, m.P2PStatus) != 0,
                    Drs = V(b, m.DrsStatus) is double d2 ? (int)d2 : null
                }
                : null,

            Cars = cars,
            Fuel = fuel
        };
    }

    /// <summary>Reads the full CarIdx arrays; called every <see cref="carsEvery"/> records.</summary>
    private SimCar[] ReadCars(ReadOnlySpan<byte> b)
    {
        // This dereference is safe because ReadCars is reached only from Frame, which runs only
        // once a layout exists.
        var l = lay!;
        var m = c;
        // Without the per-car lap-fraction channel, no car is listed at all, even if the other
        // CarIdx channels exist.
        if (m.CarIdxLapDistPct is null)
            return [];

        var list = new List<SimCar>();
        // The slot count comes from that channel's Count. Other CarIdx channels are read at the
        // same index, and absent ones fall back to defaults.
        for (var i = 0; i < m.CarIdxLapDistPct.Count; i++)
        {
            // -1 is iRacing's "slot empty" sentinel
            double pct = l.Read(b, m.CarIdxLapDistPct, i) ?? -1;
            if (pct < 0)
                continue;

            // Each value is clamped to its target type before the cast, so out-of-range values
            // saturate instead of wrapping. A position of 300 becomes 255. Missing channels give
            // 0, except track surface, which gives -1.
            list.Add(new SimCar(
                (short)i,
                (float)pct,
                (float)(l.Read(b, m.CarIdxEstTime, i) ?? 0),
                (short)Math.Clamp(l.Read(b, m.CarIdxLap, i) ?? 0, short.MinValue, short.MaxValue),
                (byte)Math.Clamp(l.Read(b, m.CarIdxPosition, i) ?? 0, byte.MinValue, byte.MaxValue),
                (byte)Math.Clamp(l.Read(b, m.CarIdxClassPosition, i) ?? 0, byte.MinValue, byte.MaxValue),
                (l.Read(b, m.CarIdxOnPitRoad, i) ?? 0) != 0,
                (sbyte)Math.Clamp(l.Read(b, m.CarIdxTrackSurface, i) ?? -1, sbyte.MinValue, sbyte.MaxValue))
            {
                // Negative lap times are floored to 0. LapsDone and Tyre use -1 both as their
                // default and as their lower clamp.
                LastLap = (float)Math.Max(0, l.Read(b, m.CarIdxLastLapTime, i) ?? 0),
                BestLap = (float)Math.Max(0, l.Read(b, m.CarIdxBestLapTime, i) ?? 0),
                LapsDone = (short)Math.Clamp(l.Read(b, m.CarIdxLapCompleted, i) ?? -1, -1, short.MaxValue),
                Tyre = (sbyte)Math.Clamp(l.Read(b, m.CarIdxTireCompound, i) ?? -1, -1, sbyte.MaxValue)
            });
        }

        // Each refresh builds a new array, so frames already returned keep the array they were
        // given.
        return list.ToArray();
    }

    /// <summary>The raw value of a channel, or <c>null</c> when the channel is absent.</summary>
    private double? V(ReadOnlySpan<byte> b, IrsdkVar? v) => v is null ? null : lay!.Read(b, v, 0);

    /// <summary>Reads a value, falling back to <paramref name="defaultValue"/> when the
    /// channel is absent.</summary>
    private double Val(ReadOnlySpan<byte> b, IrsdkVar? x, int idx = 0, double defaultValue = 0) =>
        lay!.Read(b, x, idx) ?? defaultValue;

    /// <summary>
    /// Pairs a delta channel with its validity flag.
    /// </summary>
    private float? Val(ReadOnlySpan<byte> b, IrsdkVar? value, IrsdkVar? valid)
    {
        // Returns null when either channel is absent or the flag reads 0.
        if (value is null || valid is null || Val(b, valid) == 0)
            return null;
        // Rounds to three decimals, so -0.12345 becomes -0.123.
        return (float)Math.Round(Val(b, value), 3);
    }

    /// <summary>
    /// Treats zero or negative lap times as no time.
    /// </summary>
    private static float? Pos(double t) => t > 0 ? (float)t : null;

    /// <summary>
    /// Gives null for an absent channel, NaN or infinity. Finite values are rounded to three
    /// decimals, so 0.45678 becomes 0.457.
    /// </summary>
    private static float? U(double? v) => v is { } d && double.IsFinite(d) ? (float)Math.Round(d, 3) : null;

    /// <summary>
    /// Clamps pedal inputs to [0, 1], so 1.2 becomes 1 and -0.1 becomes 0.
    /// </summary>
    private static float Cl(double v) => (float)Math.Clamp(v, 0, 1);

    /// <summary>
    /// Looks up every channel by name once per header record, so per-frame decoding reuses the
    /// handles instead of searching by name.
    /// </summary>
    private sealed class TelemetryVars
    {
        /// <summary>
        /// Each handle is null when the layout has no channel of that name. The Val and V helpers
        /// turn that into defaults or null.
        /// </summary>
        public readonly IrsdkVar? SessionTime;
        public readonly IrsdkVar? SessionNum;
        public readonly IrsdkVar? SessionState;
        public readonly IrsdkVar? SessionTimeRemain;
        public readonly IrsdkVar? SessionLapsRemainEx;
        public readonly IrsdkVar? PlayerCarIdx;
        public readonly IrsdkVar? CamCarIdx;
        public readonly IrsdkVar? IsOnTrack;
        public readonly IrsdkVar? IsReplayPlaying;
        public readonly IrsdkVar? IsInGarage;
        public readonly IrsdkVar? IsGarageVisible;
        public readonly IrsdkVar? DisplayUnits;
        public readonly IrsdkVar? Throttle;
        public readonly IrsdkVar? Brake;
        public readonly IrsdkVar? Clutch;
        public readonly IrsdkVar? SteeringWheelAngle;
        public readonly IrsdkVar? SteeringWheelAngleMax;
        public readonly IrsdkVar? Gear;
        public readonly IrsdkVar? Rpm;
        public readonly IrsdkVar? Speed;
        public readonly IrsdkVar? BrakeAbsActive;
        public readonly IrsdkVar? PlayerCarShiftFirstRpm;
        public readonly IrsdkVar? PlayerCarShiftRpm;
        public readonly IrsdkVar? PlayerCarShiftBlinkRpm;
        public readonly IrsdkVar? FuelLevel;
        public readonly IrsdkVar? FuelLevelPct;
        public readonly IrsdkVar? FuelUsePerHour;
        public readonly IrsdkVar? Lap;
        public readonly IrsdkVar? LapDistPct;
        public readonly IrsdkVar? LapCurrentLapTime;
        public readonly IrsdkVar? OnPitRoad;
        public readonly IrsdkVar? CarIdxLapDistPct;
        public readonly IrsdkVar? CarIdxEstTime;
        public readonly IrsdkVar? CarIdxLap;
        public readonly IrsdkVar? CarIdxPosition;
        public readonly IrsdkVar? CarIdxClassPosition;
        public readonly IrsdkVar? CarIdxOnPitRoad;
        public readonly IrsdkVar? CarIdxTrackSurface;
        public readonly IrsdkVar? CarLeftRight;
        public readonly IrsdkVar? SessionFlags;
        public readonly IrsdkVar? LapDeltaToBestLap;
        public readonly IrsdkVar? LapDeltaToBestLapOk;
        public readonly IrsdkVar? LapDeltaToSessionBestLap;
        public readonly IrsdkVar? LapDeltaToSessionBestLapOk;
        public readonly IrsdkVar? LapDeltaToOptimalLap;
        public readonly IrsdkVar? LapDeltaToOptimalLapOk;
        public readonly IrsdkVar? LapLastLapTime;
        public readonly IrsdkVar? LapBestLapTime;
        public readonly IrsdkVar? PlayerCarMyIncidentCount;
        public readonly IrsdkVar? PlayerCarPosition;
        public readonly IrsdkVar? PlayerCarClassPosition;
        public readonly IrsdkVar? EngineWarnings;
        public readonly IrsdkVar? PitsOpen;
        public readonly IrsdkVar? AirTemp;
        public readonly IrsdkVar? TrackTempCrew;
        public readonly IrsdkVar? TrackWetness;
        public readonly IrsdkVar? LatAccel;
        public readonly IrsdkVar? LongAccel;
        public readonly IrsdkVar? LapDist;
        public readonly IrsdkVar? PlayerCarInPitStall;
        public readonly IrsdkVar? TireSetsAvailable;
        public readonly IrsdkVar? TireSetsUsed;
        public readonly IrsdkVar? FastRepairAvailable;
        public readonly IrsdkVar? DcBrakeBias;
        public readonly IrsdkVar? DcTractionControl;
        public readonly IrsdkVar? DcAbs;
        public readonly IrsdkVar? WindDir;
        public readonly IrsdkVar? WindVel;
        public readonly IrsdkVar? Precipitation;
        public readonly IrsdkVar? RelativeHumidity;
        public readonly IrsdkVar? Skies;
        public readonly IrsdkVar? FogLevel;
        public readonly IrsdkVar? WeatherDeclaredWet;
        public readonly IrsdkVar? EnergyErsBatteryPct;
        public readonly IrsdkVar? PowerMguK;
        public readonly IrsdkVar? EnergyMguKLapDeployPct;
        public readonly IrsdkVar? DcMguKDeployMode;
        public readonly IrsdkVar? P2PCount;
        public readonly IrsdkVar? P2PStatus;
        public readonly IrsdkVar? DrsStatus;
        public readonly IrsdkVar? CarIdxLastLapTime;
        public readonly IrsdkVar? CarIdxBestLapTime;
        public readonly IrsdkVar? CarIdxLapCompleted;
        public readonly IrsdkVar? CarIdxTireCompound;

        /// <summary>
        /// Builds every handle from the given layout. Adding a frame field means adding a handle
        /// here and a field above.
        /// </summary>
        public TelemetryVars(TelemetryLayout l)
        {
            SessionTime = l.Var("SessionTime");
            SessionNum = l.Var("SessionNum");
            SessionState = l.Var("SessionState");
            SessionTimeRemain = l.Var("SessionTimeRemain");
            SessionLapsRemainEx = l.Var("SessionLapsRemainEx");
            PlayerCarIdx = l.Var("PlayerCarIdx");
            CamCarIdx = l.Var("CamCarIdx");
            IsOnTrack = l.Var("IsOnTrack");
            IsReplayPlaying = l.Var("IsReplayPlaying");
            IsInGarage = l.Var("IsInGarage");
            IsGarageVisible = l.Var("IsGarageVisible");
            DisplayUnits = l.Var("DisplayUnits");
            Throttle = l.Var("Throttle");
            Brake = l.Var("Brake");
            Clutch = l.Var("Clutch");
            SteeringWheelAngle = l.Var("SteeringWheelAngle");
            SteeringWheelAngleMax = l.Var("SteeringWheelAngleMax");
            Gear = l.Var("Gear");
            // Several lookup strings differ from their field names, such as RPM, BrakeABSactive,
            // the SL shift names and the _OK suffixes. Only the string has to match the header.
            Rpm = l.Var("RPM");
            Speed = l.Var("Speed");
            BrakeAbsActive = l.Var("BrakeABSactive");
            PlayerCarShiftFirstRpm = l.Var("PlayerCarSLFirstRPM");
            PlayerCarShiftRpm = l.Var("PlayerCarSLShiftRPM");
            PlayerCarShiftBlinkRpm = l.Var("PlayerCarSLBlinkRPM");
            FuelLevel = l.Var("FuelLevel");
            FuelLevelPct = l.Var("FuelLevelPct");
            FuelUsePerHour = l.Var("FuelUsePerHour");
            Lap = l.Var("Lap");
            LapDistPct = l.Var("LapDistPct");
            LapCurrentLapTime = l.Var("LapCurrentLapTime");
            OnPitRoad = l.Var("OnPitRoad");
            CarIdxLapDistPct = l.Var("CarIdxLapDistPct");
            CarIdxEstTime = l.Var("CarIdxEstTime");
            CarIdxLap = l.Var("CarIdxLap");
            CarIdxPosition = l.Var("CarIdxPosition");
            CarIdxClassPosition = l.Var("CarIdxClassPosition");
            CarIdxOnPitRoad = l.Var("CarIdxOnPitRoad");
            CarIdxTrackSurface = l.Var("CarIdxTrackSurface");
            CarLeftRight = l.Var("CarLeftRight");
            SessionFlags = l.Var("SessionFlags");
            LapDeltaToBestLap = l.Var("LapDeltaToBestLap");
            // Each _OK flag gates its delta in the three-argument Val. If the flag is missing, the
            // delta stays null.
            LapDeltaToBestLapOk = l.Var("LapDeltaToBestLap_OK");
            LapDeltaToSessionBestLap = l.Var("LapDeltaToSessionBestLap");
            LapDeltaToSessionBestLapOk = l.Var("LapDeltaToSessionBestLap_OK");
            LapDeltaToOptimalLap = l.Var("LapDeltaToOptimalLap");
            LapDeltaToOptimalLapOk = l.Var("LapDeltaToOptimalLap_OK");
            LapLastLapTime = l.Var("LapLastLapTime");
            LapBestLapTime = l.Var("LapBestLapTime");
            PlayerCarMyIncidentCount = l.Var("PlayerCarMyIncidentCount");
            PlayerCarPosition = l.Var("PlayerCarPosition");
            PlayerCarClassPosition = l.Var("PlayerCarClassPosition");
            EngineWarnings = l.Var("EngineWarnings");
            PitsOpen = l.Var("PitsOpen");
            AirTemp = l.Var("AirTemp");
            TrackTempCrew = l.Var("TrackTempCrew");
            TrackWetness = l.Var("TrackWetness");
            LatAccel = l.Var("LatAccel");
            LongAccel = l.Var("LongAccel");
            LapDist = l.Var("LapDist");
            PlayerCarInPitStall = l.Var("PlayerCarInPitStall");
            TireSetsAvailable = l.Var("TireSetsAvailable");
            TireSetsUsed = l.Var("TireSetsUsed");
            FastRepairAvailable = l.Var("FastRepairAvailable");
            // The dc-prefixed names are lowercase here, while their field names are capitalised.
            DcBrakeBias = l.Var("dcBrakeBias");
            DcTractionControl = l.Var("dcTractionControl");
            DcAbs = l.Var("dcABS");
            WindDir = l.Var("WindDir");
            WindVel = l.Var("WindVel");
            Precipitation = l.Var("Precipitation");
            RelativeHumidity = l.Var("RelativeHumidity");
            Skies = l.Var("Skies");
            FogLevel = l.Var("FogLevel");
            WeatherDeclaredWet = l.Var("WeatherDeclaredWet");
            EnergyErsBatteryPct = l.Var("EnergyERSBatteryPct");
            PowerMguK = l.Var("PowerMGU_K");
            EnergyMguKLapDeployPct = l.Var("EnergyMGU_KLapDeployPct");
            DcMguKDeployMode = l.Var("dcMGUKDeployMode");
            P2PCount = l.Var("P2P_Count");
            P2PStatus = l.Var("P2P_Status");
            DrsStatus = l.Var("DRS_Status");
            CarIdxLastLapTime = l.Var("CarIdxLastLapTime");
            CarIdxBestLapTime = l.Var("CarIdxBestLapTime");
            CarIdxLapCompleted = l.Var("CarIdxLapCompleted");
            CarIdxTireCompound = l.Var("CarIdxTireCompound");
        }

        /// <summary>
        /// The energy block is built when any one of these three channels exists. The other
        /// channels in that block may still be absent and then read as null or false.
        /// </summary>
        public bool HasEnergy => EnergyErsBatteryPct is not null || PowerMguK is not null || DrsStatus is not null;
    }
}

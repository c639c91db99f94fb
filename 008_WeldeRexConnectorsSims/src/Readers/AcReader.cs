/*
 * Turns Assetto Corsa shared-memory buffers and an optional RVAC block into snapshots of the
 * session and its cars. Region stores the physics, static and graphics buffers as they arrive.
 * Until a valid RVAC block has been seen, each graphics update builds a one-car snapshot from
 * those buffers through Build. After that, only RVAC blocks yield snapshots, through Wire, which
 * reads every car slot. Both paths share Session, whose fields carry restart detection and the
 * session clock from one call to the next.
 */
using System.Globalization;
using WeldeRex.Connectors.Sims.Capture;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Layouts;
using WeldeRex.Connectors.Sims.Model;

namespace WeldeRex.Connectors.Sims.Readers;

/// <summary>Assetto Corsa connector: the game's shared-memory regions plus the
/// allavel_ac app's RVAC block, which carries every car in the session.</summary>
public sealed class AcReader : SimReader
{
    /// <summary>
    /// Race start threshold in km/h; Session compares car speeds in m/s against it after
    /// multiplying them by 3.6.
    /// </summary>
    public const double StartSpeedKmh = 15;

    /// <summary>
    /// Latest raw buffers for each region, replaced on every Region call and null until that region
    /// first arrives.
    /// </summary>
    byte[] physics, graphics, statics;
    /// <summary>
    /// Session time and wall-clock time at which the current session id began, so Time counts from
    /// zero within each session.
    /// </summary>
    double timeBase;
    DateTime startUtc;
    double duration;
    /// <summary>
    /// Set once the race has actually started, and cleared only when the session id changes.
    /// </summary>
    bool racedProper;
    readonly SessionCounter sessions = new();
    string sessionId = "";
    /// <summary>
    /// Values from the previous Session call, used to detect restarts; NaN, MinValue and -1 mean no
    /// earlier call.
    /// </summary>
    double lastTimeLeft = double.NaN;
    int lastType = int.MinValue;
    /// <summary>
    /// Stays -1 until the first valid RVAC block, and from then on it stops graphics updates from
    /// building snapshots.
    /// </summary>
    int lastSeq = -1;
    int lastCompleted = -1;
    readonly Dictionary<string, byte[]> trackFiles = new(StringComparer.OrdinalIgnoreCase);
    public override SimId Sim => SimId.AssettoCorsa;
    public Dictionary<string, byte[]> TrackFiles => trackFiles;

    /// <summary>
    /// Keyed case-insensitively, so a name that differs only in case replaces the earlier bytes.
    /// </summary>
    public override void File(string name, byte[] bytes) => TrackFiles[name] = bytes;

    public override SimSnapshot Region(string key, byte[] data, DateTime utc)
    {
        switch (key)
        {
            case "physics":   physics = data; return null;
            case "static":   statics = data; return null;
            // once the RVAC block has arrived, it alone drives the snapshots
            case "graphics": graphics = data; return lastSeq >= 0 ? null : Build(utc);
            case "allavel_ac":
                // A block shorter than the header, or one without the RVAC magic, falls through to
                // the null return.
                if (data.Length >= AllavelAcLayout.Header && Fields.Ansi(data, AllavelAcLayout.Magic, 4) == "RVAC") return this.Wire(data, utc);
                break;
        }
        return null;
    }

    SimSnapshot Wire(byte[] b, DateTime utc)
    {
        // With no graphics buffer the status defaults to 2, which passes the off/replay check
        // below.
        var status = graphics is null ? 2 : Fields.Int(graphics, KunosLayout.GraphicsStatus);
        if (status is 0 or 1) return null; // AC off or in a replay
        var seq = Fields.Int(b, AllavelAcLayout.Frames);
        var sessionTime = Fields.Float(b, AllavelAcLayout.Clock);
        var count = Math.Clamp(Fields.Int(b, AllavelAcLayout.Cars), 0, AllavelAcLayout.MaxCars);
        var cars = new List<SimCarState>(count);
        for (var i = 0; i < count; i++)
        {
            // Car records follow the header at a fixed stride; a record that would run past the
            // buffer's end is skipped like a disconnected slot.
            var o = AllavelAcLayout.Header + i * AllavelAcLayout.Stride;
            if (o + AllavelAcLayout.Stride > b.Length || Fields.Int(b, o + AllavelAcLayout.Connected) == 0) continue; // a vacant slot
            cars.Add(Car(b, o));
        }
        PositionByCompletion(cars);
        // A frame counter lower than the last one counts as a restart of the feed.
        var fresh = lastSeq >= 0 && seq < lastSeq;
        lastSeq = seq;
        // The player is whichever car has slot 0, or -1 when no such car is connected.
        var player = cars.FirstOrDefault(c => c.Slot == 0)?.Slot ?? -1;
        var session = Session(utc, sessionTime, fresh, cars);
        // The block's track length wins when it is positive; otherwise the value Session read from
        // the static region is kept. Online is true whenever the server name is non-empty.
        return new() { Utc = utc, Session = session with
        {
            Track = Fields.Ansi(b, AllavelAcLayout.Track, AllavelAcLayout.TextLen), Layout = Fields.Ansi(b, AllavelAcLayout.TrackConfig, AllavelAcLayout.TextLen),
            TrackKey = Key(Fields.Ansi(b, AllavelAcLayout.Track, AllavelAcLayout.TextLen), Fields.Ansi(b, AllavelAcLayout.TrackConfig, AllavelAcLayout.TextLen)),
            TrackLengthM = Fields.Float(b, AllavelAcLayout.TrackLength) is { } tl and > 0 ? tl : session.TrackLengthM,
            Server = Fields.Ansi(b, AllavelAcLayout.Server, AllavelAcLayout.TextLen), Online = Fields.Ansi(b, AllavelAcLayout.Server, AllavelAcLayout.TextLen).Length > 0,
            PlayerSlot = player,
            FocusedSlot = Fields.Int(b, AllavelAcLayout.Focused)
        }, Cars = cars, Player = physics is not null ? AccShared.Player(physics, statics) : null };
    }

    static SimCarState Car(byte[] b, int o)
    {
        // Lap and split times come as integer milliseconds, so 92345 becomes 92.345 s; zero or
        // negative lap times become 0.
        var best = Fields.Int(b, o + AllavelAcLayout.BestLap);
        var last = Fields.Int(b, o + AllavelAcLayout.LastLap);
        // At most three splits are read, 4 bytes apart; LastSectors is filled only when all three
        // are positive.
        var sectorCount = Math.Clamp(Fields.Int(b, o + AllavelAcLayout.SplitCount), 0, 3);
        var sectors = Enumerable.Range(0, sectorCount).Select(k => Fields.Int(b, o + AllavelAcLayout.Splits + k * 4) / 1000.0).ToList();
        // A negative flag means validity is unknown, so LapInvalid becomes null.
        var invalid = Fields.Int(b, o + AllavelAcLayout.LapInvalid);
        var slot = Fields.Int(b, o);
        return new()
        {
            Slot = slot, Driver = Fields.Ansi(b, o + AllavelAcLayout.DriverName, AllavelAcLayout.TextLen), Car = Fields.Ansi(b, o + AllavelAcLayout.CarModel, AllavelAcLayout.TextLen),
            Tyre = Fields.Ansi(b, o + AllavelAcLayout.Tyre, AllavelAcLayout.TyreLen), Pct = Fields.Float(b, o + AllavelAcLayout.Spline), Laps = Fields.Int(b, o + AllavelAcLayout.LapCount),
            LastLap = last > 0 ? last / 1000.0 : 0, BestLap = best > 0 ? best / 1000.0 : 0,
            LastSectors = sectors.Count == 3 && sectors.All(x => x > 0) ? sectors : [],
            LapInvalid = invalid < 0 ? null : invalid != 0,
            InPitLane = Fields.Int(b, o + AllavelAcLayout.InPitlane) != 0, InGarage = Fields.Int(b, o + AllavelAcLayout.InPit) != 0,
            Position = Fields.Int(b, o + AllavelAcLayout.LeaderboardPos),
            IsPlayer = slot == 0,
            WorldX = Fields.Float(b, o + AllavelAcLayout.WorldX), WorldZ = Fields.Float(b, o + AllavelAcLayout.WorldZ),
            // km/h on the wire, m/s here
            Speed = Fields.Float(b, o + AllavelAcLayout.Speed) / 3.6
        };
    }

    static void PositionByCompletion(List<SimCarState> cars)
    {
        if (cars.Count == 0) return;
        var positions = cars.Select(c => c.Position).ToList();
        // Positions are treated as zero-based when some car reports 0 and none reaches the car
        // count; then 0,1,2 become 1,2,3. Negative positions become 0.
        var shift = cars.Any(c => c.Position == 0) && cars.All(c => c.Position < cars.Count);
        for (var i = 0; i < cars.Count; i++) cars[i] = cars[i] with { Position = positions[i] < 0 ? 0 : shift ? positions[i] + 1 : positions[i] };
    }

    SimSession Session(DateTime utc, double sessionTime, bool fresh, IReadOnlyList<SimCarState> cars)
    {
        var g = graphics;
        var type = g is null ? 0 : Fields.Int(g, KunosLayout.GraphicsSession);
        var timeLeft = g is null ? -1.0 : Fields.Float(g, KunosLayout.GraphicsSessionTimeLeft) / 1000d;
        var completed = g is null ? -1 : Fields.Int(g, KunosLayout.GraphicsCompletedLaps);
        // a restart: the feed counter fell back, the clock jumped back up, or the lap count fell
        var restarted = fresh
            || double.IsFinite(lastTimeLeft) && timeLeft > 0 && timeLeft > lastTimeLeft + 30
            || lastCompleted > 0 && completed >= 0 && completed < lastCompleted;
        // A change of session type also starts a new id, except on the first call, when lastType
        // is still MinValue.
        var sessId = sessions.Id(type.ToString(CultureInfo.InvariantCulture), restarted || type != lastType && lastType != int.MinValue);
        lastType = type; lastTimeLeft = timeLeft; lastCompleted = completed;
        // A new id rebases the session clock, records the starting time left as the duration, and
        // clears the race-start flag.
        if (sessId != sessionId) { sessionId = sessId; timeBase = sessionTime; startUtc = utc; duration = timeLeft > 0 ? timeLeft : 0; racedProper = false; }
        // Build passes a session time of 0, so its snapshots measure time by the wall clock since
        // the session started.
        var time = sessionTime > 0 ? sessionTime - timeBase : (utc - startUtc).TotalSeconds;
        var (typeName, name) = type switch { 1 => ("Qualify", "Qualifying"), 2 => ("Race", "Race"), 3 => ("Practice", "Hotlap"), 4 => ("Practice", "Time Attack"), _ => ("Practice", "Practice") };
        var flag = g is null ? 0 : Fields.Int(g, KunosLayout.AcFlag);
        var totalLaps = g is null ? 0 : Fields.Int(g, KunosLayout.GraphicsNumberOfLaps);
        // The race leaves the Formation phase once any car off the pit lane passes 15 km/h, and stays
        // out of it until the session id changes.
        if (typeName == "Race" && !racedProper && cars.Any(by => by.Speed * 3.6 > StartSpeedKmh && !by.InPitLane)) racedProper = true;
        var phase = flag == 5 ? SimPhase.Checkered
            : typeName == "Race" && !racedProper ? SimPhase.Formation : SimPhase.Green;
        // Non-race sessions are always timed; a race is timed only when the static region's
        // timed-race flag is set.
        var timed = typeName != "Race" || statics is not null && Fields.Int(statics, KunosLayout.IsTimedRace) != 0;
        return new()
        {
            Sim = SimId.AssettoCorsa, SessionId = sessId, Type = typeName, Name = name,
            Time = time, TimeRemain = timed && timeLeft > 0 && timeLeft < 604_800 ? timeLeft : null, Duration = timed && duration > 0 ? Math.Round(duration) : null,
            Laps = typeName == "Race" && totalLaps > 0 && !timed ? totalLaps : null, Phase = phase,
            Paused = g is not null && Fields.Int(g, KunosLayout.GraphicsStatus) == 3, // STATUS_PAUSE
            TrackLengthM = statics is not null ? Fields.Float(statics, KunosLayout.TrackSplineLength) : 0f
        };
    }

    SimSnapshot Build(DateTime utc)
    {
        var g = graphics;
        var status = Fields.Int(g, KunosLayout.GraphicsStatus);
        if (status is 0 or 1) return null; // AC off or in a replay

        // The fallback reports the local car alone, as slot 0, using the lap count and pit-lane
        // flag from the graphics region.
        var car = AccShared.Self(g, statics, 0, Fields.Int(g, KunosLayout.GraphicsCompletedLaps), Fields.Int(g, KunosLayout.AcIsInPitLane) != 0) with
        {
            WorldX = Fields.Float(g, KunosLayout.AcCarCoordinates), WorldZ = Fields.Float(g, KunosLayout.AcCarCoordinates + 8),
            Speed = physics is null ? null : Fields.Float(physics, KunosLayout.PhysSpeedKmh) / 3.6
        };

        // A session time of 0 makes Session measure time by the wall clock.
        var session = Session(utc, 0, false, [car]);
        var track = statics is not null ? Fields.Wide(statics, KunosLayout.Track, KunosLayout.NameChars) : "";
        var layout = statics is not null ? Fields.Wide(statics, KunosLayout.TrackConfiguration, KunosLayout.NameChars) : "";

        return new()
        {
            Utc = utc, Session = session with
            {
                Track = track, Layout = layout, TrackKey = Key(track, layout), PlayerSlot = 0
            },
            Cars = [car], Player = physics is not null ? AccShared.Player(physics, statics) : null
        };
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WeldeRex.Connectors.Sims.Capture;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Layouts;
using WeldeRex.Connectors.Sims.Model;

namespace WeldeRex.Connectors.Sims.Readers;

/// <summary>
/// Reader for <see cref="SimId.Acc"/>. Decodes the live broadcast feed (realtime,
/// car-update, entry lists per car, track data) and, when the game also exposes shared
/// memory, the physics / graphics / static blocks.
/// </summary>
public sealed class AccReader : SimReader
{
    public override SimId Sim => SimId.Acc;

    // Broadcast-owned state, persisted across packets.
    private readonly Dictionary<int, AccEntryCar> entries = new();
    private readonly Dictionary<int, AccCarUpdate> carUpdates = new();
    private readonly SessionCounter counter = new();
    private HashSet<int> allowed;            // null until an entry-list arrives
    private AccRealtime realtime;
    private AccTrackData trackData;
    private double lastSessionTime = -1;

    // Shared-memory blocks, persisted so a region change can recombine a snapshot.
    private byte[] physics, graphics, staticData;
    private bool liveData;
    private string lastSessionKey = "";
    private DateTime sessionStart;

    /// <summary>
    /// Takes one shared-memory block by name and keeps it for later snapshots. Only a graphics
    /// update can emit a snapshot, and only while no broadcast packet has set liveData.
    /// </summary>
    public override SimSnapshot Region(string key, byte[] data, DateTime utc)
    {
        switch (key)
        {
            case "physics":
                physics = data;
                return null;            // physics alone carries no session
            case "static":
                staticData = data;
                return null;
            case "graphics":
                graphics = data;
                // Until the live broadcast feed has spoken, the graphics block is the clock.
                return liveData ? null : Solo(utc);
            default:
                return null;
        }
    }

    /// <summary>
    /// Decodes one broadcast packet. Only a realtime packet emits a snapshot; every other kind only
    /// updates stored state that the next realtime emit folds in.
    /// </summary>
    public override SimSnapshot Packet(string key, byte[] data, DateTime utc)
    {
        switch (AccBroadcast.Parse(data))
        {
            case AccRealtime rt:
                liveData = true;
                realtime = rt;
                return Live(utc);
            case AccCarUpdate car:
                liveData = true;                    // broadcast speaking: graphics is no longer the clock
                carUpdates[car.CarIndex] = car;
                return null;                         // folded into the next periodic emit
            case AccEntryCar entry:
                entries[entry.CarIndex] = entry;
                return null;
            // A car index missing from the list loses both its entry and its last update, so it
            // drops out of the grid at the next emit. Until the first list arrives, allowed stays
            // null and no car is pruned.
            case AccBroadcast.EntryListMessage list:
                // An explicit entry-list is the grid; anything else has retired.
                allowed = new HashSet<int>();
                foreach (int c in list.Cars) allowed.Add(c);
                foreach (int stale in entries.Keys.Where(k => !allowed.Contains(k)).ToList())
                {
                    entries.Remove(stale);
                    carUpdates.Remove(stale);
                }

                return null;
            case AccTrackData track:
                trackData = track;     // emitted with the next snapshot
                return null;
            default:
                return null;
        }
    }

    private SimSnapshot Live(DateTime utc)
    {
        AccRealtime rt = realtime;
        // Session type 14 emits nothing at all. Any other unmapped type still emits, as a generic
        // practice "Session".
        if (rt.SessionType == 14)
        {
            return null;
        }

        SimSession session = Session(rt);
        List<SimCarState> cars = new();
        // Cars go out in ascending index order so the grid order holds steady between emits. A car
        // with an entry but no update yet is still listed, with the defaults Car uses for a null
        // update.
        foreach (var (index, entry) in entries.OrderBy(e => e.Key))
        {
            carUpdates.TryGetValue(index, out AccCarUpdate update);
            cars.Add(Car(entry, update, session.PlayerSlot));
        }

        return new SimSnapshot
        {
            Utc = utc,
            Session = session,
            Cars = cars,
            Player = Player()
        };
    }

    private SimSession Session(AccRealtime rt)
    {
        // SessionTime going backwards means a new session, even of the same kind.
        bool reset = lastSessionTime >= 0 && rt.SessionTime < lastSessionTime - 10 && !rt.Replay;
        lastSessionTime = rt.SessionTime;

        (string type, string name) = rt.SessionType switch
        {
            0 => ("Practice", "Practice"),
            4 => ("Qualify", "Qualifying"),
            9 => ("Qualify", "Superpole"),
            10 => ("Race", "Race"),
            11 => ("Practice", "Hotlap"),
            12 => ("Practice", "Hotstint"),
            13 => ("Qualify", "Hotlap Superpole"),
            _ => ("Practice", "Session")
        };

        // The shared-memory graphics block carries the authoritative remaining time;
        // the broadcast end time is the fallback.
        byte[] g = graphics;
        // Offset 152 holds milliseconds and needs 156 bytes to read, so 90000 becomes 90 s. The
        // broadcast fallback applies only while the end time is still ahead of the clock.
        double? remain = g != null && g.Length >= 156
            ? Fields.Float(g, KunosLayout.GraphicsSessionTimeLeft) / 1000.0
            : rt.SessionEndTime > rt.SessionTime
                ? rt.SessionEndTime - rt.SessionTime
                : default(double?);

        // Anything negative or beyond 604800 s (7 days) is treated as unknown rather than shown.
        if (remain is < 0 or > 604800)
        {
            remain = default;
        }

        byte[] s = staticData;
        string trackName = s != null ? Fields.Wide(s, KunosLayout.Track, KunosLayout.NameChars) : "";
        string circuit = trackData?.Name;
        // The track name from the broadcast feed wins for display, but the key below prefers the
        // shared-memory name, so the key stays the same whether or not track data has arrived.
        string track = circuit is { Length: > 0 } ? circuit : trackName;

        byte[] gA = graphics;
        // The player slot is read only from the graphics block, and only once the broadcast feed
        // is live. An index that is not in the entry table ends up as -1 below.
        int focused = gA != null && liveData
            ? Fields.Int(gA, KunosLayout.AccPlayerCarId)
            : -1;   // broadcast focus follows the camera, not the player

        return new SimSession
        {
            Sim = SimId.Acc,
            SessionId = counter.Id(string.Create(CultureInfo.InvariantCulture, $"{rt.EventIndex}-{rt.SessionIndex}-{rt.SessionType}"), reset),
            Type = type,
            Name = name,
            Time = rt.SessionTime,
            TimeRemain = remain,
            Duration = remain is double left ? Math.Round(rt.SessionTime + left) : default(double?),
            Phase = Phase(rt.Phase),
            Track = track,
            TrackKey = Key((trackName.Length > 0 ? trackName : track)),
            TrackLengthM = trackData?.Metres is int metres and > 0 ? metres : 0,
            PlayerSlot = entries.ContainsKey(focused) ? focused : -1,
            FocusedSlot = rt.FocusedCar,
            Replay = rt.Replay,
            Online = s != null && Fields.Int(s, KunosLayout.AccIsOnline) != 0,
            AirTemp = rt.AmbientTemp,
            TrackTemp = rt.TrackTemp
        };
    }

    private SimPhase Phase(int phase)
    {
        byte[] g = graphics;
        // A nonzero flag at offset 1528 overrides the broadcast phase with red. The block must be
        // at least 1588 bytes long for the read to happen.
        if (g != null && g.Length >= KunosLayout.AccGraphicsSize && Fields.Int(g, KunosLayout.AccGlobalRed) != 0)
        {
            return SimPhase.Red;
        }

        return phase switch
        {
            1 or 2 or 3 => SimPhase.Formation,     // starting, pre-formation, formation lap
            5 => SimPhase.Green,                   // "session" is actively running
            6 => SimPhase.Checkered,               // session over
            7 or 8 => SimPhase.Ended,              // post session, result screen
            _ => SimPhase.WaitStart
        };
    }

    private static SimCarState Car(AccEntryCar entry, AccCarUpdate u, int playerSlot)
    {
        // The live update's driver index wins over the entry's current driver. If the index is out
        // of range, the first listed driver is used, and an empty string if the list is empty.
        int driverIndex = u?.DriverIndex ?? entry.CurrentDriver;
        string driver = driverIndex >= 0 && driverIndex < entry.Drivers.Count
            ? entry.Drivers[driverIndex].Full
            : entry.Drivers.FirstOrDefault()?.Full ?? "";
        AccLap last = u?.Last;
        IReadOnlyList<double?> splits = last?.Splits ?? Array.Empty<double?>();

        // Pit lane, pit entry and pit exit.
        bool inPit = u?.Location is >= 2 and <= 4;

        return new SimCarState
        {
            Slot = entry.CarIndex,
            Number = entry.RaceNumber.ToString(CultureInfo.InvariantCulture),
            Driver = driver,
            Team = entry.Team,
            Car = AccCars.Name(entry.Model),
            Class = AccCars.Class(entry.Model),
            Drivers = entry.Drivers.Select(d => d.Full).Where(n => n.Length > 0).ToList(),
            Pct = u is null || u.Location == 0 ? -1 : u.Spline,
            Laps = u?.Laps ?? -1,   // completed laps, not last-lap lap count
            LastLap = last?.Time ?? 0,
            LastSectors = splits.Count >= 3 && splits.Take(3).All(s => s is > 0) ? splits.Take(3).Select(s => s!.Value).ToList() : Array.Empty<double>(),
            BestLap = u?.Best.Time ?? 0,
            LapInvalid = u?.Current.Invalid,
            InPitLane = inPit,
            Position = u?.Position ?? 0,
            ClassPosition = 0,
            IsPlayer = entry.CarIndex == playerSlot,
            WorldX = u?.WorldX,
            WorldZ = u?.WorldY,
            Speed = u is null ? default(double?) : u.Kmh / 3.6   // km/h on the wire, m/s in the snapshot
        };
    }

    /// <summary>
    /// Shared-memory snapshot. Not the primary ACC feed — the worker drives it from
    /// the broadcast packets — but the graphics-block clock is the best signal there
    /// is when no live packet has arrived yet.
    /// </summary>
    private SimSnapshot Solo(DateTime utc)
    {
        byte[] g = graphics;
        int status = Fields.Int(g, KunosLayout.GraphicsStatus);
        // Status 2 is live and 3 is paused. Any other status emits nothing.
        if (status != 2 && status != 3)   // live or paused
        {
            return null;
        }

        int type = Fields.Int(g, KunosLayout.GraphicsSession);
        int serverEvent = g.Length >= KunosLayout.AccGraphicsSize ? Fields.Int(g, KunosLayout.AccSessionIndex) : 0;
        double remain = Fields.Float(g, KunosLayout.GraphicsSessionTimeLeft) / 1000.0;
        string track = staticData != null ? Fields.Wide(staticData, KunosLayout.Track, KunosLayout.NameChars) : "";
        // Laps come from offset 132 and the pit flag from offset 1236, and the slot is always 0
        // because this path shows only the local car.
        SimCarState self = AccShared.Self(g, staticData, 0, Fields.Int(g, KunosLayout.GraphicsCompletedLaps), Fields.Int(g, KunosLayout.AccIsInPitLane) != 0);

        var (ntype, name) = type switch
        {
            1 => ("Qualify", "Qualifying"),
            2 => ("Race", "Race"),
            _ => ("Practice", "Practice")
        };

        // Reset the session clock on a new session or a server-side event rollover.
        string target = string.Create(CultureInfo.InvariantCulture, $"solo-{serverEvent}-{type}");
        string sid = counter.Id(target, false);
        // The counter ID changes on a new type or server event, and that restarts the wall-clock
        // session time below. For example, an ID change at 12:00:00 makes 12:01:30 read as 90 s.
        if (sid != lastSessionKey)
        {
            lastSessionKey = sid;
            sessionStart = utc;
        }

        return new SimSnapshot
        {
            Utc = utc,
            Session = new SimSession
            {
                Sim = SimId.Acc,
                SessionId = sid,
                Type = ntype,
                Name = name,
                Time = (utc - sessionStart).TotalSeconds,
                TimeRemain = remain is > 0 and < 604800 ? remain : default(double?),
                Phase = status == 3 ? SimPhase.WaitStart : SimPhase.Green,
                Paused = status == 3,

                Track = track,
                TrackKey = Key(track),
                PlayerSlot = 0
            },
            Cars = new[] { self },
            Player = Player()
        };
    }

    /// <summary>The local player's live inputs, straight off the physics block.</summary>
    private SimPlayer Player()
    {
        byte[] p = physics;
        if (p == null)
        {
            return null;
        }

        return AccShared.Player(p, staticData);
    }
}

/// <summary>Field access and a minimal local-player snapshot off the ACC shared memory.</summary>
internal static class AccShared
{
    /// <summary>The local player's live inputs, straight off the physics block.</summary>
    public static SimPlayer Player(byte[] d, byte[] s) => new()
    {
        Throttle = Fields.Float(d, KunosLayout.PhysGas),
        Brake = Fields.Float(d, KunosLayout.PhysBrake),
        Clutch = Fields.Float(d, KunosLayout.PhysClutch),
        // Steering is negated for the snapshot's sign convention.
        Steer = -Fields.Float(d, KunosLayout.PhysSteer),
        SteerMax = 1f,
        Gear = Fields.Int(d, KunosLayout.PhysGear) - 1,
        Rpm = Fields.Int(d, KunosLayout.PhysRpm),
        MaxRpm = s == null ? 0 : Fields.Int(s, KunosLayout.MaxRpm),
        Speed = Fields.Float(d, KunosLayout.PhysSpeedKmh) / 3.6f,
        Fuel = Fields.Float(d, KunosLayout.PhysFuel),
        FuelCapacity = s == null ? 0 : Fields.Float(s, KunosLayout.MaxFuel),
        PitLimiter = Fields.Int(d, KunosLayout.PhysPitLimiter) != 0
    };

    /// <summary>
    /// A minimal local-player snapshot off the shared memory, used when no
    /// broadcast feed is speaking.
    /// </summary>
    public static SimCarState Self(byte[] g, byte[] s, int slot, int laps, bool inPit)
    {
        string first = s == null ? "" : Fields.Wide(s, KunosLayout.PlayerName, KunosLayout.NameChars);
        string last = s == null ? "" : Fields.Wide(s, KunosLayout.PlayerSurname, KunosLayout.NameChars);
        int lastMs = Fields.Int(g, KunosLayout.GraphicsILastTime);
        int bestMs = Fields.Int(g, KunosLayout.GraphicsIBestTime);

        return new SimCarState
        {
            Slot = slot,
            Driver = (first + " " + last).Trim(),
            Car = s == null ? "" : Fields.Wide(s, KunosLayout.CarModel, KunosLayout.NameChars),
            Pct = Fields.Float(g, KunosLayout.GraphicsNormalizedPosition),
            Laps = laps,
            LastLap = lastMs is > 0 and < int.MaxValue ? lastMs / 1000.0 : 0,
            BestLap = bestMs is > 0 and < int.MaxValue ? bestMs / 1000.0 : 0,
            InPitLane = inPit,
            Position = Fields.Int(g, KunosLayout.GraphicsPosition),
            IsPlayer = true,
            Tyre = Fields.Wide(g, KunosLayout.GraphicsTyreCompound, 33)
        };
    }
}

using WeldeRex.Connectors.IRacing.Overlay;
using WeldeRex.Connectors.IRacing.Session;
using WeldeRex.Connectors.Sims.Decoding;
using WeldeRex.Connectors.Sims.Model;

namespace WeldeRex.Connectors.Sims.Overlay;

/// <summary>
/// Maps <see cref="SimSnapshot"/> (the protocol-agnostic live state) into the overlay's
/// wire model (<see cref="SimFrame"/>/<see cref="SimRoster"/>) so the iRacing-style HUDs
/// render other sims unchanged. A field the protocol doesn't carry is left 0/empty.
/// </summary>
public sealed class SimOverlayAdapter
{
    /// <summary>
    /// Kept across calls because fuel use is derived from successive observations.
    /// </summary>
    readonly FuelTracker _fuel = new();

    /// <summary>
    /// Null until the first Push; the first call always issues version 1.
    /// </summary>
    SimRoster? _sent;
    int _rosterVersion;

    /// <summary>The roster last emitted by <see cref="Push"/>.</summary>
    public SimRoster? Roster => _sent;

    /// <summary>Build the frame and roster for one snapshot. The roster is copied and gets a
    /// bumped <see cref="SimRoster.Version"/> only on a <see cref="SimRoster.SameAs"/> miss.
    /// <paramref name="tod"/> is the time-of-day seconds stamped by the caller.</summary>
    public (SimFrame Frame, SimRoster Roster) Push(SimSnapshot snapshot, double tod)
    {
        var s = snapshot.Session;
        var roster = BuildRoster(snapshot);
        // The copy via "with" keeps the emitted roster apart from the freshly built one; the
        // version only grows when SameAs reports a change, so an unchanged field keeps its number
        // and consumers can skip re-reading it.
        if (_sent is null || !_sent.SameAs(roster)) _sent = roster with { Version = ++_rosterVersion };

        // Null when the player slot has no matching car; every car-derived field below then falls
        // back to 0, false or null.
        var car = snapshot.Cars.FirstOrDefault(c => c.Slot == s.PlayerSlot);
        var p = snapshot.Player;
        // Laps counts completed laps, clamped at 0; adding 1 makes it the lap in progress, so 3
        // completed laps reports Lap 4. With no player car, Lap is 0.
        var lap = car is null ? 0 : Math.Max(0, car.Laps) + 1; // iRacing Lap is a 1-origin proxy
        var lapPct = car?.Pct ?? -1;
        // Fuel is only sampled while the player car has a known lap fraction and the session is
        // not paused, so stalls and gaps don't count as fuel use.
        var fuel = _fuel.Observe(car is not null && car.Pct >= 0 && !s.Paused, lap, lapPct,
            p?.Fuel ?? 0, car?.InPitLane ?? false, s.Time);

        // Pace positions for cars the sim doesn't score (race sessions only).
        var order = s.IsRace ? PaceOrder(snapshot.Cars) : null;

        var frame = new SimFrame
        {
            Tod = tod,
            Fuel = fuel,
            SessionTime = s.Time,
            // iRacing SessionState codes the HUDs key off: 3 pre-start (formation) ·
            // 4 racing (green/FCY/red) · 5 checkered · 6 ended; anything else 1.
            SessionState = s.Phase switch
            {
                SimPhase.Green or SimPhase.FullCourseYellow or SimPhase.Red => 4,
                SimPhase.Checkered => 5,
                SimPhase.Ended => 6,
                SimPhase.Formation => 3,
                _ => 1
            },
            PlayerIdx = s.PlayerSlot,
            CamIdx = s.FocusedSlot,
            OnTrack = car is { Pct: >= 0, InGarage: false },
            SimReplay = s.Replay,

            Throttle = p?.Throttle ?? 0,
            Brake = p?.Brake ?? 0,
            Clutch = p?.Clutch ?? 0,
            Steer = p?.Steer ?? 0,
            SteerMax = p?.SteerMax ?? 0,
            Gear = p?.Gear ?? 0,
            Rpm = p?.Rpm ?? 0,
            Speed = p is not null ? p.Speed : (float)(car?.Speed ?? 0),
            ShiftRpm = p?.MaxRpm ?? 0,     // no shift-light notion off these ports: overlay
            ShiftBlinkRpm = p?.MaxRpm ?? 0, // blink never fires

            FuelLevel = p?.Fuel ?? 0,
            FuelPct = p is { FuelCapacity: > 0 } ? p.Fuel / p.FuelCapacity : 0,

            TimeRemain = s.TimeRemain,
            LapsRemain = s.Laps is { } lapsTotal
                ? Math.Max(0, lapsTotal - (snapshot.Cars.Select(c => c.Laps).DefaultIfEmpty(0).Max()))
                : null,
            Lap = lap,
            LapPct = (float)Math.Max(0, lapPct),

            CurrentLapTime = p?.CurrentLapTime ?? 0,
            OnPitRoad = car?.InPitLane ?? false,
            DeltaBest = p?.DeltaBest,
            LastLapTime = car is { LastLap: > 0 } ? (float)car.LastLap : null,
            BestLapTime = car is { BestLap: > 0 } ? (float)car.BestLap : null,
            Position = car?.Position ?? 0,
            ClassPosition = car?.ClassPosition ?? 0,
            PitLimiter = p?.PitLimiter ?? false,
            PitsOpen = true, // no pitlane-closure signal

            AirTemp = s.AirTemp is { } at ? (float)at : null,
            TrackTemp = s.TrackTemp is { } tt ? (float)tt : null,

            // Cars with an unknown lap fraction (-1) are left out rather than placed at 0%.
            Cars = [.. snapshot.Cars.Where(c => c.Pct >= 0).Select(c => new SimCar(
                (short)c.Slot, (float)c.Pct, 0, (short)Math.Max(0, c.Laps),
                (byte)Math.Clamp(c.Position > 0 ? c.Position : order?.GetValueOrDefault(c.Slot) ?? 0, 0, 255),
                (byte)Math.Clamp(c.ClassPosition, 0, 255), c.InPitLane,
                (sbyte)(c.InPitLane ? 2 : 3)))]
        };
        // Returns the stored copy, not the roster built this call, so callers see the versioned
        // instance.
        return (frame, _sent);
    }

    // By Laps desc then Pct desc, rank 1..n. Ties break by array order.
    static Dictionary<int, int> PaceOrder(IReadOnlyList<SimCarState> cars) =>
        cars.OrderByDescending(c => c.Laps).ThenByDescending(c => c.Pct)
            .Select((c, i) => (c.Slot, Rank: i + 1)).ToDictionary(x => x.Slot, x => x.Rank);

    /// <summary>
    /// Cars are ordered by Slot so that equal fields yield equal rosters regardless of snapshot
    /// order.
    /// </summary>
    static SimRoster BuildRoster(SimSnapshot snap)
    {
        var s = snap.Session;
        // Empty class names are ignored; with none left NumClasses still reports 1.
        var classes = snap.Cars.Select(c => c.Class).Where(c => c.Length > 0).Distinct().ToList();
        var roster = new SimRoster
        {
            PlayerIdx = s.PlayerSlot,
            Track = s.Layout.Length > 0 ? $"{s.Track} {s.Layout}" : s.Track,
            TrackLengthKm = s.TrackLengthM / 1000.0,
            // Prefer the session's display name, else the sim's type token.
            SessionType = s.Name.Length > 0 ? s.Name : s.Type,
            IsRace = s.IsRace,
            NumClasses = Math.Max(1, classes.Count),
            SectorStarts = s.SectorStarts,
            Cars = [.. snap.Cars.OrderBy(c => c.Slot).Select(c => new SimRosterCar
            {
                Idx = c.Slot,
                Number = SimDecoder.N(c),
                Name = SimNames.Full(c.Driver),
                Short = SimNames.Long(c.Driver),
                ClassId = c.Class,
                ClassName = c.Class,
                Car = c.Car,
                EstLapTime = c.BestLap
            })]
        };
        return roster;
    }
}

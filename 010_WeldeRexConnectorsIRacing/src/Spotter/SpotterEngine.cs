using System.Globalization;
using WeldeRex.Connectors.IRacing.Maps;
using WeldeRex.Connectors.IRacing.Overlay;

namespace WeldeRex.Connectors.IRacing.Spotter;

/// <summary>
/// Turns each <see cref="SimFrame"/> into the spotter's spoken calls: the
/// radar, flags, session, standings, lap times, fuel, traffic, stopped
/// cars, the pit box and the weather. Every rule compares this frame with
/// the one before it, so a call fires once when its condition is crossed,
/// and a cooldown per call id (and subject) keeps repeats apart.
///
/// Every mutable cell is an instance field, so two engines never share
/// state.
/// </summary>
public sealed class SpotterEngine
{
    /// <summary>
    /// A frame more than this many seconds after the last one does not
    /// continue it, and the engine resets.
    /// </summary>
    public const double JumpS = 3.0;

    /// <summary>
    /// How many seconds a held call stays worth saying.
    /// </summary>
    public const double HoldS = 3.0;

    private SimFrame? _prev;
    private readonly Dictionary<string, double> _recentlyClear = new(StringComparer.Ordinal);
    private readonly List<SpotterCall> _held = new();
    private SimStoppedCars _stoppedCars = new();
    private IReadOnlyDictionary<int, SimStopKind> _stopKind = new Dictionary<int, SimStopKind>();
    private (int Idx, double GapS)? _closingGap;
    private bool _refuelInvited;
    private int _fuelBoxLap = -1;
    private int _sectorMark;

    public void Reset()
    {
        _prev = null;
        _recentlyClear.Clear();
        _held.Clear();
        _stoppedCars = new SimStoppedCars();
        _stopKind = new Dictionary<int, SimStopKind>();
        _closingGap = null;
        _refuelInvited = false;
        _fuelBoxLap = -1;
        _sectorMark = 0;
    }

    /// <summary>
    /// One frame in, the calls that fall out. Empty when nothing crossed,
    /// which is most frames. Returned in priority order so the head of
    /// the queue is spoken first.
    /// </summary>
    public IReadOnlyList<SpotterCall> Observe(SimFrame f, SimRoster? roster)
    {
        var calls = new CallCollector { engine = this, frame = f };
        SimFrame? prev = _prev;
        if (prev != null)
        {
            // Time running backwards, a jump longer than JumpS or a new
            // session number: this frame does not continue the last one.
            if (f.Tod < prev.Tod - 0.001 || f.Tod - prev.Tod > JumpS || f.SessionNum != prev.SessionNum)
            {
                Reset();
                prev = null;
            }
        }

        // An equal or slightly earlier time that did not trigger the reset above is a repeated
        // frame; it is dropped without replacing the previous frame, so no rule ever compares a
        // frame with itself.
        if (prev != null && f.Tod <= prev.Tod) return Array.Empty<SpotterCall>();
        _prev = f;

        // Stopped cars are tracked even on the first frame and in replays, so their state is
        // current when calls resume.
        _stopKind = _stoppedCars.Observe(f, roster);

        // Every rule needs a previous frame to detect a crossing, and nothing is said in a replay
        // or without a player car.
        if (prev == null || f.SimReplay || f.PlayerIdx < 0)
            return Array.Empty<SpotterCall>();

        // The list is created only once calls can be made; the collector's methods must not run
        // before this.
        calls.made = new List<SpotterCall>();
        // The order here sets the order among calls of equal priority, since the sort in
        // Prioritize keeps equal items in place.
        Radar(f, prev, calls.Say);
        FlagsChanged(f, prev, calls.Say);
        session(f, prev, roster, calls.Say);
        standings(f, prev, roster, calls.Say);
        lapTimes(f, prev, calls.Say);
        Fuel(f, prev, roster, calls.Say);
        RelativeCalls(f, prev, roster, calls.Say);
        StoppedAhead(f, roster, calls.SayWithFallback);
        PitBox(f, prev, roster, calls.Say);
        weather(f, prev, calls.Say);

        return Prioritize(f, calls.made);
    }

    /// <summary>
    /// Off the track or on pit road only the calls meant for the pits go
    /// through. While a car is alongside, low-priority calls are held and
    /// said once the sides are clear, if they are no older than
    /// <see cref="HoldS"/>. Highest priority first.
    /// </summary>
    private List<SpotterCall> Prioritize(SimFrame f, List<SpotterCall> made)
    {
        if (!f.OnTrack || f.OnPitRoad)
        {
            _held.Clear();
            // A call whose id is not defined counts as not meant for the pits and is dropped.
            made.RemoveAll(c => SpotterCalls.Get(c.Id)?.InPits != true);
        }

        // Values of 2 and above mean something is alongside, so even "Clear" is spoken only after
        // sides have been busy.
        bool busy = f.CarLeftRight >= 2;

        var result = new List<SpotterCall>();
        foreach (var c in made)
        {
            if (busy && c.Priority == SpotterPriority.Info) _held.Add(c);
            else result.Add(c);
        }

        if (!busy && _held.Count > 0)
        {
            // Held calls are spoken after this frame's calls of the same priority, and anything
            // older than HoldS is dropped.
            result.AddRange(_held.Where(c => f.Tod - c.Tod <= HoldS));
            _held.Clear();
        }

        // While sides stay busy, this prunes held calls that have gone stale.
        _held.RemoveAll(c => f.Tod - c.Tod > HoldS);
        return result.OrderByDescending(p => p.Priority).ToList();
    }

    /// <summary>
    /// Side-by-side calls from the radar indicator, said when it changes.
    /// </summary>
    private static void Radar(SimFrame f, SimFrame prev, Action<string, string, string?> say)
    {
        int cur = f.CarLeftRight;
        int old = prev.CarLeftRight;
        if (cur == old) return;

        switch (cur)
        {
            case 2:
                // Leaving a three-wide state for a single car on that side says nothing new, so no
                // call is made.
                if (old is not (4 or 5)) say("radar.car_left", "Car left", null);
                break;
            case 3:
                if (old is not (4 or 6)) say("radar.car_right", "Car right", null);
                break;
            case 4:
                say("radar.three_wide", "Three wide", null);
                break;
            case 5:
                // Every three-wide variant shares one id, and with it one cooldown.
                say("radar.three_wide", "Two left", null);
                break;
            case 6:
                say("radar.three_wide", "Two right", null);
                break;
            // Clear only after something was alongside.
            case 1 when old >= 2:
                // The side comes from what was alongside: 2 or 5 means left and 3 or 6 means
                // right. A value of 4 gives just "Clear".
                say("radar.clear", old switch { 2 or 5 => "Clear left", 3 or 6 => "Clear right", _ => "Clear" }, null);
                break;
        }
    }

    /// <summary>
    /// Flag bits in the order they are announced, each with its call id
    /// and words. Full course outranks the single yellow it accompanies.
    /// </summary>
    private static readonly (uint Bit, string Id, string Text)[] FlagTable =
    {
        (0x00000010, "flags.red",         "Red flag"),
        (0x00010000, "flags.black",       "Black flag"),
        (0x00100000, "flags.meatball",    "Meatball flag, repairs needed"),
        (0x0000C000, "flags.full_course", "Full course yellow"),
        (0x00000008, "flags.yellow",      "Yellow flag"),
        (0x00080000, "flags.furled",      "Warning, furled black flag"),
        (0x00000020, "flags.blue",        "Blue flag"),
        (0x00000002, "flags.white",       "White flag"),
        (0x00000001, "flags.chequered",   "Chequered flag"),
        (0x00000004, "flags.green",       "Green flag"),
    };

    /// <summary>
    /// These are kept in descending order; a single large drop in remaining time can cross several
    /// marks and say each of them.
    /// </summary>
    private static readonly (double At, string Text)[] TimeCalls =
    {
        (10 * 60.0, "Ten minutes"),
        ( 5 * 60.0, "Five minutes"),
        (     60.0, "One minute"),
    };

    private static void FlagsChanged(SimFrame f, SimFrame prev, Action<string, string, string?> say)
    {
        foreach (var (bit, id, text) in FlagTable)
            if ((f.SessionFlags & bit) is not 0 && (prev.SessionFlags & bit) is 0)
                say(id, text, null);
    }

    private static void session(SimFrame f, SimFrame prev, SimRoster? roster, Action<string, string, string?> say)
    {
        if (f.TimeRemain is { } rem && prev.TimeRemain is { } prevRem)
            foreach (var (at, text) in TimeCalls)
                if (prevRem > at && rem <= at)
                    say("session.minutes", text, text);

        if (f.LapsRemain == 1 && prev.LapsRemain is > 1)
            say("session.last_lap", "Last lap", null);

        if (f.Incidents > prev.Incidents)
            say("session.incidents", roster?.IncidentLimit is int lim
                ? $"Incidents {f.Incidents} of {lim}"
                : $"Incidents {f.Incidents}", null);

        // Unlike the other rules this one does not need a change between frames; it repeats every
        // frame and only the cooldown spaces it out.
        if (f.OnPitRoad && !f.PitLimiter && f.Speed > 5f)
            say("session.pit_limiter", "Pit limiter", null);

        if (f.PitsOpen != prev.PitsOpen)
            say("session.pits", f.PitsOpen ? "Pits open" : "Pits closed", null);
    }

    /// <summary>
    /// Metres from the car to its pit stall while on pit road, or null
    /// when the stall is behind, more than half a lap ahead or unknown.
    /// </summary>
    internal static double? PitBoxDistance(SimFrame f, SimRoster? roster)
    {
        if (!f.OnPitRoad || roster?.PitStallPct is not double stall || !(roster.TrackLengthKm > 0))
            return null;

        double ahead = stall - f.LapPct;
        // This handles the start/finish line. Stall 0.02 with the car at 0.95 gives -0.93, which
        // becomes 0.07 of a lap ahead.
        if (ahead < -0.5) ahead++;
        // Written with negation so a NaN fraction also returns null.
        if (!(ahead >= 0) || !(ahead < 0.5))
            return null;

        return ahead * roster.TrackLengthKm * 1000;
    }

    /// <summary>
    /// The pit box calls, at 100 metres and at 25 metres from the stall.
    /// </summary>
    private static void PitBox(SimFrame f, SimFrame prev, SimRoster? roster, Action<string, string, string?> say)
    {
        if (PitBoxDistance(f, roster) is not { } now ||
            PitBoxDistance(prev, roster) is not { } before) return;

        // If both marks are crossed in one frame, only the 100 metre call is made.
        if (before > 100 && now <= 100)
            say("pitbox.stall", "Pit box in 100", "100");
        else if (before > 25 && now <= 25)
            say("pitbox.stall", "Box here", "here");
    }

    private static void weather(SimFrame f, SimFrame prev, Action<string, string, string?> say)
    {
        if ((f.Weather.Precipitation ?? 0) > 0.02f
            && (prev.Weather.Precipitation ?? 0) <= 0.02f)
            say("weather.rain", "Rain starting", null);

        // Wetness levels below 1 are not compared, so the first move from 0 does not make a call.
        if (f.TrackWetness >= 1 && prev.TrackWetness >= 1
            && f.TrackWetness != prev.TrackWetness)
            say("weather.wetness",
                f.TrackWetness > prev.TrackWetness ? "Track getting wetter" : "Track drying", null);

        if (f.Weather.DeclaredWet && !prev.Weather.DeclaredWet)
            say("weather.declared_wet", "Wet declared", null);
    }

    private static void standings(SimFrame f, SimFrame prev, SimRoster? roster, Action<string, string, string?> say)
    {
        if (roster?.IsRace == true && f.Position > 0 && prev.Position > 0 && f.Position != prev.Position)
            say("standings.position",
                f.Position < prev.Position ? $"Up to P{f.Position}" : $"Down to P{f.Position}", null);

        if (f.LapsRemain == 2 && prev.LapsRemain is > 2)
            say("standings.two_to_go", "Two laps to go", null);
    }

    /// <summary>
    /// Lap lines and delta calls. A new last lap time is read out, as a
    /// personal best or with the gap to the best lap; at each third of
    /// the lap the delta to the best lap is said when it is at least
    /// five hundredths.
    /// </summary>
    private void lapTimes(SimFrame f, SimFrame prev, Action<string, string, string?> say)
    {
        if (f.LastLapTime is { } lap && lap != prev.LastLapTime && lap > 0)
        {
            // Within half a thousandth of the best counts as equal, allowing for float rounding.
            if (f.BestLapTime is { } best && Math.Abs(lap - best) < 0.0005)
                say("delta.personal_best", $"Personal best, {LapWords(lap)}", null);
            else if (f.BestLapTime is { } b)
                say("laptimes.lap", $"{LapWords(lap)}, plus {Hundredths(lap - b)}", null);
            else
                say("laptimes.lap", LapWords(lap), null);
        }

        // A new lap restarts the thirds, so each lap can call at one third and at two thirds.
        if (f.Lap != prev.Lap)
            _sectorMark = 0;
        int third = f.LapPct >= 2f / 3 ? 2 : f.LapPct >= 1f / 3 ? 1 : 0;
        // The mark moves forward only when a delta is available, so a third crossed without a
        // delta is called once one appears.
        if (third > _sectorMark && f.DeltaBest is { } delta)
        {
            _sectorMark = third;
            if (Math.Abs(delta) >= 0.05)
                say("delta.thirds", (delta < 0 ? "Up" : "Down") + " " + Gap(Math.Abs(delta)), null);
        }
    }

    /// <summary>
    /// The fuel picture, judged once per new lap.
    /// </summary>
    private void Fuel(SimFrame f, SimFrame prev, SimRoster? roster, Action<string, string, string?> say)
    {
        // The _fuelBoxLap check stops a second run when the lap number goes back to one already
        // judged.
        if (f.Lap == prev.Lap || f.Lap == _fuelBoxLap) return;
        _fuelBoxLap = f.Lap;

        var view = FuelMath.Compute(f, roster);
        if (view.LapsInTank is not double laps || view.LapsToGo is not double toGo) return;

        if (toGo > laps)
        {
            // Thresholds go from most urgent to least: under 1.3 laps of fuel means pit now, and
            // up to 2.5 is critical.
            if (laps < 1.3)
                say("fuel.box", "Box this lap for fuel", null);
            else if (laps <= 2.5)
                say("fuel.critical", $"Fuel critical, {Math.Floor(laps).ToString(CultureInfo.InvariantCulture)} laps", null);
            else if (f.Lap >= toGo && view.ToAdd is > 0)
                say("fuel.to_finish", $"Need {FuelWord(view.ToAdd.Value, f.Metric)} to finish", null);
        }
        else if (!_refuelInvited && laps >= toGo + 0.5)
        {
            _refuelInvited = true;
            say("fuel.ok", "Fuel OK to the end", null);
        }
        else if (f.Lap >= toGo && view.ToFinish is double use)
            say("fuel.to_finish", $"Fuel to finish, {FuelWord(Math.Max(0, f.FuelLevel - use), f.Metric)} spare", null);
    }

    /// <summary>
    /// Approach warning behind, and the faster-class notice.
    /// </summary>
    private void RelativeCalls(SimFrame f, SimFrame prev, SimRoster? roster, Action<string, string, string?> say)
    {
        if (Player(f) is not { } me)
            return;

        double lapS = LapTimeForSpan(f, roster);

        (int Idx, double GapS)? behind = null;
        foreach (var c in f.Cars)
        {
            // Cars in the pits, cars with a negative surface value and the pace car are never
            // counted as traffic.
            if (c.Idx == me.Idx || c.OnPit || c.Surface < 0 || IsPaceCar(roster, c.Idx)) continue;
            double d = Wrap(c.Pct - me.Pct);
            // This keeps the nearest car behind. A fraction of 0.01 on a 90 s lap is 0.9 s.
            if (d < 0 && (behind is null || -d * lapS < behind.Value.GapS))
                behind = (c.Idx, -d * lapS);
        }

        // Judged once per lap, against the gap a lap earlier.
        if (f.Lap != prev.Lap)
        {
            // A call needs the same car as a lap earlier, now under 1.5 s away, to have gained at
            // least 0.3 s over that lap.
            if (behind is { } nearest
                && _closingGap is { } prevNear
                && nearest.Idx == prevNear.Idx
                && nearest.GapS < 1.5 && prevNear.GapS - nearest.GapS >= 0.3)
                say("relative.closing_behind",
                    "Car closing behind, " + nearest.GapS.ToString("0.0", CultureInfo.InvariantCulture), null);
            _closingGap = behind;
        }

        if (behind is { } car
            && car.GapS < 2
            && roster is { NumClasses: > 1 }
            && roster.CarAt(me.Idx) is { } mine
            && roster.CarAt(car.Idx) is { } b
            && b.ClassId != mine.ClassId
            && b.EstLapTime > 0 && b.EstLapTime < mine.EstLapTime)
            say("relative.faster_class", "Faster class behind", car.Idx.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A stopped or off-track car up to fifteen per cent of a lap ahead,
    /// never while we are on pit road and never our own car. Named by the
    /// nearest corner when one is within 150 metres, else by sector.
    /// </summary>
    private void StoppedAhead(SimFrame f, SimRoster? roster, Action<string, string, string?, string?> say)
    {
        if (Player(f) is not { } me
            || f.OnPitRoad) return;

        foreach (var c in f.Cars)
        {
            if (c.Idx == me.Idx || !_stopKind.TryGetValue(c.Idx, out var kind) || kind == SimStopKind.Gone)
                continue;

            double gap = Wrap(c.Pct - me.Pct);
            // Only cars ahead are counted, up to 15% of a lap away.
            if (gap <= 0 || gap > 0.15) continue;

            string what = "Car " + (kind == SimStopKind.Stopped ? "stopped" : "off") + " ahead";
            string subject = c.Idx.ToString(CultureInfo.InvariantCulture);

            // A length of 0 is passed on when the track length is unknown.
            double lengthM = roster?.TrackLengthKm is double km && km > 0 ? km * 1000 : 0;
            if (CornerNames.Near(Corners, c.Pct, lengthM, 150) is { } corner)
            {
                var (tts, display) = CornerNames.Spoken(corner.Turn, corner.Name, CornerStyle);
                say("trackmap.stopped_ahead", what + ", " + tts,
                    tts == display ? null : what + ", " + display, subject);
            }
            else
                say("trackmap.stopped_ahead", $"{what}, sector {Sector(c.Pct, roster)}", null, subject);
        }
    }

    private static SimCar? Player(SimFrame f)
    {
        foreach (var c in f.Cars)
            if (c.Idx == f.PlayerIdx)
                return c;
        return null;
    }

    private static bool IsPaceCar(SimRoster? roster, int idx)
        => roster?.CarAt(idx)?.IsPaceCar == true;

    /// <summary>
    /// Seconds a lap takes, to turn a lap fraction into a time gap: the
    /// best lap, else the estimated lap time, else ninety seconds.
    /// </summary>
    private static double LapTimeForSpan(SimFrame f, SimRoster? roster)
    {
        if (f.BestLapTime is float best && best > 0)
            return best;

        double est = roster?.CarAt(f.PlayerIdx)?.EstLapTime ?? roster?.Car.EstLapTime ?? 0;
        return est > 0 ? est : 90;
    }

    /// <summary>
    /// A lap-fraction difference wrapped to -0.5..+0.5.
    /// </summary>
    private static double Wrap(double d)
    {
        d %= 1;
        // After the remainder the value lies in (-1, 1), and this folds it into [-0.5, 0.5). For
        // example 0.9 gives -0.1.
        if (d >= 0.5) return d - 1;
        if (d < -0.5) return d + 1;
        return d;
    }

    /// <summary>
    /// The one-based sector that holds <paramref name="pct"/>, from the
    /// roster's sector starts or else thirds of the lap.
    /// </summary>
    public static int Sector(double pct, SimRoster? roster)
    {
        IReadOnlyList<double>? starts = roster?.SectorStarts;
        // A list with one entry or none cannot split the lap, so thirds are used.
        if (starts == null || starts.Count <= 1)
            starts = [0d, 1d / 3, 2d / 3];

        int sector = 1;
        for (int i = 1; i < starts.Count; i++)
            if (pct >= starts[i])
                sector = i + 1;
        return sector;
    }

    public static string LapWords(double seconds)
    {
        // A time of 83.456 gives 1 minute and 23.456 seconds, spoken as "1 23.46". Under a minute
        // the time is given as seconds only.
        int minutes = (int)(seconds / 60);
        double rest = seconds - minutes * 60;
        if (minutes != 0)
            return $"{minutes} {rest.ToString("00.00", CultureInfo.InvariantCulture)}";
        return rest.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static string Hundredths(double s)
        => s.ToString("0.00", CultureInfo.InvariantCulture);

    public static string Gap(double s)
    {
        if (s < 0.95)
        {
            // At least one tenth is said. Values from 0.85 to 0.95 round to nine, so the index
            // stays within the words list.
            int tenths = Math.Max(1, (int)Math.Round(s * 10));
            string[] words = { "", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine" };
            return tenths == 1 ? "one tenth" : words[tenths] + " tenths";
        }

        // Times from 0.95 to 1.05 s are spoken as "one second".
        if (s < 1.05)
            return "one second";
        return s.ToString("0.0", CultureInfo.InvariantCulture) + " seconds";
    }

    private static string FuelWord(double litres, bool metric)
    {
        if (!metric)
            return (litres * 0.264172).ToString("0.0", CultureInfo.InvariantCulture) + " gallons";
        return Math.Ceiling(litres).ToString(CultureInfo.InvariantCulture) + " litres";
    }

    /// <summary>
    /// Corners of the current track, used to say where a stopped car is.
    /// </summary>
    public IReadOnlyList<Corner> Corners { get; set; } = Array.Empty<Corner>();

    /// <summary>
    /// How corners are spoken, handed to <see cref="CornerNames.Spoken"/>.
    /// </summary>
    public string CornerStyle { get; set; } = "name";

    /// <summary>
    /// Collects one frame's calls, skipping ids that are not defined and
    /// calls still inside their cooldown.
    /// </summary>
    private sealed class CallCollector
    {
        public SpotterEngine engine = null!;
        public SimFrame frame = null!;
        public List<SpotterCall> made = null!;

        internal void Say(string id, string text, string? subject = null)
            => SayWithFallback(id, text, null, subject);

        internal void SayWithFallback(string id, string text, string? fallback, string? subject)
        {
            var def = SpotterCalls.Get(id);
            if (def == null) return;

            string key = subject == null ? id : id + ":" + subject;
            // The cooldown is kept per id, or per id and subject. Its time comes from the sim
            // clock, and Reset clears it.
            if (engine._recentlyClear.TryGetValue(key, out double last) && frame.Tod - last < def.CooldownS)
                return;

            engine._recentlyClear[key] = frame.Tod;
            made.Add(new SpotterCall(def.Id, def.Overlay, def.Priority, def.Level, text, frame.Tod) { Fallback = fallback });
        }
    }
}

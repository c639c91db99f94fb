using System.Globalization;
using System.Linq;
using WeldeRex.Connectors.IRacing.Overlay;

namespace WeldeRex.Connectors.IRacing.Spotter;

/// <summary>Ask Charlie: a spoken question is matched against a closed list, and only a
/// question on that list gets an answer. Each answer is read from the current frame, and the
/// fuel figures come from the same FuelMath the overlay uses.</summary>
public sealed class AskCharlie
{
    public sealed record Question(string Id, string Label, IReadOnlyList<string> Phrases);

    public static readonly IReadOnlyList<Question> Questions =
    [
        new("fuel", "Fuel", ["fuel", "how's my fuel", "how is my fuel", "fuel check", "fuel status"]),
        new("gap_ahead", "Gap ahead", ["gap ahead", "gap in front", "gap to the car ahead", "how far ahead"]),
        new("gap_behind", "Gap behind", ["gap behind", "gap to the car behind", "how far behind"]),
        new("position", "Position", ["position", "where am i", "what position", "what's my position"]),
        new("laps_left", "Laps or time left", ["laps left", "how many laps", "time left", "how long left", "how much time"]),
        new("last_lap", "Last lap", ["last lap", "lap time", "what was that lap"]),
        new("best_lap", "Best lap", ["best lap", "my best", "fastest lap"]),
        new("who_ahead", "Who's ahead", ["who's ahead", "who is ahead", "who's in front", "who is in front"]),
        new("who_behind", "Who's behind", ["who's behind", "who is behind"]),
        new("pit_window", "Pit window", ["pit window", "when do i pit", "when should i pit", "box when"]),
        new("weather", "Track temperature and weather", ["track temp", "track temperature", "weather", "is it raining"]),
        new("incidents", "Incidents", ["incidents", "incident count", "how many incidents"]),
        new("leader", "Gap to the leader", ["leader", "gap to leader", "gap to the leader", "where's the leader"]),
        new("repeat", "Repeat", ["repeat", "say again", "say that again", "repeat that"]),
        new("quiet", "Quieter", ["quiet", "be quiet", "less talk", "quieter"]),
        new("talk_more", "Talk more", ["talk more", "more info", "talk to me"]),
        new("radio_check", "Radio check", ["radio check", "can you hear me", "radio test"]),
    ];

    /// <summary>The longest phrase found inside the words wins, so "gap to the car ahead"
    /// beats "gap ahead".</summary>
    public static Question? Match(string heard)
    {
        var s = Normalise(heard);
        if (s.Length == 0) return null;

        Question? best = null;
        var bestLen = 0;
        foreach (var q in Questions)
        {
            foreach (var p in q.Phrases)
            {
                // A phrase wins only when strictly longer than the best so far, so on equal
                // lengths the question earlier in the list keeps the match.
                if ((s == p || s.Contains(p, StringComparison.Ordinal)) && p.Length > bestLen)
                {
                    best = q;
                    bestLen = p.Length;
                }
            }
        }
        return best;
    }

    public static Question? ById(string id) => Questions.FirstOrDefault(q => q.Id == id);

    static string Normalise(string s)
    {
        // Curly apostrophes become straight ones so "who’s ahead" matches "who's ahead";
        // punctuation other than the apostrophe is dropped, and null is treated as empty.
        var chars = (s ?? "").ToLowerInvariant().Replace('’', '\'')
            .Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '\'');
        return new string(chars.ToArray()).Trim();
    }

    // Recent gap samples (time of day, seconds) per nearby car, at most one every half
    // second and kept for eight seconds; Trend reads them.
    readonly Dictionary<int, List<(double tod, double gap)>> gaps = new();
    readonly object gapLock = new();
    double gapTod = double.NaN;

    /// <summary>Called every frame. Samples the gap to the nearest car on either side; time
    /// going backwards or jumping more than five seconds forgets everything, so a new session
    /// can never read a trend off the last one.</summary>
    public void Observe(SimFrame f, SimRoster? roster)
    {
        // Observe writes and Trend reads the same dictionary, so both take this lock.
        lock (gapLock) Gaps(f, roster);
    }

    void Gaps(SimFrame f, SimRoster? roster)
    {
        // The 1 ms slack keeps a repeated or slightly jittered time of day from clearing the
        // history; only a real step back, or a forward jump over five seconds, clears it.
        if (!double.IsNaN(gapTod) && (f.Tod < gapTod - 0.001 || f.Tod - gapTod > 5)) gaps.Clear();
        gapTod = f.Tod;

        foreach (var near in new[] { Near(f, roster, true), Near(f, roster, false) })
        {
            if (near is null) continue;
            var (idx, raw) = near.Value;
            var list = gaps.TryGetValue(idx, out var existing) ? existing : gaps[idx] = [];

            // One sample per half second at most, so eight seconds of history holds about sixteen
            // entries per car.
            if (list.Count == 0 || f.Tod - list[^1].tod >= 0.5) list.Add((f.Tod, raw));
            // Samples older than eight seconds go, so Trend never looks further back than that.
            list.RemoveAll(x => f.Tod - x.tod > 8);
        }

        // A car gone for eight seconds is not a trend, it is a memory.
        foreach (var k in gaps.Where(kv => kv.Value.Count == 0 || f.Tod - kv.Value[^1].tod > 8).Select(kv => kv.Key).ToList()) gaps.Remove(k);
    }

    /// <summary>The nearest driver ahead or behind the player on track as (idx, seconds),
    /// using the lap time for scale and skipping anyone off the world, in the pits, the pace
    /// car and spectators. Wrapped distance, so the line between lap N and N+1 works.</summary>
    public static (int, double)? Near(SimFrame f, SimRoster? roster, bool ahead)
    {
        var me = f.Cars.FirstOrDefault(c => c.Idx == f.PlayerIdx);
        // FirstOrDefault on a struct gives a default car rather than null, so a mismatched Idx is
        // how "player not in the list" shows; a negative PlayerIdx also means no player.
        if (me.Idx != f.PlayerIdx || f.PlayerIdx < 0) return null;

        // The best lap, else the estimated lap time, else ninety seconds.
        var lap = f.BestLapTime is float bestLap and > 0 ? bestLap
            : roster?.CarAt(f.PlayerIdx)?.EstLapTime is double est and > 0 ? est : 90d;

        (int, double)? best = null;
        foreach (var c in f.Cars)
        {
            if (c.Idx == me.Idx || c.Surface < 0 || c.OnPit || roster?.CarAt(c.Idx) is { IsPaceCar: true } or { IsSpectator: true }) continue;
            var raw = c.Pct - me.Pct;
            // Wrap the lap-fraction difference into [-0.5, 0.5] so a car just across the line is
            // near, not a lap away: me at 0.98 and a car at 0.02 gives raw -0.96, wrapped to
            // +0.04, which is ahead.
            raw = raw > 0.5 ? raw - 1 : raw < -0.5 ? raw + 1 : raw;
            // Seconds are the fraction times the lap scale: with a 90 s lap, 0.04 of a lap is 3.6
            // s.
            var sec = raw * lap;
            // Ahead keeps the smallest positive gap and behind the smallest negative one by
            // magnitude; a car at exactly the same fraction counts as neither.
            if (ahead ? sec > 0 && (best is null || sec < best.Value.Item2) : sec < 0 && (best is null || -sec < best.Value.Item2))
                best = (c.Idx, Math.Abs(sec));
        }
        return best;
    }

    /// <summary>Change in seconds over the last five seconds, negative when it is closing;
    /// null until there is a full two seconds of history to make a claim from.</summary>
    public double? Trend(int idx)
    {
        lock (gapLock)
        {
            // Needs at least two seconds between the oldest and newest sample; fewer samples or a
            // shorter span give null rather than a trend from noise.
            if (!gaps.TryGetValue(idx, out var list) || list.Count < 2 || list[^1].tod - list[0].tod < 2) return null;
            // Takes the oldest sample within five seconds of the newest; with samples at 0, 0.5
            // ... 7 s it picks 2 s, and the result is gap at 7 s minus gap at 2 s.
            var first = list.FirstOrDefault(x => list[^1].tod - x.tod <= 5);
            return list[^1].gap - first.gap;
        }
    }

    /// <summary>The answer without drivers' names: "who" questions give the car number and
    /// the gap; every other question is answered as by Answer.</summary>
    public string AnswerWithoutNames(Question q, SimFrame? f, SimRoster? roster, string? lastCall = null, string chattiness = "normal")
    {
        // Only the two "who" questions differ; everything else, including a missing frame or
        // player, goes through Answer unchanged.
        if (q.Id is not ("who_ahead" or "who_behind") || f is null || f.PlayerIdx < 0) return Answer(q, f, roster, lastCall, chattiness);
        var ahead = q.Id == "who_ahead";
        if (Near(f, roster, ahead) is not (var idx, var sec) || roster?.CarAt(idx) is not { } c) return ahead ? "Nobody ahead." : "Nobody behind.";
        return $"Car {c.Number}, {SpotterEngine.Gap(sec)} {(ahead ? "ahead" : "behind")}.";
    }

    /// <summary>The spoken answer for one question against one frame; the fuel figures come
    /// from FuelMath.</summary>
    public string Answer(Question q, SimFrame? f, SimRoster? roster, string? lastCall = null, string chattiness = "normal")
    {
        switch (q.Id)
        {
            case "radio_check":
                return "Loud and clear.";
            case "repeat":
                return string.IsNullOrWhiteSpace(lastCall) ? "Nothing to repeat." : lastCall.TrimEnd('.') + ".";
            // The quiet and talk_more cases step one level along essential, normal, everything;
            // any other chattiness value falls to the "Already" answers.
            case "quiet" when chattiness == "everything":
                return "Talking less.";
            case "quiet" when chattiness == "normal":
                return "Essentials only.";
            case "quiet":
                return "Already essentials only.";
            case "talk_more" when chattiness == "essential":
                return "Talking more.";
            case "talk_more" when chattiness == "normal":
                return "Telling you everything.";
            case "talk_more":
                return "Already telling you everything.";
        }

        // Every question below needs a frame with a player, so the commands above are answered
        // first.
        if (f is null || f.PlayerIdx < 0) return "No data yet.";
        var inv = CultureInfo.InvariantCulture;

        switch (q.Id)
        {
            case "fuel":
                var fv = FuelMath.Compute(f, roster);
                if (fv.LapsInTank is not { } laps) return "No fuel figure yet.";
                // Laps are rounded down, so 2.9 laps of fuel is spoken as 2.
                var whole = (int)Math.Floor(laps);
                var sayLaps = whole == 1 ? "Fuel for 1 lap." : $"Fuel for {whole.ToString(inv)} laps.";
                if (fv.LapsToGo is { } togo && fv.ToAdd is { } add)
                    return togo > laps && add > 0 ? $"{sayLaps} Need {Math.Ceiling(add).ToString(inv)} litres to finish."
                        : $"{sayLaps} Fuel OK to the end.";
                return sayLaps;

            case "gap_ahead":
            case "gap_behind":
                var wantAhead = q.Id == "gap_ahead";
                if (Near(f, roster, wantAhead) is not (var idx, var sec)) return wantAhead ? "Nobody ahead." : "Nobody behind.";
                var gap = $"Gap {(wantAhead ? "ahead" : "behind")}, {SpotterEngine.Gap(sec)}.";
                // Changes under 0.1 s are not spoken, so a steady gap gets no trend word.
                if (Trend(idx) is { } t && Math.Abs(t) >= 0.1) gap += wantAhead ? (t < 0 ? " Closing." : " Pulling away.") : (t < 0 ? " He's closing." : " Dropping back.");
                return gap;

            case "position":
                if (f.Position <= 0) return "No position yet.";
                return roster?.NumClasses > 1 && f.ClassPosition > 0
                    ? $"P {f.Position.ToString(inv)}. P {f.ClassPosition.ToString(inv)} in class."
                    : $"P {f.Position.ToString(inv)}.";

            case "laps_left":
                // A count of 32767 or more is treated as no lap limit, so the timed branch is
                // tried next.
                if (f.LapsRemain is { } lr && lr < 32767)
                    return lr == 1 ? "Last lap." : $"{lr.ToString(inv)} laps to go.";
                if (f.TimeRemain is { } tr && tr > 0 && tr < 1e6)
                {
                    // Minutes round up: 61 s left is spoken as 2 minutes.
                    var min = (int)Math.Ceiling(tr / 60);
                    return min == 1 ? "One minute to go." : $"{min.ToString(inv)} minutes to go.";
                }
                return "No end set.";

            case "last_lap":
                // A lap within 5 ms of the best is spoken as a personal best.
                return f.LastLapTime is { } last and > 0 ? (f.BestLapTime is { } best and > 0 && last > best + 0.005)
                    ? $"{SpotterEngine.LapWords(last)}, plus {(last - best).ToString("0.00", inv)}"
                    : $"Personal best, {SpotterEngine.LapWords(last)}" : "No lap yet.";

            case "best_lap":
                return f.BestLapTime is { } b and > 0 ? $"Best lap. {SpotterEngine.LapWords(b)}" : "No lap yet.";

            case "who_ahead":
            case "who_behind":
                var inFront = q.Id == "who_ahead";
                if (Near(f, roster, inFront) is not (var i, var s)) return inFront ? "Nobody ahead." : "Nobody behind.";
                if (roster?.CarAt(i) is not { } car) return inFront ? "Nobody ahead." : "Nobody behind.";
                var who = car.Name.Length > 0 ? car.Name : car.Short;
                return $"Car {car.Number}, {who}, {SpotterEngine.Gap(s)} {(inFront ? "ahead" : "behind")}.";

            case "pit_window":
                var fv2 = FuelMath.Compute(f, roster);
                if (fv2.LapsInTank is not { } inTank || fv2.LapsToGo is not { } toGo || fv2.PerLap is not { } per || per <= 0)
                    return "No pit window yet.";
                if (toGo <= inTank) return "No stop needed.";
                var usable = roster?.Car.UsableLtr is { } u && u > 0 ? u : 0d;
                // The last lap to box on is the current lap plus whole laps in the tank: lap 10
                // with 4.7 laps gives lap 14.
                var boxBy = f.Lap + (int)Math.Floor(inTank);
                if (usable <= 0) return $"Box by lap {boxBy.ToString(inv)}.";
                // The earliest stop leaves no more to go than a full tank covers: 20 laps to go,
                // 60 l usable at 3 l a lap gives lap 10 + 0 = 10, raised to at least the next lap,
                // 11.
                var first = Math.Max(f.Lap + 1, f.Lap + (int)Math.Ceiling(toGo - usable / per));
                return first < boxBy ? $"Pit window, lap {first.ToString(inv)} to {boxBy.ToString(inv)}."
                    : $"Box by lap {boxBy.ToString(inv)}.";

            case "weather":
                var w = new List<string>();
                if (f.TrackTemp is { } tt) w.Add($"Track {Math.Round(tt).ToString(inv)} degrees, air {(f.AirTemp is { } at ? Math.Round(at).ToString(inv) : "unknown")}.");
                w.Add(f.Weather.Precipitation is > 0.05f ? "Rain falling." : f.TrackWetness >= 3 ? "Track wet." : f.TrackWetness == 2 ? "Track damp." : "Dry.");
                return string.Join(" ", w);

            case "incidents":
                return roster?.IncidentLimit is { } lim ? $"Incidents {f.Incidents.ToString(inv)} of {lim.ToString(inv)}" : $"Incidents {f.Incidents.ToString(inv)}";

            case "leader":
                if (f.Position == 1) return "You're leading.";
                var me = f.Cars.FirstOrDefault(c => c.Idx == f.PlayerIdx);
                var leader = f.Cars.FirstOrDefault(c => c.Pos == 1 && c.Idx != f.PlayerIdx);
                if (leader.Pos != 1) return "No leader yet.";
                // Laps plus lap fraction compare whole race distance, so a difference of 1 or more
                // is a lap down.
                var down = (leader.Lap + leader.Pct) - (me.Lap + me.Pct);
                if (down >= 1) { int lapsDown = (int)Math.Floor(down); return lapsDown == 1 ? "One lap down." : $"{lapsDown.ToString(inv)} laps down."; }
                // Same scale as Near, the best lap or else ninety seconds, but without the
                // estimated lap time step.
                var lap = (double)(f.BestLapTime is > 0 ? f.BestLapTime : 90f);
                return $"Leader, {SpotterEngine.Gap(Math.Max(0, down) * lap)} ahead.";

            default:
                return SayAgain;
        }
    }

    public const string SayAgain = "Say again?";
    public const double DefaultThreshold = 0.6;
}

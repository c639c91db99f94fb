using System.Globalization;
using System.Text;
using WeldeRex.Connectors.IRacing.Decoding;
using WeldeRex.Connectors.IRacing.Session;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Model;
using WeldeRex.Connectors.Sims.Tracking;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Sims.Decoding;

/// <summary>
/// Turns sim snapshots into timing-feed events, the way the iRacing decoder turns its capture
/// records: virtual loops on the lap fraction, lap times held until the sim's lap counter and
/// official time confirm them, pit edges, session flags, the clock and the classification.
/// One instance per connection; Push is order-sensitive.
/// </summary>
public sealed class SimDecoder
{
    // The same waits as the iRacing decoder's: the sims' lap counters and official times lag the line alike.
    public const double OfficialWaitS = IRacingDecoder.OfficialWaitS;
    public const double LapCountWaitS = IRacingDecoder.LapCountWaitS;

    private const double PctDeltaMaxFrac = 0.15;
    private const double TodRewindS = 1d;

    /// <summary>Stream source stamped on every outbound event.</summary>
    private readonly TimingSource source;

    // Per-car state by slot.
    private readonly Dictionary<int, CarTracker> cars = [];
    private VirtualTimerSession? cur;
    private int sessionCount;
    private long seq;
    private DateTime receivedUtc;

    // Change-detection signature of the competitor list (and track) of the current session.
    private string classificationSig = "";

    public SimDecoder(TimingSource source) => this.source = source;

    /// <summary>Local time offset of the PC that read the sim, in minutes; the tod is local.</summary>
    public int UtcOffsetMinutes { get; set; }

    /// <summary>The last snapshot pushed; null before the first.</summary>
    public SimSnapshot? Last { get; private set; }

    /// <summary>Current session key for outbound envelopes; empty outside a session.</summary>
    public string SessionKey => cur?.Key ?? "";

    /// <summary>tod of the last accepted snapshot; null outside a session.</summary>
    public double? LastTod => cur?.LastTod;

    /// <summary>Car number of the local driver; null while the sim names no player car.</summary>
    public string? PlayerCarNumber =>
        Last is { } last && last.Cars.FirstOrDefault(c => c.Slot == last.Session.PlayerSlot) is { } player ? N(player) : null;

    /// <summary>The car's race number, or its slot counted from one when the sim gives none.</summary>
    public static string N(SimCarState car) =>
        car.Number.Length > 0 ? car.Number : (car.Slot + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>The series name a sim's sessions go by; session keys start with it.</summary>
    public static string Series(SimId sim) => sim switch
    {
        SimId.IRacing => IRacingDecoder.Series,
        SimId.Acc => "ACC",
        SimId.AssettoCorsa => "AC",
        SimId.RFactor2 => "rF2",
        SimId.LeMansUltimate => "LMU",
        _ => sim.ToString(),
    };

    /// <summary>
    /// The track's code, which is also its map file's name in the tracks folder: "IR" + id for
    /// iRacing, else the series and the track key with every character but letters and digits
    /// turned into '-', e.g. (AssettoCorsa, "ks_vallelunga/club") gives "AC-ks-vallelunga-club".
    /// </summary>
    public static string TrackCode(SimId sim, string trackKey)
    {
        if (sim == SimId.IRacing)
            return "IR" + trackKey;
        var code = new StringBuilder(Series(sim).ToUpperInvariant()).Append('-');
        foreach (var ch in trackKey.ToLowerInvariant())
            code.Append(char.IsAsciiLetterOrDigit(ch) ? ch : '-');
        return code.ToString();
    }

    /// <summary>Feeds one snapshot (order-sensitive); returns the messages it produced, in order.</summary>
    public IReadOnlyList<TimingEvent> Push(SimSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        receivedUtc = snapshot.Utc;
        var output = new List<TimingEvent>();
        var s = snapshot.Session;
        if (!double.IsFinite(s.Time))
            return output;
        Last = snapshot;
        // A new session id (or another sim) is a new session; StartSession closes the old one
        // first, so its pending laps are flushed under the old key.
        if (cur is null || cur.Id != s.SessionId || cur.Sim != s.Sim)
            StartSession(snapshot, output);
        else
        {
            cur.Session = s;
            var sig = ClassificationSignature(snapshot);
            if (sig != classificationSig)
            {
                classificationSig = sig;
                output.Add(Stamp(BuildHeader(HeaderKind.Meeting, snapshot), cur.LastTod));
            }
        }
        var r = cur!;
        var tod = Round4(r.Base + s.Time);
        // The session tod only moves forward: a backwards jump larger than TodRewindS shifts Base
        // so the snapshot maps onto LastTod.
        if (tod < r.LastTod - TodRewindS)
        {
            r.Base += r.LastTod - tod;
            tod = r.LastTod;
        }
        r.LastTod = tod;
        Span(snapshot, s.Time, tod, output);
        return output;
    }

    /// <summary>Connection dropped: emit the pending laps that may still be reported and take every car out of the world.</summary>
    public IReadOnlyList<TimingEvent> EndConnection()
    {
        var output = new List<TimingEvent>();
        if (cur is not null)
            foreach (var c in cars.Values.OrderBy(c => c.Slot))
            {
                // In a race, a lap is reported only once the lap counter has confirmed it. In
                // other sessions the crossing alone is enough.
                if (c.Pending is { } p && (p.Counted || !cur.IsRace))
                    Emit(c, p, p.OwnTime, output);
                c.Pending = null;
                c.InWorld = false;
            }
        return output;
    }

    /// <summary>Builds a <see cref="FeedGap"/> for <paramref name="kind"/> stamped with the current session tod (none outside a session).</summary>
    public FeedGap Gap(FeedGapKind kind, DateTime receivedUtc, string? note, double? durationSeconds = null)
    {
        this.receivedUtc = receivedUtc;
        return Stamp(new FeedGap { Kind = kind, DurationSeconds = durationSeconds, Note = note ?? "" }, cur?.LastTod);
    }

    /// <summary>Closes the open session and opens a new one: key, tod base, loops and header.</summary>
    private void StartSession(SimSnapshot snapshot, List<TimingEvent> output)
    {
        output.AddRange(EndConnection());
        var s = snapshot.Session;
        var local = snapshot.Utc.AddMinutes(UtcOffsetMinutes);
        var localSeconds = (local - DateTime.UnixEpoch).TotalSeconds;
        sessionCount++;
        cur = new VirtualTimerSession
        {
            Id = s.SessionId, Number = sessionCount, Sim = s.Sim,
            Code = "T" + local.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + sessionCount.ToString(CultureInfo.InvariantCulture),
            Session = s,
            Base = Math.Round(localSeconds - s.Time, 3),
            Loops = VirtualLoops.Build(s.SectorStarts, s.TrackLengthM / 1000d),
            JoinedAt = s.Time,
        };
        // LastTod is seeded before the header is stamped, which stamps with it.
        cur.LastTod = Round4(cur.Base + s.Time);
        cars.Clear();
        classificationSig = ClassificationSignature(snapshot);
        output.Add(Stamp(BuildHeader(HeaderKind.Full, snapshot), cur.LastTod));
    }

    private static string ClassificationSignature(SimSnapshot snapshot)
    {
        var s = snapshot.Session;
        var sb = new StringBuilder().Append(s.Track).Append('|').Append(s.Layout).Append('|')
            .Append(s.TrackLengthM.ToString(CultureInfo.InvariantCulture)).Append(';');
        foreach (var c in snapshot.Cars.OrderBy(c => c.Slot))
            sb.Append(c.Slot).Append('|').Append(c.Number).Append('|').Append(c.Class).Append('|')
              .Append(c.Car).Append('|').Append(c.Team).Append('|').Append(c.Driver).Append('|')
              .Append(c.Drivers.Count).Append(';');
        return sb.ToString();
    }

    private SessionHeader BuildHeader(HeaderKind kind, SimSnapshot snapshot)
    {
        var r = cur!;
        var s = snapshot.Session;
        var date = DateTime.UnixEpoch.AddSeconds(r.Base + r.JoinedAt);
        var competitors = snapshot.Cars.OrderBy(c => c.Slot).ToList();
        var multiClass = competitors.Select(c => c.Class).Distinct().Count() > 1;
        var classes = competitors.Select(c => c.Class).Distinct()
            .Select(c => new ClassInfo { Id = c, Description = c })
            .OrderBy(c => c.Id, StringComparer.Ordinal)
            .ToList();
        var vehicles = competitors.Select(c => c.Car).Where(n => n.Length > 0).Distinct().ToList();
        var series = Series(r.Sim);
        var label = SimInfo.Label(r.Sim);
        var trackName = s.Layout.Length > 0 ? s.Track + " " + s.Layout : s.Track;
        var sessionName = s.Name.Length > 0 ? s.Name : s.Type;
        return new SessionHeader
        {
            Kind = kind,
            Meeting = new MeetingInfo
            {
                Description = label,
                Date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                TimingBy = "Timing data from " + label,
                GmtHours = UtcOffsetMinutes / 60,
                GmtMinutes = Math.Abs(UtcOffsetMinutes % 60),
            },
            Track = new TrackInfo
            {
                Code = TrackCode(r.Sim, s.TrackKey),
                Name = trackName,
                LengthKm = s.TrackLengthM > 0 ? s.TrackLengthM / 1000d : null,
                PitSpeed = s.PitSpeedKph is { } kph ? Math.Round(kph).ToString(CultureInfo.InvariantCulture) : "",
                PosInt1 = r.Loops.Int1Id > 0 ? r.Loops.Int1Id : null,
                PosInt2 = r.Loops.Int2Id > 0 ? r.Loops.Int2Id : null,
                Loops = r.Loops.AsTrackLoops(),
            },
            Event = new EventInfo
            {
                Code = r.Code, ReportCode = r.Code, Series = series,
                Description1 = (vehicles.Count == 1 ? vehicles[0] + " " : "") + sessionName,
                Description2 = trackName,
                Type = s.Type,
                ScheduledDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Laps = s.Laps,
                Seconds = s.Duration is { } secs && secs < 604800d ? (int)Math.Round(secs) : null,
            },
            Categories =
            [
                new CategoryInfo
                {
                    Id = series, Code = series, Series = series,
                    Description = vehicles.Count == 1 ? vehicles[0] : label,
                    Classes = multiClass ? classes : [],
                },
            ],
            Competitors = [.. competitors.Select(c => BuildCompetitor(c, series, multiClass))],
            Grid = [],
        };
    }

    private static CompetitorInfo BuildCompetitor(SimCarState car, string series, bool multiClass)
    {
        IReadOnlyList<string> names = car.Drivers.Count > 0 ? car.Drivers : [car.Driver];
        return new CompetitorInfo
        {
            CompId = (car.Slot + 1).ToString(CultureInfo.InvariantCulture),
            Number = N(car),
            Category = series,
            Class = multiClass ? car.Class : "",
            Vehicle = car.Car,
            TeamName = car.Team,
            Drivers =
            [
                .. names.Select((name, i) => new DriverInfo
                {
                    Id = (i + 1).ToString(CultureInfo.InvariantCulture),
                    Name = SimNames.Long(name),
                    AbbrevName = SimNames.Short(name),
                    Active = name == car.Driver,
                }),
            ],
        };
    }

    /// <summary>1-based index of the current driver in the car's lineup ("1" when unknown).</summary>
    private static string DriverId(SimCarState car)
    {
        var i = car.Drivers.ToList().IndexOf(car.Driver);
        return (i < 0 ? 1 : i + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Copies the event and stamps sequence, source, receive time, tod and session key.</summary>
    private T Stamp<T>(T ev, double? tod) where T : TimingEvent
    {
        var e = (T)((TimingEvent)ev with { });
        e.Seq = ++seq;
        e.Source = source;
        e.ReceivedUtc = receivedUtc;
        e.Tod = tod;
        e.SessionKey = SessionKey;
        return e;
    }

    internal static double Round4(double value) => Math.Round(value, 4, MidpointRounding.AwayFromZero);

    /// <summary>Per-snapshot pass over all cars: first sight, world state, loop crossings, pit edges,
    /// lap counting and pending-lap resolution; then session flags, clock and classification.</summary>
    private void Span(SimSnapshot snapshot, double t, double tod, List<TimingEvent> output)
    {
        var r = cur!;
        var loopRows = new List<LoopCrossingRow>();
        var joined = new List<ClassificationRow>();
        foreach (var car in snapshot.Cars.OrderBy(c => c.Slot))
        {
            if (!cars.TryGetValue(car.Slot, out var c))
                cars[car.Slot] = c = new CarTracker(car.Slot);
            c.State = car;
            c.DriverId = DriverId(car);
            // A car listed before its first update has no lap count yet (-1): it is first seen with one.
            if (car.Laps >= 0 && r.JoinDecided.Add(car.Slot))
                Join(c, car, joined);

            // A negative lap fraction means the car is not in the world.
            if (car.Pct < 0)
            {
                if (c.InWorld)
                {
                    // Leaving the world off pit road counts as a pit entry.
                    c.InWorld = false;
                    c.LastBoundary = -1;
                    c.LineContinuous = false;
                    if (!c.OnPit)
                        ApplyPitBit(c, true, tod, output);
                }
            }
            else
            {
                if (!c.InWorld)
                    EnterWorld(c, car.Pct, t);
                else
                    DetectCrossings(c, car.Pct, t, loopRows, output);
                ApplyPitBit(c, car.InPitLane, tod, output);
            }
            TrackLapCount(c, car.Laps, t);
            // The validity seen before a crossing belongs to the lap the crossing completes, so it
            // is stored only after the crossings of this snapshot.
            c.LastInvalid = car.LapInvalid;
            // LastOfficial is stored before Correct runs, so a lap resolved on this snapshot
            // records the official time that existed before the crossing.
            c.LastOfficial = car.LastLap;
            Correct(c, t, car.LastLap, output);
            LoneLap(c, t, tod, car.LastLap, output);
        }

        if (joined.Count > 0)
        {
            output.Add(Stamp(new ClassificationUpdated { Full = false, Rows = joined }, tod));
            r.SessionBest = cars.Values.Where(c => c.Best > 0).Select(c => c.Best).DefaultIfEmpty().Min();
        }
        if (loopRows.Count > 0)
            output.Add(Stamp(new LoopCrossingsUpdated { Full = false, Rows = loopRows }, tod));
        SessionFlagEdges(snapshot, t, tod, output);
        // Classification refresh at most once per session second (immediately after a time rewind).
        if (t - r.LastClassificationT >= 1d || t < r.LastClassificationT)
        {
            r.LastClassificationT = t;
            ClassificationOnChange(snapshot, output, tod);
        }
    }

    /// <summary>First sight of a car that already has laps done: seed its lap count and best lap from the sim.</summary>
    private void Join(CarTracker c, SimCarState car, List<ClassificationRow> rows)
    {
        if (car.Laps <= 0)
            return;
        var r = cur!;
        c.LapsDone = car.Laps;
        // In a race, lap numbers come from the lap counter, so Count stays 0.
        c.Count = r.IsRace ? 0 : car.Laps;
        if (car.BestLap > 0)
            c.Best = Round4(car.BestLap);
        rows.Add(new ClassificationRow
        {
            CompId = c.CompId, DriverId = c.DriverId, LastLap = car.Laps,
            LastTime = car.LastLap > 0 ? Round4(car.LastLap) : 0d,
            FastTime = c.Best > 0 ? c.Best : null,
        });
    }

    private static void EnterWorld(CarTracker c, double pct, double t)
    {
        c.InWorld = true;
        c.PrevPct = pct;
        c.PrevT = t;
        c.LastBoundary = -1;
        c.LineContinuous = false;
    }

    /// <summary>Finds the virtual loops crossed between the previous and this snapshot's lap fraction and emits them
    /// in travel order with interpolated crossing times. Implausible advances break continuity.</summary>
    private void DetectCrossings(CarTracker c, double pct, double t, List<LoopCrossingRow> loopRows, List<TimingEvent> output)
    {
        var delta = t - c.PrevT;
        if (delta <= 0)
        {
            if (delta < 0)
            {
                // Time rewind: adopt as new base and break continuity.
                c.PrevT = t;
                c.PrevPct = pct;
                c.LastBoundary = -1;
                c.LineContinuous = false;
            }
            return;
        }
        var startPct = c.PrevPct;
        var deltaPct = pct - startPct;
        // A drop of more than half a lap is read as wrapping past the start/finish line.
        if (deltaPct < -0.5)
            deltaPct += 1.0;
        c.PrevPct = pct;
        var prevT = c.PrevT;
        c.PrevT = t;

        // Movement over 0.15 of a lap per second plus 0.01, or going back more than 0.05, counts
        // as a jump such as a tow or a teleport to the pits.
        if (deltaPct > PctDeltaMaxFrac * delta + 0.01 || deltaPct < -0.05)
        {
            c.LastBoundary = -1;
            c.LineContinuous = false;
            return;
        }
        if (deltaPct <= 0)
            return;

        var endPct = startPct + deltaPct;
        var crossings = new List<(double Pct, int Id)>();
        foreach (var lp in cur!.Loops.Loops)
        {
            if (lp.Pct > startPct && lp.Pct <= endPct) { crossings.Add((lp.Pct, lp.Id)); }
            else if (lp.Pct + 1.0 > startPct && lp.Pct + 1.0 <= endPct) { crossings.Add((lp.Pct + 1.0, lp.Id)); }
        }
        if (endPct >= 1.0 && startPct < 1.0) // forward wrap across the start/finish line
            crossings.Add((1.0, 0));
        crossings.Sort((a, b) => a.Pct.CompareTo(b.Pct));
        foreach (var (pNext, id) in crossings)
        {
            var crossT = prevT + (pNext - startPct) / deltaPct * delta;
            EmitLineCrossing(c, id, Round4(cur.Base + crossT), crossT, loopRows, output);
        }
    }

    /// <summary>One detected loop crossing: loop row with segment time, intermediate marks, and lap resolution at the line.</summary>
    private void EmitLineCrossing(CarTracker c, int loopId, double tod, double crossT, List<LoopCrossingRow> loopRows, List<TimingEvent> output)
    {
        var r = cur!;
        var loops = r.Loops.Loops;
        var n = loops.Count;
        var prevId = loopId == 0 ? n : loopId - 1;
        var dt = c.LastBoundary == prevId && c.LastBoundaryTod > 0d && tod > c.LastBoundaryTod
            ? Round4(tod - c.LastBoundaryTod)
            : 0d;
        // Cell 0 holds the finish line; loop k goes into cell 3 + k.
        var pos = loopId == 0 ? 0 : 3 + loopId;
        var cells = new double?[4 + n];
        cells[pos] = tod;
        var segs = new SegmentCrossing[n + 1];
        segs[loopId == 0 ? n : loopId - 1] = new SegmentCrossing { Time = dt };
        loopRows.Add(new LoopCrossingRow
        {
            CompId = c.CompId, Pos = pos,
            PassType = loopId == 0 ? "1" : loops[loopId - 1].PassType,
            Tods = cells, Segments = segs,
        });
        c.LastBoundary = loopId;
        c.LastBoundaryTod = tod;
        if (loopId == r.Loops.Int1Id)
            c.Int1Tod = tod;
        else if (loopId == r.Loops.Int2Id)
            c.Int2Tod = tod;
        if (loopId == 0)
            Resolve(c, tod, crossT, output);
    }

    /// <summary>Line crossing: own lap and sector times, flush of an older pending lap, then park the new pending lap
    /// until the lap counter or the official time arrives.</summary>
    private void Resolve(CarTracker c, double crossTod, double crossClock, List<TimingEvent> output)
    {
        var r = cur!;
        double ownTime = 0, sec1 = 0, sec2 = 0, sec3 = 0;
        if (c.LineContinuous && c.LastLineTod is { } prev && crossTod > prev)
        {
            ownTime = Round4(crossTod - prev);
            if (c.Int1Tod is { } i1 && i1 > prev)
            {
                sec1 = Round4(i1 - prev);
                if (c.Int2Tod is { } i2 && i2 > i1)
                {
                    sec2 = Round4(i2 - i1);
                    sec3 = Round4(crossTod - i2);
                }
            }
        }

        if (c.Pending is { } orphan)
        {
            c.Pending = null;
            if (orphan.Counted || !r.IsRace)
                Emit(c, orphan, orphan.OwnTime, output);
        }

        var pend = new PendingLap
        {
            CrossTod = crossTod, CrossT = crossClock,
            OwnTime = ownTime, S1 = sec1, S2 = sec2, S3 = sec3,
            InPitLane = c.OnPit,
            Invalid = c.LastInvalid == true,
            // A sim that reports no official lap time for the car (-1) leaves the own time final.
            OwnOnly = c.LastOfficial < 0,
            OfficialBefore = c.LastOfficial, Deadline = crossClock + LapCountWaitS,
        };
        if (!r.IsRace)
        {
            c.Count++;
            pend.LapNo = c.Count;
        }
        else
            r.RaceCrossings.Add((c.LoneLcT is { } l0 && crossClock - l0 <= LapCountWaitS ? c.LoneLc : Math.Max(c.LastLc, 0) + 1, crossTod));

        // Lap counter already advanced shortly before the crossing: count immediately and wait for the official time.
        if (c.LoneLcT is { } lt && crossClock - lt <= LapCountWaitS)
        {
            pend.Counted = true;
            pend.Deadline = crossClock + OfficialWaitS;
            if (r.IsRace)
                pend.LapNo = c.LoneLc;
            c.LoneLcT = null;
        }
        c.Pending = pend;

        c.LastLineTod = crossTod;
        c.LineContinuous = true;
        c.Int1Tod = c.Int2Tod = null;
    }

    /// <summary>Lap counter advance: confirms a recent pending crossing, otherwise is remembered as a lone advance.</summary>
    private void TrackLapCount(CarTracker c, int lc, double t)
    {
        // -1 = the sim does not report the count.
        if (lc < 0)
            return;
        if (c.LastLc != int.MinValue && lc > c.LastLc && lc > 0)
        {
            if (c.Pending is { } p && !p.Counted && t - p.CrossT <= 1.5)
            {
                p.Counted = true;
                p.Deadline = p.CrossT + OfficialWaitS;
                if (cur!.IsRace)
                    p.LapNo = lc;
            }
            else
            {
                c.LoneLcT = t;
                c.LoneLc = lc;
                // An advance while the car was out of sight has no crossing to wait for.
                c.LoneInGap = !c.InWorld || !c.LineContinuous;
                c.LoneOfficialBefore = c.LastOfficial;
            }
        }
        c.LastLc = lc;
    }

    /// <summary>A lap counted out of sight (no crossing claimed it): reported with the official time once it
    /// changes, or without a time once the official wait is over.</summary>
    private void LoneLap(CarTracker c, double t, double tod, double official, List<TimingEvent> output)
    {
        if (!c.LoneInGap || c.LoneLcT is not { } lt || t - lt <= LapCountWaitS)
            return;
        var changed = official > 0 && official != c.LoneOfficialBefore;
        if (!changed && t - lt < OfficialWaitS && t >= lt)
            return;
        c.LoneLcT = null;
        c.LoneInGap = false;
        var r = cur!;
        var lap = new PendingLap
        {
            CrossTod = tod, CrossT = t, InPitLane = c.OnPit, OwnOnly = true, Counted = true,
            LapNo = r.IsRace ? c.LoneLc : c.Count + 1,
        };
        if (!r.IsRace)
            c.Count++;
        else
            r.RaceCrossings.Add((c.LoneLc, tod));
        Emit(c, lap, changed ? Round4(official) : 0d, output);
    }

    /// <summary>Pending lap: emit with the official time once it changes (own time when none comes), or with the own
    /// time at the deadline.</summary>
    private void Correct(CarTracker c, double t, double official, List<TimingEvent> output)
    {
        if (c.Pending is not { } p)
            return;
        if (p.Counted && (p.OwnOnly || official != p.OfficialBefore))
        {
            c.Pending = null;
            if (!p.OwnOnly && official > 0)
                Emit(c, p, Round4(official), output, c.State.LastSectors);
            else
                Emit(c, p, p.OwnTime, output);
            return;
        }
        if (t >= p.Deadline || t < p.CrossT)
        {
            c.Pending = null;
            if (p.Counted || !cur!.IsRace)
                Emit(c, p, p.OwnTime, output);
        }
    }

    /// <summary>Reports a completed lap: classification row (with race gaps) and, on a new session best, the fastest lap.</summary>
    private void Emit(CarTracker c, PendingLap p, double lapTime, List<TimingEvent> output, IReadOnlyList<double>? officialSectors = null)
    {
        var r = cur!;
        // Lap numbers must only increase. A lap at or below LapsDone is never reported again.
        if (p.LapNo is not { } lap || lap <= c.LapsDone)
            return;
        var s1 = p.S1;
        var s2 = p.S2;
        var s3 = p.S3;
        // The sim's own sector times go with its own lap time.
        if (officialSectors is { Count: 3 } && officialSectors.All(x => x > 0))
        {
            s1 = Round4(officialSectors[0]);
            s2 = Round4(officialSectors[1]);
            s3 = Round4(officialSectors[2]);
        }
        // Official time differs from the own time: the last sector takes the difference.
        else if (lapTime > 0 && s1 > 0 && s2 > 0 && Math.Abs(lapTime - p.OwnTime) > 0.0005)
        {
            s3 = Round4(lapTime - s1 - s2);
            if (s3 <= 0)
            {
                s1 = 0;
                s2 = 0;
                s3 = 0;
            }
        }
        c.LapsDone = lap;
        // Laps started in the pit lane, and laps the sim invalidated, never set a best time.
        var personalBest = lapTime > 0 && !p.InPitLane && !p.Invalid && (c.Best == 0 || lapTime < c.Best);
        if (personalBest)
        {
            c.Best = lapTime;
            c.BestLap = lap;
        }
        var row = new ClassificationRow
        {
            CompId = c.CompId, DriverId = c.DriverId, LastLap = lap,
            LastTime = lapTime > 0 ? lapTime : 0d,
            LastInvalid = p.Invalid,
            LastTod = p.CrossTod,
            LastSec1Time = s1, LastSec2Time = s2, LastSec3Time = s3,
            FastLap = c.BestLap > 0 ? c.BestLap : null,
            FastTime = c.Best > 0 ? c.Best : null,
            RaceTime = r.IsRace && r.GreenTod is { } gt && p.CrossTod > gt ? Round4(p.CrossTod - gt) : null,
            PitStops = c.PitStops,
        };
        if (r.IsRace)
        {
            var (gapLead, lapsLead, gapNext, lapsNext) = RaceGaps(lap, p.CrossTod);
            row = row with { GapLeadTime = gapLead, GapLeadLaps = lapsLead, GapNextTime = gapNext, GapNextLaps = lapsNext };
        }
        output.Add(Stamp(new ClassificationUpdated { Full = false, Rows = [row] }, p.CrossTod));
        if (personalBest && (r.SessionBest == 0 || lapTime < r.SessionBest))
        {
            r.SessionBest = lapTime;
            output.Add(Stamp(new FastestUpdated { Full = false, LapCompId = c.CompId, LapDriverId = c.DriverId, LapTime = lapTime }, p.CrossTod));
        }
    }

    /// <summary>Gaps to the leader and to the car ahead from the recorded race line crossings.</summary>
    private (double? LeadTime, int? LeadLaps, double? NextTime, int? NextLaps) RaceGaps(int lap, double tod)
    {
        var maxLap = 0;
        double? firstOnLap = null;
        double? prevOnLap = null;
        foreach (var (lapNo, crossTod) in cur!.RaceCrossings)
        {
            if (crossTod > tod + 5e-05)
                continue;
            maxLap = Math.Max(maxLap, lapNo);
            if (lapNo == lap)
            {
                firstOnLap ??= crossTod;
                if (crossTod < tod - 5e-05)
                    prevOnLap = crossTod;
            }
        }
        double? nextTime = prevOnLap is { } pv ? Round4(tod - pv) : null;
        if (maxLap > lap)
        {
            int? nextLaps = prevOnLap.HasValue ? null : 1;
            return (null, maxLap - lap, nextTime, nextLaps);
        }
        if (firstOnLap is not { } first || first >= tod - 5e-05)
            return (0d, null, 0d, null);
        return (Round4(tod - first), null, nextTime, null);
    }

    /// <summary>Pit lane entry/exit edges: passing plus pit-lane classification update.</summary>
    private void ApplyPitBit(CarTracker c, bool onPit, double tod, List<TimingEvent> output)
    {
        if (onPit && !c.OnPit)
        {
            c.OnPit = true;
            c.PitInTod = tod;
            c.PitStops++;
            output.Add(Stamp(new Passing { Id = c.CompId, Transmitter = "", PassType = "3", Time = tod, Sector = "", Active = "A" }, tod));
            output.Add(Stamp(new ClassificationUpdated { Rows = [new ClassificationRow { CompId = c.CompId, DriverId = c.DriverId, PitLaneFlag = "P", PitLaneIn = tod, PitStops = c.PitStops }] }, tod));
        }
        else if (!onPit && c.OnPit)
        {
            c.OnPit = false;
            double? pit = c.PitInTod is { } t0 && tod > t0 ? Round4(tod - t0) : null;
            c.PitInTod = null;
            output.Add(Stamp(new Passing { Id = c.CompId, Transmitter = "", PassType = "4", Time = tod, Sector = "", Active = "A" }, tod));
            output.Add(Stamp(new ClassificationUpdated { Rows = [new ClassificationRow { CompId = c.CompId, DriverId = c.DriverId, PitLaneFlag = "", PitLaneTime = pit, PitStops = c.PitStops }] }, tod));
        }
    }

    /// <summary>The feed's session status for a sim phase.</summary>
    private static (string Status, string Sub) Status(SimPhase phase) => phase switch
    {
        SimPhase.Green => ("Green", ""),
        SimPhase.FullCourseYellow => ("Yellow", "SafetyCar"),
        SimPhase.Red => ("Red", ""),
        SimPhase.Checkered => ("Checkered", ""),
        SimPhase.Ended => ("Ended", ""),
        _ => ("WaitStart", ""),
    };

    /// <summary>Session status changes (first green sets the green tod) and the once-per-second clock.</summary>
    private void SessionFlagEdges(SimSnapshot snapshot, double t, double tod, List<TimingEvent> output)
    {
        var r = cur!;
        var s = snapshot.Session;
        var (status, sub) = Status(s.Phase);
        if (status != r.Status || sub != r.Sub)
        {
            double? flagTime = tod;
            if (status == "Green" && r.GreenTod is null)
            {
                // Non-race session already green when first seen: the green dates from the session start.
                if (!r.IsRace && r.Status is "" or "WaitStart")
                    flagTime = Round4(r.Base);
                r.GreenTod = flagTime;
            }
            r.Status = status;
            r.Sub = sub;
            output.Add(Stamp(new FlagChanged { Origin = FlagOrigin.Session, Status = status, SubStatus = sub, Time = flagTime, EventCode = r.Code }, tod));
        }

        var second = (long)Math.Floor(t);
        if (second != r.LastClockSecond)
        {
            r.LastClockSecond = second;
            // Durations of a week or more are treated as not timed.
            var timed = s.TimeRemain.HasValue || s.Duration is < 604800d;
            var clockType = s.Laps.HasValue && (r.IsRace || !timed) ? "Laps" : timed ? "Time" : "Blank";
            var leaderLaps = snapshot.Cars.Select(c => c.Laps).DefaultIfEmpty(0).Max();
            int? count = clockType switch
            {
                "Time" => s.TimeRemain is { } left ? (int)Math.Ceiling(Math.Max(0d, left)) : null,
                "Laps" => Math.Max(0, s.Laps!.Value - Math.Max(0, leaderLaps)),
                _ => null,
            };
            var elapsed = r.GreenTod is { } green && tod > green ? (int)Math.Floor(tod - green) : 0;
            output.Add(Stamp(new ClockUpdated { ClockType = clockType, Count = count, Elapsed = elapsed, Status = status, SubStatus = sub }, tod));
        }
    }

    /// <summary>Position, tyre, finish state and practice gaps per car; a row goes out only when its signature changed.</summary>
    private void ClassificationOnChange(SimSnapshot snapshot, List<TimingEvent> output, double tod)
    {
        var r = cur!;
        var ranked = cars.Values.Where(x => x.Best > 0).OrderBy(x => x.Best).ThenBy(x => x.BestLap).ToList();
        var rows = new List<ClassificationRow>();
        foreach (var car in snapshot.Cars.OrderBy(x => x.Slot))
        {
            var c = cars[car.Slot];
            var pos = car.Position;
            var tyre = car.Tyre.Length > 0 ? car.Tyre : null;
            var posStatus = car.Finish switch { SimFinish.Dnf => "DNF", SimFinish.Disqualified => "DSQ", _ => null };
            double? gapLead = null;
            double? gapNext = null;
            if (!r.IsRace && c.Best > 0)
            {
                var rank = ranked.IndexOf(c);
                gapLead = rank > 0 ? Round4(c.Best - ranked[0].Best) : 0d;
                gapNext = rank > 0 ? Round4(c.Best - ranked[rank - 1].Best) : 0d;
            }
            // The key covers every value sent in the row.
            var key = string.Join('|', pos, c.DriverId, tyre, posStatus, c.Best, gapLead, gapNext);
            if (key != c.SentKey)
            {
                c.SentKey = key;
                rows.Add(new ClassificationRow
                {
                    CompId = c.CompId, DriverId = c.DriverId,
                    Pos = posStatus != null || pos <= 0 ? null : pos,
                    LivePos = posStatus != null || pos <= 0 ? null : pos,
                    Line = pos <= 0 ? null : pos,
                    PosStatus = posStatus,
                    FastLap = c.BestLap > 0 ? c.BestLap : null,
                    FastTime = c.Best > 0 ? c.Best : null,
                    GapLeadTime = gapLead,
                    GapNextTime = gapNext,
                    Tyre = tyre,
                });
            }
        }
        if (rows.Count > 0)
            output.Add(Stamp(new ClassificationUpdated { Full = false, Rows = rows }, tod));
    }
}

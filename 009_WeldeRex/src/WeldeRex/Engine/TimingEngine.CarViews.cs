/*
 * Builds the per-car view records that the engine publishes from its competitor state.
 * BuildCarView scans a car's laps for its best clean lap, top trap speed and per-sector bests,
 * merges live data, and fills a CarView. It then layers on stop status, run timing and, on
 * request, lap detail through successive record copies. ExtraLapBuilder turns a car's flag events
 * into timed or measured segments, and CarStatus decides whether an overdue car counts as stopped.
 * The remaining members are small lookups and accumulators used across the engine.
 */
namespace WeldeRex.Engine;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using TimingModel;

public sealed partial class TimingEngine
{
    // ---------------- Common ----------------

    private bool IsMatchingSession(SessionHistoryEntry session) => session.Key == SessionKey;

    /// <summary>
    /// A category matches only when its series equals the event's and its normalised pole side is
    /// non-empty.
    /// </summary>
    private bool IsMatchingCategory(CategoryInfo category)
        => category.Series == EventSeries && NormalizePoleSide(category.PolePos).Length > 0;

    private bool IsSeriesCategory(CategoryInfo category) => category.Series == EventSeries;

    /// <summary>
    /// Null report code or description are passed as empty strings, so the rule never receives
    /// null.
    /// </summary>
    private bool IsStartSet(GridRule rule)
        => rule.SetBy(eventInfo.ReportCode ?? "", EventCode, eventInfo.Description1 ?? "");

    /// <summary>
    /// Computed once per type and ordered by name with ordinal comparison, because reflection does
    /// not guarantee field order. It covers every instance field, private ones included, except
    /// delegate-typed fields and fields carrying TrackedFieldAttribute.
    /// </summary>
    private static readonly FieldInfo[] SnapshotFields = [.. typeof(TimingEngine).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .Where(f => !typeof(Delegate).IsAssignableFrom(f.FieldType))
        .Where(f => f.GetCustomAttribute<TrackedFieldAttribute>() is null)
        .OrderBy(f => f.Name, StringComparer.Ordinal)];

    /// <summary>
    /// When withDetail is false the result carries no lap list, runs, pit events or current-lap
    /// data. Each call runs ComputeStandings to look up this car's lap fraction.
    /// </summary>
    private CarView BuildCarView(CompetitorState car, bool withDetail, (Dictionary<CompetitorState, CarStatus> Status, bool HoldActive) stops)
    {
        var detail = car.Detail;
        CompetitorLap best = null;
        int trapBest = 0;
        var sectorBest = new double[3];
        foreach (var lap in car.Laps)
        {
            // A strict less-than keeps the earliest lap when two clean laps tie.
            if (IsCleanLap(lap) && (best == null || lap.TimeValue < best.TimeValue)) best = lap;
            if (lap.SpeedTrap > trapBest) trapBest = lap.SpeedTrap;
            // Sector bests come from valid laps and from invalid laps that IsCutInvalid accepts.
            // Within those laps, sectors flagged by GetInvalidSectors are still skipped.
            if (!lap.Invalid || IsCutInvalid(lap))
            {
                bool[] invalidSectors = GetInvalidSectors(car, lap);
                for (int i = 0; i < 3; i++)
                {
                    double time = lap.SectorTime(i);
                    // Zero means no time. Sector 1 of an out-lap and sector 3 of an in-lap are
                    // ignored, so a 31.2 s first sector on an out-lap never becomes a best.
                    if (time > 0 && !invalidSectors[i] && (i != 0 || !lap.OutLap) && (i != 2 || !lap.InLap)
                        && (sectorBest[i] == 0 || time < sectorBest[i]))
                        sectorBest[i] = time;
                }
            }
        }
        MergeLiveSectorBests(car, sectorBest);
        // Ideal needs all three sector bests. For example, 30.1234 + 40.5 + 29.25 gives 99.8734;
        // if any sector is missing, the result is 0 rather than a partial sum.
        double ideal = sectorBest.All(x => x != 0) ? TimingMath.RoundToDecimals(sectorBest.Sum(), 4) : 0;
        var (bestTime, bestLap, bestFeedReported) = ResolveWitnessedTime(car, best);
        double[] microBest = ProjectValues(GetLiveMicroBests(car));
        // Null, not 0, when there are no micro bests or any of them is still zero.
        double? idealMicro = microBest.Length == 0 || !microBest.All(x => x != 0)
            ? null
            : TimingMath.RoundToDecimals(microBest.Sum(), 4);
        // Cars absent from the standings get a fraction of null, which is not estimated and has no
        // pace.
        var fraction = ComputeStandings().Fractions.TryGetValue(car.CompId, out var found)
            ? found
            : new FractionInfo(null, false, null);
        double? lapFraction = fraction.Fraction;
        bool fractionEstimated = fraction.Estimated;
        bool inPit = IsInPitLane(car);
        int grid = gridLines.GetValueOrDefault(car.CompId, 0);
        var driver = car.FindDriver(detail.DriverId);
        var lastLap = car.Laps.Count > 0 ? car.Laps[car.Laps.Count - 1] : null;

        // PosChange is grid minus position and is set only in races when both are known; grid 8
        // and position 3 gives +5. ExtraLaps is an empty list unless the car has pre-start or
        // after-flag records.
        var view = new CarView
        {
            CompId = car.CompId,
            Number = car.Number,
            Driver = driver?.Name ?? car.FirstDriverName,
            Abbrev = driver?.Abbrev ?? car.FirstDriverAbbrev,
            Drivers = new ArrayReadOnlyList<DriverView>(car.Drivers.ToArray()),
            Class = car.Class,
            ClassName = car.ClassName,
            Vehicle = car.Vehicle,
            Sponsor = car.Sponsor,
            Team = car.Team,
            InSession = car.InSession,
            Pos = car.Pos,
            PosStatus = car.PosStatus,
            LivePos = car.LivePos,
            Grid = grid,
            LapsDone = car.LastLapNo,
            PitStops = detail.PitStops.GetValueOrDefault(),
            GapLead = detail.GapLeadTime,
            GapLeadLaps = detail.GapLeadLaps,
            GapNext = detail.GapNextTime,
            GapNextLaps = detail.GapNextLaps,
            LastTime = detail.LastTime > 0 ? detail.LastTime : null,
            FastTime = detail.FastTime.GetValueOrDefault(),
            FastLap = detail.FastLap.GetValueOrDefault(),
            Best = new BestLap { Time = bestTime, Lap = bestLap },
            BestFeedReported = bestFeedReported,
            LapsNotCaptured = car.LapsNotCaptured,
            Partial = car.LapsNotCaptured > 0,
            SectorBest = sectorBest,
            Ideal = ideal,
            MicroBest = microBest,
            IdealMicro = idealMicro,
            Tyre = detail.Tyre ?? "",
            Info = detail.Info ?? "",
            InPit = inPit,
            PitEntryTod = car.PitOpen?.Entry,
            PitLaneTotalS = TotalPitTime(car),
            LapFraction = lapFraction,
            LapFractionEstimated = lapFraction.HasValue & fractionEstimated,
            PaceMps = fraction.SpeedMps,
            PosChange = grid == 0 || car.Pos == 0 || !IsRace ? null : grid - car.Pos,
            SpeedTrapBest = trapBest,
            LastSectors = lastLap != null ? new ArrayReadOnlyList<double?>(new double?[] { lastLap.S1, lastLap.S2, lastLap.S3 }) : null,
            LastMicro = ProjectSegments(lastLap?.Micro),
            ToGo = GetViewOrDefault(car),
            PointsMeeting = detail.PointsMeeting,
            LivePointsMeeting = detail.LivePointsMeeting,
            KerbHops = CountLimitsOfKind(car, RecordKind.Lap),
            ShortCuts = CountLimitsOfKind(car, RecordKind.Sector),
            KerbHopLimit = GetCurbHopLimit(car),
            TrackLimitActive = GetPendingTrackLimit(car),
            ExtraLaps = car.PreStart.Count == 0 && car.AfterFlag.Count == 0 ? new List<ExtraLapView>() : BuildExtraLaps(car),
        };

        // Stop state is ignored while the engine is inactive or points are finalised, so no car
        // shows as stopped then.
        var status = !isActive || PointsFinalised
            ? CarStatus.Default
            : stops.Status.GetValueOrDefault(car, CarStatus.Default);
        bool isOut = IsOut(car, inPit);
        // Out takes precedence: a car that is out is never also reported as stopped.
        bool stopped = status.IsBlocking(stops.HoldActive) && !isOut;
        var (trapAvg, trapLaps) = GetAverageSpeedTrap(car);
        view = view with
        {
            OverdueS = status.OverdueS,
            Stopped = stopped,
            LastSeen = stopped | isOut ? ToLastSeenView(car) : null,
            Out = isOut,
            OutTod = isOut ? (car.OutTod ?? car.LastLoopTod) : null,
            TrapAvgKmh = trapAvg,
            TrapAvgLaps = trapLaps,
            TrapBestKmh = trapBest > 0 ? trapBest : null,
            SecondBest = BuildSecondBest(car),
        };
        view = WithRunTiming(view, car);
        if (!withDetail) return view;
        return WithLapDetail(view, car);
    }

    /// <summary>
    /// Expects a view already built by BuildCarView, because it reads InPit, Stopped and Out from
    /// it.
    /// </summary>
    private CarView WithLapDetail(CarView view, CompetitorState car)
    {
        bool inPit = view.InPit;
        bool stoppedOrOut = view.Stopped || view.Out;
        bool loopDue = IsLoopDue(car);
        double?[] segments = BuildSegmentTimes(car);
        // Working on a copy lets the last run be shown as closed without changing car.Runs.
        var runs = car.Runs.ToList();
        // While an in-lap is pending, the final run is presented as closed even though the stored
        // run is still open.
        if (car.PendingIn && runs.Count > 0 && runs[runs.Count - 1].Open)
            runs[runs.Count - 1] = runs[runs.Count - 1] with { Open = false };

        // When a loop is due, the current lap restarts at the present time of day and the
        // last-loop index resets to 0.
        return view with
        {
            Laps = new ListSnapshot<LapView>(car.Laps.Select(l => BuildLapView(car, l)).ToList()),
            Runs = runs,
            PitEvents = new ListSnapshot<PitEventView>(car.PitEvents.Select(p => p.ToView()).ToList()),
            Current = !CanEnterPitLane(car, inPit, stoppedOrOut) ? null : new CurrentLapView
            {
                Lap = car.LastLapNo + 1,
                Segs = ProjectSegments(segments) ?? Array.Empty<double?>(),
                Sectors = ComputeLiveDeltas(car),
                Micro = ProjectSegments(ProjectSegmentTimes(car)) ?? Array.Empty<double?>(),
                Started = loopDue ? CurrentTod(car) : car.CurLapStart,
                LastLoop = loopDue ? 0 : car.LastLoop,
                LastLoopTod = loopDue ? CurrentTod(car) : car.LastLoopTod,
                InLap = car.PendingIn,
                OutLap = !car.PendingIn && (car.PendingOut || !IsRace && car.LastLapNo == 0),
            },
        };
    }

    /// <summary>
    /// An index past the end yields double.MaxValue, so a missing lap compares as slower or later
    /// than any real one.
    /// </summary>
    internal static double LapTimeAt(List<CompetitorLap> laps, int index)
        => index >= laps.Count ? double.MaxValue : laps[index].TimeValue;

    internal static double LapEndTodAt(List<CompetitorLap> laps, int index)
        => index >= laps.Count ? double.MaxValue : laps[index].TodEnd;

    private bool MatchesPaceMemory(KeyValuePair<string, double> entry)
        => PaceMemory.TryGetValue(entry.Key, out var value) && value == entry.Value;

    /// <summary>
    /// Walks the records from newest to oldest and keeps at most three. A record qualifies when it
    /// ended within the 120 s before now (allowing TodTolerance ahead), after the state start, and
    /// matches the class and out-lap flag. The stack buffer avoids a heap allocation.
    /// </summary>
    private double? MedianRecentDuration(bool outLap, ref ScanState state)
    {
        Span<double> durations = stackalloc double[3];
        int count = 0;
        for (int i = state.list.Count - 1; i >= 0 && count < 3; i--)
        {
            var record = state.list[i];
            if (!(record.TodEnd <= state.now - 120) && !(record.TodEnd > state.now + TodTolerance)
                && record.TodEnd > StateStartTod && record.Class == state.classIndex && record.Out == outLap)
                durations[count++] = record.Dur;
        }
        if (count == 0) return null;
        durations.Slice(0, count).Sort();
        // Three values give the median: 95, 92 and 98 sort to 92, 95, 98 and return 95. Two values
        // give their mean, one value is returned as is, and none returns null.
        return count == 3 ? durations[1] : count == 2 ? (durations[0] + durations[1]) / 2 : durations[0];
    }

    /// <summary>
    /// An explicit class on the line wins. Otherwise the class is used only if every car shares it,
    /// and an empty list gives "".
    /// </summary>
    internal static string PointsClass(PointsLine line, List<CompetitorState> cars)
    {
        if (!string.IsNullOrEmpty(line?.Class)) return line.Class;
        return cars.Count > 0 && cars.All(c => c.Class == cars[0].Class) ? cars[0].Class : "";
    }

    /// <summary>
    /// int.MinValue marks an unknown value on either side; for example, 5 and 2 give 3.
    /// </summary>
    internal static int? DiffOrNull<T>(int left, int right)
        => left != int.MinValue && right != int.MinValue ? left - right : null;

    private bool HasBaselinePoints(CompetitorState car) => BaselineMeetingPoints.ContainsKey(car.CompId);

    /// <summary>
    /// Throws if the car has no baseline entry, so check HasBaselinePoints first.
    /// </summary>
    private int BaselinePointsOf(CompetitorState car) => BaselineMeetingPoints[car.CompId];

    /// <summary>
    /// Live position is used when positive; zero or negative falls back to the official position.
    /// </summary>
    internal static int EffectivePos(CompetitorState car) => car.LivePos <= 0 ? car.Pos : car.LivePos;

    /// <summary>
    /// Returns null when no car in session holds that position.
    /// </summary>
    private CompetitorState CarAtPos(int pos) => cars.FirstOrDefault(c => c.InSession && c.Pos == pos);

    private CompetitorState CarAtLivePos(int pos) => cars.FirstOrDefault(c => c.InSession && EffectivePos(c) == pos);

    /// <summary>
    /// Adding the length before the second modulo keeps the result non-negative. On a 5000 m lap,
    /// from 4800 to 200 gives -4600, then 400, then 400 m.
    /// </summary>
    private static double ForwardDistance(double from, double to, ref Extent extent)
        => ((to - from) % extent.len + extent.len) % extent.len;

    private bool MatchesFlagState(KeyValuePair<string, bool> entry)
        => flagStates.TryGetValue(entry.Key, out var value) && value == entry.Value;

    internal static void AddSample(Dictionary<string, List<double>> samples, string key, double value)
    {
        // Creates the key's list on first use.
        if (!samples.TryGetValue(key, out var list)) samples[key] = list = new List<double>();
        list.Add(value);
    }

    internal static void AddToFirst(Dictionary<string, List<double>> samples, string key, double value)
    {
        // A missing or empty list is replaced by a one-element list. Otherwise the value is added
        // into the first element rather than appended.
        if (!samples.TryGetValue(key, out var list) || list.Count == 0)
        {
            samples[key] = [value];
            return;
        }
        list[0] += value;
    }

    /// <summary>
    /// Both bounds are exclusive, and null input gives null.
    /// </summary>
    internal static double? ValueBetween(double? value, double min, double max)
        => value is double v && v > min && v < max ? v : null;

    private FlagEntry WithWallClock(FlagEntry entry) => entry with { WallUtc = ToIsoTimestamp(entry.Tod) };

    private MessageEntry WithWallClock(MessageEntry entry) => entry with { WallUtc = ToIsoTimestamp(entry.Tod) };

    /// <summary>
    /// A loop whose index lies beyond liveLoopFlags is reported as not live.
    /// </summary>
    private LoopView ToLoopView(TrackLoop loop, int index) => new LoopView
    {
        Id = loop.Id,
        Type = loop.Type,
        FromMain = loop.FromMainMetres.GetValueOrDefault(),
        Live = index < liveLoopFlags.Length && liveLoopFlags[index]
    };

    /// <summary>
    /// Holds at most one open segment at a time. Each closed segment with a recorded end becomes an
    /// ExtraLapView of the given kind, numbered from 1 in closing order.
    /// </summary>
    private sealed class ExtraLapBuilder
    {
        private TimingEngine engine;
        private List<ExtraLapView> laps;
        private string kind2;
        private bool hasOpenSegment;
        private string startKind;
        private double startTod;
        private double? startMetres;
        private bool startEstimated;
        private double endTod;
        private double? endMetres;
        private bool hasEnd;
        private int count;

        public ExtraLapBuilder(TimingEngine engine, List<ExtraLapView> laps, string kind)
        {
            this.engine = engine;
            this.laps = laps;
            kind2 = kind;
            startKind = "";
        }

        /// <summary>
        /// The end starts equal to the start with hasEnd false, so a segment that never receives an
        /// end is dropped when closed.
        /// </summary>
        public void OpenSegment(string from, double tod, double? metres, bool estimated)
        {
            hasOpenSegment = true; startKind = from; startTod = tod; startMetres = metres;
            startEstimated = estimated; endTod = tod; endMetres = metres; hasEnd = false;
        }

        public void HandleFlag(FlagEvent e)
        {
            // A gap of more than 150 s since the last end closes the open segment as an estimated
            // segment ending at the grid.
            if (hasOpenSegment && e.Tod - endTod > 150) CloseSegment("grid", null, true);
            var metres = engine.PitDistanceFor(e.Type);
            switch (e.Type)
            {
                case "4":
                    CloseSegment("last_seen", null, true);
                    OpenSegment("pit_exit", e.Tod, metres, false);
                    break;
                // These types end the open segment at the pit distance, and the segment is timed.
                case "2": case "3":
                    if (hasOpenSegment) { SetSegmentEnd(e.Tod, metres); CloseSegment("pit_lane", metres, false); }
                    break;
                case "1":
                    // A repeat "1" within 20 s of a segment that started at the line is ignored,
                    // so the original start is kept.
                    if (hasOpenSegment && (startKind != "line" || !(e.Tod - startTod < 20)))
                    {
                        SetSegmentEnd(e.Tod, metres);
                        CloseSegment("line", 0, false);
                    }
                    if (!hasOpenSegment) OpenSegment("line", e.Tod, 0, false);
                    break;
                default:
                    // Other types open an estimated segment from the grid at 0 m if none is open,
                    // then push the end forward.
                    if (!hasOpenSegment) OpenSegment("grid", e.Tod, 0, true);
                    SetSegmentEnd(e.Tod, metres);
                    break;
            }
        }

        private void SetSegmentEnd(double tod, double? metres)
        {
            endTod = tod; endMetres = metres; hasEnd = true;
        }

        public void CloseSegment(string to, double? metres, bool estimated)
        {
            // Closing with nothing open is a no-op; a segment with no end is discarded without
            // being added.
            if (!hasOpenSegment) return;
            hasOpenSegment = false;
            if (!hasEnd) return;
            var track = engine.TrackMetres;
            // Explicit metres win, a grid end is 0 m, and otherwise the last recorded end distance
            // is used.
            double? endAt = metres ?? (to == "grid" ? 0d : endMetres);
            double? gap = null;
            if (startMetres is double a && endAt is double b && track > 0)
            {
                double m = b - a;
                // A difference of 1 m or less is taken as a wrap past the line. On a 4000 m lap,
                // 3500 to 200 gives -3300 + 4000 = 700 m, and line to line gives 4000 m.
                gap = m <= 1 ? m + track : m;
            }
            // Only segments that do not start at the grid and end at the line or pit lane get a
            // time, rounded to 4 decimals.
            bool timed = startKind != "grid" && (to == "line" || to == "pit_lane");
            laps.Add(new ExtraLapView
            {
                Kind = kind2, N = ++count, TodStart = startTod, TodEnd = endTod,
                Time = timed ? TimingMath.RoundToDecimals(endTod - startTod, 4) : null,
                From = startKind, To = to, Metres = gap is { } m2 ? Math.Round(m2) : null,
                MetresEstimated = gap.HasValue && (startEstimated | estimated)
            });
        }
    }

    private readonly partial struct CarStatus : IEquatable<CarStatus>
    {
        private readonly double? overdueS;
        private readonly double threshold;
        private readonly bool late;
        private readonly bool outOfHold;
        private readonly bool excused;
        private readonly bool parked;
        private readonly bool beyond;

        /// <summary>
        /// Beyond defaults to true, so callers that omit it get a status that can block.
        /// </summary>
        public CarStatus(double? OverdueS, double Threshold, bool Late, bool OutOfHold = false, bool Excused = false, bool Parked = false, bool Beyond = true)
        {
            overdueS = OverdueS;
            threshold = Threshold;
            late = Late;
            outOfHold = OutOfHold;
            excused = Excused;
            parked = Parked;
            beyond = Beyond;
        }

        public double? OverdueS { get => overdueS; init => overdueS = value; }
        public double Threshold { get => threshold; init => threshold = value; }
        public bool Late { get => late; init => late = value; }
        public bool OutOfHold { get => outOfHold; init => outOfHold = value; }
        public bool Excused { get => excused; init => excused = value; }
        public bool Parked { get => parked; init => parked = value; }
        public bool Beyond { get => beyond; init => beyond = value; }

        /// <summary>
        /// Blocks only when late, beyond and neither parked nor excused. While a hold is active, it
        /// also requires OutOfHold.
        /// </summary>
        public bool IsBlocking(bool holdActive)
            => Late && Beyond && !Parked && !Excused && (!holdActive || OutOfHold);

        /// <summary>
        /// Formats as "StopState { OverdueS = …, … }" with all seven values, for diagnostics.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("StopState");
            builder.Append(" { ");
            if (AppendFields(builder)) builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendFields(StringBuilder builder)
        {
            builder.Append("OverdueS = ");
            builder.Append(OverdueS.ToString());
            builder.Append(", Threshold = ");
            builder.Append(Threshold.ToString());
            builder.Append(", Late = ");
            builder.Append(Late.ToString());
            builder.Append(", OutOfHold = ");
            builder.Append(OutOfHold.ToString());
            builder.Append(", Excused = ");
            builder.Append(Excused.ToString());
            builder.Append(", Parked = ");
            builder.Append(Parked.ToString());
            builder.Append(", Beyond = ");
            builder.Append(Beyond.ToString());
            return true;
        }

        public static bool operator !=(CarStatus left, CarStatus right) => !(left == right);

        public static bool operator ==(CarStatus left, CarStatus right) => left.Equals(right);
    }
}

/*
 * Assembles read-only views of the timing state for callers. Snapshot takes one set of car
 * statuses from GetStates and uses it for every car view it builds. It builds views for in-session
 * cars, adds team entry numbers that have no live view, and orders every number by length and then
 * ordinal. It then adds session info, field bests, flag periods, track-limit data and counters.
 * GetCar builds one view the same way, and BuildFastest scans all competitors' laps for the best
 * lap, sectors and micro-sectors.
 */
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using TimingModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeldeRex.Engine;

public sealed partial class TimingEngine
{
    public SessionSnapshot Snapshot()
    {
        (Dictionary<CompetitorState, CarStatus>, bool) states = GetStates();
        List<CarView> cars = BuildCarViews(states);
        // If two views share a number, the later one in the ordered list replaces the earlier one
        // in this map.
        Dictionary<string, CarView> carsByNum = new Dictionary<string, CarView>(cars.Count, StringComparer.Ordinal);
        foreach (CarView c in cars) { carsByNum[c.Number] = c; }

        List<string> allNumbers = new List<string>(carsByNum.Keys);
        SessionInfo session = BuildSessionInfo();
        IReadOnlyList<string> entries = ResolveTeamCars(session);
        foreach (string n in entries)
        {
            // Team entries with no live view are added so the map still has a key for them; they
            // get a stored-state or empty view below.
            if (!carsByNum.ContainsKey(n)) { allNumbers.Add(n); }
        }
        // Sorting by length first gives numeric-looking order for digit strings: "7", "12", "101"
        // rather than the plain ordinal "101", "12", "7".
        allNumbers.Sort((a, b) => a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b));
        Dictionary<string, CarView> carsMap = new Dictionary<string, CarView>(allNumbers.Count, StringComparer.Ordinal);
        foreach (string n in allNumbers)
        {
            // Cars that have a live view (run timing already in) and a matching competitor entry get
            // their laps, runs and pit visits merged in. Any other number falls back to its stored
            // state, or to an empty out-of-session view when no state exists.
            if (carsByNum.TryGetValue(n, out CarView v) && entriesByCompId.TryGetValue(v.CompId, out CompetitorState c))
            {
                // The live view is kept and gets that competitor's laps, runs and pit visits
                // merged in.
                carsMap[n] = WithLapDetail(v, c);
            }
            else if (!carsMap.ContainsKey(n))
            {
                // The ContainsKey check means a number that appears twice in allNumbers is only
                // built once, and the first entry stays.
                carsMap[n] = carsByNumber.TryGetValue(n, out CompetitorState p) ? BuildCarView(p, true, states) : new CarView
                {
                    Number = n, InSession = false,
                    Laps = Array.Empty<LapView>(), Runs = Array.Empty<RunView>()
                };
            }
        }
        // Safety-car and red-flag periods that are still open are always kept. Closed ones are
        // kept only when End minus Start is more than 1, so Start 100 with End 101 is dropped.
        // AllCars is filled only when the resolved entries differ in count from teamCars;
        // otherwise it is null.
        return new SessionSnapshot
        {
            Version = FeedVersion,
            Session = session,
            Flags = new ListSnapshot<FlagEntry>(flagEntries.Select(CopyFlagEntry).ToList()),
            ScPeriods = new ListSnapshot<FlagPeriod>(safetyCarPeriods.Where(p => !p.End.HasValue || p.End.Value - p.Start > 1).Select(p => p.ToPeriod()).ToList()),
            RedPeriods = new ListSnapshot<FlagPeriod>(redFlagPeriods.Where(p => !p.End.HasValue || p.End.Value - p.Start > 1).Select(p => p.ToPeriod()).ToList()),
            Messages = new ListSnapshot<MessageEntry>(messageEntries.Select(CopyMessageEntry).ToList()),
            Team = new TeamInfo
            {
                Name = teamName,
                Cars = new ArrayReadOnlyList<string>(entries.ToArray()),
                AllCars = entries.Count != teamCars.Count ? new ArrayReadOnlyList<string>(teamCars.ToArray()) : null,
            },
            Cars = carsMap,
            Field = cars,
            AllNumbers = new ListSnapshot<string>(carsByNumber.Keys.OrderBy(s => s.Length).ThenBy(s => s, StringComparer.Ordinal).ToList()),
            Counters = new EngineCounters { Events = dataVersion, Unrecognised = ignoredCount, FeedGaps = feedGapCount, Laps = lapCount, Corrections = correctionCount },
            History = new ArrayReadOnlyList<SessionHistoryEntry>(sessionHistory.ToArray()),
            OrderDiscrepancies = BuildDiscrepancyView(),
            ToGo = BuildSessionView(),
            TrackLimits = BuildTrackLimitsView(),
            SafetyCar = BuildSafetyCarView(),
        };
    }

    /// <summary>
    /// Returns null for a null or unknown number. Otherwise it builds a view from a fresh GetStates
    /// call, using the same second argument as the stored-state fallback in Snapshot.
    /// </summary>
    public CarView GetCar(string number)
    {
        if (number == null || !carsByNumber.TryGetValue(number, out CompetitorState car)) { return null; }
        return BuildCarView(car, true, GetStates());
    }

    private TrackLimitsSessionView BuildTrackLimitsView()
    {
        List<TrackLimitLoopView> loopsView = new List<TrackLimitLoopView>();
        // Lap loops are listed before sector loops, each in the order GetLimitLoops returns them.
        foreach (RecordKind kind in new[] { RecordKind.Lap, RecordKind.Sector })
        {
            foreach (WeldeRex.Contracts.Events.TrackLimitLoop l in GetLimitLoops(kind))
            {
                // Seen is looked up by pass type, so loops that share a pass type show the same
                // count. A pass type with no count shows 0.
                string passType = PassTypeFor(kind, l.Id);
                DetectionLoop det = FindDetectionLoop(kind, l.Id);
                loopsView.Add(new TrackLimitLoopView
                {
                    Kind = LimitKindKey(kind), Id = l.Id, Description = l.Description,
                    Turn = GetLoopTurn(kind, l.Id), PassType = passType,
                    PassTypeConfirmed = det?.PassTypeConfirmed ?? false,
                    D = det?.D,
                    Seen = limitCounts.GetValueOrDefault(passType),
                });
            }
        }
        // Totals are copied into an ordinal SortedDictionary, so keys come out in a stable order.
        // A missing eventInfo gives empty display strings.
        return new TrackLimitsSessionView
        {
            Events = new ListSnapshot<TrackLimitView>(allLimits.Select(BuildTrackLimitView).ToList()),
            Loops = loopsView,
            UnmatchedPassTypes = new SortedDictionary<string, int>(limitTotals, StringComparer.Ordinal),
            ShowCurbHops = eventInfo?.ShowCurbHops ?? "",
            ShowShortCut = eventInfo?.ShowShortCut ?? "",
            KerbHopsInvalidate = kerbHopsInvalid,
        };
    }

    private SessionInfo BuildSessionInfo()
    {
        // Each info field is read once into a local, so all of the properties below come from the
        // same object.
        EventInfo info = eventInfo;
        TrackInfo track = trackInfo;
        MeetingInfo meeting = meetingInfo;
        CategoryMatch category = FindCategory();
        // When no category matches, a null rule is passed in to build the grids.
        List<GridView> grids = BuildQualifyingGrids(category?.Rule);
        return new SessionInfo
        {
            Grids = grids,
            Grid = BuildSessionGrid(grids),
            Points = BuildPointsView(),
            Category = ToCategoryView(category),
            Active = isActive,
            Finalized = PointsFinalised,
            Key = SessionKey,
            Code = EventCode,
            ReportCode = info?.ReportCode ?? "",
            Series = EventSeries,
            SeriesShort = StripYearPrefix(EventSeries),
            Description = info?.Description1 ?? "",
            Type = SessionType,
            IsRace = IsRace,
            ScheduledDate = info?.ScheduledDate ?? "",
            ScheduledStart = info?.ScheduledStart ?? "",
            LengthS = info?.Seconds ?? 0,
            LengthLaps = info?.Laps ?? 0,
            Status = RaceStatus,
            SubStatus = flagSubStatus,
            Clock = clock,
            StartedTod = LiveUpdates,
            Formation = InFormation,
            RaceStartTod = RaceStartTod,
            EndedTod = ProvisionalUpdates,
            LastTod = currentTod,
            Meeting = new MeetingView
            {
                Description = meeting?.Description ?? "",
                Date = meeting?.Date ?? "",
                TimingBy = meeting?.TimingBy ?? "",
            },
            Track = new TrackView
            {
                Name = track?.Name ?? "",
                Code = track?.Code ?? "",
                LengthKm = track?.LengthKm ?? 0,
                Loops = new ListSnapshot<LoopView>(trackLoops.Select(ToLoopView).ToList()),
                Nseg = Nseg,
                Int1Seg = CountSegmentsBefore(int1SegIndex),
                Int2Seg = CountSegmentsBefore(int2SegIndex),
                PitSpeed = track?.PitSpeed ?? "",
                PitLengthMetres = track?.PitLengthMetres,
                DriveThruS = track?.DriveThruSecs,
                PitEntryFromMain = PitEntryMetres,
                PitExitFromMain = PitExitMetres,
                LapRecord = new LapRecordView
                {
                    Time = info?.LapRecordTime ?? 0,
                    Driver = info?.LapRecordDriver ?? "",
                    Vehicle = info?.LapRecordVehicle ?? "",
                },
            },
            Classes = new Dictionary<string, string>(classDescriptions, StringComparer.Ordinal),
            Fastest = BuildFastest(),
            Entries = cars.Count(c => c.InSession),
        };
    }

    private FastestView BuildFastest()
    {
        // Zero means no value found yet, both for the best time and for each sector and
        // micro-sector minimum.
        double bestTime = 0;
        string bestCar = "";
        string bestDriver = "";
        int bestLap = 0;
        bool feedReported = false;
        double[] sectors = new double[3];
        string[] sectorCars = new[] { "", "", "" };
        double[] micro = new double[loopCount];
        foreach (CompetitorState car in cars)
        {
            foreach (CompetitorLap lap in car.Laps)
            {
                // Laps run under safety car or red flag are skipped, and so is lap 1 of a race.
                if (lap.Sc || lap.Red) { continue; }
                if (IsRace && lap.Lap == 1) { continue; }
                bool cutCounts = lap.Invalid && IsCutInvalid(lap);
                // A lap goes on if it is valid with a positive time, or if it is invalid only in
                // the way IsCutInvalid accepts. Such cut laps can still give sector bests but
                // never the best lap, because the check below needs a valid lap.
                if (!(lap.TimeValue > 0 && !lap.Invalid || cutCounts)) { continue; }
                bool[] invalidSectors = GetInvalidSectors(car, lap);
                if (!lap.Invalid && !lap.TimeDerived && !lap.OutLap && !lap.InLap && (bestTime == 0 || lap.TimeValue < bestTime))
                {
                    bestTime = lap.TimeValue;
                    bestCar = car.Number;
                    bestLap = lap.Lap;
                    bestDriver = lap.Driver.Length > 0 ? lap.Driver : car.FirstDriverName;
                }
                for (int k = 0; k < 3; k++)
                {
                    double s = lap.SectorTime(k);
                    if (!(s > 0) || invalidSectors[k]) { continue; }
                    // Sector 1 of an out lap and sector 3 of an in lap are left out of the sector
                    // bests.
                    if (k == 0 && lap.OutLap) { continue; }
                    if (k == 2 && lap.InLap) { continue; }
                    if (sectors[k] == 0 || s < sectors[k])
                    {
                        sectors[k] = s;
                        sectorCars[k] = car.Number;
                    }
                }
                // Micro-sectors come only from complete, valid, flying laps. Null entries count as
                // 0 and are skipped, and entries beyond loopCount are ignored.
                if (!lap.Invalid && lap.MicroComplete && !lap.OutLap && !lap.InLap && lap.Micro != null)
                {
                    double?[] lapMicro = lap.Micro;
                    for (int i = 0; i < lapMicro.Length && i < micro.Length; i++)
                    {
                        double v = lapMicro[i] ?? 0;
                        if (v != 0 && (micro[i] == 0 || v < micro[i]))
                        {
                            micro[i] = v;
                        }
                    }
                }
            }
        }
        // Feed-reported seed times are checked after all laps. A seed wins only if it beats the
        // lap best by more than TodTolerance: if TodTolerance were 0.05 with a best of 90.000, the
        // seed must be below 89.95.
        foreach (CompetitorState car in cars)
        {
            SeedTime seed = car.Seed;
            if (seed != null && (bestTime == 0 || seed.Time < bestTime - TodTolerance))
            {
                bestTime = seed.Time;
                bestCar = car.Number;
                bestLap = seed.Lap;
                bestDriver = seed.Driver;
                feedReported = true;
            }
        }
        ComputeFieldBests(sectors, sectorCars, micro);
        // micro is replaced by the array ProjectValues returns after the field bests have been
        // computed.
        micro = ProjectValues(micro);
        return new FastestView
        {
            Time = bestTime,
            Car = bestCar,
            Lap = bestLap,
            Driver = bestDriver,
            FeedReported = feedReported,
            Sectors = sectors,
            SectorCars = sectorCars,
            Micro = micro,
            IdealField = sectors.All(x => x != 0) ? TimingMath.RoundToDecimals(sectors.Sum(), 4) : 0,
            IdealMicroField = micro.Length == 0 || !micro.All(x => x != 0) ? 0 : TimingMath.RoundToDecimals(micro.Sum(), 4),
        };
    }

    private List<CarView> BuildCarViews((Dictionary<CompetitorState, CarStatus>, bool) stops)
    {
        // Cars with position 0 are sorted as 999, which puts them after placed cars. Ties are
        // broken by plain ordinal number order, so "10" comes before "9", unlike the length-first
        // sort in Snapshot.
        List<CarView> views = cars
            .Where(c => c.InSession)
            .Select(c => BuildCarView(c, false, stops))
            .OrderBy(r => r.Pos != 0 ? r.Pos : 999)
            .ThenBy(r => r.Number, StringComparer.Ordinal)
            .ToList();
        // Class positions come from walking the sorted list. Classes A, B, A get ClassPos 1, 1, 2.
        // Each view is replaced by a with-expression copy that carries its class position.
        Dictionary<string, int> classCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < views.Count; i++)
        {
            string cls = views[i].Class;
            classCounts[cls] = classCounts.GetValueOrDefault(cls) + 1;
            views[i] = views[i] with { ClassPos = classCounts[cls] };
        }
        return views;
    }
}

/*
 * Builds the report view model from a SessionReportModel: it keeps only cars in the session that
 * have at least one lap, picks the team and up to two reference cars, chooses a timing layout,
 * converts laps into LapRecords, and works out running order, session start and safety car and red
 * flag periods. The layout is "MS" with Nseg micro-segments when any lap has a positive micro time
 * and the track has more than one segment, and "S" with three sectors otherwise. ToLapRecord reads
 * TimingModeName and Nseg, so both are set before laps are converted. The helper caches start
 * empty and fill on first use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;

namespace SessionReports;

internal sealed partial class SessionReportViewModel
{
    public const string NeutralColour = "#b9b4c8";
    public const string PurpleColour = "#b81fd6";
    public const string GreenColour = "#23894d";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Two colours that ColourFor hands to reference cars; they also go into the palette for other
    /// cars.
    /// </summary>
    private static readonly string[] RaceSlots = ["#2f6f8f", "#9a5a1c"];

    /// <summary>
    /// A loop can serve as a boundary only when it is live and lies strictly inside the lap, 0 &lt;
    /// FromMain &lt; TrackLength.
    /// </summary>
    private bool KeptLoop(LoopView l) => l.Live && l.FromMain > 0 && l.FromMain < TrackLength;

    /// <summary>
    /// Even spacing: with 3000 m and Nseg 6, boundary 2 lies at 1000 m.
    /// </summary>
    private double SegmentBoundary(int i) => TrackLength * i / Nseg;

    public SessionReportModel Model { get; }
    public SessionSnapshot Snap { get; }
    public SessionInfo Session { get; }
    public string Kind => Model.Kind;
    public string TemplateId { get; }

    public IReadOnlyDictionary<string, CarView> Cars { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<LapRecord>> Laps { get; }
    public IReadOnlyList<string> Team { get; }
    public IReadOnlyDictionary<string, string> TeamColours { get; }
    public IReadOnlyList<string> Order { get; }

    public int Nseg { get; }
    public int FirstSplit { get; }
    public int SecondSplit { get; }
    public string TimingModeName { get; }
    public IReadOnlyList<double> Bounds { get; }
    public double TrackLength { get; }
    public bool Multi { get; }
    public int LastLap { get; }
    public bool Partial { get; }

    public IReadOnlyList<(double A, double B)> SafetyCarRanges { get; }
    public IReadOnlyList<(double A, double B)> Red { get; }
    public double SessionStartTod { get; }

    public TrackMapView? Map { get; }
    public IReadOnlyList<string> Reference { get; }

    private int _slot;
    private IReadOnlyDictionary<string, string>? _fc;
    private readonly Dictionary<string, BestLapInfo> _base = new();
    private readonly Dictionary<string, double?[]> _micro = new();
    private readonly Dictionary<string, double?[]> _driving = new();
    private List<(double T, string C)>? _cross;

    public SessionReportViewModel(
        SessionReportModel model,
        string templateId,
        TrackMapView? map = null,
        IReadOnlyList<string>? reference = null)
    {
        Model = model;
        // The session's own map is used when it has an outline; otherwise the passed map, which
        // may be null.
        Map = model.Data.Snapshot.Session.Track.Map is { HasOutline: true } own ? own : map;
        TemplateId = templateId;
        Snap = model.Data.Snapshot;
        Session = Snap.Session;

        // Keys compare ordinally, and a later car with the same Number replaces an earlier one.
        var cars = new Dictionary<string, CarView>(StringComparer.Ordinal);
        foreach (var c in Snap.Cars.Values.Where(c =>
                     c.InSession && c.Laps is { Count: > 0 }))
        {
            cars[c.Number] = c;
        }

        Cars = cars;

        var team = new List<string>();
        // Only team cars that were kept, with duplicates dropped and first-occurrence order
        // preserved.
        team.AddRange(Snap.Team.Cars.Where(cars.ContainsKey).Distinct());

        Team = new ReadOnlyList<string>(team);
        TeamColours = global::SessionReports.TeamColours.BuildColourMap(Snap.Team);

        var references = new List<string>();
        // Names are trimmed and must be kept, non-team cars; at most two are taken, one for each
        // race slot in ColourFor.
        references.AddRange((reference ?? [])
            .Select(r => r.Trim())
            .Where(r => cars.ContainsKey(r) && !Team.Contains(r))
            .Distinct()
            .Take(2));

        Reference = new ReadOnlyList<string>(references);

        // Length in metres: the session's kilometres times 1000, else the map length, else 0.
        TrackLength = Session.Track.LengthKm > 0 ? Session.Track.LengthKm * 1000 : Map?.LengthM ?? 0;

        if (Cars.Values.Any(c => c.Laps.Any(l =>
                l.Micro is { } m && m.Any(v => v is > 0))) && Session.Track.Nseg > 1)
        {
            Nseg = Session.Track.Nseg;
            // With Nseg 9 and no configured splits, FirstSplit is 3 and SecondSplit is 6; an
            // Int2Seg not above FirstSplit is ignored.
            FirstSplit = Session.Track.Int1Seg > 0 ? Session.Track.Int1Seg : Math.Max(1, Nseg / 3);
            SecondSplit = Session.Track.Int2Seg > FirstSplit ? Session.Track.Int2Seg : Math.Max(FirstSplit + 1, Nseg * 2 / 3);
            TimingModeName = "MS";

            var loops = Session.Track.Loops
                .Where(KeptLoop)
                .Select(l => l.FromMain)
                .Distinct()
                .Order()
                .ToList();

            // Loop distances become boundaries only when there are exactly Nseg - 1 distinct kept
            // loops; otherwise the lap is split evenly.
            Bounds = loops.Count == Nseg - 1
                ? new ReadOnlyArray<double>([0, .. loops, TrackLength])
                : new ReadOnlyList<double>([.. Enumerable.Range(0, Nseg + 1).Select(SegmentBoundary)]);
        }
        else
        {
            Nseg = 3;
            FirstSplit = 1;
            SecondSplit = 2;
            TimingModeName = "S";
            // Sector boundaries come from the "Int1" and "Int2" loops, matched case-insensitively,
            // and fall back to thirds of the lap.
            Bounds = new ReadOnlyArray<double>([0, LoopDistanceOr("Int1", TrackLength / 3), LoopDistanceOr("Int2", TrackLength * 2 / 3), TrackLength]);
        }

        var laps = new Dictionary<string, IReadOnlyList<LapRecord>>(StringComparer.Ordinal);
        foreach (var (id, c) in cars)
        {
            // Laps are stored in lap-number order.
            laps[id] = new ReadOnlyList<LapRecord>([.. c.Laps.OrderBy(l => l.Lap).Select(ToLapRecord)]);
        }

        Laps = laps;
        // Shared-car mode applies when more than half of the cars show more than one distinct
        // non-empty driver: 3 of 5 gives 6 > 5, while 2 of 4 gives 4 > 4, which is false.
        Multi = laps.Count(kv => kv.Value.Select(l => l.Driver).Where(d => d.Length > 0)
                         .Distinct().Count() > 1) * 2 > cars.Count;
        // Takes the larger of laps done and the highest lap number per car; every kept car has at
        // least one lap, so Max has input.
        LastLap = cars.Count > 0 ? cars.Values.Max(c => Math.Max(c.LapsDone, c.Laps.Max(l => l.Lap))) : 0;

        // A race counts as partial when it has not ended and its scheduled laps exceed LastLap.
        Partial = Session.IsRace && Session.EndedTod <= 0 && Session.LengthLaps > LastLap;

        // Periods without an end run to the session end, or to the last time of day when the
        // session has not ended.
        SafetyCarRanges = new ReadOnlyList<(double A, double B)>([.. Snap.ScPeriods.Select(p => (p.Start, p.End ?? EndTod(Snap)))]);
        Red = new ReadOnlyList<(double A, double B)>([.. Snap.RedPeriods.Select(p => (p.Start, p.End ?? EndTod(Snap)))]);

        var pos = Snap.Field.Count > 0
            ? Snap.Field.Select(f => f.Number).ToList()
            : new List<string>();

        var order = new List<string>();
        // Sorts by position, with 0 or less sorting last as 999, then by index in Field, then by
        // car number.
        order.AddRange(cars.Keys
            .OrderBy(n => cars[n].Pos > 0 ? cars[n].Pos : 999)
            .ThenBy(n =>
            {
                var i = pos.IndexOf(n);
                return i < 0 ? 999 : i;
            })
            .ThenBy(n => n, StringComparer.Ordinal));

        Order = new ReadOnlyList<string>(order);

        // Start time prefers the race start, then the session start, then the earliest lap start,
        // or 0 when no lap has one.
        var tt = laps.Values.SelectMany(x => x).Where(l => l.TodStart > 0).Select(l => l.TodStart).DefaultIfEmpty(0).Min();
        SessionStartTod = Session.RaceStartTod > 0 ? Session.RaceStartTod
            : Session.StartedTod > 0 ? Session.StartedTod
            : tt;
    }

    private double LoopDistanceOr(string type, double fallback)
    {
        var loop = Session.Track.Loops.FirstOrDefault(l => string.Equals(l.Type, type, StringComparison.OrdinalIgnoreCase));
        // A missing loop or a non-positive distance gives the fallback.
        return loop == null || loop.FromMain <= 0 ? fallback : loop.FromMain;
    }

    /// <summary>
    /// Non-positive times, sectors and trap speeds become null. In "S" mode Micro holds S1 to S3;
    /// otherwise it is cut or padded to Nseg, with nulls for non-positive values, or Nseg nulls
    /// when there is no micro data. NoBestSectors merges struck and derived sector numbers.
    /// </summary>
    private LapRecord ToLapRecord(LapView l) => new()
    {
        Lap = l.Lap,
        Time = l.Time is { } t && t > 0 ? t : null,
        S1 = l.S1 is { } s1 && s1 > 0 ? s1 : null,
        S2 = l.S2 is { } s2 && s2 > 0 ? s2 : null,
        S3 = l.S3 is { } s3 && s3 > 0 ? s3 : null,
        Micro = TimingModeName == "S"
            ? new ReadOnlyArray<double?>([
                l.S1 is { } a && a > 0 ? a : null,
                l.S2 is { } b && b > 0 ? b : null,
                l.S3 is { } c && c > 0 ? c : null,
            ])
            : l.Micro is { } m
                ? new ReadOnlyList<double?>([.. Enumerable.Range(0, Nseg).Select(i => i < m.Count && m[i] is > 0 ? m[i] : null)])
                : new ReadOnlyArray<double?>(new double?[Nseg]),
        TodStart = l.TodStart,
        TodEnd = l.TodEnd,
        Invalid = l.Invalid,
        InLap = l.InLap,
        OutLap = l.OutLap,
        Sc = l.Sc,
        Red = l.Red,
        Derived = l.TimeDerived,
        Trap = l.TrapKmh is { } tr && tr > 0 ? tr : null,
        Pos = l.Pos,
        GapLead = l.GapLead,
        GapLeadLaps = l.GapLeadLaps,
        Run = l.Run,
        Driver = l.DriverId.Length > 0 ? l.DriverId : l.Driver,
        Notes = l.Notes,
        NoBestSectors = new ReadOnlyList<int>([.. l.StruckSectors.Concat(l.SectorsDerived).Distinct()]),
    };

    /// <summary>
    /// End of the session, or its last time of day when no end is recorded.
    /// </summary>
    private static double EndTod(SessionSnapshot s) =>
        s.Session.EndedTod > 0 ? s.Session.EndedTod : s.Session.LastTod;
}

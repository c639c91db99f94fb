/*
 * Builds the input for every report from a SessionSnapshot in one pass. From keeps only cars
 * marked InSession and turns each into a CompetitorData and a lap list, both keyed by car number.
 * It then builds final rows in field order, limited to those same numbers. Live loop distances,
 * flags, messages and track figures are carried over beside them. Name and DriverIndex are helpers
 * used during that conversion, and KindOf maps the session type string.
 */
using System.Globalization;
using WeldeRex.Contracts.State;

namespace WeldeRex.Reports.Analysis;

/// <summary>
/// Underlag för alla rapporter (en session). Byggs från <see cref="SessionSnapshot"/> av
/// <see cref="From"/>:
/// deltagare med förarbyten, varvtider, slutordning, flaggor, meddelanden.
/// Bara bilar som är med i sessionen tas med.
/// </summary>
public sealed class SessionData
{
    public required SessionSnapshot Snapshot { get; init; }

    /// <summary>Sessionstyp kort − P, Q, S (Shootout) eller R.</summary>
    public required string Kind { get; init; }

    public string Description { get; init; } = "";

    /// <summary>Sessionens längd i varv.</summary>
    public int EventLaps { get; init; }

    /// <summary>
    /// Keyed by car number. Laps uses the same keys, and each FinalRow's Number is a key here.
    /// </summary>
    public IReadOnlyDictionary<string, CompetitorData> Competitors { get; init; } =
        new Dictionary<string, CompetitorData>();

    public IReadOnlyDictionary<string, IReadOnlyList<LapData>> Laps { get; init; } =
        new Dictionary<string, IReadOnlyList<LapData>>();

    public IReadOnlyList<FinalRow> Final { get; init; } = Array.Empty<FinalRow>();

    public IReadOnlyList<FlagEntry> Flags { get; init; } = Array.Empty<FlagEntry>();

    public IReadOnlyList<MessageEntry> Messages { get; init; } = Array.Empty<MessageEntry>();

    /// <summary>Aktiva loopars avstånd från mållinjen i meter.</summary>
    public IReadOnlyList<int> LoopMetres { get; init; } = Array.Empty<int>();

    /// <summary>Banans antal sektioner.</summary>
    public int Nseg { get; init; }

    /// <summary>Banans längd i meter.</summary>
    public int TrackLengthM { get; init; }

    /// <summary>
    /// Any other type string, including an empty one, maps to "P".
    /// </summary>
    public static string KindOf(string type) => type switch
    {
        "Qualify" => "Q",
        "Shootout" => "S",
        "Race" => "R",
        _ => "P",
    };

    /// <summary>Bygger rapportunderlaget ur ögonblicksbilden.</summary>
    public static SessionData From(SessionSnapshot snapshot)
    {
        var session = snapshot.Session;
        var comps = new Dictionary<string, CompetitorData>();
        var laps = new Dictionary<string, IReadOnlyList<LapData>>();

        // Deltagare i sessionen.
        var participants = snapshot.Cars.Values.Where(c => c.InSession).ToList();
        foreach (var c in participants)
        {
            // A car with no driver list gets a single DriverData with Id "1", built from its
            // car-level Driver and Abbrev.
            comps[c.Number] = new CompetitorData
            {
                Number = c.Number,
                Driver = Name(c.Drivers.Count > 0 ? c.Drivers[0].Name : c.Driver),
                Abbrev = c.Drivers.Count > 0 ? c.Drivers[0].Abbrev : c.Abbrev,
                Drivers = c.Drivers.Count > 0
                    ? [.. c.Drivers.Select(d => new DriverData { Id = d.Id, Name = Name(d.Name), Abbrev = d.Abbrev })]
                    : [new DriverData { Id = "1", Name = Name(c.Driver), Abbrev = c.Abbrev }],
                Class = c.Class,
                ClassName = c.ClassName,
                Sponsor = c.Sponsor,
                Vehicle = c.Vehicle,
                Team = c.Team,
            };
            var arr = new List<LapData>();
            // A null lap collection gives an empty list. Null Time, S1–S3 and PitLaneTime become
            // 0.
            foreach (var v in c.Laps ?? Array.Empty<LapView>())
            {
                arr.Add(new LapData
                {
                    Lap = v.Lap, Time = v.Time ?? 0, S1 = v.S1 ?? 0, S2 = v.S2 ?? 0, S3 = v.S3 ?? 0,
                    Invalid = v.Invalid, PitIn = v.InLap, OutLap = v.OutLap, Pos = v.Pos,
                    Tod = v.TodEnd, TodStart = v.TodStart, RaceTime = v.RaceTime,
                    Driver = DriverIndex(c, v.DriverId),
                    PitLaneTime = v.PitLaneTime ?? 0, Micro = v.Micro, Sc = v.Sc, Red = v.Red,
                    TrapKmh = v.TrapKmh, Tyre = v.Tyre,
                    NoBestSectors = [.. v.StruckSectors.Concat(v.SectorsDerived).Distinct()],
                    TimeDerived = v.TimeDerived,
                    Clean = LapRules.IsClean(v),
                });
            }
            laps[c.Number] = arr;
        }

        // Sluttabellen: fältets ordning, bara deltagare.
        var final = new List<FinalRow>();
        // Uses the snapshot's Field order when it has entries. Otherwise it falls back to the
        // participant list, and the Where then drops any number that is not a participant.
        var field = snapshot.Field.Count > 0 ? snapshot.Field : participants;
        foreach (var f in field.Where(c => comps.ContainsKey(c.Number)))
        {
            // The lap source is the car's entry in Cars if it has one, else the field entry.
            // RaceTime is the last lap's RaceTime, or 0 when there are no laps.
            var row = snapshot.Cars.TryGetValue(f.Number, out var lv) ? lv : f;
            final.Add(new FinalRow
            {
                Number = f.Number,
                Pos = f.Pos > 0 ? f.Pos : 999,
                PosStatus = f.PosStatus,
                Grid = f.Grid,
                Laps = f.LapsDone,
                RaceTime = row.Laps is { Count: > 0 } l ? l[^1].RaceTime : 0d,
                GapLead = f.GapLead,
                GapLeadLaps = f.GapLeadLaps,
                FastTime = f.FastTime,
                FastLap = f.FastLap,
                PitStops = f.PitStops,
                PointsMeeting = f.PointsMeeting,
                SectorBest = f.SectorBest,
                SpeedTrapBest = f.TrapBestKmh,
                TrapAvg = f.TrapAvgKmh,
            });
        }

        // Aktiva loopars avstånd från mållinjen.
        var loopMetres = session.Track.Loops
            .Where(l => l.Live)
            .Select(l => l.FromMain)
            .ToList();

        // TrackLengthM rounds kilometres to whole metres with Math.Round's default to-even rule,
        // so 4.6575 km gives 4657.5 and then 4658. LoopMetres keeps only loops marked Live.
        return new SessionData
        {
            Snapshot = snapshot,
            Kind = KindOf(session.Type),
            Description = session.Description,
            EventLaps = session.LengthLaps,
            Competitors = comps,
            Laps = laps,
            Final = final,
            Flags = snapshot.Flags,
            Messages = snapshot.Messages,
            LoopMetres = loopMetres,
            Nseg = session.Track.Nseg,
            TrackLengthM = (int)Math.Round(session.Track.LengthKm * 1000),
        };
    }

    /// <summary>Förarnamn: understreck blir blanksteg.</summary>
    public static string Name(string name) => name.Replace('_', ' ');

    /// <summary>
    /// Returns a 1-based driver index. An empty id gives 1. An id equal to a driver's Id gives that
    /// driver's position plus one. Any other id is parsed as a positive integer, falling back to 1.
    /// For example, with Ids "A7" and "B2": "B2" gives 2, "3" gives 3, and "x" gives 1.
    /// </summary>
    private static int DriverIndex(CarView c, string id)
    {
        if (id.Length == 0)
        {
            return 1;
        }
        for (var i = 0; i < c.Drivers.Count; i++)
        {
            if (c.Drivers[i].Id == id)
            {
                return i + 1;
            }
        }
        // The parsed number is used as it is, without comparing it to c.Drivers.Count.
        return int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 1;
    }
}

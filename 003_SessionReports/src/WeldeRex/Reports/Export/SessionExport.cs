using System.Globalization;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;

namespace WeldeRex.Reports.Export;

/// <summary>
/// A race, rendered as spreadsheet tables: one Excel workbook, or one CSV per table.
///
/// Each table carries the numbers rather than their display wording, with the marks a lap or car carries
/// given as their own columns, and an empty cell wherever there is no value.
/// </summary>
public static class SessionExport
{
    /// <summary>
    /// The marker against a value that was derived or filled in rather than measured.
    /// </summary>
    public const string Dagger = " †";

    /// <summary>
    /// Every table's file stem, in the order the tables are produced.
    /// </summary>
    public static readonly IReadOnlyList<string> TableFiles = ["laps", "sectors", "pit stops", "track limits", "track limit events"];

    private static readonly IReadOnlyList<string> suffixes = [.. TableFiles.Select(t => " - " + t + ".csv"), ".xlsx"];

    /// <summary>
    /// The file name endings one export writes after its stem: each table's CSV, then the workbook.
    /// </summary>
    public static IReadOnlyList<string> Suffixes => suffixes;

    /// <summary>Where one workbook goes: <c>{stem}.xlsx</c> in <paramref name="folder"/>.</summary>
    public static string WorkbookOf(string folder, string stem) => Path.Combine(folder, stem + ".xlsx");

    /// <summary>
    /// Writes <paramref name="path"/> whole or not at all. The bytes are written to a uniquely named temp
    /// file in the same folder first and only then moved over the target. A write or move fault (a full
    /// disk, a read-only folder, the file open in another program) is added to <paramref name="errors"/>
    /// rather than raised, and the temp file is removed.
    /// </summary>
    internal static bool WriteAtomically(string path, Action<Stream> write, List<string> errors)
    {
        // The GUID suffix keeps two exports of the same stem from sharing a temp file, and
        // CreateNew below fails rather than reuse one that already exists.
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; bool done = false;
        try
        {
            using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                write(fs);

            // The temp file sits in the target's folder so the move is a rename on one volume; a
            // reader of path sees the old bytes or the new, never a partial file.
            File.Move(tempPath, path, overwrite: true);
            done = true;
            return true;
        }

        catch (Exception obj) when (obj is IOException or UnauthorizedAccessException)
        {
            // Every IO or access fault is reported with the same wording, whatever its cause; the
            // message names the file but not the exception.
            errors.Add(Path.GetFileName(path) + ": could not be replaced: it may be open in another program (close it in Excel and export again)");
            return false;
        }

        finally
        {
            // done is set only after the move, so a fault in write, in the move, or one outside
            // the two caught kinds still leaves no temp file behind; a failed delete is ignored so
            // it cannot hide the first fault.
            if (!done)
            {
                try { File.Delete(tempPath); }
                catch (Exception obj) when (obj is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Every table of the race, all built over the same ordering of the cars.
    /// </summary>
    public static IReadOnlyList<ExportTable> Tables(SessionSnapshot snapshot)
    {
        // The car order is built once and shared by every per-car table, so rows for a car line up
        // across sheets; the events table follows the snapshot's own event order instead.
        var cars = OrderedCars(snapshot);
        return [LapsTable(snapshot, cars), SectorsTable(snapshot, cars), PitStopsTable(cars), TrackLimitsTable(cars), TrackLimitEventsTable(snapshot)];
    }

    /// <summary>
    /// The cars to be exported: those in the field, in the field's order, then every other car in the
    /// session, numerically by car number.
    /// </summary>
    private static List<CarView> OrderedCars(SessionSnapshot snapshot)
    {
        var list = new List<CarView>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var entry in snapshot.Field)
        {
            // A field entry is kept only when the car exists, is in the session and has not been
            // added yet, so a number listed twice in the field gives one row.
            if (snapshot.Cars.TryGetValue(entry.Number, out var car) && car.InSession && seen.Add(car.Number))
                list.Add(car);
        }

        // Cars left over go after the field, sorted by NumberKey and then ordinally, so "7" comes
        // before "12", and a non-numeric number such as "7A" sorts after every numeric one.
        foreach (var car in snapshot.Cars.Values
                     .Where(c => c.InSession && !seen.Contains(c.Number))
                     .OrderBy(c => NumberKey(c.Number)).ThenBy(c => c.Number, StringComparer.Ordinal))
        {
            list.Add(car);
        }

        return list;
    }

    /// <summary>
    /// Anything that is not a plain integer gets int.MaxValue, which puts it last; the ordinal
    /// tie-break then orders those among themselves.
    /// </summary>
    private static int NumberKey(string number) => int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : int.MaxValue;

    private static string FirstDriver(CarView car) => SessionData.Name(car.Drivers.Count > 0 ? car.Drivers[0].Name : car.Driver);

    private static string DriverNames(CarView car)
    {
        if (car.Drivers.Count <= 1)
            return FirstDriver(car);

        return string.Join(" / ", car.Drivers.Select(d => SessionData.Name(d.Name)).Where(n => n.Length > 0));
    }

    private static string ClassOf(CarView c, SessionSnapshot snap) => c.ClassName.Length > 0 ? c.ClassName : snap.Session.Classes.GetValueOrDefault(c.Class) ?? c.Class;

    /// <summary>Whether a lap is clean, by the shared lap rule.</summary>
    public static bool Clean(LapView l) => LapRules.IsClean(l);

    /// <summary>
    /// One row per completed lap of each car, with the marks a lap carries as their own columns and an
    /// empty cell for what that lap has no value for. Sectors and the micro-sectors are seconds rather than
    /// formatted times.
    /// </summary>
    private static ExportTable LapsTable(SessionSnapshot snapshot, List<CarView> cars)
    {
        // Micro-sector columns cover the track's segment count or the most any lap recorded,
        // whichever is larger, so no lap's values are cut off; with no laps the track count alone
        // decides.
        int microCount = Math.Max(snapshot.Session.Track.Nseg, cars.SelectMany((CarView c) => c.Laps ?? []).Select((LapView l) => l.Micro?.Count ?? 0).DefaultIfEmpty(0).Max());
        var columns = new List<ExportColumn>
        {
            new("Car", ExportKind.Text), new("Driver", ExportKind.Text), new("Class", ExportKind.Text),
            new("Lap", ExportKind.Int), new("Lap time", ExportKind.LapTime), new("Lap time (s)", ExportKind.Seconds),
            new("S1", ExportKind.Seconds), new("S2", ExportKind.Seconds), new("S3", ExportKind.Seconds)
        };

        for (int i = 1; i <= microCount; i++)
            columns.Add(new($"m{i} (s)", ExportKind.Seconds));
        columns.AddRange([
            new("Pos", ExportKind.Int), new("Gap to leader", ExportKind.Text),
            new("Gap to leader (s)", ExportKind.Seconds), new("Gap to leader (laps)", ExportKind.Int),
            new("Gap ahead (s)", ExportKind.Seconds),
            new("Race time (s)", ExportKind.Seconds), new("Time of day", ExportKind.Text),
            new("Pit in", ExportKind.Text), new("Pit out", ExportKind.Text), new("Pit lane time", ExportKind.Seconds), new("Tyre", ExportKind.Text),
            new("Valid", ExportKind.Text), new("Clean", ExportKind.Text), new("Deleted", ExportKind.Text), new("Struck", ExportKind.Text),
            new("Invalid by", ExportKind.Text), new("Struck sectors", ExportKind.Text), new("Under SC", ExportKind.Text),
            new("Red flag", ExportKind.Text), new("PB", ExportKind.Text), new("SB", ExportKind.Text),
            new("Kerb hops", ExportKind.Int), new("Shortcuts", ExportKind.Int), new("Corrections", ExportKind.Int),
            new("Estimated", ExportKind.Text)
        ]);

        var rows = new List<ExportCell[]>();

        foreach (var car in cars)
        {
            foreach (var item in car.Laps ?? [])
            {
                var cells = new List<ExportCell>(columns.Count)
                {
                    ExportCell.FromText(car.Number),
                    ExportCell.FromText(item.Driver.Length > 0 ? SessionData.Name(item.Driver) + (item.DriverInferred ? Dagger : "") : FirstDriver(car)),
                    ExportCell.FromText(ClassOf(car, snapshot)),
                    ExportCell.FromNumber(item.Lap),
                    ExportCell.FromSeconds(item.Time, item.TimeDerived),
                    ExportCell.FromSeconds(item.Time, item.TimeDerived)
                };

                // Sector numbers in SectorsDerived are 1-based, hence the sector + 1 when checking
                // each sector.
                double?[] sectors = [item.S1, item.S2, item.S3];
                for (int sector = 0; sector < 3; sector++)
                    cells.Add(ExportCell.FromSeconds(sectors[sector], item.SectorsDerived.Contains(sector + 1)));
                // Laps with fewer micro-sectors than the column count get empty cells for the
                // rest, keeping every row as wide as the header.
                for (int m = 0; m < microCount; m++)
                    cells.Add(ExportCell.FromSeconds(item.Micro?.ElementAtOrDefault(m)));

                // Deleted means invalid for timing reasons, including an invalid lap with no
                // reason given; Struck means invalidated by a kerb hop or shortcut.
                bool deleted = item.Invalid && item.InvalidBy is null or "timing";
                bool struck = item.InvalidBy is "kerb_hop" or "shortcut";

                cells.AddRange([
                    item.Pos > 0 ? ExportCell.FromNumber(item.Pos) : ExportCell.Empty,
                    ExportCell.FromText(GapText(item.GapLead, item.GapLeadLaps, item.Pos)),
                    item.GapLeadLaps is > 0 ? ExportCell.Empty : ExportCell.FromSeconds(item.GapLead),
                    item.GapLeadLaps is > 0 ? ExportCell.FromNumber(item.GapLeadLaps) : ExportCell.Empty,
                    ExportCell.FromSeconds(item.GapNext),
                    ExportCell.FromSeconds(item.RaceTime),
                    ExportCell.FromText(Formatting.LocalTime(item.TodEnd)),
                    ExportCell.Yes(item.InLap),
                    ExportCell.Yes(item.OutLap),
                    ExportCell.FromSeconds(item.PitLaneTime),
                    ExportCell.FromText(item.Tyre),
                    ExportCell.Yes(!item.Invalid),
                    ExportCell.Yes(Clean(item)),
                    ExportCell.Yes(deleted),
                    ExportCell.Yes(struck),
                    ExportCell.FromText(item.Invalid ? InvalidByText(item.InvalidBy) : null),
                    ExportCell.FromText(item.StruckSectors.Count > 0 ? string.Join(" ", item.StruckSectors.Order().Select(k => "S" + k.ToString(CultureInfo.InvariantCulture))) : null),
                    ExportCell.Yes(item.Sc),
                    ExportCell.Yes(item.Red),
                    ExportCell.Yes(item.Pb),
                    ExportCell.Yes(item.Sb),
                    CountCell(item.TrackLimits.Count((TrackLimitView t) => t.Kind == "kerb_hop")),
                    CountCell(item.TrackLimits.Count((TrackLimitView t) => t.Kind == "shortcut")),
                    CountCell(item.Corrections),
                    ExportCell.FromText(EstimatedText(item))
                ]);
                rows.Add(cells.ToArray());
            }
        }

        return new ExportTable("laps", "Laps", columns, rows);
    }

    /// <summary>A count as a cell: empty at zero, the number past it.</summary>
    private static ExportCell CountCell(int count) => count <= 0 ? ExportCell.Empty : ExportCell.FromNumber(count);

    /// <summary>The gap wording with its dash taken out: no leader figure on the leader's own row.</summary>
    private static string? GapText(double? gap, int? gapLaps, int pos)
    {
        // The leader's own row gets no gap text, whatever the gap fields hold.
        if (pos == 1)
            return null;

        // The dash Formatting.Gap gives for no gap becomes an empty cell rather than text.
        string text = Formatting.Gap(gap, gapLaps); return text == "—" ? null : text;
    }

    /// <summary>
    /// Any reason other than kerb hop or shortcut, null included, reads as timing; the caller only
    /// asks this for invalid laps.
    /// </summary>
    private static string InvalidByText(string? invalidBy) => invalidBy switch { "kerb_hop" => "kerb hop", "shortcut" => "shortcut", _ => "timing" };

    /// <summary>Why a lap carries a mark, in the Estimated column's wording; null when nothing on it was derived.</summary>
    private static string? EstimatedText(LapView l)
    {
        var list = new List<string>();
        // The derived lap-time note is added only when there is a positive time, so a derived but
        // missing time adds nothing.
        if (l.TimeDerived && l.Time is > 0)
            list.Add("lap time from the line crossings");

        foreach (int item in l.SectorsDerived.Order())
            list.Add("S" + item.ToString(CultureInfo.InvariantCulture) + " from the crossings");
        if (l.DriverInferred)
            list.Add("driver assigned by hand");

        // A turn counts as estimated only when it is named; an estimated event with an empty turn
        // adds no note, the same rule the events table uses for its mark.
        if (l.TrackLimits.Any((t) => t is { Estimated: true, Turn.Length: > 0 }))
            list.Add("kerb hop / shortcut turn placed from the timing loops");

        return list.Count > 0 ? string.Join("; ", list) : null;
    }

    /// <summary>
    /// One row per car: its position, best and second-best laps, best sectors, the ideal lap, the best of
    /// each micro-sector, the ideal lap from the micro-sectors and the laps not captured.
    /// </summary>
    private static ExportTable SectorsTable(SessionSnapshot snapshot, List<CarView> cars)
    {
        // As in the laps table, micro-sector columns take the larger of the track count and the
        // longest MicroBest list.
        int microCount = Math.Max(snapshot.Session.Track.Nseg, cars.Select((CarView h) => h.MicroBest.Count).DefaultIfEmpty(0).Max());
        var columns = new List<ExportColumn>
        {
            new("Pos", ExportKind.Int), new("Car", ExportKind.Text), new("Driver", ExportKind.Text), new("Class", ExportKind.Text),
            new("Laps", ExportKind.Int), new("Best lap", ExportKind.LapTime), new("Best lap (s)", ExportKind.Seconds), new("Best lap no.", ExportKind.Int),
            new("Second best", ExportKind.LapTime), new("Second best (s)", ExportKind.Seconds),
            new("Best S1", ExportKind.Seconds), new("Best S2", ExportKind.Seconds), new("Best S3", ExportKind.Seconds),
            new("Ideal lap", ExportKind.LapTime), new("Ideal lap (s)", ExportKind.Seconds)
        };

        for (int i = 1; i <= microCount; i++)
            columns.Add(new($"Best m{i} (s)", ExportKind.Seconds));
        columns.AddRange([new("Ideal lap from micro-sectors (s)", ExportKind.Seconds), new("Laps not captured", ExportKind.Int), new("Estimated", ExportKind.Text)]);

        var rows = new List<ExportCell[]>();

        foreach (var car in cars)
        {
            // A best time of zero or below means no best lap; the lap-number cell below is left
            // empty in that case too.
            double? self = car.Best.Time > 0 ? car.Best.Time : null;
            var cells = new List<ExportCell>(columns.Count)
            {
                car.Pos > 0 ? ExportCell.FromNumber(car.Pos) : ExportCell.FromText(car.PosStatus),
                ExportCell.FromText(car.Number),
                ExportCell.FromText(DriverNames(car)),
                ExportCell.FromText(ClassOf(car, snapshot)),
                ExportCell.FromNumber(car.LapsDone),
                ExportCell.FromSeconds(self, car.BestFeedReported),
                ExportCell.FromSeconds(self, car.BestFeedReported),
                self is not null && car.Best.Lap > 0 ? ExportCell.FromNumber(car.Best.Lap) : ExportCell.Empty,
                ExportCell.FromSeconds(car.SecondBest?.Time),
                ExportCell.FromSeconds(car.SecondBest?.Time)
            };

            for (int j = 0; j < 3; j++)
            {
                // Missing sector bests become 0.0 rather than null; how FromSeconds writes a zero
                // is decided there.
                double value = j < car.SectorBest.Count ? car.SectorBest[j] : 0.0;
                cells.Add(ExportCell.FromSeconds(value));
            }

            cells.Add(ExportCell.FromSeconds(car.Ideal));
            cells.Add(ExportCell.FromSeconds(car.Ideal));

            for (int k = 0; k < microCount; k++)
                cells.Add(ExportCell.FromSeconds(k < car.MicroBest.Count ? car.MicroBest[k] : null));

            var notes = new List<string>();
            // The same flag that marks the best lap cell adds this note, but only when a best time
            // exists.
            if (car is { BestFeedReported: true, Best.Time: > 0 })
                notes.Add("best lap from Natsoft, set before the laptop saw the car");
            if (car.Partial)
                notes.Add("sectors and ideal from the laps the laptop saw");

            cells.AddRange([
                ExportCell.FromSeconds(car.IdealMicro),
                car.LapsNotCaptured is > 0 ? ExportCell.FromNumber(car.LapsNotCaptured) : ExportCell.Empty,
                ExportCell.FromText(notes.Count > 0 ? string.Join("; ", notes) : null)
            ]);
            rows.Add(cells.ToArray());
        }

        return new ExportTable("sectors", "Sectors", columns, rows);
    }

    /// <summary>
    /// One row per pit stop: driver, the laps the car went in and out on, the pit-entry and exit times with
    /// the lane time between them, the session time at entry, and what was not seen.
    /// </summary>
    private static ExportTable PitStopsTable(List<CarView> cars)
    {
        var columns = new List<ExportColumn>
        {
            new("Car", ExportKind.Text), new("Driver", ExportKind.Text), new("Stop", ExportKind.Int),
            new("Lap in", ExportKind.Int), new("Lap out", ExportKind.Int),
            new("Pit entry", ExportKind.Text), new("Pit exit", ExportKind.Text), new("Pit lane time", ExportKind.Seconds),
            new("Session time at entry", ExportKind.Text), new("Estimated", ExportKind.Text)
        };

        var rows = new List<ExportCell[]>();
        foreach (var car in cars)
        {
            var laps = car.Laps ?? [];
            int stop = 0;

            foreach (var pit in car.PitEvents ?? [])
            {
                // Stops are numbered from 1 per car in the order of PitEvents.
                stop++;
                int? lapIn, lapOut;
                var notes = new List<string>();
                if (pit.Entry is not null)
                {
                    // With an entry seen, the stop is taken as entering on pit.Lap and leaving on
                    // the lap after; no exit means no lap out.
                    lapIn = pit.Lap > 0 ? pit.Lap : null;
                    lapOut = pit.Exit is null ? null : pit.Lap + 1;
                }
                else
                {
                    // With no entry seen, pit.Lap is taken as the out lap and the in lap as the
                    // one before; on lap 1 or earlier there is no in lap, read as starting from
                    // the pit lane.
                    lapIn = pit.Lap > 1 ? pit.Lap - 1 : null;
                    lapOut = pit.Lap > 0 ? pit.Lap : null;
                    notes.Add(lapIn is null ? "no pit entry seen (left from the pit lane)" : "no pit entry seen: lap in inferred");
                }
                if (pit.Exit is null)
                    notes.Add("no pit exit seen (in the pit lane at the end)");

                // The driver is the one who drove the in lap; with no in lap or no name on it, the
                // car's first driver stands in.
                string? driver = laps.FirstOrDefault(l => l.Lap == lapIn)?.Driver;
                string name = driver is { Length: > 0 } ? SessionData.Name(driver) : FirstDriver(car);
                rows.Add([
                    ExportCell.FromText(car.Number),
                    ExportCell.FromText(name),
                    ExportCell.FromNumber(stop),
                    lapIn is { } li ? ExportCell.FromNumber(li) : ExportCell.Empty,
                    lapOut is { } lo ? ExportCell.FromNumber(lo) : ExportCell.Empty,
                    ExportCell.FromText(pit.Entry is { } e ? Formatting.LocalTime(e) : null),
                    ExportCell.FromText(pit.Exit is { } x ? Formatting.LocalTime(x) : null),
                    ExportCell.FromSeconds(pit.LaneTime),
                    ExportCell.FromText(pit.Elapsed > 0 ? Formatting.Clock(pit.Elapsed) : null),
                    ExportCell.FromText(notes.Count > 0 ? string.Join("; ", notes) : null)
                ]);
            }
        }

        return new ExportTable("pit stops", "Pit stops", columns, rows);
    }

    /// <summary>
    /// One row per car: its kerb hops against its limit, its shortcuts, and how many of its laps each of
    /// them struck.
    /// </summary>
    private static ExportTable TrackLimitsTable(List<CarView> cars)
    {
        var columns = new List<ExportColumn>
        {
            new("Pos", ExportKind.Int), new("Car", ExportKind.Text), new("Driver", ExportKind.Text),
            new("Kerb hops", ExportKind.Int), new("Kerb hop limit", ExportKind.Int),
            new("Shortcuts", ExportKind.Int),
            new("Laps struck by a kerb hop", ExportKind.Int), new("Laps struck by a shortcut", ExportKind.Int)
        };

        var rows = new List<ExportCell[]>();
        foreach (var car in cars)
        {
            var laps = car.Laps ?? [];
            rows.Add([
                car.Pos > 0 ? ExportCell.FromNumber(car.Pos) : ExportCell.FromText(car.PosStatus),
                ExportCell.FromText(car.Number),
                ExportCell.FromText(DriverNames(car)),
                ExportCell.FromNumber(car.KerbHops),
                ExportCell.FromNumber(car.KerbHopLimit),
                ExportCell.FromNumber(car.ShortCuts),
                ExportCell.FromNumber(laps.Count(l => l.InvalidBy == "kerb_hop")),
                ExportCell.FromNumber(laps.Count(l => l.InvalidBy == "shortcut"))
            ]);
        }

        return new ExportTable("track limits", "Track limits", columns, rows);
    }

    /// <summary>
    /// One row per track-limit event: car, driver, kind, lap, time of day, turn, sector, count against the
    /// limit, and how the event was located.
    /// </summary>
    private static ExportTable TrackLimitEventsTable(SessionSnapshot snapshot)
    {
        var columns = new List<ExportColumn>
        {
            new("Car", ExportKind.Text), new("Driver", ExportKind.Text), new("Kind", ExportKind.Text),
            new("Lap", ExportKind.Int), new("Time of day", ExportKind.Text), new("Turn", ExportKind.Text),
            new("Sector", ExportKind.Int), new("Count", ExportKind.Int), new("Limit", ExportKind.Int),
            new("Located by", ExportKind.Text), new("Estimated", ExportKind.Text)
        };

        var rows = new List<ExportCell[]>();
        foreach (var e in snapshot.TrackLimits.Events)
        {
            // The dagger on the turn and the Estimated note both follow this one flag, so they
            // always agree.
            bool estimated = e is { Estimated: true, Turn.Length: > 0 };
            rows.Add([
                ExportCell.FromText(e.Car),
                ExportCell.FromText(SessionData.Name(e.Driver)),
                ExportCell.FromText(e.Kind == "kerb_hop" ? "Kerb hop" : e.Kind == "shortcut" ? "Shortcut" : e.Kind),
                e.Lap > 0 ? ExportCell.FromNumber(e.Lap) : ExportCell.Empty,
                ExportCell.FromText(Formatting.LocalTime(e.Tod)),
                ExportCell.FromText(e.Turn.Length > 0 ? e.Turn + (estimated ? Dagger : "") : null),
                ExportCell.FromNumber(e.Sector),
                ExportCell.FromNumber(e.Count),
                ExportCell.FromNumber(e.Limit),
                ExportCell.FromText(e.Located switch
                {
                    "passing" => "the detection loop's passing",
                    "only_loop" => "the only loop of its kind",
                    "between_loops" => "the timing loops either side",
                    "sector" => "the sector only",
                    _ => "unknown"
                }),
                ExportCell.FromText(estimated ? "turn placed from the timing loops" : null)
            ]);
        }

        return new ExportTable("track limit events", "Track limit events", columns, rows);
    }
}

using System.Globalization;
using System.Text.Json.Nodes;
using WeldeRex.Contracts.State;

namespace WeldeRex.Tracks;

/// <summary>The circuit figures the timer uses to compute speed and position: the lap length, the pit
/// lane's chainages, length and speed limit, and each hidden loop's distance from the main line. Read
/// from a .track file and the live feed, compared, and the one to use chosen. The differences are
/// logged and listed on the track page, so a wrong number can be traced.</summary>
public static class CircuitFigures
{
    /// <summary>
    /// These three strings double as Source and FileSource values and appear verbatim in log lines
    /// ("the file's is used"), so renaming one changes the logged text.
    /// </summary>
    public const string FromFile = "file";
    public const string FromFeed = "feed";
    public const string FromLearned = "learned";

    /// <summary>The figures in a track file: its measurement, how each came to be there, and the hidden
    /// loops.</summary>
    public static FileFigures Capture(TrackFile file)
    {
        if (file == null)
            return new FileFigures();
        // A track learned as a whole marks its pit figures learned too; otherwise only a pitLane
        // block tagged "natsoft" marks them.
        var learned = IsLearned(file.Root[FromLearned]);
        var pitLearned = learned || IsLearned((file.Root["pitLane"] as JsonObject)?[FromLearned]);
        return new FileFigures
        {
            LapLength = file.LengthMetres,
            PitEntry = Positive(file.PitEntryDistance),
            PitLine = Positive(file.PitLineDistance),
            PitExit = Positive(file.PitExitDistance),
            PitLength = Positive(file.PitLengthMetres),
            PitSpeed = Positive(file.PitSpeedKmh),
            PitSpeedMeasured = Positive(file.PitSpeedMeasuredKmh),
            Loops = [.. file.Loops.Select(l => new FileFigureLoop(l.Id, l.Type, Positive(l.Distance)))],
            Learned = learned,
            PitLearned = pitLearned,
        };
    }

    /// <summary>The feed's data checked against the file's measurements, figure by figure: the track
    /// length, the pit lane's chainages, length and speed limit, and each hidden loop's run-in. Where both
    /// know a figure, the feed's is used, except for a pit-lane chainage beyond the lap, where the file's
    /// is used when it fits.</summary>
    public static IReadOnlyList<CircuitFigure> Resolve(FileFigures file, TrackFeed feed)
    {
        var figures = new List<CircuitFigure>();
        // The lap bound for pit chainages prefers the feed's length; 0 means no bound, and the
        // chainage checks below are then skipped.
        var lapLength = feed.LengthMetres ?? file.LapLength ?? 0;
        var fileSource = file.Learned ? FromLearned : FromFile;
        var pitFileSource = file.PitLearned ? FromLearned : FromFile;
        Add(figures, "lap_length", "Lap length", "m", file.LapLength, fileSource, feed.LengthMetres);
        Add(figures, "pit_entry", "Pit entry", file.PitEntry, pitFileSource, feed.PitEntry, feed.PitEntrySent, lapLength);
        Add(figures, "pit_line", "Pit line", file.PitLine, pitFileSource, feed.PitLine, feed.PitLineSent, lapLength);
        Add(figures, "pit_exit", "Pit exit", file.PitExit, pitFileSource, feed.PitExit, feed.PitExitSent, lapLength);
        Add(figures, "pit_length", "Pit lane length", "m", file.PitLength, pitFileSource, feed.PitLength);
        Add(figures, "pit_speed", "Pit speed limit (Track record)", "km/h", file.PitSpeed, pitFileSource, feed.PitSpeedKmh, tolerance: 0.05);
        // The speed actually run through the timed lane, measured from the recordings: when it is here,
        // the Pit option and the session report use it over the Track record's PitSpeed.
        if (file.PitSpeedMeasured is { } measured)
            figures.Add(new CircuitFigure
            {
                Figure = "pit_speed_measured",
                Label = "Pit speed limit (measured)",
                Unit = "km/h",
                File = measured,
                FileSource = FromFile,
                Chosen = measured,
                Source = FromFile,
                Note = "measured from the recordings (the fastest pass through the timed lane); Pit option and the report use it over the Track record's PitSpeed"
            });
        // Duplicate loop ids keep only their first entry, so each id yields one figure.
        var feedLoopsById = feed.Loops.GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.First());
        var fileLoopsById = file.Loops.GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.First());
        // Loops are listed in order along the lap: by the feed's run-in, else the file's distance,
        // with loops known by neither sorted last and ties broken by id.
        foreach (var id in fileLoopsById.Keys.Concat(feedLoopsById.Keys).Distinct().OrderBy(id => feedLoopsById.GetValueOrDefault(id)?.FromMain ?? fileLoopsById.GetValueOrDefault(id)?.Distance ?? double.MaxValue).ThenBy(id => id))
        {
            var fromFeed = feedLoopsById.GetValueOrDefault(id);
            var fromFile = fileLoopsById.GetValueOrDefault(id);
            // An empty feed type falls back to the file's type, so a blank from the feed never
            // hides a known one.
            var type = fromFeed?.Type is { Length: > 0 } feedType ? feedType : fromFile?.Type ?? "";
            var role = TrackFeed.LabelFor(type);
            // A feed run-in of zero or less counts as not sent, so the file's distance is chosen
            // alone instead of being compared against 0.
            Add(figures, $"loop_{id.ToString(CultureInfo.InvariantCulture)}", $"Loop {role} (" + type + $", id {id})", "m", fromFile?.Distance, fileSource, fromFeed is { FromMain: > 0 } found ? found.FromMain : null);
        }
        return figures;
    }

    /// <summary>The figures where the file and the feed differ — the ones the comparison logs.</summary>
    public static IReadOnlyList<CircuitFigure> Differences(IEnumerable<CircuitFigure> figures)
    {
        var differs = new List<CircuitFigure>();
        differs.AddRange(figures.Where(f => f.Differs));
        return differs;
    }

    /// <summary>Each difference as a log line, e.g. "Track phy_mag: circuit figure pit length:
    /// file 690 m (file), feed 540 m (Natsoft sends 540): the file's is used (...)".</summary>
    public static IEnumerable<string> LogLines(string trackCode, IEnumerable<CircuitFigure> figures) =>
        figures.Where(f => f.Differs).Select(f =>
            $"Track {trackCode}: circuit figure {f.Label.ToLowerInvariant()}: file {Fmt(f.File)} {f.Unit} ({f.FileSource})"
                + $", feed {Fmt(f.Feed)} {f.Unit}" + (f.FeedSent is { } sent ? $" (Natsoft sends {Fmt(sent)})" : "")
                + $": the {f.Source}'s is used" + (f.Source == FromFeed ? " (saved as learned in a live session)" : $" ({f.Note})"));

    /// <summary>Collected lines for the track page's "Data quality" section: every figure where the file
    /// and the feed differ (and which is used), plus every track-file figure the feed doesn't carry at
    /// all. Empty for a track whose file and feed agree entirely.</summary>
    public static IReadOnlyList<string> DataQualityLines(IReadOnlyList<CircuitFigure> figures)
    {
        var lines = new List<string>();
        if (figures == null || figures.Count == 0)
            return lines;
        foreach (var f in figures.Where(f => f.Differs))
        {
            var sentNote = f.FeedSent is { } sent ? $" (Natsoft sends {Fmt(sent)} {f.Unit})" : "";
            var why = f.Source == FromFeed ? "the feed's is used" : "the track file's is used: " + f.Note;
            lines.Add($"Circuit figure, {f.Label.ToLowerInvariant()}: the Natsoft feed gives {Fmt(f.Feed)} {f.Unit}{sentNote}, the track file {Fmt(f.File)} {f.Unit} ({f.FileSource}); {why}.");
        }
        // Only figures the feed lacks reach this loop, because any figure with a feed value has
        // Source "feed"; loops and the measured speed are left out, having their own notes.
        foreach (var f in figures.Where(f => !f.Differs && f.Source is FromFile or FromLearned
            && f.Figure != "pit_speed_measured" && !f.Figure.StartsWith("loop_", StringComparison.Ordinal)))
            lines.Add($"Circuit figure, {f.Label.ToLowerInvariant()}: {Fmt(f.Chosen)} {f.Unit} from the track file ({f.Source}); the Natsoft feed sends none.");
        return lines;
    }

    /// <summary>A figure that must lie within the lap (the pit lane's chainages): when Natsoft's value is
    /// beyond it, the file's value is used if it fits; otherwise the feed's is kept as sent, with a note.</summary>
    private static void Add(List<CircuitFigure> figures, string figure, string label, double? file, string fileSource, double? feed, double? feedSent, double lapLength)
    {
        // The file overrides the feed only when the feed is past the lap and the file lies within
        // it, e.g. lap 3000, feed 3120, file 40 chooses 40; if the file is also past the lap, the
        // feed stays.
        if (feed is { } sent && lapLength > 0 && sent > lapLength && file is { } fromFile && fromFile <= lapLength)
        {
            // Differs and FeedSent are still computed from both values, so the override shows up
            // in the log with its note.
            figures.Add(Add(figure, label, "m", file, fileSource, feed, feedSent, 0.5) with { Chosen = fromFile, Source = fileSource, Note = $"Natsoft's {Fmt(sent)} m is beyond the {Fmt(lapLength)} m lap; the track file's {Fmt(fromFile)} m is used" });
            return;
        }
        var figure2 = Add(figure, label, "m", file, fileSource, feed, feedSent, 0.5);
        // Natsoft's raw figure differs from the one on the line: it is the distance before the control line.
        if (feed is { } onLine && feedSent is { } rawFeed && Math.Abs(onLine - rawFeed) > 0.5)
            figure2 = figure2 with
            {
                Note = $"Natsoft sends {Fmt(rawFeed)} m, the distance before the control line: lap distance {Fmt(onLine)} m"
            };
        else if (feed is { } f && lapLength > 0 && f > lapLength)
            figure2 = figure2 with { Note = $"Natsoft's {Fmt(f)} m is beyond the {Fmt(lapLength)} m lap (kept as sent; not placed)" };
        // A chainage neither side knows is dropped, as in the other overload.
        if (figure2.File != null || figure2.Feed != null)
            figures.Add(figure2);
    }

    private static void Add(List<CircuitFigure> figures, string figure, string label, string unit, double? file, string fileSource, double? feed, double? feedSent = null, double tolerance = 0.5) // a pit speed limit or a number rather than a chainage: no lap bound applies
    {
        if (file == null && feed == null)
            return; // neither knows this figure
        figures.Add(Add(figure, label, unit, file, fileSource, feed, feedSent, tolerance));
    }

    /// <summary>
    /// Where both sides know a figure, the feed wins; Differs compares against the tolerance (0.05
    /// km/h for the pit speed, 0.5 otherwise), so 690 against 540 differs while 540.3 against 540
    /// does not.
    /// </summary>
    private static CircuitFigure Add(string figure, string label, string unit, double? file, string fileSource, double? feed, double? feedSent, double tolerance) => new()
    {
        Figure = figure,
        Label = label,
        Unit = unit,
        File = file,
        FileSource = file == null ? null : fileSource,
        Feed = feed,
        FeedSent = feedSent is { } raw && feed is { } onLine && Math.Abs(raw - onLine) > 0.5 ? raw : null,
        Chosen = feed ?? file,
        Source = feed != null ? FromFeed : (file != null ? fileSource : null),
        Differs = file != null && feed != null && Math.Abs(file.Value - feed.Value) > tolerance,
    };

    private static bool IsLearned(JsonNode source) =>
        source is JsonObject o && string.Equals(TrackJson.Str(o["source"]), "natsoft", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Zero, negative, NaN and infinite values all count as unknown, so a placeholder 0 in a file
    /// never competes with the feed.
    /// </summary>
    private static double? Positive(double? v) => v != null && double.IsFinite(v.Value) && v.Value > 0 ? v.Value : null;

    /// <summary>
    /// The dash marks a missing value in log and page text.
    /// </summary>
    private static string Fmt(double? v) => v.HasValue ? v.Value.ToString("0.#", CultureInfo.InvariantCulture) : "–";
}

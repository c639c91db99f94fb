using System.Globalization;
using System.Linq;
using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;

namespace WeldeRex.Tracks;

/// <summary>
/// Assemble the Track Map snapshot block: join the file, the feed and the optional live state, work out the lap
/// length and the file-to-outline scale, and place the control lines, the loops and the track-limit markers.
///
/// <para><b>Usage.</b> One method, <see cref="Build"/>. It does no I/O, it only reads its inputs. Everything it
/// returns is serialisable as-is, so every consumer reads the same block.</para>
///
/// <para>Every displayed distance is snapped through <see cref="Geo.Round1"/>: a displayed distance has no use for
/// a fraction of a metre.</para>
/// </summary>
public static class TrackMapBuilder
{
    /// <summary>
    /// How many points the outline shape travels in at most. A lap has thousands, and a track map is a picture: at
    /// this density the line is still smooth and the object stays small. The lines and the loop markers are kept
    /// out of this cap entirely: they are placed against the full-resolution outline.
    /// </summary>
    public const int MaxOutlinePoints = 600;

    /// <summary>
    /// How far a file loop's distance may sit from the feed's and still be called the same loop. Different laps
    /// produce slightly different distances, and the sensor is coarse; anything further apart is worth noting.
    /// </summary>
    public const double LoopToleranceMetres = 50;

    /// <summary>
    /// The attribution the map needs in full when the outline came from OpenStreetMap. Not "a credit": the licence
    /// (ODbL) is what lets the derivative be used, and it asks for a statement that cannot be abbreviated.
    /// </summary>
    public const string OsmAttribution = "© OpenStreetMap contributors";

    /// <summary>
    /// How wide a line across the track is drawn when the file does not give the track width.
    /// </summary>
    public const double DefaultLineWidth = 12;

    // --------------------------------------------------------------------------------------------
    // Orchestration
    // --------------------------------------------------------------------------------------------

    /// <summary>
    /// The measurements the circuit is drawn in: the lap length and the file-to-outline scale, with the figure the
    /// outline closes at when there is one.
    ///
    /// <para>The scale is what makes the outline and the file's distances agree: they only line up once they are
    /// expressed against one lap length.</para>
    /// </summary>
    internal static Scales MeasureScales(TrackFile? file, TrackFeed feed)
    {
        // The outline's own maximum distance, or null when there is no usable outline.
        double? built = file?.Outline is { Count: >= 2 } outline && outline.Max(p => p.D) is var max && max > 0 ? max : null;
        // The lap length comes from the feed first, then the file's stated length, then the
        // outline's own last distance. It is 0 only when none of these is known.
        double fileLength = feed.LengthMetres ?? file?.LengthMetres ?? built ?? 0;
        double? outlineClosesAt = built ?? file?.LengthMetres;

        // Scale is lap length over the figure the outline closes at. For example, a 5300 m lap
        // with an outline closing at 5000 m gives ×1.06. The scale stays 1 when there is no
        // closing figure or no lap length, so file distances then pass through unchanged.
        double scale = outlineClosesAt is { } closes && fileLength > 0 ? fileLength / closes : 1;
        return new Scales(fileLength, scale, built);
    }

    /// <summary>
    /// The snapshot's track-map block for a resolved circuit.
    ///
    /// <para><b>Scale.</b> The outline and the file's distances do not always agree on the lap length. When both are
    /// known and they differ, every file distance is rescaled by their ratio and the ratio is printed in the notes.</para>
    /// </summary>
    /// <param name="resolution">Which circuit the file is, and the note explaining that choice (if any).</param>
    /// <param name="feed">The feed's description of the circuit: length, loops, pit figures and track-limit loops.</param>
    /// <param name="liveLoops">
    /// The ids of the loops with live detection data; <see cref="TrackMapLoop.Live"/> is set from it. Optional:
    /// without it every loop is still produced, just none of them live.
    /// </param>
    /// <param name="figures">The circuit figures; resolved from the file and the feed when not given.</param>
    public static TrackMapView Build(
        TrackResolution resolution,
        TrackFeed feed,
        IReadOnlySet<int>? liveLoops = null,
        IReadOnlyList<CircuitFigure>? figures = null)
    {
        var file = resolution.File;
        // Gathered here, once, when the caller did not pass them: the figures are derived, not remembered state.
        figures ??= CircuitFigures.Resolve(CircuitFigures.Capture(file), feed);
        var notes = new List<string>();

        // The scale, and the note explaining any rescaling: the measurements the circuit is drawn in.
        var scales = MeasureScales(file, feed);
        double fileLength = scales.Length;
        // The file's distances, rescaled into the lap's metres.
        double scale = scales.Scale;

        // A tiny tolerance, so an exact or near-exact ratio of 1 adds no rescaling note.
        if (Math.Abs(scale - 1) > 1e-9)
        {
            string basis = feed.LengthMetres is not null ? "from the feed" : "from the file";
            string closes = scales.OutlineEnd is { } end
                ? $"the outline closes at {Fmt(end)} m"
                : $"the file's distances are for {Fmt(file!.LengthMetres!.Value)} m";
            notes.Add($"Lap length {Fmt(fileLength)} m {basis}; {closes}, so they are rescaled ×{scale.ToString("0.0000", CultureInfo.InvariantCulture)}.");
        }
        // This is a separate check from the rescaling note. The file's stated length can differ
        // from the feed's even when the scale came out from the outline's own maximum.
        if (feed.LengthMetres is { } fed && file?.LengthMetres is { } fileLen && Math.Abs(fileLen - fed) > 1e-6)
            notes.Add($"The file's lengthMetres is {Fmt(fileLen)} m; the feed's {Fmt(fed)} m wins.");

        // --- outline -------------------------------------------------------------------------
        var frame = file is { } fileOrNull ? CircuitFrame(fileOrNull, scale) : null;
        var outline = new List<double[]>();
        var bounds = new List<double>();
        var pitPath = new List<double[]>();
        TrackMapLine? finishLine = null;
        var sectors = new List<TrackMapLine>();

        if (frame is not null && file is not null)
        {
            // The shape travels in the projection's metres, decimated.
            foreach (int i in Geo.Decimate(frame.Xs.Length, MaxOutlinePoints))
                outline.Add([Geo.Round1(frame.Xs[i]), Geo.Round1(frame.Ys[i]), Geo.Round1(frame.Ds[i])]);

            // The file's pit-lane shape, drawn from the same projection as the outline.
            foreach (var point in file.PitPath)
            {
                var (dx, dy) = frame.Projection.Project(point.Lat, point.Lon);
                pitPath.Add([Geo.Round1(dx), Geo.Round1(dy)]);
            }

            // The bounds cover the outline and the pit path together: the pit lane is part of the picture.
            var allPoints = outline.Concat(pitPath).ToList();
            // The order is min x, min y, max x, max y.
            bounds.AddRange([allPoints.Min(p => p[0]), allPoints.Min(p => p[1]), allPoints.Max(p => p[0]), allPoints.Max(p => p[1])]);

            if (file.FinishLine is { } fin)
                finishLine = Line(frame.Projection, fin, 0);
            foreach (var s in file.SectorLines)
                sectors.Add(Line(frame.Projection, s, s.Distance ?? 0));
        }

        // --- loops ---------------------------------------------------------------------------
        var fileLoops = file?.Loops ?? [];
        var loops = new List<TrackMapLoop>();
        // Placeholder feed loops are dropped. When only placeholders exist, the file's own loops
        // are used instead.
        var feedLoops = feed.Loops.Where(l => !l.IsPlaceholder).ToList();
        if (feedLoops.Count > 0)
        {
            foreach (var fl in feedLoops)
            {
                // The fallback to "same type, any id" means several feed loops of one type can all
                // join the same file loop.
                var fileLoop = MatchLoop(fileLoops, fl);
                double feedD = fl.FromMain!.Value;
                double? fileD = fileLoop?.Distance is { } raw ? Geo.Round1(raw * scale) : null;

                string? note = null;
                // Only a gap over LoopToleranceMetres is reported. For example, feed 1200 m
                // against file 1260 m is a 60 m gap, giving the note "-60 m". The feed value is
                // always what D carries.
                if (fileD is { } vf && Math.Abs(vf - feedD) > LoopToleranceMetres)
                {
                    note = $"feed {Fmt(feedD)} m, file {Fmt(vf)} m ({Fmt(feedD - vf, signed: true)} m): the feed wins";
                    notes.Add($"Loop {LoopLabel(fileLoop, fl.Type)} ({fl.Type}): {note}.");
                }

                loops.Add(new TrackMapLoop
                {
                    Id = fl.Id, Type = fl.Type, Label = LoopLabel(fileLoop, fl.Type),
                    D = feedD, FileD = fileD,
                    Live = liveLoops is not null && liveLoops.Contains(fl.Id),
                    Note = note,
                });
            }
        }
        else
        {
            // No feed description: the loops the file knows, placed on its own scale.
            foreach (var fl in fileLoops.Where(l => l.Distance is not null).OrderBy(l => l.Distance))
                loops.Add(new TrackMapLoop
                {
                    Id = fl.Id, Type = fl.Type, Label = LoopLabel(fl, fl.Type),
                    D = Geo.Round1(fl.Distance!.Value * scale),
                    FileD = Geo.Round1(fl.Distance.Value * scale),
                    Live = liveLoops is not null && liveLoops.Contains(fl.Id),
                });
        }

        // --- safety car lines ----------------------------------------------------------------
        // The distance is in file metres and goes through the same scale as the loops. The line is drawn across
        // the outline at the file's track width; without an outline there is nothing to draw it across.
        var scLines = new List<TrackMapScLine>();
        if (file is not null)
        {
            double startFinish = file.StartFinishDistance * scale;
            double lineWidth = file.TrackWidthMetres ?? DefaultLineWidth;
            foreach (var sc in file.SafetyCarLines)
            {
                double d = Geo.Round1(sc.Distance * scale);
                double[] left = [], right = [];
                if (frame is not null)
                {
                    // File distances are measured from the control line, while outline distances
                    // are measured from its first point. Adding the control-line offset and
                    // wrapping by the outline length maps one onto the other. For example, with a
                    // 5000 m outline, control line at 4800 m and line at 300 m, the line is drawn
                    // at 100 m.
                    var ((lx, ly), (rx, ry)) = Geo.Perpendicular(frame.Xs, frame.Ys, frame.Ds, Geo.Mod(d + startFinish, frame.Length), lineWidth);
                    left = [Geo.Round1(lx), Geo.Round1(ly)];
                    right = [Geo.Round1(rx), Geo.Round1(ry)];
                }
                scLines.Add(new TrackMapScLine
                {
                    Label = sc.Name, Name = sc.Name, D = d, Left = left, Right = right,
                    WidthM = frame is not null ? Geo.Round1(lineWidth) : null,
                    Source = frame is not null ? "derived" : "",
                });
            }
        }

        // --- track-limit loops ---------------------------------------------------------------
        var detectionLoops = DetectionLoops(file, feed, frame, scale);

        // --- pit ------------------------------------------------------------------------------
        double? pitEntryFile = file?.PitEntryDistance is { } entry && entry > 0 ? Geo.Round1(entry * scale) : null;
        double? pitExitFile = file?.PitExitDistance is { } exit && exit > 0 ? Geo.Round1(exit * scale) : null;
        double? pitEntry = Prefer(feed.PitEntry, pitEntryFile, fileLength, "pit entry", notes);
        double? pitExit = Prefer(feed.PitExit, pitExitFile, fileLength, "pit exit", notes);
        // Reaching here means Prefer kept the feed's value because the file had none within the
        // lap.
        if (pitEntry is { } pe && fileLength > 0 && pe > fileLength)
            notes.Add($"Pit entry {Fmt(pe)} m is beyond the {Fmt(fileLength)} m lap (kept as the feed gives it; drawn at the end of the lap).");

        // --- control line and notes ------------------------------------------------------------
        string startFinishSource = file?.StartFinishSource ?? "estimated";
        // Only "calibrated" and "anchored" count as calibrated. A missing source counts as
        // "estimated".
        bool calibrated = startFinishSource == "calibrated" || startFinishSource == "anchored";
        if (file is not null && frame is not null && !calibrated)
            notes.Add("Control line not calibrated: it is placed at the outline's first point.");

        // "none" means no file was resolved, so a circle map is drawn.
        if (resolution.MatchedBy == "none")
            notes.Add($"No track file for {(feed.Code.Length > 0 ? feed.Code : "this track")}: circle map.");
        else if (frame is null)
            notes.Add($"{file!.FileName} has no outline: circle map.");

        if (resolution.Note is { Length: > 0 } resolutionNote)
            notes.Add(resolutionNote);

        return new TrackMapView
        {
            Code = feed.Code.Length > 0 ? feed.Code : file?.Code ?? "",
            Name = file?.Name ?? feed.Name,
            File = file?.FileName,
            MatchedBy = resolution.MatchedBy,
            MatchedValue = resolution.MatchedValue,
            PrimaryCode = file?.PrimaryCode,
            Venue = file?.Venue,
            CodeAdded = resolution.CodeAdded,
            Ambiguous = resolution.Ambiguous,
            LengthM = Geo.Round1(fileLength),
            LengthScale = Math.Round(scale, 6),
            HasOutline = frame is not null,
            Calibrated = calibrated,
            StartFinishSource = startFinishSource,
            StartFinishD = file is null ? 0 : Geo.Round1(Geo.Mod(file.StartFinishDistance * scale, fileLength > 0 ? fileLength : double.MaxValue)),
            Direction = file?.Direction,
            Outline = outline,
            Bounds = bounds,
            PitPath = pitPath,
            PitEntryD = pitEntry,
            PitExitD = pitExit,
            PitSide = file?.PitSide,
            PitLengthM = feed.PitLength ?? (file?.PitLengthMetres is { } pitLength && pitLength > 0 ? (double?)pitLength : null),
            PitSpeedKmh = file?.PitSpeedMeasuredKmh is { } measured && measured > 0
                ? measured
                : feed.PitSpeedKmh ?? (file?.PitSpeedKmh is { } listed && listed > 0 ? (double?)listed : null),
            PitEntryExitLossS = file?.PitEntryExitLossS is { } loss && loss > 0 ? loss : null,
            Loops = loops,
            FinishLine = finishLine,
            SectorLines = sectors,
            ScLines = scLines,
            Corners = [.. (file?.Corners ?? Array.Empty<FileCorner>()).Select(corner => new TrackMapCorner
            {
                Name = corner.Name,
                OutlineD = corner.Distance is { } cd ? Geo.Round1(cd * scale) : null,
                Note = corner.Note,
                Number = corner.Number,
            })],
            DetectionLoops = detectionLoops,
            Attribution = file is not null && IsOsmOutline(file) ? OsmAttribution : null,
            Notes = notes,
            Figures = figures,
            CircuitFigures = CircuitFigures.Differences(figures),
        };
    }

    // --------------------------------------------------------------------------------------------
    // Track-limit loops
    // --------------------------------------------------------------------------------------------

    /// <summary>
    /// The kerb-hop and shortcut loops: every one the file knows, joined to the feed's entry with the same id, and
    /// then the feed's entries the file has no row for. Ordered along the lap, then by kind and id.
    /// </summary>
    internal static List<TrackMapDetectionLoop> DetectionLoops(TrackFile? file, TrackFeed feed, Plane? plane, double scale)
    {
        IReadOnlyList<FileDetectionLoop> fileLoops = file?.DetectionLoops ?? Array.Empty<FileDetectionLoop>();
        var result = new List<TrackMapDetectionLoop>();
        if (fileLoops.Count == 0 && feed.CurbHops.Count == 0 && feed.ShortCuts.Count == 0)
            return result;

        double startFinish = (file?.StartFinishDistance ?? 0) * scale;
        double lineWidth = file?.TrackWidthMetres ?? DefaultLineWidth;
        // This records feed entries already joined to a file row, so the second pass does not emit
        // them again. The key includes the kind because a kerb hop and a shortcut can share an id.
        var used = new HashSet<(string Kind, int Id)>();

        foreach (var loop in fileLoops)
        {
            var candidates = loop.Kind == "kerbHop" ? feed.CurbHops : feed.ShortCuts;
            // A file row with no NatsoftId never joins the feed, and its Source stays "file".
            TrackLimitLoop? match = loop.NatsoftId is { } natsoftId ? candidates.FirstOrDefault(m => m.Id == natsoftId) : null;
            if (match is not null)
                used.Add((loop.Kind, match.Id));

            double? d = loop.Distance is { } raw ? Geo.Round1(raw * scale) : null;
            double[] left = [], right = [];
            if (plane is not null && d is { } at)
            {
                // Same mapping as the safety-car lines: file distance plus control-line offset,
                // wrapped onto the outline length.
                var ((lx, ly), (rx, ry)) = Geo.Perpendicular(plane.Xs, plane.Ys, plane.Ds, Geo.Mod(at + startFinish, plane.Length), lineWidth);
                left = [Geo.Round1(lx), Geo.Round1(ly)];
                right = [Geo.Round1(rx), Geo.Round1(ry)];
            }

            // The file's turn text wins, and the feed description is only the fallback.
            string turn = !string.IsNullOrEmpty(loop.Turn) ? FormatTurn(loop.Turn) : FormatTurn(match?.Description ?? "");
            result.Add(new TrackMapDetectionLoop
            {
                Kind = KindKey(loop.Kind),
                Id = loop.NatsoftId,
                Turn = turn,
                Description = match?.Description ?? "",
                Label = DetectionLabel(loop.Kind, turn),
                D = d,
                Left = left,
                Right = right,
                PassType = loop.PassType ?? DefaultPassType(loop.Kind, loop.NatsoftId),
                PassTypeConfirmed = loop.PassTypeConfirmed,
                Source = match is not null ? "file+feed" : "file",
                Estimated = loop.Estimated,
            });
        }

        var feedGroups = new (string Kind, IReadOnlyList<TrackLimitLoop> Loops)[]
        {
            ("kerbHop", feed.CurbHops),
            ("shortcut", feed.ShortCuts),
        };
        foreach (var (kind, feedLoops) in feedGroups)
        {
            foreach (var loop in feedLoops.Where(l => !used.Contains((kind, l.Id))))
            {
                string turn = FormatTurn(loop.Description);
                result.Add(new TrackMapDetectionLoop
                {
                    Kind = KindKey(kind),
                    Id = loop.Id,
                    Turn = turn,
                    Description = loop.Description,
                    Label = DetectionLabel(kind, turn),
                    PassType = DefaultPassType(kind, loop.Id),
                    Source = "feed",
                });
            }
        }

        // Rows with no distance, including every feed-only row, sort after all placed ones. Rows
        // with no id sort last within their distance and kind.
        return result
            .OrderBy(l => l.D ?? double.MaxValue)
            .ThenBy(l => l.Kind, StringComparer.Ordinal)
            .ThenBy(l => l.Id ?? int.MaxValue)
            .ToList();
    }

    /// <summary>
    /// A turn description reduced to its number: "Turn 4" and "T4" become "4", and a run of consecutive digits
    /// such as "345" becomes "3-5".
    /// </summary>
    public static string FormatTurn(string? description)
    {
        string text = (description ?? "").Trim();
        // "T" is stripped only before a digit or a space, so a word that merely starts with T
        // keeps its letter.
        if (text.StartsWith("turn", StringComparison.OrdinalIgnoreCase))
            text = text.Substring(4).Trim();
        else if (text.Length > 1 && (text[0] is 'T' or 't') && (char.IsAsciiDigit(text[1]) || text[1] == ' '))
            text = text.Substring(1).Trim();

        // Only three or more digits are read as a run. "12" stays turn 12, "345" becomes "3-5",
        // and "135" is returned unchanged.
        if (text.Length >= 3 && text.All(char.IsAsciiDigit))
        {
            bool consecutive = true;
            for (int d = 1; d < text.Length; d++)
            {
                if (text[d] - text[d - 1] != 1)
                {
                    consecutive = false;
                    break;
                }
            }
            if (consecutive)
                return $"{text[0]}-{text[text.Length - 1]}";
        }
        return text;
    }

    /// <summary>
    /// The pass type a track-limit loop reports when the file does not say: 60 plus the id for a kerb hop, 64 plus
    /// the id otherwise; none without an id.
    /// </summary>
    public static string? DefaultPassType(string kind, int? id)
    {
        if (id is not { } value)
            return null;
        // For example, id 2 gives "62" for a kerb hop and "66" for a shortcut.
        return FileDetectionLoop.NormaliseKind(kind) == "kerbHop"
            ? (60 + value).ToString(CultureInfo.InvariantCulture)
            : (64 + value).ToString(CultureInfo.InvariantCulture);
    }

    private static string KindKey(string kind) => kind == "kerbHop" ? "kerb_hop" : "shortcut";

    private static string DetectionLabel(string kind, string turn)
    {
        string name = kind == "kerbHop" ? "Kerb hop" : "Shortcut";
        return turn.Length > 0 ? name + " T" + turn : name;
    }

    // --------------------------------------------------------------------------------------------
    // Geometry
    // --------------------------------------------------------------------------------------------

    /// <summary>
    /// The outline projected into local metres, with its distances rescaled and made monotonic; null when the
    /// outline has fewer than two points.
    /// </summary>
    internal static Plane? CircuitFrame(TrackFile file, double scale)
    {
        var points = file.Outline;
        if (points.Count < 2)
            return null;

        var projection = LocalProjection.About([.. points]);
        double[] xs = new double[points.Count];
        double[] ys = new double[points.Count];
        double[] ds = new double[points.Count];
        for (int k = 0; k < points.Count; k++)
        {
            (xs[k], ys[k]) = projection.Project(points[k].Lat, points[k].Lon);
            ds[k] = points[k].D * scale;
        }
        // Distances are made non-decreasing so that distance lookups along the outline never step
        // backwards.
        double[] monotonic = Geo.Monotonic(ds);
        // The last scaled distance is the length the outline closes at, and it is the modulus used
        // to wrap distances onto the outline.
        return new Plane(projection, xs, ys, monotonic, scale, monotonic[monotonic.Length - 1]);
    }

    private static TrackMapLine Line(LocalProjection projection, FileLine line, double d)
    {
        var (lx, ly) = projection.Project(line.Left.Lat, line.Left.Lon);
        var (rx, ry) = projection.Project(line.Right.Lat, line.Right.Lon);
        // When the file gives no width, the line's width is the projected distance between its two
        // ends.
        double width = line.Width ?? Math.Sqrt((lx - rx) * (lx - rx) + (ly - ry) * (ly - ry));
        return new TrackMapLine
        {
            Name = line.Name,
            D = d,
            Left = [Geo.Round1(lx), Geo.Round1(ly)],
            Right = [Geo.Round1(rx), Geo.Round1(ry)],
            WidthM = Geo.Round1(width),
            Source = line.Source,
        };
    }

    // --------------------------------------------------------------------------------------------
    // Matching and labels
    // --------------------------------------------------------------------------------------------

    /// <summary>
    /// The file loop a feed loop corresponds to: same id and type, else same type, else same id with no type.
    /// </summary>
    internal static FileLoop? MatchLoop(IReadOnlyList<FileLoop> fileLoops, FeedLoop feedLoop)
    {
        // The order matters: an exact id-and-type match first, then any loop of the type, then an
        // id match only for untyped file rows.
        return fileLoops.FirstOrDefault(f => f.Id == feedLoop.Id && SameType(f.Type, feedLoop.Type))
               ?? fileLoops.FirstOrDefault(f => SameType(f.Type, feedLoop.Type))
               ?? fileLoops.FirstOrDefault(f => f.Id == feedLoop.Id && string.IsNullOrWhiteSpace(f.Type));
    }

    private static bool SameType(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool IsOsmOutline(TrackFile file) =>
        file.HasOutline && (file.OutlineSource ?? "").Contains("OpenStreetMap", StringComparison.OrdinalIgnoreCase);

    private static string LoopLabel(FileLoop? fileLoop, string type) => fileLoop?.Label ?? TrackFeed.LabelFor(type);

    /// <summary>
    /// The feed's value, unless it lies beyond the lap and the file has one within it; then the file's, with a note.
    /// </summary>
    private static double? Prefer(double? feedValue, double? fileValue, double lapLength, string what, List<string> notes)
    {
        // The file's value replaces the feed's only when the feed's lies beyond a known lap and
        // the file's lies within it. Otherwise the feed's value is kept, even beyond the lap.
        if (feedValue is { } fromFeed && lapLength > 0 && fromFeed > lapLength)
        {
            if (fileValue is { } fromFile && fromFile <= lapLength)
            {
                notes.Add($"Natsoft {what} {Fmt(fromFeed)} m is beyond the {Fmt(lapLength)} m lap; using the track file's {Fmt(fromFile)} m.");
                return fromFile;
            }
            return fromFeed;
        }
        return feedValue ?? fileValue;
    }

    private static string Fmt(double value, bool signed = false) =>
        (signed && value > 0 ? "+" : "") + value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>The outline in local metres: projection, coordinates, rescaled distances, scale and lap length.</summary>
    internal sealed record Plane(LocalProjection Projection, double[] Xs, double[] Ys, double[] Ds, double Scale, double Length);

    /// <summary>The lap length, the file-to-outline scale and the distance the outline closes at.</summary>
    internal readonly record struct Scales(double Length, double Scale, double? OutlineEnd);
}

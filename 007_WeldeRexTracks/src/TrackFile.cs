using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace WeldeRex.Tracks;

/// <summary>
/// A parsed view of one track file - a named view over the JSON tree, not a re-modelling
/// of it. Reads go through accessors (nothing is cached: a track's `outline` alone is thousands of
/// points); <see cref="Save"/> writes a changed tree through the file's own <see cref="Layout"/>,
/// so an untouched file stays byte-for-byte as it was.
///
/// A file can sit over a set of base files (<see cref="Bases"/>). The accessors then read the
/// merged tree, and <see cref="Save"/> writes only the overlay - what this file declares beyond
/// its bases.
/// </summary>
public sealed class TrackFile
{
    TrackFile(string path, string text, JsonObject root)
    {
        Path = path;
        FileName = System.IO.Path.GetFileName(path);
        Text = text;
        Root = root;
        // The layout is taken from the raw text, not the tree, so Save can reproduce the file's
        // own formatting.
        Layout = TrackJsonLayout.Detect(text);
    }

    /// <summary>Full path of the file.</summary>
    public string Path { get; }

    /// <summary>File name, for matching against what the timing formats record.</summary>
    public string FileName { get; }

    /// <summary>The merged tree of the file's bases; null for a lone file.</summary>
    public JsonObject? Base { get; private init; }

    /// <summary>The shared catalogue of bases; null for a lone file.</summary>
    public TrackBases? Bases { get; private init; }

    /// <summary>The text the tree was read from, kept current by <see cref="Save"/>.</summary>
    public string Text { get; private set; }

    /// <summary>The root object.</summary>
    public JsonObject Root { get; private set; }

    /// <summary>The file's formatting, captured at load and reused at save.</summary>
    public TrackJsonLayout Layout { get; }

    /// <summary>Our own code for it, normalised: trimmed, blank is <c>null</c>.</summary>
    public string Code => N(TrackJson.Str(Root["code"]));

    public string Name => N(TrackJson.Str(Root["name"]));

    /// <summary>The circuit's Natsoft title (<c>natsoftName</c>), normalised; null when unset.
    /// Often differs from <see cref="Name"/>.</summary>
    public string NatsoftName => N(TrackJson.Str(Root["natsoftName"]));

    /// <summary>Why <see cref="Code"/> is what it is, normalised; null when unset.</summary>
    public string CodeNote => N(TrackJson.Str(Root["codeNote"]));

    /// <summary>Circuit length in metres, or null when unset/zero.</summary>
    public double? LengthMetres
    {
        get { var v = TrackJson.Num(Root["lengthMetres"]); return v is > 0 ? v : null; }
    }

    /// <summary>Racing direction, normalised; null when unset.</summary>
    public string Direction => N(TrackJson.Str(Root["direction"]));

    /// <summary>Nominal track width in metres where the course has one, or null when unset/zero.</summary>
    public double? TrackWidthMetres
    {
        get { var v = TrackJson.Num(Root["trackWidthMetres"]); return v is > 0 ? v : null; }
    }

    /// <summary>Every code the track is known by, in order, trimmed. Empty when the file declares
    /// none.</summary>
    public IReadOnlyList<string> Aliases
    {
        get
        {
            var a = Root["aliases"] as JsonArray;
            return a == null ? Array.Empty<string>()
                : new List<string>(a.Select(TrackJson.Str).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
        }
    }

    /// <summary>The primary code - exactly 4 letters/digits - normalised uppercase; null when unset
    /// or of another shape.</summary>
    public string? PrimaryCode
    {
        // The shape check runs on the trimmed value before uppercasing, so "ab12" becomes "AB12"
        // while "AB1" or "AB-12" gives null.
        get { var c = N(TrackJson.Str(Root["primaryCode"])); return c != null && IsPrimaryCode(c) ? c.ToUpperInvariant() : null; }
    }

    /// <summary>The venue this track layout runs at - exactly 3 letters/digits - normalised
    /// uppercase; null when unset or of another shape.</summary>
    public string? Venue
    {
        // Same rule as PrimaryCode but three characters: "melb" is rejected, "mel" becomes "MEL".
        get { var c = N(TrackJson.Str(Root["venue"])); return c != null && IsVenueCode(c) ? c.ToUpperInvariant() : null; }
    }

    /// <summary>Every code that identifies this track in a timing-system stream: <see cref="Code"/>
    /// when set, then every <see cref="Aliases"/> entry not equal to it (ordinally,
    /// case-insensitive). Without a code, just the aliases.</summary>
    public IReadOnlyList<string> TimekeeperCodes
    {
        get
        {
            var own = Code;
            // With no code the aliases come back as they are, duplicates included.
            if (own is null) return Aliases;

            var codes = new List<string> { own };
            // Only aliases matching the code are dropped; repeated aliases that differ from it are
            // all kept.
            codes.AddRange(Aliases.Where(a => !string.Equals(a, own, StringComparison.OrdinalIgnoreCase)));
            return new List<string>(codes);
        }
    }

    /// <summary>The codes the operator workflow recognises this track by, kept separate from
    /// <see cref="Aliases"/>. Empty for most files.</summary>
    public IReadOnlyList<string> OperatorCodes
    {
        get
        {
            if (Root["operatorCodes"] is not JsonArray a) return Array.Empty<string>();
            var codes = new List<string>();
            codes.AddRange(a.Select(TrackJson.Str).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
            return codes;
        }
    }

    /// <summary>The primary-code shape - ASCII letters/digits only, exactly 4.</summary>
    public static bool IsPrimaryCode(string s) => s.Length == 4 && s.All(char.IsAsciiLetterOrDigit);

    /// <summary>A venue code - exactly 3 letters/digits, same shape rule as <see cref="IsPrimaryCode"/>.</summary>
    public static bool IsVenueCode(string s) => s.Length == 3 && s.All(char.IsAsciiLetterOrDigit);

    /// <summary>True when the file carries no outline and one of its learned changes says it was
    /// created from the Track record.</summary>
    public bool IsCreatedStub
    {
        get
        {
            // Any usable outline rules out a stub, whatever the learned changes say.
            if (HasOutline) return false;
            if (Root["learned"] is not JsonObject l || l["changes"] is not JsonArray c) return false;
            // The match is on the end of each change string, ordinal and case-sensitive; entries
            // that are not strings are ignored.
            return c.Any(n => TrackJson.Str(n)?.EndsWith("created from the Track record", StringComparison.Ordinal) == true);
        }
    }

    /// <summary>Track centreline as GPS, in file order. A point's third value is its distance along
    /// the track; when any point lacks one, distances come from <see cref="Geo.WithChainage"/>.
    /// Empty with fewer than two points.</summary>
    public IReadOnlyList<GeoPoint> Outline
    {
        get
        {
            if (Root["outline"] is not JsonObject o || o["coordinates"] is not JsonArray a) return Array.Empty<GeoPoint>();
            var pts = new List<GeoPoint>(a.Count);
            foreach (var n in a)
            {
                // Three values are tried first because a two-value read would also succeed on a
                // three-value point and drop its distance.
                var p3 = TrackJson.Point(n, 3);                // [lat,lon,distance]: the file's distance wins, when there
                if (p3 is not null) { pts.Add(new GeoPoint(p3[0], p3[1], p3[2])); continue; }
                var p2 = TrackJson.Point(n, 2);                // [lat,lon]: distance is left to the chainage
                // NaN marks a missing distance so the check below can tell it from a real distance
                // of zero.
                if (p2 is not null) pts.Add(new GeoPoint(p2[0], p2[1], double.NaN));
            }
            // A single point is no outline, and HasOutline depends on that.
            if (pts.Count < 2) return Array.Empty<GeoPoint>();
            // One missing distance is enough to recompute them all through the chainage, so the
            // file's own distances are used only when every point has one.
            return pts.Any(p => double.IsNaN(p.D)) ? Geo.WithChainage(pts) : pts;
        }
    }

    /// <summary>Whether there is an outline at all.</summary>
    public bool HasOutline => Outline.Count >= 2;

    /// <summary>Provenance of <see cref="Outline"/>, e.g. "brochure diagram + altitude-profile plot".</summary>
    public string? OutlineSource =>
        Root["outline"] is JsonObject o ? N(TrackJson.Str(o["source"])) : null;

    /// <summary>Pit-lane driven path, in file order (lat, lon, optional third value). Empty for
    /// files without one.</summary>
    public IReadOnlyList<GeoPoint> PitPath
    {
        get
        {
            if (Root["pitLane"] is not JsonObject p || p["path"] is not JsonArray a) return Array.Empty<GeoPoint>();
            // Points with fewer than two values are dropped; a missing third value becomes 0, not
            // NaN, so no chainage is applied to the pit path.
            return new List<GeoPoint>(a.Select(n => TrackJson.Point(n, 2)).Where(q => q is not null)
                .Select(q => new GeoPoint(q![0], q[1], q.Length > 2 ? q[2] : 0)));
        }
    }

    /// <summary>Which side of the track the pit lane is on: "left" or "right". Null when
    /// unset/unrecognised.</summary>
    public string? PitSide
    {
        get
        {
            if (Root["pitLane"] is not JsonObject p) return null;
            // Case and surrounding spaces are ignored, so " Left " reads as "left".
            var s = TrackJson.Str(p["side"])?.Trim().ToLowerInvariant();
            return s is "left" or "right" ? s : null;
        }
    }

    /// <summary>Pit-lane distances (entry, exit, pit line) in metres, null when not set. Prefers
    /// <c>entryDistanceMetres</c>/<c>exitDistanceMetres</c>/<c>pitLineDistanceMetres</c>, falling
    /// back to the shorter <c>entryDistance</c>/<c>exitDistance</c>/<c>pitLineDistance</c>.</summary>
    public double? PitEntryDistance => NullablePit("entryDistanceMetres", "entryDistance");
    public double? PitExitDistance => NullablePit("exitDistanceMetres", "exitDistance");
    public double? PitLineDistance => NullablePit("pitLineDistanceMetres", "pitLineDistance");

    /// <summary>Pit-lane length, speed limit, measured speed and entry/exit transition loss - timing
    /// figures, not geometry. Null when not set. Each prefers its long key (<c>lengthMetres</c>,
    /// <c>speedLimitKmh</c>, …), falling back to the short one (<c>length</c>, <c>speedLimit</c>, …).</summary>
    public double? PitLengthMetres => NullablePit("lengthMetres", "length");

    /// <inheritdoc cref="PitLengthMetres"/>
    public double? PitSpeedKmh => NullablePit("speedLimitKmh", "speedLimit");

    /// <inheritdoc cref="PitLengthMetres"/>
    public double? PitSpeedMeasuredKmh => NullablePit("speedLimitMeasuredKmh", "speedLimitMeasured");

    /// <inheritdoc cref="PitLengthMetres"/>
    public double? PitEntryExitLossS => NullablePit("entryExitLossS", "entryExitLoss");

    double? NullablePit(string longName, string shortName)
    {
        if (Root["pitLane"] is not JsonObject p) return null;
        // The long key wins whenever it is present; the short key is read only when the long one
        // is absent. A long key that holds a non-number still gives null.
        return TrackJson.Num(p[longName] ?? p[shortName]);
    }

    /// <summary>The file's timing loops, in file order. Rows with no usable <c>natsoftId</c>/<c>id</c>
    /// are skipped.</summary>
    public IReadOnlyList<FileLoop> Loops
    {
        get
        {
            if (Root["loops"] is not JsonArray a) return Array.Empty<FileLoop>();
            var r = new List<FileLoop>();
            foreach (var n in a)
                if (n is JsonObject o && TrackJson.Int(o["natsoftId"] ?? o["id"]) is { } id)
                    r.Add(new FileLoop(id, TrackJson.Str(o["type"]) ?? "", TrackJson.Int(o["passType"]),
                        N(TrackJson.Str(o["label"])), TrackJson.Num(o["expectedDistanceMetres"] ?? o["distanceMetres"]),
                        N(TrackJson.Str(o["note"]))));
            return r;
        }
    }

    /// <summary>The start/finish line's track-path position in metres, or <c>0</c> where unset.</summary>
    public double StartFinishDistance => TrackJson.Num(
        ((Root["startFinish"] as JsonObject)?["distanceMetres"])) ?? 0;

    /// <summary>
    /// Confidence level of <see cref="StartFinishDistance"/>: <c>calibrated</c> when
    /// <c>startFinish.source</c> says so, <c>anchored</c> when <c>startFinish.estimated</c> is
    /// explicitly <c>false</c>, otherwise <c>estimated</c>.
    /// </summary>
    public string StartFinishSource
    {
        get
        {
            if (Root["startFinish"] is not JsonObject sf) return "estimated";
            if (TrackJson.Str(sf["source"]) == "calibrated") return "calibrated";
            // Only an explicit false counts as anchored; a missing or non-boolean value stays
            // estimated.
            return TrackJson.Bool(sf["estimated"]) == false ? "anchored" : "estimated";
        }
    }

    /// <summary>The finish line's left/right coordinates and width, or null when unset.</summary>
    public FileLine? FinishLine => ReadLine(Root["finishLine"] as JsonObject, "finish");

    /// <summary>The sector lines, in file order; entries without a usable left/right pair are
    /// skipped.</summary>
    public IReadOnlyList<FileLine> SectorLines
    {
        get
        {
            if (Root["sectorLines"] is not JsonArray a) return Array.Empty<FileLine>();
            var r = new List<FileLine>();
            // Sector lines pass no fallback name, so each uses its own name, or the empty string
            // when it has none.
            r.AddRange(a.Select(n => ReadLine(n as JsonObject, null)).Where(l => l is not null).Select(l => l!));
            return r;
        }
    }

    /// <summary>Safety-car lines along the track, by name and distance in metres. Unnamed lines are
    /// numbered <c>SC1</c>, <c>SC2</c>, …; entries without a non-negative distance are skipped.</summary>
    public IReadOnlyList<FileScLine> SafetyCarLines
    {
        get
        {
            if (Root["safetyCarLines"] is not JsonArray a) return Array.Empty<FileScLine>();
            var r = new List<FileScLine>();
            r.AddRange(a.OfType<JsonObject>()
                .Select((o, i) => (name: N(TrackJson.Str(o["name"])) ?? $"SC{i + 1}",
                                   d: TrackJson.Num(o["distanceMetres"]) ?? TrackJson.Num(o["distance"])))
                .Where(x => x.d is >= 0)
                .Select(x => new FileScLine(x.name, x.d!.Value)));
            return r;
        }
    }

    /// <summary>Detection loops, in file order; entries of an unrecognised kind are skipped.</summary>
    public IReadOnlyList<FileDetectionLoop> DetectionLoops
    {
        get
        {
            if (Root["detectionLoops"] is not JsonArray a) return Array.Empty<FileDetectionLoop>();
            var r = new List<FileDetectionLoop>();
            r.AddRange(a.OfType<JsonObject>()
                .Select(o => (kind: FileDetectionLoop.NormaliseKind(TrackJson.Str(o["kind"])), o))
                .Where(x => x.kind is not null)
                .Select(x =>
                {
                    var o = x.o;
                    int? id = TrackJson.Int(o["natsoftId"] ?? o["id"]);
                    // A turn may be written as a string or a whole number; 7 and "7" both come out
                    // as "7".
                    var turn = N(TrackJson.Str(o["turn"])) ?? (TrackJson.Int(o["turn"]) is { } ti ? ti.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
                    double? dm = TrackJson.Num(o["distanceMetres"] ?? o["distance"]);
                    // A negative distance is treated as unset, not skipped; the loop is kept.
                    dm = dm is >= 0 ? dm : null;
                    // Pass type is handled like turn: a string, or an integer turned into
                    // invariant text.
                    var passType = N(TrackJson.Str(o["passType"])) ?? (TrackJson.Int(o["passType"]) is { } pi ? pi.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
                    var confirmed = TrackJson.Bool(o["passTypeConfirmed"]) == true;
                    var estimated = TrackJson.Bool(o["estimated"]) == true;
                    return new FileDetectionLoop(x.kind!, id, turn, dm, passType, confirmed, estimated, N(TrackJson.Str(o["note"])));
                }));
            return r;
        }
    }

    /// <summary>
    /// Lap-time curves keyed by <b>pass type</b> - <c>pace[<i>passType</i>][<i>speedKmh</i>]</c> →
    /// <i>lap seconds</i>. Speed keys that are not non-negative numbers and lap times that are not
    /// positive are skipped; a pass type with no usable entry is left out.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<double, double>> Pace
    {
        get
        {
            var result = new Dictionary<string, IReadOnlyDictionary<double, double>>(StringComparer.Ordinal);
            if (Root["pace"] is not JsonObject p) return result;

            foreach (var (passType, pathNode) in p)
            {
                if (pathNode is not JsonObject po) continue;
                var byPath = new Dictionary<double, double>();
                foreach (var (speedKey, lapNode) in po)
                {
                    // Speed keys are parsed with the invariant culture, so "120.5" reads the same
                    // on any machine; "scLapRatio" and "scShare" fail the parse and drop out here.
                    if (!double.TryParse(speedKey, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var speedKmh) || speedKmh < 0) continue;
                    // Two keys that parse to the same speed, such as "120" and "120.0", collapse
                    // into one entry and the later one wins.
                    if (TrackJson.Num(lapNode) is { } lap && lap > 0) byPath[speedKmh] = lap;
                }
                // A pass type holding only scLapRatio/scShare gives no entry here; PaceSc reads
                // those.
                if (byPath.Count > 0) result[passType] = byPath;
            }
            return result;
        }
    }

    /// <summary>
    /// Each pass type's safety-car pair from <c>pace[<i>passType</i>]</c>: <c>scLapRatio</c> and
    /// <c>scShare</c>. Either half may be null; a pass type with neither is left out.
    /// </summary>
    public IReadOnlyDictionary<string, (double? Ratio, double? Share)> PaceSc
    {
        get
        {
            var result = new Dictionary<string, (double?, double?)>(StringComparer.Ordinal);
            if (Root["pace"] is not JsonObject p) return result;

            foreach (var (passType, pathNode) in p)
            {
                if (pathNode is not JsonObject po) continue;
                var ratio = TrackJson.Num(po["scLapRatio"]);
                var share = TrackJson.Num(po["scShare"]);
                // Either value alone is kept: a ratio of 0.8 with no share gives (0.8, null).
                if (ratio is null && share is null) continue;
                result[passType] = (ratio, share);
            }
            return result;
        }
    }

    /// <summary>Corners along the track, in file order; entries without a name are skipped. A
    /// corner's number is kept only when it is a non-negative whole number.</summary>
    public IReadOnlyList<FileCorner> Corners
    {
        get
        {
            if (Root["corners"] is not JsonArray a) return Array.Empty<FileCorner>();
            var r = new List<FileCorner>();
            r.AddRange(a.OfType<JsonObject>()
                .Where(o => TrackJson.Str(o["name"]) is { Length: > 0 })
                .Select(o => {
                    var dm = TrackJson.Num(o["number"]);
                    int? number = null;
                    // 3.0 gives 3; 3.5 or -1 leave the number null and keep the corner.
                    if (dm is { } d && d >= 0 && d == Math.Floor(d)) number = (int)d;
                    return new FileCorner(TrackJson.Str(o["name"])!, TrackJson.Num(o["distanceMetres"]), N(TrackJson.Str(o["note"])), number);
                }));
            return r;
        }
    }

    #region Load / save

    /// <exception cref="TrackFileException"/>
    public static TrackFile Load(string path, TrackBases? bases = null)
    {
        var loaded = TrackBases.Covering(path, bases);
        // Over declared bases the tree is the merge of bases and overlay, so the plain single-file
        // read below is skipped entirely.
        if (loaded != null) return OverFile(path, loaded);
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new TrackFileException("cannot read: " + e.Message, e); }
        return FromText(path, text);
    }

    /// <summary>Load straight from text.</summary>
    public static TrackFile FromText(string path, string text)
    {
        JsonNode? node;
        try { node = TrackJson.Parse(text); }
        catch (System.Text.Json.JsonException e) { throw new TrackFileException("not valid JSON: " + e.Message, e); }
        if (node is not JsonObject root) throw new TrackFileException("not a JSON object", null);
        // The object is built before the checks so they can use the same normalised accessors
        // callers see.
        var tf = new TrackFile(path, text, root);
        // A file may carry little of its own yet; only a file saying NOTHING identifiable is refused.
        if (tf.Code == null && tf.Name == null && tf.NatsoftName == null && tf.Aliases.Count == 0)
            throw new TrackFileException("no code, name, natsoftName or aliases", null);
        // A malformed `outline` is a file-level fault too.
        if (root["outline"] is JsonObject o && o["coordinates"] is { } c && c is not JsonArray)
            throw new TrackFileException("outline.coordinates is not an array", null);
        return tf;
    }

    /// <summary>Load a file over its declared bases: the tree read is the merge of the bases and the
    /// file's own overlay (see <see cref="TrackBases"/>), and the overlay's own text is remembered for
    /// <see cref="Save"/>'s no-change check.</summary>
    static TrackFile OverFile(string path, TrackBases bases)
    {
        var file = System.IO.Path.GetFileName(path);
        var baseTree = bases.Base(file);
        // A missing overlay file is allowed: the merge then runs over the bases alone and
        // savedText stays empty, so a later empty overlay counts as no change.
        var ownText = ""; JsonObject? ownRoot = null;
        if (File.Exists(path))
            try { ownText = File.ReadAllText(path); ownRoot = TrackJson.Parse(ownText) as JsonObject; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { throw new TrackFileException("cannot read: " + e.Message, e); }
            catch (System.Text.Json.JsonException e)
            { throw new TrackFileException("the team's overlay is not valid JSON: " + e.Message, e); }

        // The merged text is remembered per overlay text; the writer callback renders the
        // merge in the default layout only when the overlay changed.
        var textToSave = bases.Remembered(file, ownText, () =>
            TrackJson.Write(TrackBases.Merge(baseTree, ownRoot), TrackJsonLayout.Default));
        var merged = FromText(path, textToSave);
        // The instance is rebuilt so Base, Bases and savedText can be set through init; merged
        // only supplies the parsed text and tree and the checks FromText ran on them.
        return new TrackFile(path, merged.Text, merged.Root) { Base = baseTree, Bases = bases, savedText = ownText };
    }

    /// <summary>Writes only if the tree changed. Over declared bases it writes the <b>overlay</b>:
    /// the file as given, minus everything its bases already provide
    /// (<see cref="TrackBases.OverlayOf"/>) - and removes the file outright when the overlay comes out
    /// empty. Returns whether it wrote. Without bases it writes the whole tree; this instance's
    /// <see cref="Text"/> then tracks what is on disk.</summary>
    public bool Save()
    {
        if (Base is { } baseTree)
        {
            // A null overlay means the bases already provide everything, so the text compared is
            // empty and the file is deleted rather than written as an empty object.
            var overlay = TrackBases.OverlayOf(this, baseTree);
            var text = overlay is null ? "" : TrackJson.Write(overlay, TrackJsonLayout.Default);
            // Text always holds the merged tree in the file's layout, even when the overlay on
            // disk does not change.
            Text = TrackJson.Write(Root, Layout);          // keep the merged text current
            // The comparison is against the overlay text last read or written, not against Text,
            // because Text is the merged view and never matches the overlay file.
            if (text == savedText) return false;
            if (overlay is null) File.Delete(Path); else TrackJson.WriteFile(Path, text);
            // savedText moves only after a successful write or delete, so a throw leaves the next
            // Save comparing against the old overlay.
            savedText = text; return true;
        }
        // Without bases the whole tree is rendered in the captured layout; an untouched tree
        // renders to the loaded text, so nothing is written.
        var t = TrackJson.Write(Root, Layout);
        if (t == Text) return false;            // no change: leave the file's own bytes alone
        TrackJson.WriteFile(Path, t); Text = t; return true;
    }

    /// <summary>Full rendering as we would write it.</summary>
    public string Render() => TrackJson.Write(Root, Layout);
    #endregion

    /// <summary>The overlay text this instance last read or wrote - <see cref="Save"/>'s no-change
    /// check over bases.</summary>
    string savedText = "";

    /// <summary>Null where there isn't a usable <c>left</c>/<c>right</c> pair.</summary>
    static FileLine? ReadLine(JsonObject? o, string? fallbackName)
    {
        if (o == null) return null;
        var l = TrackJson.Point(o["left"], 2);
        // A line needs both ends; a missing or short right point drops it just as a missing left
        // does.
        if (l == null) return null;
        var r = TrackJson.Point(o["right"], 2);
        if (r == null) return null;
        return new FileLine(
            fallbackName ?? TrackJson.Str(o["name"]) ?? "",
            TrackJson.Num(o["distanceMetres"]),
            new GeoPoint(l[0], l[1], 0), new GeoPoint(r[0], r[1], 0),
            TrackJson.Num(o["widthMetres"]),
            TrackJson.Str(o["source"]) ?? "");
    }

    /// <summary>
    /// Blank and whitespace-only values are both treated as unset, so every normalised accessor
    /// gives null for them.
    /// </summary>
    static string? N(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

}

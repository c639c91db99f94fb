using WeldeRex.Contracts;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WeldeRex.Tracks;

/// <summary>
/// Gathers what a library has <em>learned</em> into one portable document, and
/// folds such a document into a track folder: how the repository's
/// <c>tracks/</c> grow, by script (ADR-009).
/// </summary>
/// <remarks>
/// <para>
/// An entry carries the file's identifying attributes and operator codes, and
/// then what moved:
/// </para>
/// <list type="bullet">
///   <item>
///     the <b>learned data</b> — the length, the sectors, the <c>learned</c>
///     record, the loops and the pit-lane scalars that differ from the
///     repository copy,
///   </item>
///   <item>
///     the <b>pace bands</b> the file carries beyond the repository copy,
///   </item>
///   <item>
///     and the <b>calibration</b>: the control line (<c>startFinish</c>), the
///     finish transit line and the sector lines, when the file is calibrated.
///   </item>
/// </list>
/// <para>
/// A file only exports what it has learned beyond the repository's copy of the
/// same file, and the import only rewrites a file when the merge changed it.
/// </para>
/// </remarks>
public static class TrackExport
{
    /// <summary>The <c>kind</c> that marks an exchange document for <c>tracks/</c>.</summary>
    public const string Kind = "welderex-learned-tracks";

    /// <summary>
    /// The identifying attributes copied into every entry when the file carries
    /// them.
    /// </summary>
    private static readonly string[] RacingAttributes = { "primaryCode", "venue", "code", "aliases", "natsoftName" };

    /// <summary>
    /// The pit-lane scalars an entry carries, each on its own, when they differ
    /// from the repository copy.
    /// </summary>
    private static readonly string[] Dimensions = { "entryDistanceMetres", "entryDistance", "pitLineDistanceMetres", "pitLineDistance", "exitDistanceMetres", "exitDistance", "lengthMetres", "length", "speedLimitKmh", "speedLimit" };

    /// <summary>
    /// The export entry for one file, or <see langword="null"/> when it has
    /// learned nothing beyond the repository copy (<paramref name="baseline"/>,
    /// when there is one).
    /// </summary>
    public static JsonObject? Entry(TrackFile f, JsonObject? baseline = null)
    {
        var root = f.Root;
        var learned = root["learned"] as JsonObject;
        // Without a repository copy, any learned record counts as news.
        var learnedWon = learned is not null && (baseline is null || !JsonNode.DeepEquals(learned, baseline["learned"]));
        var calibrated = TrackMerge.IsCalibrated(root);
        // a file with timekeeper codes has learned a great deal (a fixed
        // circuit), even when it has not moved a distance
        var fixedCircuit = baseline is null
            ? f.TimekeeperCodes.Count > 0
            : !TrackMerge.CodesOf(root).SequenceEqual(TrackMerge.CodesOf(baseline), StringComparer.OrdinalIgnoreCase);

        // the pace bands the file carries on its own (tuned on-site); a band
        // the file shares with the repository with the same value is not news
        var pace = new JsonObject();
        if (root["pace"] is JsonObject pool)
        {
            foreach (var (key, value) in pool)
            {
                // Null bands are never exported; with a baseline, a band equal to the repository's
                // value under the same key is skipped.
                if (value is null
                    || (baseline is not null && JsonNode.DeepEquals(value, (baseline["pace"] as JsonObject)?[key])))
                {
                    continue;
                }
                pace[key] = value.DeepClone();
            }
        }
        // Nothing learned, calibrated, coded or tuned means no entry at all, so the document lists
        // only files with something new.
        if (!learnedWon && !calibrated && !fixedCircuit && pace.Count == 0)
        {
            return null;
        }

        // The file name is the key the import pairs entries with.
        var entry = new JsonObject
        {
            ["file"] = f.FileName,
        };
        foreach (var key in RacingAttributes)
        {
            // Identifying attributes and operator codes are copied whether or not they changed, so
            // each entry can be recognised on its own.
            if (root[key] is not null)
            {
                entry[key] = root[key]!.DeepClone();
            }
        }
        if (root["operatorCodes"] is JsonArray operatorCodes)
        {
            entry["operatorCodes"] = operatorCodes.DeepClone();
        }
        // Length, sectors, loops and pit values travel only when the learned record itself
        // differs.
        if (learnedWon)
        {
            foreach (var key in new[] { "lengthMetres", "sectors", "learned" })
            {
                if (root[key] is { } node && Changed(node, baseline?[key]))
                {
                    entry[key] = node.DeepClone();
                }
            }
            if (root["loops"] is JsonArray loops)
            {
                var moved = new JsonArray();
                foreach (var loop in loops.OfType<JsonObject>())
                {
                    // the loop's own Natsoft number is what identifies it in
                    // the repository copy too (id is file-local)
                    var natsoftId = TrackJson.Int(loop["natsoftId"]);
                    var previous = natsoftId is { } id ? TrackMerge.FindLoop(baseline?["loops"], id) : null;
                    // A loop moves when there is no repository copy, no matching Natsoft number in
                    // it, or any timing field differs.
                    if (baseline is null || previous is null || TrackMerge.LoopFields.Any(key => !JsonNode.DeepEquals(loop[key], previous[key])))
                    {
                        moved.Add(loop.DeepClone());
                    }
                }
                if (moved.Count > 0)
                {
                    entry["loops"] = moved;
                }
            }
            // each scalar on its own: a file may carry some learned pit
            // values while others stay the mapper's — and the two should not
            // stop each other arriving
            if (root["pitLane"] is JsonObject pitLane)
            {
                var moved = new JsonObject();
                foreach (var key in Dimensions)
                {
                    if (pitLane[key] is { } node && Changed(node, (baseline?["pitLane"] as JsonObject)?[key]))
                    {
                        moved[key] = node.DeepClone();
                    }
                }
                if (moved.Count > 0)
                {
                    entry["pitLane"] = moved;
                }
            }
        }
        if (pace.Count > 0)
        {
            entry["pace"] = pace;
        }
        // A calibrated file sends its three line groups whole, even where some match the
        // repository copy.
        if (calibrated)
        {
            // the control line, the finish transit line and the sector lines
            // belong together — move them together
            foreach (var key in new[] { "startFinish", "finishLine", "sectorLines" })
            {
                if (root[key] is not null)
                {
                    entry[key] = root[key]!.DeepClone();
                }
            }
        }
        return entry;

        // whether a piece of learned data differs from the repository copy;
        // with no repository copy every piece moves
        bool Changed(JsonNode? node, JsonNode? previous) =>
            baseline is null || !JsonNode.DeepEquals(node, previous);
    }

    /// <summary>
    /// The exchange document of a library: one entry per file that has learned
    /// something beyond the repository (<see cref="Baseline"/>), sorted by file
    /// name. <paramref name="product"/> stamps the manifest.
    /// </summary>
    public static JsonObject Build(TrackLibrary library, DateTime utc, string? product = null, string? baselineDir = null)
    {
        var tracks = new JsonArray();
        // Sorting by name keeps the document in a stable order from one export to the next.
        foreach (var file in library.Files.OrderBy(f => f.FileName, StringComparer.OrdinalIgnoreCase))
        {
            // The library's own base copy is preferred over reading the baseline folder.
            if (Entry(file, file.Base ?? Baseline(baselineDir, file.FileName)) is { } entry)
            {
                tracks.Add(entry);
            }
        }
        return new JsonObject
        {
            ["kind"] = Kind,
            ["utc"] = utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["product"] = product,
            ["note"] = "Learned track data from a WeldeRex library: codes, Natsoft values and calibrated control lines only. Fold into the repository's tracks/ with scripts/import-learned-tracks.ps1 (ADR-009).",
            ["tracks"] = tracks,
        };
    }

    /// <summary>
    /// Folds an exchange document into the repository's track folder, pairing
    /// entries with <c>file</c>; returns what changed per file for the console.
    /// Only entries that contribute something new rewrite a file, and the
    /// rewrite keeps the file's layout (via <see cref="TrackJson"/>). Throws
    /// <see cref="TrackFileException"/> for a document that is not an export.
    /// </summary>
    public static IReadOnlyList<string> Import(JsonObject export, string tracksDir)
    {
        // Both the kind and a tracks array are required; anything else is rejected before any file
        // is touched.
        if (TrackJson.Str(export["kind"]) != Kind || export["tracks"] is not JsonArray tracks)
        {
            throw new TrackFileException($"not a learned-tracks export (kind \"{Kind}\")", null);
        }
        var changes = new List<string>();
        foreach (var entry in tracks.OfType<JsonObject>())
        {
            var fileName = TrackJson.Str(entry["file"]);
            // Only a bare .json name is accepted, so an entry cannot reach outside the tracks
            // folder through a path separator.
            if (string.IsNullOrWhiteSpace(fileName)
                || fileName.IndexOfAny(new[] { '/', '\\' }) >= 0
                || !fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                changes.Add($"skipped an entry without a plain file name ({fileName ?? "none"})");
                continue;
            }
            var path = Path.Combine(tracksDir, fileName);
            if (!File.Exists(path))
            {
                // an entry with no file to fold into is named, not created
                changes.Add($"{fileName}: no such file in {tracksDir}; not created (codes {string.Join(", ", TrackMerge.CodesOf(entry))})");
                continue;
            }
            var file = TrackFile.Load(path);
            // The entry is cloned before the file key is removed, so the caller's document is left
            // unchanged.
            var delta = (JsonObject)entry.DeepClone();
            delta.Remove("file");
            var (merged, took) = TrackMerge.CombineDelta(file.Root, delta);
            // Written with the file's own layout so an unchanged merge gives back exactly the same
            // text, which is then left unwritten.
            var text = TrackJson.Write(merged, file.Layout);
            // Comparing text rather than the merge's report keeps files with no real change
            // untouched on disk.
            if (text == file.Text)
            {
                changes.Add($"{fileName}: nothing new");
                continue;
            }
            TrackJson.WriteFile(path, text);
            changes.Add($"{fileName}: took {string.Join(", ", took)}");
        }
        return changes;
    }

    /// <summary>
    /// The repository's copy of a file in <paramref name="baselineDir"/>, or
    /// <see langword="null"/> when there is none at hand or it cannot be read.
    /// </summary>
    public static JsonObject? Baseline(string? baselineDir, string fileName)
    {
        if (baselineDir is null)
        {
            return null;
        }
        var path = Path.Combine(baselineDir, fileName);
        try
        {
            // A baseline that parses to something other than an object is treated as absent.
            return File.Exists(path) ? TrackJson.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}

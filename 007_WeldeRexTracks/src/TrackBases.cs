using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WeldeRex.Tracks;

/// <summary>
/// The program's shipped base track files and the overlay directory where the team's track
/// files are kept. Each file in the overlay directory is an overlay on the base of the same
/// name: it holds only what the team changed. <see cref="Merge"/> applies an overlay to its
/// base, and <see cref="OverlayOf"/> derives an overlay from a full track file.
/// </summary>
public sealed class TrackBases
{
    /// <summary>The "kind" value that marks a file as an overlay.</summary>
    public const string OverlayKind = "allavel-track-overlay";

    /// <summary>The overlay's own bookkeeping keys, which are never merged into a track.</summary>
    private static readonly string[] OverlayKeys = ["kind", "file", "replace", "remove"];

    /// <summary>
    /// The cache is keyed by file name without regard to case, matching how base names are looked
    /// up.
    /// </summary>
    private readonly Dictionary<string, (string OverlayWriteTimeUtc, string Result)> lastMigration = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, JsonObject> bases;

    private static TrackBases? installed;

    private readonly string overlay;

    public TrackBases(string overlayDir, IReadOnlyDictionary<string, JsonObject> bases, bool outlinesOnly = false)
    {
        // The directory is stored as a full path so that Covers can compare it with the full
        // directory of another path.
        overlayDir = Path.GetFullPath(overlayDir);
        this.bases = new(bases, StringComparer.OrdinalIgnoreCase);
        overlay = overlayDir;
        OutlinesOnly = outlinesOnly;
    }

    /// <summary>The process's installed instance, or null when none is set.</summary>
    public static TrackBases? Installed { get => installed; set => installed = value; }

    /// <summary>No bases at all: it covers no path, so every file is read as it stands.</summary>
    public static TrackBases Empty { get; } = new(AppContext.BaseDirectory, new Dictionary<string, JsonObject>(), outlinesOnly: true);

    /// <summary>The full path of the overlay directory.</summary>
    public string OverlayDir => overlay;

    public bool OutlinesOnly { get; }

    /// <summary>The file names of the base tracks.</summary>
    public IEnumerable<string> FileNames => bases.Keys;

    /// <summary>
    /// The result remembered for <paramref name="key"/> while its stamp is unchanged. Otherwise
    /// the result is computed and stored with the new stamp.
    /// </summary>
    internal string Remembered(string key, string stamp, Func<string> compute)
    {
        // The lock is released while compute runs. Two threads can then both compute the same key,
        // and the last one to finish stores its result.
        lock (lastMigration)
            if (lastMigration.TryGetValue(key, out (string OverlayWriteTimeUtc, string Result) memo) && memo.OverlayWriteTimeUtc == stamp)
                return memo.Result;
        string result = compute();
        lock (lastMigration)
            lastMigration[key] = (stamp, result);
        return result;
    }

    /// <summary>The base track of a file name, or null when none ships.</summary>
    public JsonObject? Base(string fileName) => bases.TryGetValue(fileName, out JsonObject? tree) ? tree : null;

    /// <summary>Whether a path is a file in the overlay directory whose name has a base.</summary>
    public bool Covers(string path) =>
        string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), OverlayDir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
        && bases.ContainsKey(Path.GetFileName(path));

    /// <summary>The given instance, or else the installed one, when it covers the path; otherwise null.</summary>
    internal static TrackBases? Covering(string path, TrackBases? given)
    {
        TrackBases? chosen = given ?? Installed;
        return chosen == null || !chosen.Covers(path) ? null : chosen;
    }

    /// <summary>A full track split into the track without its outline, the outline, and the outline's key position (-1 when absent).</summary>
    public static (JsonObject Remainder, JsonNode? Outline, int Index) Split(JsonObject full)
    {
        JsonObject rest = (JsonObject)full.DeepClone();
        int index = -1;
        int position = 0;
        // The position counts keys in their order in the file. Compose uses it to put the outline
        // back where it was, so a split and compose round trip keeps the key order.
        foreach ((string key, _) in full)
        {
            if (key == "outline")
            {
                index = position;
                break;
            }
            position++;
        }
        JsonNode? outline = null;
        if (rest["outline"] is { } node)
        {
            outline = node.DeepClone();
            rest.Remove("outline");
        }
        return (rest, outline, index);
    }

    /// <summary>The track with the outline put back at key position <paramref name="index"/> (at the end when the position is past the keys).</summary>
    public static JsonObject Compose(JsonObject? rest, JsonNode? outline, int index)
    {
        JsonObject composed = new();
        int position = 0;
        // With no outline there is nothing to place, and every key is copied as it stands.
        bool placed = outline == null;
        foreach ((string key, JsonNode? value) in rest ?? new JsonObject())
        {
            // The outline goes in before the key now at that position. For example, with index 2
            // and keys a, b, c, the result is a, b, outline, c.
            if (!placed && position == index)
            {
                composed["outline"] = outline!.DeepClone();
                placed = true;
            }
            // An outline key already in rest is skipped, so the outline passed in always takes its
            // place.
            if (key != "outline") composed[key] = value?.DeepClone();
            position++;
        }
        if (!placed) composed["outline"] = outline!.DeepClone();
        return composed;
    }

    /// <summary>The outline as compact JSON text.</summary>
    public static string OutlineText(JsonNode outline) => outline.ToJsonString(null);

    /// <summary>
    /// A base track from the data pack: its JSON text with the pack's outline, or else the plain
    /// outline, put back at the given position. Null when the text is not a track.
    /// </summary>
    public static JsonObject? BaseFromPack(string json, int index, string? packOutline, JsonNode? plainOutline)
    {
        JsonObject? tree;
        JsonNode? outline = plainOutline;
        try
        {
            tree = TrackJson.Parse(json) as JsonObject;
            // An outline in the pack replaces the plain outline. Text that is not valid JSON in
            // either the track or the pack outline makes the result null.
            if (packOutline != null) outline = TrackJson.Parse(packOutline);
        }
        catch (JsonException)
        {
            return null;
        }
        return tree != null ? Compose(tree, outline, index) : null;
    }

    /// <summary>
    /// The overlay holding what a track file changes over its base. Keys whose values the merge
    /// cannot reach are listed under "replace" or "remove". Null when the file adds nothing.
    /// </summary>
    public static JsonObject? OverlayOf(TrackFile file, JsonObject baseTree)
    {
        JsonObject overlay = new() { ["kind"] = OverlayKind };
        JsonObject? entry = TrackExport.Entry(file, baseTree);
        if (entry == null)
        {
            entry = new JsonObject();
            entry["file"] = file.FileName;
        }
        foreach ((string key, JsonNode? value) in entry)
            overlay[key] = value?.DeepClone();
        // The overlay is checked by merging it back. Any key where the merge does not give the
        // file's value is corrected below.
        JsonObject merged = Merge(baseTree, overlay);
        JsonArray replace = new();
        JsonArray remove = new();
        // The key list is copied before the loop so that the overlay can be changed while looping.
        // It takes keys from both the file and the merged result, so keys only in the base are
        // found and listed for removal.
        foreach (string key in file.Root.Select(pair => pair.Key).Union(merged.Select(pair => pair.Key)).ToList())
        {
            if (JsonNode.DeepEquals(file.Root[key], merged[key])) continue;
            if (file.Root.ContainsKey(key))
            {
                overlay[key] = file.Root[key]?.DeepClone();
                replace.Add(key);
            }
            else remove.Add(key);
        }
        if (replace.Count > 0) overlay["replace"] = replace;
        if (remove.Count > 0) overlay["remove"] = remove;
        // When applying the overlay gives the base unchanged, the file holds nothing of the team's
        // and null is returned.
        return JsonNode.DeepEquals(Merge(baseTree, overlay), baseTree) ? null : overlay;
    }

    /// <summary>
    /// The base with the team's overlay applied. The overlay is combined with the base, then its
    /// "replace" keys are taken whole and its "remove" keys are dropped.
    /// </summary>
    public static JsonObject Merge(JsonObject baseTree, JsonObject? team)
    {
        if (team == null) return (JsonObject)baseTree.DeepClone();
        JsonObject changes = (JsonObject)team.DeepClone();
        // The bookkeeping keys are taken out before combining so they never reach the track.
        foreach (string key in OverlayKeys) changes.Remove(key);
        JsonObject merged = TrackMerge.Combine(baseTree, changes, baseTree).Merged;
        JsonArray replace = team["replace"] as JsonArray ?? new JsonArray();
        // "replace" is applied after Combine, so a replaced key holds the team's value as a whole,
        // without being combined with the base.
        foreach (string key in replace.Select(TrackJson.Str).OfType<string>())
            merged[key] = team[key]?.DeepClone();
        JsonArray remove = team["remove"] as JsonArray ?? new JsonArray();
        foreach (string key in remove.Select(TrackJson.Str).OfType<string>())
            merged.Remove(key);
        return merged;
    }

    /// <summary>Whether a tree is an overlay file.</summary>
    public static bool IsOverlay(JsonObject root) => TrackJson.Str(root["kind"]) == OverlayKind;

    /// <summary>
    /// Converts full track files in the overlay directory, and backups under _previous, into
    /// overlays. A file holding nothing of the team's is deleted. Afterwards the old .shipped
    /// copies are removed. Returns messages for the log.
    /// </summary>
    public IReadOnlyList<string> Migrate()
    {
        List<string> messages = [];
        // In outlines-only mode nothing on disk is touched.
        if (OutlinesOnly || !Directory.Exists(OverlayDir)) return messages;
        string shipped = Path.Combine(OverlayDir, ".shipped");
        int changed = 0;
        int removed = 0;
        bool failed = false;
        foreach (string file in Directory.EnumerateFiles(OverlayDir, "*.json", SearchOption.TopDirectoryOnly))
        {
            string name = Path.GetFileName(file);
            // Names starting with '.' are skipped, so hidden files in the overlay directory are
            // never converted.
            if (name.StartsWith('.')) continue;
            JsonObject? baseTree = Base(name);
            if (baseTree == null) continue;
            try
            {
                JsonObject? tree = TrackJson.Parse(File.ReadAllText(file)) as JsonObject;
                // Files that are already overlays are left alone, so running Migrate again changes
                // nothing.
                if (tree == null || IsOverlay(tree)) continue;
                // The file is first combined with its base, with the old .shipped copy as the
                // baseline, and only then turned into an overlay. This happens before .shipped is
                // deleted at the end.
                JsonObject merged = TrackMerge.Combine(baseTree, tree, TrackExport.Baseline(shipped, name)).Merged;
                JsonObject? overlayTree = OverlayOf(TrackFile.FromText(file, TrackJson.Write(merged, TrackJsonLayout.Default)), baseTree);
                if (overlayTree != null)
                {
                    TrackJson.WriteFile(file, TrackJson.Write(overlayTree, TrackJsonLayout.Default));
                    changed++;
                }
                else
                {
                    // A file that adds nothing over the base is deleted, so the base from the
                    // program is used for it.
                    File.Delete(file);
                    removed++;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or TrackFileException)
            {
                messages.Add($"Track file {name} not changed to the team's overlay ({e.Message}); will retry at the next start");
                failed = true;
            }
        }
        if (changed + removed > 0)
            messages.Add($"Track library: {changed} track file(s) changed to the team's overlay (codes, learned values, track memory and calibrations kept), {removed} file(s) with nothing of the team's removed (the program's own data is used)");

        string previous = Path.Combine(OverlayDir, "_previous");
        if (Directory.Exists(previous))
        {
            int backupsChanged = 0;
            int backupsRemoved = 0;
            foreach (string backup in Directory.EnumerateFiles(previous, "*.json", SearchOption.AllDirectories))
            {
                try
                {
                    JsonObject? tree = TrackJson.Parse(File.ReadAllText(backup)) as JsonObject;
                    if (tree == null || IsOverlay(tree)) continue;
                    string? baseName = BaseNameOf(Path.GetFileName(backup));
                    if (baseName == null || Base(baseName) is not { } baseTree) continue;
                    // The path in the overlay directory is given under the base name, so the
                    // backup is read as the track it belongs to. The file written is still the
                    // backup itself.
                    JsonObject? overlayTree = OverlayOf(TrackFile.FromText(Path.Combine(OverlayDir, baseName), TrackJson.Write(tree, TrackJsonLayout.Default)), baseTree);
                    if (overlayTree != null)
                    {
                        TrackJson.WriteFile(backup, TrackJson.Write(overlayTree, TrackJsonLayout.Default));
                        backupsChanged++;
                    }
                    else
                    {
                        File.Delete(backup);
                        backupsRemoved++;
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or TrackFileException)
                {
                    messages.Add($"Track backup {Path.GetFileName(backup)} not changed to an overlay ({e.Message})");
                }
            }
            if (backupsChanged + backupsRemoved > 0)
                messages.Add($"Track backups: {backupsChanged} changed to overlays, {backupsRemoved} with nothing of the team's removed");
        }

        if (!failed && Directory.Exists(shipped))
        {
            try
            {
                // .shipped is deleted only after every file has been converted, because the
                // conversions above use it as their baseline.
                Directory.Delete(shipped, true);
                messages.Add("Track library: the plain copies of the program's track files (.shipped) removed; the program reads its own data pack");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                messages.Add("Track library: .shipped not removed (" + e.Message + "); will retry at the next start");
            }
        }
        return messages;
    }

    /// <summary>
    /// The base a backup file belongs to. The backup's name is the base's file name, or starts
    /// with the base's name followed by '.', '-' or '_'. The longest such base wins.
    /// </summary>
    private string? BaseNameOf(string backupName)
    {
        string? best = null;
        foreach (string baseName in bases.Keys)
        {
            string stem = Path.GetFileNameWithoutExtension(baseName);
            if (backupName.StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase)
                || backupName.StartsWith(stem + "-", StringComparison.OrdinalIgnoreCase)
                || backupName.StartsWith(stem + "_", StringComparison.OrdinalIgnoreCase)
                || string.Equals(backupName, baseName, StringComparison.OrdinalIgnoreCase))
            {
                // The longest base name wins. A backup "spa-gp.json" goes to a base "spa-gp.json"
                // rather than to a base "spa.json".
                if (best == null || baseName.Length > best.Length) best = baseName;
            }
        }
        return best;
    }
}

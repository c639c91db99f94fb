using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using WeldeRex.Contracts;

namespace WeldeRex.Tracks;

/// <summary>
/// Puts what Natsoft says into a circuit file: codes, names, lengths, loops, sectors and the pit
/// lane. Every change is described and logged in the file's <c>learned</c> block.
/// </summary>
public static partial class LearnedWriter
{
    // The writer never lets the block grow without limit.
    public const int MaxFiles = 12;
    public const int MaxChanges = 30;

    /// <summary>
    /// Description per change, e.g. <c>loop 7 type Int1 → ArrivePit</c>. <c>fillCode</c> says
    /// the track was found by name, so Natsoft's code becomes ours. <c>skipped</c>, when given,
    /// receives each fact the writer chose not to write, with its reason.
    /// </summary>
    public static IReadOnlyList<string> Apply(
        TrackFile file, TrackFeed feed, bool fillCode, DateTime utc, string sourceFile,
        ICollection<string>? skipped = null)
    {
        var root = file.Root;
        var changes = new List<string>();

        if (fillCode && AddCode(root, feed.Code, "matched by name") is { } added)
            changes.Add(added);

        if (feed.Name.Length > 0 && !string.Equals(file.NatsoftName, feed.Name, StringComparison.Ordinal))
        {
            changes.Add(file.NatsoftName is null
                ? $"natsoftName \"{feed.Name}\""
                : $"natsoftName \"{file.NatsoftName}\" → \"{feed.Name}\"");
            Set(root, "natsoftName", JsonValue.Create(feed.Name), after: ["name", "code"]);
        }

        // A stub has no name of its own; give it the one Natsoft sends.
        if (file.Name is null && feed.Name.Length > 0)
        {
            Set(root, "name", JsonValue.Create(feed.Name), after: ["code"]);
            changes.Add($"name \"{feed.Name}\"");
        }

        if (feed.LengthMetres is { } length && !TrackJson.SameNumber(root["lengthMetres"], length))
        {
            changes.Add(file.LengthMetres is { } oldLength
                ? $"lengthMetres {N(oldLength)} → {N(length)}"
                : $"lengthMetres {N(length)}");
            Set(root, "lengthMetres", TrackJson.Number(length), after: ["natsoftName", "name", "code"]);
        }

        PlaceLoops(root, feed, changes);
        PlaceSectors(root, feed, changes);
        PlacePit(root, feed, changes, skipped);

        if (changes.Count > 0)
            Stamp(root, utc, sourceFile, changes);
        return changes;
    }

    /// <summary>
    /// Adds a code to the file. Returns what changed, or null when the file already knows it:
    /// filling an empty <c>code</c>, or else adding it to <c>aliases[]</c>.
    /// </summary>
    public static string? AddCode(JsonObject root, string code, string how)
    {
        code = code.Trim();
        if (code.Length == 0)
            return null;

        if (string.IsNullOrWhiteSpace(TrackJson.Str(root["code"])))
        {
            Set(root, "code", JsonValue.Create(code), after: ["venue", "primaryCode", "$comment"]);
            return $"code {code} ({how})";
        }

        if (string.Equals(TrackJson.Str(root["code"])!.Trim(), code, StringComparison.OrdinalIgnoreCase))
            return null;

        if (root["aliases"] is not JsonArray aliases)
        {
            aliases = [];
            Set(root, "aliases", aliases, after: ["code"]);
        }

        if (aliases.Any(a => string.Equals(TrackJson.Str(a)?.Trim(), code, StringComparison.OrdinalIgnoreCase)))
            return null;

        aliases.Add(code);
        return $"code {code} added to the circuit's codes ({how})";
    }

    /// <summary>Forgets a code this file has learned, from <c>aliases[]</c> or <c>operatorCodes[]</c>.</summary>
    public static bool RemoveCode(JsonObject root, string code)
    {
        var removed = false;
        foreach (var listName in new[] { "aliases", "operatorCodes" })
        {
            if (root[listName] is not JsonArray array)
                continue;

            foreach (var entry in array.Where(a => string.Equals(TrackJson.Str(a)?.Trim(), code, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                array.Remove(entry);
                removed |= listName == "aliases";
            }
        }

        // The file's own "code" is not "learned", but "forget" on it must still work.
        if (string.Equals(TrackJson.Str(root["code"])?.Trim(), code, StringComparison.OrdinalIgnoreCase))
        {
            if (root["aliases"] is JsonArray aliases && aliases.Count > 0)
            {
                var promoted = aliases[0];
                aliases.RemoveAt(0);
                root["code"] = promoted;
            }
            else
            {
                root["code"] = null;
            }

            removed = true;
        }

        return removed;
    }

    /// <summary>Marks a code as the operator's own.</summary>
    public static void MarkOperatorCode(JsonObject root, string code)
    {
        if (root["operatorCodes"] is not JsonArray operatorCodes)
        {
            operatorCodes = [];
            Set(root, "operatorCodes", operatorCodes, after: ["aliases", "code"]);
        }

        if (!operatorCodes.Any(a => string.Equals(TrackJson.Str(a)?.Trim(), code, StringComparison.OrdinalIgnoreCase)))
            operatorCodes.Add(code);
    }

    public static void Stamp(JsonObject root, DateTime utc, string sourceFile, IReadOnlyList<string> changes)
        => WriteLearned(root, utc, sourceFile, changes);

    // How a brand-new stub file opens: learned fields only, and the circle map is shown until
    // someone adds an outline.
    public static JsonObject NewStub(TrackFeed feed, DateTime utc, string sourceFile)
    {
        var root = new JsonObject
        {
            ["$comment"] = "WeldeRex track file. Format: docs/shared/contracts/TRACK_LIBRARY.md. Created by WeldeRex from the first Natsoft Track record seen for this code: learned fields only. Add an outline (Cowork, tools/track-builder) for the track map; until then the circle map is shown.",
            ["code"] = feed.Code,
            ["name"] = feed.Name.Length > 0 ? feed.Name : feed.Code,
            ["natsoftName"] = feed.Name,
        };

        if (feed.LengthMetres is { } parsedLength)
        {
            root["lengthMetres"] = TrackJson.Number(parsedLength);
        }

        var changes = new List<string>();
        PlaceLoops(root, feed, changes);
        PlaceSectors(root, feed, changes);
        PlacePit(root, feed, changes, null);
        WriteLearned(root, utc, sourceFile, ["created from the Track record"]);
        return root;
    }

    /// <summary>
    /// Where a new file for a code we do not know belongs: "{code}.json". Returns null
    /// when the code is not one we would trust as a name.
    /// </summary>
    public static string? StubFileName(string code)
        => CodePattern().IsMatch(code) ? code + ".json" : null;

    // Natsoft's loops, matched to the file's by natsoftId. expectedDistanceMetres is a loop's
    // distance from start/finish. A second entry for the same id is dropped; a loop the Track
    // record no longer has stays, unless the record now carries its type under another id.
    private static void PlaceLoops(JsonObject root, TrackFeed feed, List<string> changes)
    {
        var wanted = feed.Loops.Where(l => !l.IsPit).ToList();
        if (wanted.Count == 0)
            return;

        var existing = root["loops"] as JsonArray;
        var byId = new Dictionary<int, JsonObject>();
        foreach (var node in (existing ?? []).OfType<JsonObject>())
        {
            if (TrackJson.Int(node["natsoftId"]) is { } natsoftId && !byId.ContainsKey(natsoftId))
                byId[natsoftId] = node;
        }
        var inspected = new List<(JsonObject Entry, double Distance)>();
        var wantedIds = wanted.Select(l => l.Id).ToHashSet();

        foreach (var loop in wanted)
        {
            if (byId.TryGetValue(loop.Id, out var entry))
            {
                var oldType = TrackJson.Str(entry["type"]);
                if (!string.Equals(oldType, loop.Type, StringComparison.Ordinal))
                {
                    changes.Add($"loop {loop.Id} type {oldType ?? "-"} → {loop.Type}");
                    Set(entry, "type", JsonValue.Create(loop.Type), after: ["natsoftId"]);
                    if (oldType is not null && TrackJson.Str(entry["label"]) == TrackFeed.LabelFor(oldType))
                        entry["label"] = TrackFeed.LabelFor(loop.Type);
                }

                if (loop.PassType is { } passType && TrackJson.Int(entry["passType"]) != passType)
                {
                    changes.Add(entry["passType"] is null
                        ? $"loop {loop.Id} passType {passType}"
                        : $"loop {loop.Id} passType {TrackJson.Int(entry["passType"])} → {passType}");
                    Set(entry, "passType", JsonValue.Create(passType), after: ["type"]);
                }

                if (!TrackJson.SameNumber(entry["expectedDistanceMetres"], loop.FromMain.Value))
                {
                    changes.Add(TrackJson.Num(entry["expectedDistanceMetres"]) is { } oldDistance
                        ? $"loop {loop.Id} ({loop.Type}) {N(oldDistance)} m → {loop.FromMain} m"
                        : $"loop {loop.Id} ({loop.Type}) {loop.FromMain} m");
                    Set(entry, "expectedDistanceMetres", TrackJson.Number(loop.FromMain!.Value), after: ["label", "passType", "type"]);
                }

                if (entry["label"] is null)
                    Set(entry, "label", JsonValue.Create(TrackFeed.LabelFor(loop.Type)), after: ["passType", "type"]);
            }
            else
            {
                var added = new JsonObject { ["natsoftId"] = loop.Id, ["type"] = loop.Type };
                if (loop.PassType is { } passType)
                    added["passType"] = passType;
                added["label"] = TrackFeed.LabelFor(loop.Type);
                added["expectedDistanceMetres"] = TrackJson.Number(loop.FromMain!.Value);
                changes.Add($"loop {loop.Id} ({loop.Type}) {loop.FromMain} m added");
                inspected.Add((added, loop.FromMain.Value));
            }
        }

        var result = new List<JsonNode>();
        if (existing is not null)
        {
            foreach (var node in existing)
            {
                if (node is not JsonObject entry || TrackJson.Int(entry["natsoftId"]) is not { } id)
                {
                    result.Add(node!);
                    continue;
                }

                if (wantedIds.Contains(id))
                {
                    if (ReferenceEquals(byId[id], entry))
                        result.Add(entry);
                    else
                        changes.Add($"loop {id} ({TrackJson.Str(entry["type"])}) dropped: a second entry for loop {id}");
                    continue;
                }

                var type = TrackJson.Str(entry["type"]);
                var replacement = type is null
                    ? null
                    : wanted.FirstOrDefault(l => string.Equals(l.Type, type, StringComparison.OrdinalIgnoreCase));
                if (replacement is not null)
                {
                    changes.Add($"loop {id} ({type}) replaced: the Track record has {replacement.Type} as loop {replacement.Id}");
                    continue;
                }

                result.Add(entry);
            }
        }

        foreach (var (entry, distance) in inspected)
        {
            // A new loop goes before the first one further from start/finish.
            var at = result.FindIndex(
                x => x is JsonObject { } existingEntry
                    && TrackJson.Num(existingEntry["expectedDistanceMetres"] ?? existingEntry["distanceMetres"]) is { } other
                    && other > distance);
            if (at < 0)
                result.Add(entry);
            else
                result.Insert(at, entry);
        }

        // Nothing changed and nothing was dropped: leave the array untouched.
        if (existing is not null
            && existing.Count == result.Count
            && existing.Select((n, i) => ReferenceEquals(n, result[i])).All(b => b))
        {
            return;
        }

        if (existing is null)
        {
            existing = [];
            Set(root, "loops", existing, after: ["pitLane", "lengthMetres"]);
        }
        existing.Clear();
        foreach (var node in result)
            existing.Add(node);
    }

    // Sectors from Natsoft's Int1 and Int2 loops: S1 and S2 end there, S3 at the lap's length.
    private static void PlaceSectors(JsonObject root, TrackFeed feed, List<string> changes)
    {
        var s1 = feed.Loops.FirstOrDefault(l => string.Equals(l.Type, "Int1", StringComparison.OrdinalIgnoreCase))?.FromMain;
        var s2 = feed.Loops.FirstOrDefault(l => string.Equals(l.Type, "Int2", StringComparison.OrdinalIgnoreCase))?.FromMain;
        if (s1 is null || s2 is null || feed.LengthMetres is not { } wanted)
            return;

        var want = new[] { ("S1", s1.Value), ("S2", s2.Value), ("S3", wanted) };

        if (root["sectors"] is JsonArray existing
            && existing.Count == 3
            && existing.Select((n, i) => n is JsonObject o
                && TrackJson.Str(o["name"]) == want[i].Item1
                && TrackJson.SameNumber(o["endsAtDistanceMetres"], want[i].Item2)).All(b => b))
        {
            return;
        }

        var sectors = new JsonArray();
        foreach (var (name, end) in want)
        {
            sectors.Add(new JsonObject
            {
                ["name"] = name,
                ["endsAtDistanceMetres"] = TrackJson.Number(end),
            });
        }

        changes.Add($"sectors S1 {s1} / S2 {s2} / S3 {N(wanted)} m");
        Set(root, "sectors", sectors, after: ["loops"]);
    }

    // Natsoft's pit lane figures. A file that still uses an older flat key keeps that key.
    // Distances beyond the lap are never written; they are reported to skipped instead.
    private static void PlacePit(
        JsonObject root, TrackFeed feed, List<string> changes, ICollection<string>? skipped)
    {
        var lap = feed.LengthMetres ?? TrackJson.Num(root["lengthMetres"]);
        // (field, older flat key, value, the name in messages)
        var placed = new[]
        {
            ("entryDistanceMetres", "entryDistance", Lengthwise(feed.PitEntry, "pit entry", lap, skipped), "pit entry"),
            ("pitLineDistanceMetres", "pitLineDistance", Lengthwise(feed.PitLine, "pit line", lap, skipped), "pit line"),
            ("exitDistanceMetres", "exitDistance", Lengthwise(feed.PitExit, "pit exit", lap, skipped), "pit exit"),
            ("lengthMetres", "length", feed.PitLength, "pit length"),
            ("speedLimitKmh", "speedLimit", feed.PitSpeedKmh, "pit speed"),
        };
        if (placed.All(v => v.Item3 is null))
            return;

        if (root["pitLane"] is not JsonObject pitLane)
        {
            pitLane = new JsonObject();
            Set(root, "pitLane", pitLane, after: ["startFinish", "lengthMetres"]);
        }

        string? previous = null;
        foreach (var (field, legacy, value, why) in placed)
        {
            var key = pitLane[field] is null && pitLane[legacy] is not null ? legacy : field;
            if (value is { } metres && !TrackJson.SameNumber(pitLane[key], metres))
            {
                changes.Add(TrackJson.Num(pitLane[key]) is { } old ? $"{why} {N(old)} → {N(metres)}" : $"{why} {N(metres)}");
                // A new key goes after the previous one present; the first goes at the top.
                if (previous is null)
                    Set(pitLane, key, TrackJson.Number(metres));
                else
                    Set(pitLane, key, TrackJson.Number(metres), after: [previous]);
            }

            if (pitLane[key] is not null)
                previous = key;
        }
    }

    private static double? Lengthwise(double? value, string field, double? lap, ICollection<string>? skipped)
    {
        if (value is null || lap is not > 0 || value <= lap)
            return value;

        skipped?.Add($"{field} {N(value.Value)} m not written: beyond the {N(lap.Value)} m lap");
        return null;
    }

    private static void WriteLearned(JsonObject root, DateTime utc, string sourceFile, IReadOnlyList<string> changes)
    {
        var stamp = utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        if (root["learned"] is not JsonObject learned)
        {
            learned = new JsonObject();
            root["learned"] = learned;
        }

        learned["source"] = "natsoft";
        learned["utc"] = stamp;

        if (learned["files"] is not JsonArray files)
        {
            files = [];
            learned["files"] = files;
        }

        if (!string.IsNullOrWhiteSpace(sourceFile)
            && !files.Any(f => string.Equals(TrackJson.Str(f), sourceFile, StringComparison.OrdinalIgnoreCase)))
        {
            files.Add(sourceFile);
            while (files.Count > MaxFiles)
                files.RemoveAt(0);
        }

        if (learned["changes"] is not JsonArray log)
        {
            log = [];
            learned["changes"] = log;
        }

        foreach (var change in changes)
            log.Add($"{stamp.Substring(0, 10)} {change}");

        while (log.Count > MaxChanges)
            log.RemoveAt(0);
    }

    // A new field is placed right after the first of these that the file already holds,
    // else last.
    internal static void Set(JsonObject node, string key, JsonNode? value, params string[] after)
    {
        if (node.ContainsKey(key))
        {
            node[key] = value;
            return;
        }

        foreach (var anchor in after)
        {
            var index = node.IndexOf(anchor);
            if (index >= 0)
            {
                node.Insert(index + 1, key, value);
                return;
            }
        }

        node[key] = value;
    }

    private static void Set(JsonObject root, string key, JsonNode value)
    {
        if (root.ContainsKey(key))
        {
            root[key] = value;
            return;
        }

        root.Insert(0, key, value);
    }

    private static string N(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9_-]{0,31}$")]
    private static partial Regex CodePattern();
}

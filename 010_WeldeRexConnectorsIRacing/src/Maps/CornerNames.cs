using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WeldeRex.Connectors.IRacing.Maps;

// Turns and their names: a table embedded in the connector, keyed by track id, with a user's own
// file of the same shape merged on top. Each track entry may list "corners" (by turn number) and
// "candidates" (names matched against what the track layer calls a turn).
public static class CornerNames
{
    // How the dashboard names a corner: "T6", "Turn 6", the name alone ("Turn 6" when there is
    // none), or "Turn 6, Name".
    public const string DefaultStyle = "name";
    /// <summary>
    /// Any style outside this list falls through to the "name" form in Label and Spoken.
    /// </summary>
    public static readonly IReadOnlyList<string> Styles = ["short", "turn", "name", "both"];

    // The written label for a turn in the given style; an unknown style is treated as "name".
    public static string Label(int turn, string? name, string style)
    {
        string? n = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        string number = turn.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return style switch
        {
            "short" => "T" + number,
            "turn" => "Turn " + number,
            "both" => n is null ? "Turn " + number : "Turn " + number + ", " + n,
            _ => n ?? "Turn " + number,
        };
    }

    // The spoken form of the same label, with the bare "turn N" that is accepted as well.
    public static (string Spoken, string AlsoAccepts) Spoken(int turn, string? name, string style)
    {
        string? n = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        string bare = "turn " + Words(turn);
        return style switch
        {
            DefaultStyle when n is not null => (n, bare),
            "both" when n is not null => (bare + ", " + n, bare),
            _ => (bare, bare),
        };
    }

    public static string Words(int n)
    {
        string[] small = {
            "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
            "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
        };
        string[] tens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };
        // Covers 0 to 99 in words, e.g. 42 gives "forty-two" and 60 gives "sixty"; 100 and above
        // come back as digits.
        return n < 0 || n >= 20 ? (n >= 100 ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : tens[n / 10] + (n % 10 == 0 ? "" : "-" + small![n % 10])) : small![n];
    }

    // The corners of a track in lap order: every turn whose lap fraction is known, named from the
    // curated entries (the user's file on top) or, failing that, from a candidate that matches what
    // the track layer calls the turn. `layer` is the turns read from the track layer.
    public static IReadOnlyList<Corner> For(int trackId, string? userFile = null, IReadOnlyList<LayerTurn>? layer = null)
    {
        string id = trackId.ToString(CultureInfo.InvariantCulture);
        // A later Add replaces a turn's whole entry rather than merging its fields, so a user
        // entry drops any embedded aliases it does not repeat.
        var names = new Dictionary<int, JsonObject>();                    // merged: turn → entry, user on top
        var candidates = new List<JsonObject>();
        void Add(JsonObject? root)
        {
            if (root?["tracks"]?[id] is not JsonObject track) return;
            if (track["corners"] is JsonArray cs)
                foreach (JsonObject c in cs.OfType<JsonObject>())
                    if (Num(c["turn"]) is { } t && t is >= 1 and <= 99) names[(int)t] = c;
            // Candidates from both sources are kept, embedded first, so an embedded candidate wins
            // a match over a user one.
            if (track["candidates"] is JsonArray cands) candidates.AddRange(cands.OfType<JsonObject>());
        }
        // The embedded table must go first so the user's file overwrites it.
        Add(Embedded.Value);
        Add(User(userFile));

        // Where each turn is on the lap: the track extras first, then the layer's own reading,
        // then the curated lap fraction where neither has one.
        var anchor = TrackExtras.Turns(trackId).ToDictionary(t => t.Number, t => t.Fraction);
        // TryAdd keeps the track extras' position when the layer reports the same turn.
        foreach (LayerTurn t in layer ?? System.Array.Empty<LayerTurn>()) anchor.TryAdd(t.Turn, t.LapFraction);
        foreach ((int n, JsonObject? e) in names)
            if (!anchor.ContainsKey(n) && Num(e["lapFraction"]) is { } f && f is >= 0 and < 1) anchor[n] = f;
        var layerNames = (layer ?? System.Array.Empty<LayerTurn>()).Where(t => t.Name is not null)
            .ToDictionary(t => t.Turn, t => NormalizeName(t.Name!));

        // Only turns with a known position appear; a curated name with no position is dropped.
        return [.. anchor.OrderBy(p => p.Value).Select(p =>
            {
                names.TryGetValue(p.Key, out JsonObject? e);
                string? name = Str(e?["name"]);
                var aliases = Strs(e?["aliases"]);
                // Any direction other than "left" or "right" becomes null.
                string? dir = Str(e?["direction"]) is "left" or "right" ? Str(e!["direction"]) : null;
                // No curated name: take a candidate whose name or alias matches the layer's name for the turn.
                if (name is null && layerNames.TryGetValue(p.Key, out string? heard) &&
                    candidates.FirstOrDefault(k => NormalizeName(Str(k["name"]) ?? "") == heard ||
                        Strs(k["aliases"]).Any(a => NormalizeName(a) == heard)) is { } seen)
                {
                    name = Str(seen["name"]);
                    aliases = Strs(seen["aliases"]);
                    // A curated direction is kept over the candidate's.
                    dir ??= Str(seen["direction"]) is "left" or "right" ? Str(seen["direction"]) : null;
                }
                return new Corner(p.Key, p.Value, name, aliases, dir);
            })];
    }

    // How a name is compared to another: case-blind, without a leading "the", letters and digits only.
    internal static string NormalizeName(string s)
    {
        string k = s.Trim().ToLowerInvariant();
        // "The Esses" and "esses" compare equal.
        if (k.StartsWith("the ", StringComparison.Ordinal)) k = k[4..];
        return new string(k.Where(char.IsLetterOrDigit).ToArray());
    }

    // The connector's embedded notes for every track, keyed by track id. Parsed once.
    const string Resource = "iracing-corner-names.json";
    static readonly Lazy<JsonObject> Embedded = new(() =>
    {
        using Stream s = typeof(CornerNames).Assembly.GetManifestResourceStream(Resource)
            ?? throw new InvalidOperationException(Resource + " is missing from the connector");
        return JsonNode.Parse(s)!.AsObject();
    });

    // The user's file, kept against its path and last write time and read again when either changes.
    // A missing or unreadable file gives null.
    static readonly object fileLock = new();
    /// <summary>
    /// An empty path with MinValue means nothing has been read yet.
    /// </summary>
    static (string Path, DateTime At, JsonObject? File) fileCache = ("", DateTime.MinValue, null);
    static JsonObject? User(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        lock (fileLock) try
        {
            // The path is recorded with MinValue, so the file is read again once it reappears.
            if (!File.Exists(path)) { fileCache = (path, DateTime.MinValue, null); return null; }
            DateTime at = File.GetLastWriteTimeUtc(path);
            if (fileCache.Path != path || fileCache.At != at)
            {
                JsonObject? read = null;
                // Malformed JSON or a non-object root is cached as null until the file's write
                // time changes.
                try { read = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
                catch (JsonException) { }
                fileCache = (path, at, read);
            }
            return fileCache.File;
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Only values whose JSON text parses as a number count; a quoted "0.5" is its JSON text with
    /// quotes and does not parse.
    /// </summary>
    static double? Num(JsonNode? n) => n is JsonValue v && double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;
    /// <summary>
    /// Blank or whitespace strings count as absent.
    /// </summary>
    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out string? s) && s.Trim().Length > 0 ? s.Trim() : null;
    static List<string> Strs(JsonNode? n) => (n as JsonArray)?.Select(Str).OfType<string>().ToList() ?? new();

    // The corner nearest the given lap position, either side, within `metres` measured round the
    // lap. null when there is none in reach, no corners, or no usable lap length.
    public static Corner? Near(IReadOnlyList<Corner> corners, double lapFraction, double lengthMetres, double metres = 150)
    {
        // The negated test also turns away a NaN length.
        if (corners.Count == 0 || !(lengthMetres > 0)) return null;
        Corner? best = null;
        double gap = double.MaxValue;
        foreach (Corner c in corners)
        {
            double d = Math.Abs(lapFraction - c.LapFraction);
            // Distance the short way round the lap, e.g. 0.98 against 0.02 gives 0.04 of the lap,
            // which is 200 m on a 5000 m lap.
            d = Math.Min(d, 1 - d) * lengthMetres;
            // On an equal gap the corner earlier in the list is kept.
            if (d <= metres && d < gap) { best = c; gap = d; }
        }
        return best;
    }
}

/*
 * Reads per-track corner and pit-lane data from an embedded JSON resource and merges it into a
 * track document. The resource is parsed once, on first use, and each track entry is keyed by its
 * track id as a decimal string. Turns and PitLane return lap fractions, while Apply turns them
 * into metres against the document's lap length and draws a pit path beside the outline
 * coordinates. Apply stamps the document with the resource version, so it only rewrites documents
 * stamped with an older version or none.
 */
using System.Text.Json.Nodes;
using System.Globalization;

namespace WeldeRex.Connectors.IRacing.Maps;

public static class TrackExtras
{
    private static readonly Lazy<JsonObject> Data = new(() =>
    {
        using var s = typeof(TrackExtras).Assembly
            .GetManifestResourceStream("iracing-track-extras.json")
            ?? throw new InvalidOperationException("iracing-track-extras.json is missing from the connector");
        return JsonNode.Parse(s)!.AsObject();
    });

    /// <summary>
    /// A resource without a numeric "version" reads as 0.
    /// </summary>
    public static int Version => (int)(Num(Data.Value["version"]) ?? 0);

    public static bool Has(int trackId) => Entry(trackId) is not null;

    public static IReadOnlyList<(int Number, double Fraction)> Turns(int trackId)
    {
        if (Entry(trackId)?["corners"] is not JsonArray a) return Array.Empty<(int, double)>();
        var list = new List<(int Number, double Fraction)>();
        foreach (var c in a.OfType<JsonObject>())
        {
            // All digits in the name are joined and parsed, e.g. "Turn 12" gives 12; a corner with
            // no digits or no numeric lapFraction is skipped.
            var digits = new string(((string?)c["name"] ?? "").Where(char.IsDigit).ToArray());
            if (!int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) continue;
            if (Num(c["lapFraction"]) is not { } f) continue;
            list.Add((n, f));
        }
        return list;
    }

    // Null when the extras have no entry/exit for the circuit.
    public static (double Entry, double Exit)? PitLane(int trackId)
    {
        if (Entry(trackId)?["pitLane"] is not JsonObject p) return null;
        // Both fractions must be numbers; one missing value gives null for the whole pit lane.
        return (Num(p["entryFraction"]), Num(p["exitFraction"])) is (double e, double x) ? (e, x) : null;
    }

    private static JsonObject? Entry(int a)
        => (Data.Value["tracks"] as JsonObject)?[a.ToString(CultureInfo.InvariantCulture)] as JsonObject;

    public static bool Apply(JsonObject root, int trackId)
    {
        if (Entry(trackId) is not { } e) return false;
        if (root["outline"] is not JsonObject outline) return false;
        if (outline["coordinates"] is not JsonArray coords || coords.Count < 3) return false;

        // A document with no stamp gives null, and the comparison with null is false, so it is
        // always processed.
        var current = Num(root["extras"]?["version"]);
        if (current >= Version) return false;

        var length = Num(root["lengthMetres"])
            ?? Num(coords[coords.Count - 1]?[2]) ?? 0;
        if (!(length > 0)) return false;

        // A document that was stamped before has its corners and pit lane replaced; an unstamped
        // one only gets those fields filled where absent.
        bool force = root["extras"] is JsonObject;
        string source = (string?)e["source"] ?? "";

        if (e["corners"] is JsonArray corners && (root["corners"] is null || force))
            root["corners"] = new JsonArray(corners.OfType<JsonObject>().Select(c =>
            {
                var o = new JsonObject
                {
                    ["name"] = (string?)c["name"],
                    ["distanceMetres"] = Math.Round((Num(c["lapFraction"]) ?? 0) * length, 1),
                };
                if ((string?)c["note"] is { Length: > 0 } note) o["note"] = note;
                return o;
            }).ToArray<JsonNode?>());

        if (e["pitLane"] is JsonObject p && (root["pitLane"] is null || force))
        {
            double entry = (Num(p["entryFraction"]) ?? 0) * length;
            double exit = (Num(p["exitFraction"]) ?? 0) * length;
            bool cw = (string?)root["direction"] == "clockwise";
            bool straight = (string?)p["side"] != "outside";
            // Positive offsets go to the right of travel, so a clockwise track with an inside pit
            // (the default when side is not "outside") gets +1, and an anticlockwise one gets -1.
            double side = (cw == straight) ? 1 : -1;
            double offset = side * (Num(p["offsetMetres"]) ?? 20);
            root["pitLane"] = new JsonObject
            {
                ["entryDistanceMetres"] = Math.Round(entry, 1),
                ["exitDistanceMetres"] = Math.Round(exit, 1),
                ["lengthMetres"] = Math.Round(exit >= entry ? exit - entry : exit + length - entry, 1),
                ["estimated"] = true,
                ["note"] = $"Pit lane from these extras: {source}",
                ["path"] = BuildPitPath(coords, length, entry, exit, offset),
            };
        }

        root["extras"] = new JsonObject { ["version"] = Version, ["source"] = source };
        return true;
    }

    // The pit lane laid out as a road: a traversal of the source polyline over the
    // entry-to-exit span, offset sideways.
    internal static JsonArray BuildPitPath(JsonArray coords, double length, double entry, double exit, double offset)
    {
        var outline = coords.Select(n => (lat: Num(n[0]) ?? 0, lon: Num(n[1]) ?? 0, d: Num(n[2]) ?? 0)).ToList();
        double span = exit >= entry ? exit - entry : exit + length - entry;
        var path = new JsonArray();
        // One sample about every 5 m with at least 8 steps, e.g. a 400 m span gives 80 steps.
        int steps = Math.Max(8, (int)(span / 5));
        for (int s = 0; s <= steps; s++)
        {
            double d = (entry + span * s / steps) % length;
            var (lat, lon) = PointAt(outline, d);

            // direction of travel, from a point 3 m further on
            var (lat2, lon2) = PointAt(outline, (d + 3) % length);
            const double MetresPerDegree = 111320; // equirectangular offsetting
            double scale = MetresPerDegree * Math.Cos(lat * Math.PI / 180);
            // Degrees are turned into local east/north metres, with longitude shrunk by
            // cos(latitude).
            double ex = (lon2 - lon) * scale, ny = (lat2 - lat) * MetresPerDegree;
            double len = Math.Sqrt(ex * ex + ny * ny);
            // Where the outline gives no direction there is no sideways vector, so that sample is
            // left out of the path.
            if (len < 1e-6) continue;
            // The offset fades in and out over the first and last fifth, so the path
            // leaves and rejoins the track itself.
            double weight = Math.Min(1, Math.Min(s, steps - s) / (steps * 0.2));
            // The direction of travel turned 90°, scaled to the offset.
            double eastOffset = (ny / len) * offset * weight, northOffset = (-ex / len) * offset * weight;
            path.Add(new JsonArray(
                Math.Round(lat + northOffset / MetresPerDegree, 7),
                Math.Round(lon + eastOffset / scale, 7),
                Math.Round(span * s / steps, 1)));
        }
        return path;
    }

    /// <summary>
    /// The raw JSON text is parsed, so only JSON numbers give a value; strings keep their quotes,
    /// and booleans, objects and null give null.
    /// </summary>
    private static double? Num(System.Text.Json.Nodes.JsonNode? n)
        => n is JsonValue v && double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// Linear interpolation between the first point whose distance reaches the target and the one
    /// before it; targets past the last point return the last point.
    /// </summary>
    private static (double Lat, double Lon) PointAt(List<(double Lat, double Lon, double D)> pts, double distance)
    {
        for (int i = 1; i < pts.Count; i++)
        {
            if (pts[i].D < distance) continue;
            var (lat1, lon1, d1) = pts[i - 1];
            var (lat2, lon2, d2) = pts[i];
            double t = d2 > d1 ? (distance - d1) / (d2 - d1) : 0;
            return (lat1 + (lat2 - lat1) * t, lon1 + (lon2 - lon1) * t);
        }
        return (pts[pts.Count - 1].Lat, pts[pts.Count - 1].Lon);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeRex.Contracts;

namespace WeldeRex.Tracks;

/// <summary>
/// OpenStreetMap outline data provided by request under its licence. The archive is a zip
/// holding a README and one .json for each track whose outline came from OpenStreetMap.
/// </summary>
public static class OsmOutlineArchive
{
    public const string Attribution = "© OpenStreetMap contributors, available under the Open Database License (ODbL), openstreetmap.org/copyright";

    public const string Offer = "This is the outline data Allavel provides on request under that licence.";

    /// <summary>The archive's file name for a version.</summary>
    public static string FileName(string version) => $"welderex-osm-outlines-{version}.zip";

    /// <summary>Whether this track file's outline came from OpenStreetMap (it says so in its source).</summary>
    public static bool IsOsm(JsonObject track)
    {
        // A track without an outline object, or whose outline has no source, is not counted as
        // OpenStreetMap data.
        JsonObject? outline = track["outline"] as JsonObject;
        string? source = outline == null ? null : TrackJson.Str(outline["source"]);
        return source != null && source.Contains("OpenStreetMap", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The archive entry for a track file: its name, its licence line, and its outline as latitude/longitude pairs.</summary>
    public static JsonObject? Entry(string fileName, JsonObject track)
    {
        if (!IsOsm(track) || track["outline"] is not JsonObject outline || outline["coordinates"] is not JsonArray coordinates)
            return null;
        JsonArray pairs = new();
        // Points with fewer than two values, or with a null latitude or longitude, are skipped.
        // Only the first two values are kept, so any extra values such as height are dropped.
        foreach (JsonNode? point in coordinates)
            if (point is JsonArray pair && pair.Count >= 2 && pair[0] is { } lat && pair[1] is { } lon)
                pairs.Add(new JsonArray(lat.DeepClone(), lon.DeepClone()));
        JsonObject entry = new() { ["track"] = Path.GetFileNameWithoutExtension(fileName) };
        if (TrackJson.Str(track["name"]) is { Length: > 0 } name) entry["name"] = name;
        entry["licence"] = Attribution;
        entry["coordinateFormat"] = "[latitude, longitude] (WGS 84), in driving order";
        entry["coordinates"] = pairs;
        return entry;
    }

    /// <summary>
    /// Writes the archive: a README, then one .json for each OpenStreetMap outline under
    /// outlines/. Returns the track files it holds.
    /// </summary>
    public static IReadOnlyList<string> Write(string tracksDir, string version, string zipPath)
    {
        List<(string File, JsonObject Entry)> tracks = [];
        // Files are sorted without regard to case, so the README list and the entry order stay the
        // same from one run to the next.
        foreach (string file in Directory.EnumerateFiles(tracksDir, "*.json", SearchOption.TopDirectoryOnly).Order(StringComparer.OrdinalIgnoreCase))
        {
            string name = Path.GetFileName(file);
            // A file that is not a JSON object stops the whole export with an exception, and no
            // archive is written.
            JsonObject tree = TrackJson.Parse(File.ReadAllText(file)) as JsonObject
                ?? throw new InvalidDataException($"{name} is not a track file");
            if (Entry(name, tree) is { } entry)
                tracks.Add((name, entry));
        }

        string fullPath = Path.GetFullPath(zipPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // The zip is built under a .tmp name and moved into place only when complete, so a failed
        // write never leaves a half-written archive at zipPath.
        string temporary = zipPath + ".tmp";
        File.Delete(temporary);
        // The README gets a UTF-8 byte order mark so the © sign shows correctly in editors that
        // would otherwise guess another encoding. The JSON entries are written without one.
        UTF8Encoding utf8 = new(encoderShouldEmitUTF8Identifier: true);
        using (ZipArchive zip = ZipFile.Open(temporary, ZipArchiveMode.Create))
        {
            Write(zip, "README.txt", Readme(version, tracks.Select(entry => entry.File).ToList()), utf8);
            foreach ((string file, JsonObject entry) in tracks)
                Write(zip, "outlines/" + file, entry.ToJsonString(new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                }) + "\r\n", new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        File.Move(temporary, zipPath, overwrite: true);
        return tracks.Select(entry => entry.File).ToList();
    }

    /// <summary>The archive's own README text.</summary>
    public static string Readme(string version, IReadOnlyList<string> tracks)
    {
        StringBuilder text = new();
        text.Append($"WeldeRex {version}: OpenStreetMap track outline data\r\n\r\n");
        text.Append(Attribution).Append("\r\n");
        text.Append(Offer).Append("\r\n\r\n");
        text.Append($"Version: {version}\r\n");
        text.Append($"Tracks ({tracks.Count}), one file each in outlines\\ (the track outline as [latitude, longitude] pairs, WGS 84):\r\n");
        foreach (string track in tracks) text.Append("  ").Append(track).Append("\r\n");
        return text.ToString();
    }

    private static void Write(ZipArchive zip, string name, string text, Encoding encoding)
    {
        using Stream stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // GetPreamble is empty for an encoding made without a byte order mark, so only the README
        // entry starts with one.
        byte[] body = encoding.GetPreamble().Concat(encoding.GetBytes(text)).ToArray();
        stream.Write(body);
    }
}

/*
 * Packs a stage folder's track JSON files, category files, report templates and an optional demo
 * race into one JSON object, and hands its UTF-8 bytes to DataPackWriter. Pack then opens the
 * result with DataPackFormat.Read and compares the track count, the demo bytes and each outline
 * with what went in. Only when all of these match does it write data.rtpack and delete the plain
 * sources, so a failed check leaves the stage as it was. CheckStage takes a stage and a pack
 * already read, and returns the first reason the two must not go out together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

using WeldeRex.Tracks;

namespace WeldeRex.Server.Protection;

/// <summary>
/// Makes data.rtpack out of a stage: tracks\*.json, categories\, demo\ and report-templates\.
///
/// A track goes in with its outline beside it, and the outline may be absent.
/// See <see cref="DataPackFormat"/> for the format.
/// </summary>
public static class DataPackStage
{
    /// <summary>
    /// Tracks, Categories and Templates count what was packed, while Outlines is taken from the
    /// pack as read back.
    /// </summary>
    public sealed record Result(byte[] Bytes, int Tracks, int Outlines, int Categories, int Templates);

    /// <summary>
    /// Packs <paramref name="stage"/>, writes data.rtpack into it and removes the plain files it packed.
    /// Throws on anything which would not read back as the same data.
    /// </summary>
    public static Result Pack(string stage, string notice, byte[] privateSeed, byte[] publicKey, byte[] aesKey, bool dev, string version)
    {
        var trackDir = Path.Combine(stage, "tracks");
        var tracksOut = new JsonObject();
        // Holds each track file name with the outline split off from it, or null, so the read-back
        // check can compare them.
        var expected = new Dictionary<string, JsonNode?>(StringComparer.OrdinalIgnoreCase);
        // A missing tracks folder gives an empty list rather than an error. Sorting by name gives
        // the same order on every run for the same files.
        var trackFiles = Directory.Exists(trackDir)
            ? Directory.EnumerateFiles(trackDir, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
        foreach (var file in trackFiles)
        {
            var name = Path.GetFileName(file);
            var text = File.ReadAllText(file);
            // A file that parses to an array or a plain value is refused, and the message names
            // the file.
            var root = TrackJson.Parse(text) as JsonObject
                       ?? throw new InvalidDataException(name + " is not a JSON object");
            // The bases are written back in the layout found in the original text, and the outline
            // travels beside them as separate text.
            var (bases, outline, index) = TrackBases.Split(root);
            var entry = new JsonObject
            {
                ["index"] = index,
                ["json"] = TrackJson.Write(bases, TrackJsonLayout.Detect(text)),
            };
            // A track without an outline simply has no "outline" key.
            if (outline != null) entry["outline"] = TrackBases.OutlineText(outline);
            tracksOut[name] = entry;
            expected[name] = outline;
        }

        var categoriesOut = new JsonObject();
        var catDir = Path.Combine(stage, "categories");
        if (Directory.Exists(catDir))
            foreach (var file in Directory.EnumerateFiles(catDir, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                categoriesOut[Path.GetFileName(file)] = File.ReadAllText(file);

        var templatesOut = new JsonObject();
        var tmplDir = Path.Combine(stage, "report-templates");
        if (Directory.Exists(tmplDir))
            foreach (var file in Directory.EnumerateFiles(tmplDir, "*", SearchOption.AllDirectories)
                         .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                templatesOut[Path.GetRelativePath(tmplDir, file).Replace('\\', '/')] = File.ReadAllText(file);

        // The demo race goes in with the rest, its bytes as they stand.
        var demoPath = Path.Combine(stage, "demo", "demo-mount-panorama-1000.rtdemo");
        var demo = File.Exists(demoPath) ? File.ReadAllBytes(demoPath) : null;

        var plain = new JsonObject { ["tracks"] = tracksOut, ["categories"] = categoriesOut, ["templates"] = templatesOut };
        // The demo goes in as Base64 because the pack body is JSON text.
        if (demo != null) plain["demo"] = Convert.ToBase64String(demo);
        var bytes = DataPackWriter.Write(Encoding.UTF8.GetBytes(plain.ToJsonString()),
            notice, privateSeed, publicKey, aesKey, dev, version);

        // Read it back, so a pack that fails to open is found out here.
        var (status, contents) = DataPackFormat.Read(bytes, publicKey, aesKey, false);
        // The status appears in the message, so the reason a pack failed to open can be seen.
        if (status != DataPackStatus.Ok || contents.Tracks.Count != tracksOut.Count)
            throw new InvalidDataException($"the pack just written does not read back ({status})");
        if (demo != null
            && (contents.Demo == null || !demo.AsSpan().SequenceEqual(contents.Demo)))
            throw new InvalidDataException("the pack just written does not give back the demo race");
        foreach (var (name, outline) in expected)
        {
            // The outline text is parsed again and compared as JSON, so layout differences in it
            // do not count, and a track with no outline must give null on both sides.
            var got = contents.Tracks[name].Outline is { } o ? TrackJson.Parse(o) : null;
            if (!JsonNode.DeepEquals(outline, got))
                throw new InvalidDataException("the pack just written does not give back the outline of " + name);
        }

        // Nothing on disk changes until every check above has passed.
        File.WriteAllBytes(Path.Combine(stage, "data.rtpack"), bytes);
        foreach (var file in trackFiles) File.Delete(file);
        // The tracks folder is removed only once nothing else is left in it.
        if (Directory.Exists(trackDir) && !Directory.EnumerateFileSystemEntries(trackDir).Any()) Directory.Delete(trackDir);
        if (Directory.Exists(catDir)) Directory.Delete(catDir, true);
        if (Directory.Exists(tmplDir)) Directory.Delete(tmplDir, true);
        if (demo != null)
        {
            File.Delete(demoPath);
            // The demo folder is removed only when the demo file was the last thing in it.
            if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(demoPath)!).Any())
                Directory.Delete(Path.GetDirectoryName(demoPath)!);
        }

        return new Result(bytes, tracksOut.Count, contents.OutlineCount, categoriesOut.Count, templatesOut.Count);
    }

    /// <summary>
    /// A reason why the stage must not go out as it stands beside <paramref name="contents"/>, or null.
    /// </summary>
    public static string? CheckStage(string stage, DataPackContents contents)
    {
        // The checks run in this order, and the first one that applies gives the answer.
        if (contents.Demo != null
            && File.Exists(Path.Combine(stage, "demo", "demo-mount-panorama-1000.rtdemo")))
            return "the pack carries the demo race, but a plain demo file demo-mount-panorama-1000.rtdemo is still in the stage";

        var trackDir = Path.Combine(stage, "tracks");
        var tracks = Directory.Exists(trackDir)
            ? Directory.GetFiles(trackDir, "*.json").Select(Path.GetFileName)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()!
            : new List<string>();
        // The message names the first file in sorted order and adds ", ..." when there are more,
        // so three files starting with a.json read "3 plain track file(s) ... (tracks\a.json,
        // ...)".
        if (contents.Format >= 2 && tracks.Count > 0)
            return $"{tracks.Count} plain track file(s) beside a pack that carries the outlines (tracks\\{tracks[0]}{(tracks.Count > 1 ? ", ..." : "")})";
        // A pack below format 2 is reported even when no plain track files remain.
        if (contents.Format < 2)
            return $"the pack is format {contents.Format}: its outlines are not in it (pack with this PackTool)";
        return null;
    }
}

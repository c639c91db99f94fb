using System.IO;
using System.IO.Compression;
using WeldeRex.Connectors.Natsoft.Replay;

namespace WeldeRex.Server.Timing;

/// <summary>
/// The demo race shipped with the program: a gzip-compressed replay, so the product can be
/// tried before a timing system or a simulator exists. It is a fictional Mount Panorama race
/// of invented cars and drivers.
/// </summary>
public static class DemoRace
{
    public const string FileName = "demo-mount-panorama-1000.rtdemo";

    /// <summary>
    /// The identity the demo is opened under.
    /// </summary>
    public const string FileId = "demo/Demo - Mount Panorama 1000 (fictional).nrs";

    /// <summary>
    /// The label the demo replay is shown under.
    /// </summary>
    public const string Label = "Demo: Mount Panorama 1000 (fictional)";

    /// <summary>The words describing the demo race.</summary>
    public const string Note = "A fictional race shipped with WeldeRex to try replays, screens and reports: invented cars, drivers and times.";

    /// <summary>The compressed demo replay when it is supplied in memory.</summary>
    public static byte[]? FromPack { get; set; }

    /// <summary>The folders scanned for the file.</summary>
    public static IReadOnlyList<string> Folders { get; set; } = Array.Empty<string>();

    /// <summary>True when this file is the demo, by the identity it is opened under.</summary>
    public static bool IsDemo(string? path) =>
        string.Equals(path?.Replace('\\', '/'), FileId, StringComparison.OrdinalIgnoreCase);

    /// <summary>The demo replay as gzip-compressed bytes.</summary>
    /// <returns>The compressed replay, or null when it is not in this install.</returns>
    public static byte[]? Compressed()
    {
        // An in-memory copy wins over the folders; an empty array counts as no copy and the
        // folders are still scanned.
        if (FromPack is { Length: > 0 } packed)
        {
            return packed;
        }
        // The first folder in Folders holding the file wins; null means no copy was found
        // anywhere.
        foreach (var folder in Folders)
        {
            var path = Path.Combine(folder, FileName);
            if (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }
        }
        return null;
    }

    /// <summary>True when this install ships the demo.</summary>
    public static bool Available => Compressed() is not null;

    /// <summary>
    /// The replayer for a file: the demo goes through the embedded copy, every other path
    /// through a normal one, so every open path builds it the same way.
    /// </summary>
    public static NatsoftReplayer Replayer(string path) => IsDemo(path)
        ? new NatsoftReplayer(Load() ?? throw new FileNotFoundException("the demo race is not in this program"), Label, 0, _ => { })
        : new NatsoftReplayer(path, 0, _ => { });

    /// <summary>The uncompressed replay the replayer reads.</summary>
    public static byte[]? Load()
    {
        // Decompressed fully into memory on each call; nothing is cached between calls.
        var zip = Compressed();
        if (zip is null)
        {
            return null;
        }
        using var gz = new GZipStream(new MemoryStream(zip), CompressionMode.Decompress);
        using var raw = new MemoryStream();
        gz.CopyTo(raw);
        return raw.ToArray();
    }
}

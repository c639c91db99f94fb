namespace WeldeRex.Tracks;

/// <summary>
/// The track library: every track file in a folder (its <c>*.json</c> files, and over
/// <see cref="TrackBases"/> the base tracks that ship for it), read once, in file-name order.
/// A file that cannot be read as a track is left out and logged.
/// </summary>
public sealed class TrackLibrary
{
    private TrackLibrary(IReadOnlyList<TrackFile> files, IReadOnlyList<(string FileName, string Reason)> skipped)
    {
        Files = files;
        Skipped = skipped;
    }

    /// <summary>The library's track files, ordered by file name.</summary>
    public IReadOnlyList<TrackFile> Files { get; }

    /// <summary>The files left out because they cannot be read as tracks, each with why.</summary>
    public IReadOnlyList<(string FileName, string Reason)> Skipped { get; }

    /// <summary>Reads the folder; a missing folder gives an empty library.</summary>
    public static TrackLibrary Load(string dir, Action<string>? log = null, TrackBases? bases = null)
    {
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(dir))
        {
            foreach (var path in Directory.EnumerateFiles(dir, "*.json", SearchOption.TopDirectoryOnly))
            {
                names.Add(Path.GetFileName(path));
            }
        }
        // Base tracks are in the library even where the team has no overlay file for them.
        if ((bases ?? TrackBases.Installed) is { } covering)
        {
            names.UnionWith(covering.FileNames.Where(name => covering.Covers(Path.Combine(dir, name))));
        }
        var files = new List<TrackFile>();
        var skipped = new List<(string FileName, string Reason)>();
        foreach (var name in names)
        {
            try
            {
                files.Add(TrackFile.Load(Path.Combine(dir, name), bases));
            }
            catch (TrackFileException e)
            {
                log?.Invoke($"Track file {name} skipped: {e.Message}");
                skipped.Add((name, e.Message));
            }
        }
        return new TrackLibrary(files, skipped);
    }

    /// <summary>The file of that name, compared without regard to case; null when there is none.</summary>
    public TrackFile? ByFileName(string fileName) =>
        Files.FirstOrDefault(f => string.Equals(f.FileName, fileName, StringComparison.OrdinalIgnoreCase));
}

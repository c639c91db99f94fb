using System.Text.RegularExpressions;
using WeldeRex.Connectors.Natsoft.CatchUp;
using WeldeRex.Connectors.Natsoft.Recording;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Settings;

namespace WeldeRex.Server.Api;

/// <summary>
/// The replay file catalogue. The single place that knows which folders are trusted and how
/// a name the browser sends becomes a path the engine opens.
///
///   * List()    filename + modified + size for every recording in every trusted folder.
///   * Resolve() filename -> absolute path, or null when the name is not trusted.
/// </summary>
public sealed partial class FilesCatalog(ServerPaths paths, SettingsStore settings, FilesCatalogOptions? options = null)
{
    public const string CapturesPrefix = "_files/test-captures/";
    public const string DataPrefix = "data/";

    /// <summary>
    /// How long the listing pass waits for folders that may hang (replay dirs, the Natsoft
    /// recording dir, the recordings dir) before their entries are dropped from the response
    /// rather than making the whole response late.
    /// </summary>
    public static readonly TimeSpan RemoteListTimeout = TimeSpan.FromSeconds(5);

    internal const int MaxFiles = 1000;

    // ".nrs" for the broadcast recorder; SIM race recordings are ".ircap" with the legacy
    // ".simcap" honoured alongside.
    private readonly ServerPaths _paths = paths;
    private readonly SettingsStore _settings = settings;
    private readonly TimeSpan _listTimeout = options?.ListTimeout ?? RemoteListTimeout;
    /// <summary>
    /// This defaults to the ".nrs" lister. The SIM edition never calls it, because ListAsync uses
    /// ListSim for every root.
    /// </summary>
    private readonly Func<string, List<string>?> _listFolder = options?.ListFolder ?? ListLocal;
    private readonly Func<string, bool> _folderExists = options?.FolderExists ?? FolderExists;
    // The SIM edition serves .ircap race recordings and leaves the Natsoft source out.
    private readonly bool _isSim = paths.Edition.IsSim;

    /// <summary>The recording extension this edition serves.</summary>
    private string Extension => _isSim ? ".ircap" : ".nrs";
    private string? CapturesRoot => _paths.TestCaptures;

    [GeneratedRegex(@"\d+|\D+", RegexOptions.CultureInvariant)]
    private static partial Regex NaturalChunks();

    /// <summary>Synchronous over `ListAsync()`.</summary>
    public IReadOnlyList<FileEntry> List() => ListAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Recordings with filename + modified + size, from each trusted folder - the same roots
    /// `Resolve` accepts. Folders that may hang are listed on a thread of their own under one
    /// deadline for the whole pass; a folder that does not answer in time is skipped, not the
    /// whole catalogue.
    /// </summary>
    public async Task<IReadOnlyList<FileEntry>> ListAsync()
    {
        // Entries from every root are collected here and sorted once at the end.
        var entries = new List<FileEntry>();
        // Roots are resolved per call, so a folder mounted or configured later shows up with no
        // server restart; dedup by full path.
        var seen = new HashSet<string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        var roots = Roots().ToList();
        // Every remote listing starts at once, before the deadline is taken, so they all run in
        // parallel. Local roots get null here and are read inline below.
        var listings = roots.Select(r => r.remote ? OnOwnThread(() => _isSim ? ListSim(r.root) : _listFolder(r.root)) : null).ToList();

        // One deadline for the whole listing pass, not one per folder.
        DateTime deadline = DateTime.UtcNow + _listTimeout;
        // Results are awaited in root order against the shared deadline. A slow early folder uses
        // up time that later folders have already spent running.
        for (var i = 0; i < roots.Count; i++)
        {
            var (root, prefix, remote) = roots[i];
            List<string>? all = remote
                ? await Within(listings[i]!, deadline, null).ConfigureAwait(false)
                : _isSim ? ListSim(root) : ListLocal(root, Extension);
            if (all is null) continue;
            foreach (var full in all)
            {
                // The de-dup runs before every other check, so a recordings dir nested inside a
                // replay dir is listed once. The first root in `Roots()` order wins, and that root
                // fixes the entry's prefix and rank.
                if (!seen.Add(Path.GetFullPath(full))) continue;
                // A sidecar file is not a recording.
                if (CatchUpFiles.IsSidecar(full)) continue;
                var rel = DataPaths.Relative(root, full);
                FileInfo fi;
                // Reading Length forces the file stat here. A file removed between enumeration and
                // now is skipped rather than breaking the listing.
                try { fi = new FileInfo(full); _ = fi.Length; } catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { continue; }
                // This is the folder part of the relative path. For example, "heats/a.nrs" gives
                // "heats", so Folder is "data/heats". A top-level "a.nrs" gives "", and "data/" is
                // trimmed to "data".
                var dir = rel.Contains('/') ? rel.Substring(0, rel.LastIndexOf('/')) : "";
                entries.Add(new FileEntry
                {
                    Path = prefix is null ? full
                        : prefix + rel,
                    Name = fi.Name,
                    Folder = prefix is null ? (Path.GetDirectoryName(full) ?? "")
                        : (prefix + dir).TrimEnd('/'),
                    Size = fi.Length,
                    ModifiedUtc = fi.LastWriteTimeUtc,
                });
            }
        }
        // One pass for the newest recording per folder, rather than a scan of `entries` per file.
        string recordings = _settings.Current.RecordingsDir;
        // The grouping comparer must match the dictionary comparer, because line 108 looks up
        // every entry's Folder. Each key exists, since the groups are built from `entries` itself.
        var newestInFolder = entries.GroupBy(f => f.Folder, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Max(f => f.ModifiedUtc), StringComparer.OrdinalIgnoreCase);
        return entries
            .OrderBy(f => Rank(f, recordings))              // data root and recordings dir (0), replay and Natsoft dirs (1), test captures (2)
            .ThenByDescending(f => Rank(f, recordings) == 0 ? f.ModifiedUtc : DateTime.MinValue)        // rank 0: newest first
            .ThenByDescending(f => Rank(f, recordings) == 1 ? newestInFolder[f.Folder] : DateTime.MinValue) // rank 1: newest folder first
            .ThenBy(f => f.Folder, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => NaturalKey(f.Name), StringComparer.Ordinal)
            .Take(MaxFiles)
            .ToList();
    }

    private static int Rank(FileEntry f, string recordingsDir)
    {
        // Ordinal prefix matches agree with Resolve, which also tests these prefixes ordinally.
        if (f.Path.StartsWith(DataPrefix, StringComparison.Ordinal))
            return 0;
        if (f.Path.StartsWith(CapturesPrefix, StringComparison.Ordinal))
            return 2;
        // Entries from the recordings dir carry a full path (null prefix), so they rank with the
        // data root only when RecordingsDir is configured as an absolute path.
        return recordingsDir.Length > 0 && Path.IsPathFullyQualified(recordingsDir)
               && ServerPaths.IsInside(recordingsDir, f.Path) ? 0 : 1;
    }

    /// <summary>
    /// The configured replay folders for the browser's folder picker, each with whether it is
    /// reachable right now. Every probe runs on its own thread, bounded by one shared deadline.
    /// </summary>
    public IReadOnlyList<ReplayFolder> Folders() => FoldersAsync().GetAwaiter().GetResult();

    public async Task<IReadOnlyList<ReplayFolder>> FoldersAsync()
    {
        // `Source` tags where the folder comes from, a picker mapping, not UI copy.
        WeldeRex.Server.Settings.ServerSettings s = _settings.Current;
        var candidates = s.ReplayDirs.Select(d => (dir: d, source: "replay_dirs")).ToList();
        if (s.NatsoftRecordingDir.Length > 0 && !_isSim)
            candidates.Add((s.NatsoftRecordingDir, "natsoft_recording_dir"));
        // All probes start before the deadline is taken, so they run in parallel.
        var exists = candidates.Select(c => OnOwnThread(() => _folderExists(c.dir))).ToList();
        // One deadline for the whole pass, not one per folder. `Exists` comes back false for a
        // folder that does not answer in time, so the picker still distinguishes reachable from not.
        DateTime deadline = DateTime.UtcNow + _listTimeout;
        var folders = new List<ReplayFolder>(candidates.Count);
        // The probes are awaited in order against the shared deadline. An unanswered probe reports
        // false rather than delaying the rest.
        for (var i = 0; i < candidates.Count; i++)
            folders.Add(new ReplayFolder
            {
                Path = candidates[i].dir,
                Source = candidates[i].source,
                Exists = await Within(exists[i], deadline, false).ConfigureAwait(false),
            });
        return folders;
    }

    /// <summary>Whether a folder is reachable, probed on its own thread with its own deadline,
    /// so a hanging share cannot strand a ThreadPool worker.</summary>
    public async Task<bool> ReachableAsync(string dir)
        => await Within(OnOwnThread(() => _folderExists(dir)), DateTime.UtcNow + _listTimeout, false).ConfigureAwait(false);

    /// <summary>
    /// Roots in order: the test captures, the data root, the configured replay dirs, the Natsoft
    /// recording dir (broadcast edition only), then the recordings dir. `remote` marks a root
    /// whose listing may hang and is run on its own thread under the listing deadline.
    /// </summary>
    private IEnumerable<(string root, string? prefix, bool remote)> Roots()
    {
        var captures = CapturesRoot;
        if (captures is not null)
            yield return (captures, CapturesPrefix, false);
        yield return (_paths.DataRoot, DataPrefix, false);
        var s = _settings.Current;
        foreach (var d in s.ReplayDirs)
            if (Path.IsPathFullyQualified(d))                       // absolute only - never scan a relative root
                yield return (d, null, true);
        if (!_isSim && NatsoftRoot() is { } natsoft)
            yield return (natsoft, null, true);
        if (s.RecordingsDir.Length > 0 && Path.IsPathFullyQualified(s.RecordingsDir))
            yield return (s.RecordingsDir, null, true);
    }

    private static List<string>? ListLocal(string root) => ListLocal(root, ".nrs");
    // Both live capture formats, merged: `.ircap` (current live + finalized) then legacy `.simcap`.
    private static List<string>? ListSim(string root)
    {
        List<string>? a = ListLocal(root, ".ircap");
        // If the .ircap listing fails, the whole root counts as unreadable. A failed .simcap
        // listing only adds nothing.
        return a is null ? null : [.. a, .. ListLocal(root, ".simcap") ?? []];
    }

    private static List<string>? ListLocal(string root, string extension)
    {
        try
        {
            // A missing root yields null, the same as an unreadable one, so the caller skips it.
            if (!Directory.Exists(root))
                return null;
            // Listing is recursive, so recordings in subfolders appear, with their relative folder
            // kept in the entry.
            return Directory.EnumerateFiles(root, "*" + extension, SearchOption.AllDirectories).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>
    /// Digit runs are zero-padded to 10 so numbers compare by value. "Race2" becomes
    /// "RACE0000000002" and sorts before "Race10", which becomes "RACE0000000010". A run longer
    /// than 10 digits is left unpadded.
    /// </summary>
    private static string NaturalKey(string name)
        => string.Concat(NaturalChunks().Matches(name)
            .Select(m => char.IsDigit(m.Value[0]) ? m.Value.PadLeft(10, '0') : m.Value.ToUpperInvariant()));

    /// <summary>Runs a disk read on a background thread of its own rather than a ThreadPool
    /// worker, so a read that never finishes strands only that thread.</summary>
    private static Task<T> OnOwnThread<T>(Func<T> read)
    {
        // Continuations run asynchronously, so awaiting code never resumes on the dedicated
        // reading thread.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Exceptions go into the task instead of escaping the thread, because an unhandled
        // exception on a plain Thread ends the process.
        var thread = new Thread(() => { try { done.SetResult(read()); } catch (Exception e) { done.SetException(e); } })
        {
            // A background thread does not keep the process alive if a read never returns.
            IsBackground = true,
            // Named so a stranded read is identifiable in a trace of the process.
            Name = "replay-folder-read",
        };
        thread.Start();
        return done.Task;
    }

    /// <summary>
    /// `false` on anything it cannot say for certain: a relative path, a missing folder, or an
    /// error while probing.
    /// </summary>
    private static bool FolderExists(string dir)
    {
        try
        {
            // A relative path is never probed, so it cannot be taken against the server's working
            // directory.
            return Path.IsPathFullyQualified(dir) && Directory.Exists(dir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { return false; }
    }

    private string? NatsoftRoot()
    {
        var dir = _settings.Current.NatsoftRecordingDir;
        return dir.Length > 0 && SettingsStore.IsLocalFolder(dir) ? dir : null;
    }

    /// <summary>
    /// Filename to absolute path, accepting only a name with the
    /// <see cref="Extension"/> inside a trusted root. Returns null for anything else: `..`,
    /// a foreign extension, a path outside every trusted folder, or a file that does not
    /// exist right now.
    /// <para>
    /// Roots are checked on whatever the configuration says right now: captures and data names
    /// are taken relative to their roots; a fully-qualified path must fall inside a configured
    /// replay dir, the Natsoft recording dir, or the recordings dir.
    /// </para>
    /// </summary>
    public string? Resolve(string path)
    {
        // The built-in demo race: a fixed virtual path resolved to the one bundled recording.
        // Checked first so no configured folder or capture root can shadow it.
        if (WeldeRex.Server.Timing.DemoRace.IsDemo(path))
            return WeldeRex.Server.Timing.DemoRace.Available ? "demo/Demo - Mount Panorama 1000 (fictional).nrs" : null;

        // `||` binds looser than `&&`. So this refuses a blank name, or a name that lacks
        // Extension and is not a .simcap in the SIM edition.
        if (string.IsNullOrWhiteSpace(path)
            || !path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
            && (!_isSim || !path.EndsWith(".simcap", StringComparison.OrdinalIgnoreCase)))
            return null;
        // Backslashes are normalised only after the extension check, because the listing prefixes
        // and DataPaths names use forward slashes.
        path = path.Replace('\\', '/');

        string? full = null, root = null;

        // 1) Listing-relative names (captures, data: forward slashes), always under a trusted root.
        if (path.StartsWith(CapturesPrefix, StringComparison.Ordinal))
        {
            var capturesRoot = CapturesRoot;
            if (capturesRoot is not null)
            {
                root = capturesRoot;
                full = Path.GetFullPath(Path.Combine(capturesRoot, path[CapturesPrefix.Length..]));
            }
        }
        // This is a separate `if`, not an `else if`. The captures and data prefixes cannot both
        // match, and the `else` below belongs to this test only.
        if (path.StartsWith(DataPrefix, StringComparison.Ordinal))
        {
            root = _paths.DataRoot;
            full = Path.GetFullPath(Path.Combine(_paths.DataRoot, path[DataPrefix.Length..]));
        }

        // 2) A fully-qualified absolute path: taken directly, gated by the roots below
        //    (replay_dirs first, then the Natsoft recording dir, then the recordings dir).
        else if (Path.IsPathFullyQualified(path))
        {
            full = Path.GetFullPath(path);
            WeldeRex.Server.Settings.ServerSettings s = _settings.Current;
            // The first configured root that contains the path is taken. It is then only used for
            // the containment check at the end.
            root = s.ReplayDirs.FirstOrDefault(d => ServerPaths.IsInside(d, full))
                   ?? (!_isSim && NatsoftRoot() is { } nd && ServerPaths.IsInside(nd, full) ? nd : null)
                   ?? (s.RecordingsDir.Length > 0 && ServerPaths.IsInside(s.RecordingsDir, full) ? s.RecordingsDir : null);
        }

        // The IsInside check is repeated after GetFullPath, so `..` inside a captures or data name
        // is refused. For example "data/../x.nrs" normalises to a path outside DataRoot and
        // returns null. File.Exists means a name that was listed earlier but has since gone also
        // returns null.
        if (full is null || root is null || !ServerPaths.IsInside(root, full) || !File.Exists(full))
            return null;
        return full;
    }

}

/*
 * Works out every folder and file the server reads or writes, then runs start-up housekeeping on
 * them. Resolve takes each root from configuration first and otherwise from a source checkout
 * found by WeldeRex.sln, the Documents or LocalApplicationData folders, the app base or the
 * current directory; the constructor makes them absolute and the other paths are derived from them
 * on each access. MoveConfigOutOfData, CopyTracksToLocalData and SeedTrackLibrary move or copy
 * files between these roots. CopyTracksToLocalData does nothing once TracksDir exists and seeding
 * creates it, so the copy only takes effect when it runs before seeding.
 */
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using WeldeRex.Server.Settings;
using WeldeRex.Tracks;

namespace WeldeRex.Server.Hosting;

/// <summary>
/// Где сервер берёт свои данные.
/// </summary>
public sealed class ServerPaths
{
    public ServerPaths(string repoRoot, string dataRoot, string webRoot,
        string? tracksDir = null, string? categoriesDir = null, string? seedTracksFrom = null,
        string? configRoot = null,
        Edition? edition = null,
        string? localDataDir = null)
    {
        LocalDataDir = localDataDir is null ? null : Path.GetFullPath(localDataDir);
        // A missing edition means Motorsport.
        Edition = edition ?? Edition.Motorsport;
        SeedTracksFrom = seedTracksFrom is null ? null : Path.GetFullPath(seedTracksFrom);
        ConfigRoot = configRoot is null ? null : Path.GetFullPath(configRoot);
        // repoRoot is null when no checkout was found, so it is only made absolute when present.
        RepoRoot = repoRoot is null ? null : Path.GetFullPath(repoRoot);
        DataRoot = Path.GetFullPath(dataRoot);
        WebRoot = Path.GetFullPath(webRoot);
        // Without an explicit folder, tracks go under the repo, or under the app base when there
        // is no repo; a repo at C:\src\rex gives C:\src\rex\tracks.
        TracksDir = Path.GetFullPath(tracksDir ?? (RepoRoot is not null ? Path.Combine(RepoRoot, "tracks") : Path.Combine(AppContext.BaseDirectory, "tracks")));
        CategoriesDir = Path.GetFullPath(categoriesDir ?? (RepoRoot is not null ? Path.Combine(RepoRoot, "categories") : Path.Combine(AppContext.BaseDirectory, "categories")));
    }

    public string CategoriesDir { get; }

    public Edition Edition { get; }

    /// <summary>Null в product-сборке; продуктовый код идёт через *Dir/WebRoot.</summary>
    public string? RepoRoot { get; }
    public string DataRoot { get; }
    public string WebRoot { get; }
    public string TracksDir { get; }

    /// <summary>
    /// Каталог с поставочной копией библиотеки трасс; null, когда засевать не из чего.
    /// </summary>
    public string? SeedTracksFrom { get; }

    /// <summary>
    /// Logs follow the local data folder when one is set, otherwise DataRoot.
    /// </summary>
    public string LogsDir => Path.Combine(LocalDataDir ?? DataRoot, "logs");

    public string? LocalDataDir { get; }

    public string RecordingsDropDir => Path.Combine(DataRoot, "recordings");

    /// <summary>Фикстуры разработки из репо: даётся только когда структура репо видна.
    /// product-сборка идёт без этого пункта.</summary>
    public string? TestCaptures => RepoRoot is null ? null : Path.Combine(RepoRoot, "_files", "test-captures");

    /// <summary>
    /// Both recordings folders sit inside RecordingsDropDir.
    /// </summary>
    public string IRacingRecordingsDir => Path.Combine(DataRoot, "recordings", "iracing");
    public string SimsRecordingsDir => Path.Combine(DataRoot, "recordings", "sims");
    public string IRacingCapturesDir => Path.Combine(DataRoot, "captures");
    public string TrackMapCacheDir => Path.Combine(DataRoot, "track-maps");

    public string? ConfigRoot { get; }

    /// <summary>Для всякого config-файла: ConfigRoot, когда он задан, иначе картотека данных.</summary>
    public string SettingsDir => ConfigRoot ?? DataRoot;
    public string SettingsFile => Path.Combine(SettingsDir, "settings.json");
    public string SourceFile => Path.Combine(SettingsDir, "source.json");

    /// <summary>
    /// Moves settings.json and source.json from DataRoot into a separate ConfigRoot and returns one
    /// log line per file acted on. The case-insensitive comparison treats a ConfigRoot differing
    /// from DataRoot only in case as the same folder, so nothing moves.
    /// </summary>
    public IReadOnlyList<string> MoveConfigOutOfData()
    {
        var log = new List<string>();
        if (ConfigRoot is null || string.Equals(ConfigRoot, DataRoot, StringComparison.OrdinalIgnoreCase))
            return log;
        foreach (var name in ConfigFiles)
        {
            var source = Path.Combine(DataRoot, name);
            if (!File.Exists(source)) continue;
            var target = Path.Combine(ConfigRoot, name);
            // An existing target wins: the copy in DataRoot is neither overwritten nor deleted,
            // only reported.
            if (File.Exists(target)) { log.Add($"{source} was left in place: {target} is the one in use. Delete the old one."); continue; }
            Directory.CreateDirectory(ConfigRoot);
            File.Move(source, target);
            log.Add($"Moved {source} to {target}");
        }
        return log;
    }

    /// <summary>
    /// Resolve takes the machine folders as arguments; this overload passes in the real ones.
    /// </summary>
    public static ServerPaths FromConfiguration(IConfiguration config, string contentRoot)
        => Resolve(config, contentRoot, AppContext.BaseDirectory, Directory.GetCurrentDirectory(),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    public static ServerPaths Resolve(IConfiguration config, string contentRoot,
        string appBase, string currentDirectory, string? documents, string? localAppData = null)
    {
        var edition = WeldeRex.Server.Hosting.Edition.Resolve(config, appBase);
        // A configured repo_root wins, with an empty string counting as unset; otherwise the
        // search climbs from the content root, then the app base, then the current directory, and
        // the first hit is used.
        var repoRoot = config["repo_root"] is { Length: > 0 } r
            ? r
            : FindRepoRoot(contentRoot) ?? FindRepoRoot(appBase) ?? FindRepoRoot(currentDirectory);

        // Order: data_root from config, then the edition's clone data folder inside the repo, then
        // the edition folder under Documents, then the clone data folder under the current
        // directory.
        var dataRoot = config["data_root"] is { Length: > 0 } configuredData
                       ? configuredData
                       : (repoRoot is not null ? Path.Combine(repoRoot, edition.CloneDataFolder)
                           : !string.IsNullOrEmpty(documents) ? Path.Combine(documents, edition.Folder)
                           : Path.Combine(currentDirectory, edition.CloneDataFolder));
        // A checkout serves the built web files from src/web/dist; without one, wwwroot beside the
        // program is used.
        var webRoot = config["web_root"] is { Length: > 0 } configuredWeb
                      ? configuredWeb
                      : (repoRoot is not null ? Path.Combine(repoRoot, "src", "web", "dist")
                          : Path.Combine(appBase, "wwwroot"));
        // ConfigRoot gets a default only without a repo; in a checkout it stays null and the
        // settings live in DataRoot.
        var configRoot = config["config_root"] is { Length: > 0 } configuredConfig
                         ? configuredConfig
                         : (repoRoot is null && !string.IsNullOrEmpty(localAppData)
                             ? Path.Combine(localAppData, edition.Folder)
                             : null);
        // ServerPaths does not exist yet, so the settings path is rebuilt here the same way
        // SettingsFile builds it, for LocalDataDirOf.
        var settingsFile = Path.Combine(configRoot ?? dataRoot, "settings.json");
        string? localDataDir = repoRoot is null ? SettingsStore.LocalDataDirOf(settingsFile, edition) : null;
        var tracksDir = config["tracks_dir"] is { Length: > 0 } configuredTracks ? configuredTracks : null;
        string? seedTracksFrom = null;
        // A configured tracks_dir keeps seedTracksFrom null, so no seeding happens.
        if (tracksDir is null)
        {
            // A non-sim checkout leaves tracksDir null and the constructor picks repo/tracks;
            // product builds and sim editions keep tracks in the local data folder or DataRoot.
            if (repoRoot is null || edition.IsSim)
            {
                tracksDir = Path.Combine(localDataDir ?? dataRoot, "tracks");
                // Seeding from the shipped tracks beside the program is set only for product
                // builds of non-sim editions.
                seedTracksFrom = edition.IsSim ? null : Path.Combine(appBase, "tracks");
            }
        }
        // In a checkout categoriesDir stays null and the constructor picks repo/categories.
        var categoriesDir = config["categories_dir"] is { Length: > 0 } configuredCategories
                            ? configuredCategories
                            : (repoRoot is null ? Path.Combine(appBase, "categories") : null);
        return new ServerPaths(repoRoot, dataRoot, webRoot, tracksDir, categoriesDir, seedTracksFrom,
            configRoot, edition, localDataDir);
    }

    /// <summary>
    /// Uses the current UTC time for backup names and discards the messages.
    /// </summary>
    public int SeedTrackLibrary() => SeedTrackLibrary(DateTime.UtcNow, out _);

    /// <summary>
    /// For each top-level *.json shipped file the cases are tried in order: a missing target is
    /// copied, an installed overlay is restored to a full file, an unchanged shipped text is
    /// skipped, otherwise the file is merged using the last shipped copy as baseline. Returns the
    /// number of files written; updated holds the messages, failures included.
    /// </summary>
    public int SeedTrackLibrary(DateTime utc, out IReadOnlyList<string> updated)
    {
        var log = new List<string>();
        updated = log;
        // Without a seed folder the result is 0 with an empty list.
        if (SeedTracksFrom is null || !Directory.Exists(SeedTracksFrom)) return 0;
        Directory.CreateDirectory(TracksDir);
        int seeded = 0;
        foreach (var shipped in Directory.EnumerateFiles(SeedTracksFrom, "*.json", SearchOption.TopDirectoryOnly))
        {
            var file = Path.GetFileName(shipped);
            var target = Path.Combine(TracksDir, file);
            // Копия под .shipped — не место, где живёт трасса.
            var copy = Path.Combine(ShippedCopiesDir, file);
            try
            {
                var text = File.ReadAllText(shipped);
                if (!File.Exists(target))
                {
                    File.Copy(shipped, target);
                    seeded++;
                }
                else if (OverlayRestored(text, target, utc) is { } restored)
                {
                    log.Add(restored);
                    seeded++;
                }
                // Уже такой же — не трогать.
                else if (File.Exists(copy) && File.ReadAllText(copy) == text)
                    continue;
                else if (CombineWithShipped(text, target, TrackExport.Baseline(ShippedCopiesDir, file), utc)
                         is { } refreshed)
                {
                    log.Add(refreshed);
                    seeded++;
                }
                // Запомнить, какой поставкой был написан этот файл.
                Directory.CreateDirectory(ShippedCopiesDir);
                TrackJson.WriteFile(copy, text);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Input/output and access errors affect only this file and the loop goes on; when
                // the failure comes before the .shipped copy is written, the old baseline stays
                // for the next start.
                log.Add($"Track file {file} not updated from the program's copy ({exception.Message}); will retry at the next start");
            }
        }
        return seeded;
    }

    /// <summary>
    /// Makes an installed overlay a full track file again by merging it over the shipped file, keeping
    /// a backup of the overlay under _previous. Null, when the target is no overlay or the shipped file
    /// is no JSON object.
    /// </summary>
    internal string? OverlayRestored(string shippedText, string target, DateTime utc)
    {
        JsonObject? installedObject;
        // An unreadable target gives null, so SeedTrackLibrary moves on to its other cases.
        try { installedObject = TrackJson.Parse(File.ReadAllText(target)) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
        if (installedObject is null || !TrackBases.IsOverlay(installedObject)) return null;
        if (TrackJson.Parse(shippedText) is not JsonObject shippedObject) return null;

        var file = Path.GetFileName(target);
        var dir = Path.Combine(TracksDir, "_previous");
        Directory.CreateDirectory(dir);
        // The backup name is the file name plus -overlay- and the UTC time to the second;
        // overwrite replaces a backup made in the same second.
        var backup = Path.Combine(dir,
            $"{Path.GetFileNameWithoutExtension(file)}-overlay-{utc:yyyyMMdd-HHmmss}.json");
        File.Copy(target, backup, overwrite: true);
        // The merged result is written in the default layout, not the layout of the shipped text.
        TrackJson.WriteFile(target,
            TrackJson.Write(TrackBases.Merge(shippedObject, installedObject), TrackJsonLayout.Default));
        return $"Track file {file}: the team's overlay (from the public build) made a full track file again, every team value kept (overlay kept as {backup})";
    }

    /// <summary>
    /// Only with a local data folder: copies DataRoot/tracks with its subfolders into TracksDir,
    /// keeping relative paths, and leaves the donor folder in place.
    /// </summary>
    public IReadOnlyList<string> CopyTracksToLocalData()
    {
        var log = new List<string>();
        if (LocalDataDir is null) return log;
        var donor = Path.Combine(DataRoot, "tracks");
        // When TracksDir already is the donor folder there is nothing to copy.
        if (string.Equals(Path.GetFullPath(donor), TracksDir, StringComparison.OrdinalIgnoreCase)) return log;
        if (!Directory.Exists(donor) || Directory.Exists(TracksDir)) return log; // есть вообще — пользовательская

        try
        {
            var copied = 0;
            foreach (var file in Directory.EnumerateFiles(donor, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(TracksDir, Path.GetRelativePath(donor, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
                copied++;
            }
            Directory.CreateDirectory(TracksDir); // даже из пустого источника
            log.Add($"Track library copied from {donor} to {TracksDir} ({copied} files, local_data_dir); the old folder was left in place");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log.Add($"Copying the track library from {donor} to {TracksDir} failed ({exception.Message}); the program's own track files are used");
        }
        return log;
    }

    /// <summary>
    /// Where the copies of shipped files last written into the library live. Keys on file name.
    /// </summary>
    public string ShippedCopiesDir => Path.Combine(TracksDir, ".shipped");

    /// <summary>
    /// Report categories and templates taken from the data pack; null without one.
    /// </summary>
    public IReadOnlyDictionary<string, string>? PackedCategories { get; private set; }
    public IReadOnlyDictionary<string, string>? PackedTemplates { get; private set; }

    /// <summary>
    /// A null pack clears both, so ReportCategories falls back to the folder on disk.
    /// </summary>
    public void UsePack(WeldeRex.Server.Protection.DataPackContents? pack)
    {
        PackedCategories = pack?.Categories;
        PackedTemplates = pack?.Templates;
    }

    /// <summary>
    /// The catalogue from the pack's categories.json; without one, the report-templates/ folder is read.
    /// </summary>
    public WeldeRex.Reports.Analysis.CategoryCatalog ReportCategories()
        => PackedTemplates?.GetValueOrDefault("categories.json") is { } text
            ? WeldeRex.Reports.Analysis.CategoryCatalog.Parse(text)
            : WeldeRex.Reports.Analysis.CategoryCatalog.Load(Path.Combine(RepoRoot ?? AppContext.BaseDirectory, "report-templates", "categories.json"));

    /// <summary>
    /// Where pre-update tracks are backed up.
    /// </summary>
    public string PreviousTracksDir => Path.Combine(TracksDir, "_previous");

    /// <summary>
    /// Returns null when the shipped text is no JSON object or the combined text equals the
    /// installed text exactly; otherwise it backs up the installed file, writes the result and
    /// returns a message.
    /// </summary>
    private static string? CombineWithShipped(string shippedText, string installedPath, JsonObject? baseline, DateTime utc)
    {
        if (Parse(shippedText) is not JsonObject shippedObject) return null;
        string installedText;
        // A read error gives empty text, which cannot be a JSON object and so takes the unreadable
        // branch.
        try { installedText = File.ReadAllText(installedPath); }
        catch (IOException) { installedText = ""; }
        JsonObject? installedObject = Parse(installedText) as JsonObject;

        IReadOnlyList<string> onlyNew;
        JsonObject combined;
        if (installedObject is not null)
        {
            (combined, onlyNew) = TrackMerge.Combine(shippedObject, installedObject, baseline);
        }
        else
        {
            // An unreadable installed file is replaced by the shipped object outright, with
            // nothing kept from it.
            combined = shippedObject;
            onlyNew = [];
        }
        // The output keeps the layout of the shipped text, so the comparison below also counts
        // formatting differences.
        var text = TrackJson.Write(combined, TrackJsonLayout.Detect(shippedText));
        if (installedObject is not null && text == installedText) return null;

        // The backup is made before the overwrite, so the previous text stays recoverable.
        var backup = TrackSession.BackupFile(installedPath, utc, false);

        TrackJson.WriteFile(installedPath, text);
        return $"Track file {Path.GetFileName(installedPath)} updated from the program's copy " +
               $"({(installedObject is null ? "the old one was unreadable" : onlyNew.Count > 0 ? "kept " + string.Join(", ", onlyNew) : "nothing learned to keep")}; old copy {backup})";
    }

    /// <summary>Нечитаемое — null.</summary>
    private static JsonNode? Parse(string text)
    {
        try { return TrackJson.Parse(text); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// True only when <paramref name="path"/> resolves to a location inside <paramref name="root"/>.
    /// </summary>
    public static bool IsInside(string root, string path)
    {
        // The trailing separator stops C:\data from matching C:\database\x.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
        // Case is ignored only on Windows.
        return Path.GetFullPath(path).StartsWith(fullRoot, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>A <c>WeldeRex.sln</c> marks the repository a source checkout sits in.</summary>
    private static string? FindRepoRoot(string start)
    {
        // Climbs parent folders up to the filesystem root; null when none holds the solution file.
        for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "WeldeRex.sln"))) return dir.FullName;
        return null;
    }

    /// <summary>
    /// The files MoveConfigOutOfData moves, by name.
    /// </summary>
    public static readonly string[] ConfigFiles = ["settings.json", "source.json"];
}

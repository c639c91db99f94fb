using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace WeldeRex.Connectors.Sims.Games;

/// <summary>
/// Steam install discovery, deliberately kept apart from the scan that consumes it so the
/// parser is testable against a libraryfolders.vdf that no machine has to have installed.
/// </summary>
public static class SteamLibrary
{
    /// <summary>
    /// The sim's install folder under every Steam library, first hit wins.
    /// </summary>
    public static string? Find(SimId sim)
    {
        // Only the folder name is used; the app id plays no part in the lookup.
        var folder = SimInfo.Steam(sim).Folder;
        foreach (var lib in Libraries())
        {
            // Every library keeps installs under steamapps/common, the default root included.
            var path = Path.Combine(lib, "steamapps", "common", folder);
            if (Directory.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// Every library root Steam knows about: the registry's SteamPath, Steam's default
    /// folder, and every library those list in their libraryfolders.vdf.
    /// </summary>
    public static IEnumerable<string> Libraries()
    {
        // Stays empty off Windows, so Libraries yields nothing there and Find returns null.
        var roots = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            // Steam writes this path with forward slashes; it is converted so the case-insensitive
            // duplicate check matches the ProgramFilesX86 form.
            if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string p)
                roots.Add(p.Replace('/', '\\'));
            // Steam's default location, for a client whose registry value is missing or stale.
            var pf32 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // GetFolderPath returns an empty string when the folder is unknown, and that is
            // skipped.
            if (pf32.Length > 0) roots.Add(Path.Combine(pf32, "Steam"));
        }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            // Lazy: a root is yielded before its vdf is read, so a caller that stops at the first
            // hit never parses later files.
            if (!seen.Add(root) || !Directory.Exists(root)) continue;
            yield return root;
            var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(vdf)) continue;
            // Paths already yielded, such as the root listing itself, are filtered by the shared
            // seen set.
            foreach (var dir in ParseLibraryFolders(File.ReadAllText(vdf)))
                if (seen.Add(dir) && Directory.Exists(dir)) yield return dir;
        }
    }

    /// <summary>The "path" entries in a libraryfolders.vdf, in file order, backslashes undoubled.</summary>
    public static IEnumerable<string> ParseLibraryFolders(string vdf) =>
        Regex.Matches(vdf, @"""path""\s+""((?:[^""\\]|\\.)*)""")
             .Select(m => m.Groups[1].Value.Replace(@"\\", @"\"));
}

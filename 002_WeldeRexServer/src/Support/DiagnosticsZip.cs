using System.IO.Compression;
using System.Text.Json.Nodes;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Settings;

namespace WeldeRex.Server.Support;

/// <summary>The diagnostics zip that was written: the file, its folder, the entries it holds, and whether the folder was opened.</summary>
public sealed record DiagnosticsResult
{
    public string Path { get; init; } = "";
    public string Folder { get; init; } = "";
    public IReadOnlyList<string> Files { get; init; } = [];
    public bool Opened { get; init; }
}

/// <summary>
/// Gathers what support asks for into one zip under <c>data/diagnostics</c>: the log files and the
/// settings files (the relay token masked).
/// </summary>
public static class DiagnosticsZip
{
    public const string FolderName = "diagnostics";

    public static DiagnosticsResult Write(ServerPaths paths, DateTime now)
    {
        var folder = System.IO.Path.Combine(paths.DataRoot, FolderName);
        Directory.CreateDirectory(folder);
        var zipPath = System.IO.Path.Combine(folder, $"WeldeRex-diagnostics-{now:yyyyMMdd-HHmmss}.zip");
        var files = new List<string>();
        // A second zip within the same second replaces the first rather than failing on its name.
        using (var zip = new ZipArchive(new FileStream(zipPath, FileMode.Create), ZipArchiveMode.Create))
        {
            if (Directory.Exists(paths.LogsDir))
                foreach (var log in Directory.EnumerateFiles(paths.LogsDir))
                    Add(zip, log, "logs/" + System.IO.Path.GetFileName(log), files);
            foreach (var name in new[] { "settings.json", "source.json", "overlays.json", "templates.json", "phones.json" })
            {
                var file = System.IO.Path.Combine(paths.SettingsDir, name);
                if (!File.Exists(file)) continue;
                if (name == "settings.json") AddSettings(zip, file, files);
                else Add(zip, file, name, files);
            }
        }
        return new DiagnosticsResult { Path = zipPath, Folder = folder, Files = files };
    }

    /// <summary>Copies a file that may still be open for writing (a live log).</summary>
    private static void Add(ZipArchive zip, string file, string entryName, List<string> files)
    {
        using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var entry = zip.CreateEntry(entryName).Open();
        source.CopyTo(entry);
        files.Add(entryName);
    }

    /// <summary>settings.json with the relay token masked, the one secret it holds.</summary>
    private static void AddSettings(ZipArchive zip, string file, List<string> files)
    {
        var text = File.ReadAllText(file);
        try
        {
            if (JsonNode.Parse(text) is JsonObject o && o["relay_token"] is JsonValue t && t.TryGetValue<string>(out var token))
            {
                o["relay_token"] = ServerSettings.MaskToken(token);
                text = o.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            }
        }
        catch (System.Text.Json.JsonException) { }
        using (var writer = new StreamWriter(zip.CreateEntry("settings.json").Open()))
            writer.Write(text);
        files.Add("settings.json");
    }
}

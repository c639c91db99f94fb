namespace Launcher;

/// <summary>
/// Where the launcher finds the server and keeps its own files. A checkout (a folder holding WeldeRex.sln
/// above the launcher) runs the server built there; an installed launcher finds it beside itself.
/// </summary>
internal sealed class Paths
{
    public const string ServerName = "WeldeRex.Server";

    public Paths(bool isSim, string serverDir)
    {
        IsSim = isSim;
        ServerDir = serverDir;
    }

    /// <summary>The Sim edition (<c>--edition sim</c>) rather than Motorsport.</summary>
    public bool IsSim { get; }

    public string ServerDir { get; }

    /// <summary>The server's program: an .exe on Windows, the apphost elsewhere.</summary>
    public string ServerExe => Path.Combine(ServerDir, ServerName + (Path.DirectorySeparatorChar == '\\' ? ".exe" : ""));

    /// <summary>The edition's port when nothing else was chosen.</summary>
    public int DefaultPort => IsSim ? 8766 : 8765;

    /// <summary>The launcher's own files (window placement, the web pages' data), under the same root as the voice packs.</summary>
    public string ConfigDir => Environment.GetEnvironmentVariable("ALLAVEL_config_root") is { Length: > 0 } root
        ? root
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), IsSim ? "WeldeRex Sim" : "WeldeRex");

    public static Paths FromCommandLine(string[] args)
    {
        int edition = Array.IndexOf(args, "--edition");
        bool sim = edition >= 0 && edition + 1 < args.Length && args[edition + 1] == "sim";
        return new Paths(sim, FindServerDir(AppContext.BaseDirectory));
    }

    private static string FindServerDir(string from)
    {
        for (DirectoryInfo? dir = new(from); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "WeldeRex.sln")))
                return Path.Combine(dir.FullName, "002_WeldeRexServer", "bin", "Debug", "net10.0");
        }
        return from;
    }
}

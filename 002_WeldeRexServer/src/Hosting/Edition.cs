using Microsoft.Extensions.Configuration;

namespace WeldeRex.Server.Hosting;

/// <summary>
/// Which of the two independent editions this build serves — a seam only where the products
/// genuinely differ (name, default port, pace fallback, the Sim-only share clone). Everything
/// else is shared, not branched.
/// </summary>
public sealed record Edition
{
    /// <summary>
    /// The edition the distributed Sim application folder carries — it selects the Sim, which
    /// does not otherwise reveal where it runs. Absent from the development tree.
    /// </summary>
    public const string FileName = "edition.txt";

    /// <summary>
    /// Version is read from BuildVersions when Edition is first used, so a build missing either key
    /// fails here even when the other edition is chosen.
    /// </summary>
    public static readonly Edition Motorsport = new()
    {
        Id = "motorsport",
        Product = "WeldeRex",
        Version = BuildVersions.Motorsport,
    };

    public static readonly Edition Sim = new()
    {
        Id = "sim",
        Product = "Allavel Sim",
        Folder = "WeldeRex Sim",
        Version = BuildVersions.Sim,
        DefaultUiPort = 8766,
    };

    public int DefaultUiPort { get; init; } = 8765;
    public string Id { get; init; } = "motorsport";
    public string Product { get; init; } = "WeldeRex";

    /// <summary>
    /// The installed application folder — the installer names it.
    /// </summary>
    public string Folder { get; init; } = "WeldeRex";

    /// <summary>The build version, stamped in by the build's props/targets and published in /config.</summary>
    public string Version { get; init; } = "";

    /// <summary>
    /// Equality is by Id only, so any Edition built with Id "sim" counts as the Sim whatever its
    /// other fields say.
    /// </summary>
    public bool IsSim => Id == Sim.Id;

    /// <summary>
    /// The pace a launched area is decorated with before the first lap: no real pace exists
    /// then, so the app falls back to the edition's typical race speed — speed percentages and
    /// the speed histogram read zero without it. (110 = the motorsport typical race speed.)
    /// </summary>
    public double PaceFallbackKmh => IsSim ? 120.0 : 110.0;

    /// <summary>
    /// Runs cloned behind an expiring share link fork into their own data folder (Sim only —
    /// their <c>ShareChild</c> config is empty, so the motorsport edition never sets this and
    /// never forks).
    /// </summary>
    public string CloneDataFolder => IsSim ? "data-sim" : "data";

    /// <summary>
    /// Which edition this run serves — a configured key, else where it runs: the Sim application
    /// folder beside this assembly carries <see cref="FileName"/>, and its absence is the
    /// Motorsport product (whatever the folder is called in either edition).
    /// </summary>
    public static Edition Resolve(IConfiguration config, string appBase)
    {
        // A configured key wins outright; any value other than "sim" selects Motorsport and no
        // marker file is consulted.
        if (config["edition"] is { Length: > 0 } configured)
            return Parse(configured);
        try
        {
            string file = Path.Combine(appBase, FileName);
            // The marker's content still decides: a file holding anything but "sim" (case and
            // surrounding whitespace ignored) yields Motorsport.
            return File.Exists(file) ? Parse(File.ReadAllText(file)) : Motorsport;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Motorsport; // no marker to read ⇒ the default edition
        }
    }

    /// <summary>
    /// Null or unrecognised text never throws; it falls to Motorsport, e.g. " SIM\n" trims to "SIM"
    /// and matches Sim.
    /// </summary>
    public static Edition Parse(string text) =>
        string.Equals((text ?? "").Trim(), Sim.Id, StringComparison.OrdinalIgnoreCase) ? Sim : Motorsport;
}

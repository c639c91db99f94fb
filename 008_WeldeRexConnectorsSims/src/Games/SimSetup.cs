using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeRex.Connectors.Sims.Live;

namespace WeldeRex.Connectors.Sims.Games;

/// <summary>
/// Tells a person whether the sim on the computer is ready to be timed, and does the
/// small switching-on it needs.
///
/// A sim can be missing a setting: ACC's broadcasting.json, Assetto Corsa's python.ini, the
/// rFactor 2 plugin's switch. It can also be missing a program it does not ship with. The
/// Allavel AC app ships inside this program and can be installed from here. The rFactor 2
/// plugin is not downloaded and not carried: the person gets told where to get it and where
/// to put it, and Allavel switches it on once it is in place.
///
/// Checking never sends a single byte anywhere. It reads the game folder and some
/// configuration files.
/// </summary>
public static class SimSetup
{
    /// <summary>The rFactor 2 plugin's file name. People recognise it as the plugin.</summary>
    public const string RF2PluginDll = "rFactor2SharedMemoryMapPlugin64.dll";

    /// <summary>Where that plugin comes from. We send people there, we do not carry a copy.</summary>
    public const string RF2PluginPage =
        "https://github.com/TheIronWolfModding/rF2SharedMemoryMapPlugin/releases";

    /// <summary>
    /// Says what a sim is and what to do about it.
    ///
    /// A sim that cannot be told from its files can say so in <paramref name="sharing"/>
    /// (Le Mans Ultimate's data). ACC without a known game folder still counts as found when
    /// its broadcasting.json is there.
    /// </summary>
    public static SimSetupStatus Check(SimId sim, string? gameFolder, string documents, bool? sharing = null)
    {
        var name = SimInfo.Label(sim);
        // Only a missing folder with no live sharing reported ends the check here; sharing == true
        // lets Le Mans Ultimate through without a folder.
        if (gameFolder is null && sharing != true)
        {
            // ACC leaves its broadcasting.json behind, so that file is enough to go on.
            if (sim != SimId.Acc || !File.Exists(BroadcastingConfig.PathIn(documents)))
            {
                return new SimSetupStatus(sim, SimReadiness.NotFound, $"{name}: not found on this PC.", Array.Empty<string>(), CanFix: false);
            }
        }

        // The null-forgiving gameFolder! below holds because a null folder only reaches this
        // switch for ACC, or when sharing is true, which only Le Mans Ultimate reads.
        return sim switch
        {
            SimId.IRacing => new SimSetupStatus(sim, SimReadiness.Ready, "iRacing: found. Nothing to set up.", Array.Empty<string>(), false),
            SimId.Acc => CheckAcc(documents),
            SimId.AssettoCorsa => CheckAc(gameFolder!, documents),
            SimId.RFactor2 => CheckRf2(gameFolder!),
            // The person switches this one on in the game's own menu, so there is nothing to install.
            SimId.LeMansUltimate => sharing == true
                ? new SimSetupStatus(sim, SimReadiness.Ready, "Le Mans Ultimate: sharing its data.", Array.Empty<string>(), false)
                : new SimSetupStatus(sim, SimReadiness.NeedsSetup, "Le Mans Ultimate: found. Check one setting in the game.",
                    new[] { "In Le Mans Ultimate's settings, turn on Enable Plugins.", "Restart Le Mans Ultimate." }, false),
            _ => new SimSetupStatus(sim, SimReadiness.NotFound, $"{name}: not supported.", Array.Empty<string>(), false),
        };
    }

    /// <summary>
    /// A missing or unreadable broadcasting.json comes back from Load as null and is reported like
    /// broadcasting being off, as OwnCarOnly rather than NotFound.
    /// </summary>
    private static SimSetupStatus CheckAcc(string documents)
    {
        var config = BroadcastingConfig.Load(BroadcastingConfig.PathIn(documents));
        if (config is not null && config.Enabled)
        {
            return new SimSetupStatus(SimId.Acc, SimReadiness.Ready, $"ACC: broadcasting is on (port {config.Port}).", Array.Empty<string>(), false);
        }

        return new SimSetupStatus(SimId.Acc, SimReadiness.OwnCarOnly,
            "ACC: broadcasting is off, so only your own car is seen.",
            new[]
            {
                $"Switch on ACC's broadcasting (port {BroadcastingConfig.Suggested.Port}) in " +
                @"Documents\Assetto Corsa Competizione\Config\broadcasting.json. Allavel can do this for you.",
                "Restart ACC if it is running.",
            },
            CanFix: true);
    }

    private static SimSetupStatus CheckAc(string gameFolder, string documents)
    {
        var app = AcAppPath(gameFolder);
        bool installed = File.Exists(app);
        // A different copy counts as not installed: the one that ships with the program
        // has to be the one that is running.
        bool current = installed && File.ReadAllText(app) == AcAppSource();

        var ini = AcPythonIni(documents);
        bool switchedOn = IsAppActive(ini);

        if (current && switchedOn)
        {
            return new SimSetupStatus(SimId.AssettoCorsa, SimReadiness.Ready,
                "Assetto Corsa: the Allavel AC app is installed and switched on.",
                Array.Empty<string>(), false);
        }

        var needed = new List<string>();
        // Steps are listed in the order they must be done: the app has to be in place before
        // switching it on has any effect.
        if (!current)
        {
            needed.Add(installed
                ? "Update the Allavel AC app (a newer one comes with this version). Allavel can do this for you."
                : $"Install the Allavel AC app into {Path.GetDirectoryName(app)}. Allavel can do this for you.");
        }

        if (!switchedOn)
        {
            needed.Add(@"Switch the app on: Allavel can do it in Assetto Corsa's python.ini, or " +
                       "tick it in Content Manager > Settings > Apps.");
        }

        // The restart step is always added whenever anything is missing, since the game only reads
        // its apps and python.ini at start.
        needed.Add("Restart Assetto Corsa if it is running.");
        return new SimSetupStatus(SimId.AssettoCorsa, SimReadiness.OwnCarOnly,
            "Assetto Corsa: without the Allavel AC app only your own car is seen.", needed, CanFix: true);
    }

    private static SimSetupStatus CheckRf2(string gameFolder)
    {
        var plugin = Path.Combine(gameFolder, "Bin64", "Plugins", RF2PluginDll);
        var variables = RF2PluginVariables(gameFolder);

        // Without the plugin file the settings file is not looked at, and Switchable is false
        // because Fix cannot supply the DLL.
        if (!File.Exists(plugin))
        {
            return new SimSetupStatus(SimId.RFactor2, SimReadiness.NeedsSetup,
                "rFactor 2: the shared memory plugin is not installed.",
                new[]
                {
                    $"Download {RF2PluginDll} from {RF2PluginPage}",
                    $"Put it in {Path.GetDirectoryName(plugin)}",
                    "Come back here and let Allavel switch it on, then restart rFactor 2.",
                },
                CanFix: false);
        }

        if (IsPluginEnabled(variables))
        {
            return new SimSetupStatus(SimId.RFactor2, SimReadiness.Ready,
                "rFactor 2: the shared memory plugin is installed and switched on.", Array.Empty<string>(), false);
        }

        return new SimSetupStatus(SimId.RFactor2, SimReadiness.NeedsSetup,
            "rFactor 2: the shared memory plugin is installed but switched off.",
            new[]
            {
                "Switch it on in UserData\\player\\CustomPluginVariables.JSON. Allavel can do this for you.",
                "Restart rFactor 2 if it is running.",
            },
            CanFix: true);
    }

    /// <summary>
    /// Does the switching-on this class can do for a sim, and returns what it did in words a
    /// person reads: one line per thing it changed.
    ///
    /// Nothing is downloaded; the AC app ships with this program. Fix switches on ACC's
    /// broadcasting, installs or updates the AC app and switches it on in python.ini, and
    /// switches on an rFactor 2 plugin that is already in place. python.ini and the plugin's
    /// settings file get a copy of themselves first, named "...before-allavel".
    /// </summary>
    public static IReadOnlyList<string> Fix(SimId sim, string? gameFolder, string documents)
    {
        var done = new List<string>();

        switch (sim)
        {
            case SimId.Acc:
                var config = BroadcastingConfig.PathIn(documents);
                var current = BroadcastingConfig.Load(config);
                // Only an absent or disabled config is rewritten; an enabled one is left alone
                // even on a port other than the suggested one.
                if (current is null || !current.Enabled)
                {
                    var suggested = BroadcastingConfig.Suggested;
                    // The suggested settings replace everything but the password, which is kept
                    // when the old file had a non-empty one so existing broadcast clients can
                    // still connect.
                    var fixedConfig = suggested with
                    {
                        ConnectionPassword = current?.ConnectionPassword?.Length > 0
                            ? current.ConnectionPassword
                            : suggested.ConnectionPassword,
                    };
                    fixedConfig.Save(config);
                    done.Add($"Switched on ACC's broadcasting on port {suggested.Port}.");
                }

                break;

            case SimId.AssettoCorsa:
                // With no game folder nothing can be installed, so Fix returns an empty list for
                // Assetto Corsa rather than failing.
                if (gameFolder is not null)
                {
                    var app = AcAppPath(gameFolder);
                    var source = AcAppSource();
                    // Reads and compares the whole file on every Fix; an identical copy is not
                    // rewritten, so running Fix twice reports nothing the second time.
                    if (!File.Exists(app) || File.ReadAllText(app) != source)
                    {
                        // Creates apps/python/AllavelAC when the game folder lacks it, since
                        // WriteAllText does not create directories.
                        Directory.CreateDirectory(Path.GetDirectoryName(app)!);
                        File.WriteAllText(app, source);
                        done.Add("Installed the Allavel AC app.");
                    }

                    var ini = AcPythonIni(documents);
                    if (!IsAppActive(ini))
                    {
                        ActivateApp(ini);
                        done.Add("Switched the Allavel AC app on.");
                    }
                }

                break;

            case SimId.RFactor2:
                // The plugin must already be in place; Fix never creates the settings entry for a
                // DLL that is absent.
                if (gameFolder is not null &&
                    File.Exists(Path.Combine(gameFolder, "Bin64", "Plugins", RF2PluginDll)))
                {
                    var variables = RF2PluginVariables(gameFolder);
                    if (!IsPluginEnabled(variables))
                    {
                        EnablePlugin(variables);
                        done.Add("Switched on the rFactor 2 shared memory plugin.");
                    }
                }

                break;
        }

        return done;
    }

    /// <summary>Where the Assetto Corsa app lives, given AC's game folder.</summary>
    public static string AcAppPath(string acFolder) =>
        Path.Combine(acFolder, "apps", "python", "AllavelAC", "AllavelAC.py");

    /// <summary>Assetto Corsa's python.ini: the list of the apps that are switched on.</summary>
    public static string AcPythonIni(string documents) =>
        Path.Combine(documents, "Assetto Corsa", "cfg", "python.ini");

    /// <summary>The rFactor 2 plugin's settings file.</summary>
    public static string RF2PluginVariables(string rf2Folder) =>
        Path.Combine(rf2Folder, "UserData", "player", "CustomPluginVariables.JSON");

    /// <summary>The source of the Assetto Corsa app, as it ships inside the executable.</summary>
    public static string AcAppSource()
    {
        // The resource name must match the embedded file's logical name exactly; a build without
        // it throws here, in Check as well as Fix.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AllavelAC.py")
            ?? throw new InvalidOperationException("the AC app is missing from this build");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Whether python.ini switches the Allavel AC app on.</summary>
    public static bool IsAppActive(string ini)
    {
        if (!File.Exists(ini))
        {
            return false;
        }

        var inApp = false;
        foreach (var raw in File.ReadAllLines(ini))
        {
            var line = raw.Trim();
            // Every section header resets inApp, so an ACTIVE=1 line only counts while still
            // inside the [ALLAVELAC] section.
            if (line.StartsWith('['))
            {
                inApp = line.Equals("[ALLAVELAC]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            // Spaces are stripped so "ACTIVE = 1" also matches; any other value, such as 0, leaves
            // the search going.
            if (inApp && line.Replace(" ", "").Equals("ACTIVE=1", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Switches the app on in python.ini, keeping the file's other lines exactly as they are.</summary>
    public static void ActivateApp(string ini)
    {
        var lines = File.Exists(ini) ? File.ReadAllLines(ini).ToList() : new List<string>();

        var section = lines.FindIndex(line => line.Trim().Equals("[ALLAVELAC]", StringComparison.OrdinalIgnoreCase));
        if (section < 0)
        {
            // A blank line is added before the new section only when the file does not already end
            // in one, so repeated edits do not pile up blank lines.
            if (lines.Count > 0 && lines[^1].Trim().Length > 0)
            {
                lines.Add("");
            }

            lines.Add("[ALLAVELAC]");
            lines.Add("ACTIVE=1");
        }
        else
        {
            // The section ends at the next header or at the end of the file; when the section is
            // the last one, end becomes lines.Count.
            var end = lines.FindIndex(section + 1, line => line.TrimStart().StartsWith('['));
            if (end < 0)
            {
                end = lines.Count;
            }

            // The count end - section - 1 keeps the search inside this section, so another app's
            // ACTIVE line is never changed.
            var active = lines.FindIndex(section + 1, end - section - 1,
                line => line.Trim().StartsWith("ACTIVE", StringComparison.OrdinalIgnoreCase));
            if (active >= 0)
            {
                lines[active] = "ACTIVE=1";
            }
            else
            {
                // With no ACTIVE line in the section, it goes straight under the header.
                lines.Insert(section + 1, "ACTIVE=1");
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        // No backup is made when the file did not exist, since there is nothing to go back to; an
        // older backup is overwritten each time.
        if (File.Exists(ini))
        {
            // The previous file is copied aside, so switching back is a rename.
            File.Copy(ini, ini + ".before-allavel", overwrite: true);
        }

        File.WriteAllLines(ini, lines);
    }

    /// <summary>Whether the rFactor 2 plugin is switched on. This is JSON, with trailing commas allowed.</summary>
    public static bool IsPluginEnabled(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var options = new JsonDocumentOptions { AllowTrailingCommas = true };
            var root = JsonNode.Parse(File.ReadAllText(path), documentOptions: options);
            // The key really starts with a space, as the plugin's settings file spells it. A value
            // that is not an integer throws and is caught below, reading as switched off.
            return root?[RF2PluginDll]?[" Enabled"]?.GetValue<int>() == 1;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Switches the plugin on, keeping the other plugins' entries in the file.
    ///
    /// The value written is the JSON number 1. A file that cannot be read as JSON is started
    /// over; the previous file is copied aside first either way.
    /// </summary>
    public static void EnablePlugin(string path)
    {
        JsonObject root;
        try
        {
            // A file whose root is valid JSON but not an object, such as an array, is also
            // replaced by an empty object.
            root = File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path), documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true })
                    as JsonObject ?? new JsonObject()
                : new JsonObject();
        }
        catch (JsonException)
        {
            // A file that does not parse is started over; the copy below keeps the old one.
            root = new JsonObject();
        }

        // An entry that exists but is not an object is replaced, dropping whatever it held.
        if (root[RF2PluginDll] is not JsonObject plugin)
        {
            plugin = new JsonObject();
            root[RF2PluginDll] = plugin;
        }

        // Only " Enabled" is set; any other keys already in the plugin's entry are kept.
        plugin[" Enabled"] = 1;

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (File.Exists(path))
        {
            // The previous file is copied aside before it is rewritten, so anyone can switch
            // straight back to what it was.
            File.Copy(path, path + ".before-allavel", overwrite: true);
        }

        // Trailing commas accepted on reading are not written back; the output is strict, indented
        // JSON.
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}

/*
 * Exercises SimSetup's Check and Fix for ACC, Assetto Corsa and rFactor 2 against temporary
 * Documents and game folders, and SteamLibrary's parsing of a libraryfolders.vdf text. Fix is
 * expected to be repeatable: after one run Check reports Ready, and a second run returns no
 * actions. Another test checks that Fix edits existing files in place, keeping unrelated ini
 * sections and the saved broadcasting values, and backs up python.ini first.
 */
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Live;

namespace WeldeRex.Tests.Sims;

public sealed class SimSetupTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "welderex-simsetup-" + Guid.NewGuid().ToString("N"));
    private readonly string docs;
    private readonly string game;

    public SimSetupTests()
    {
        docs = Directory.CreateDirectory(Path.Combine(root, "Documents")).FullName;
        game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
    }

    public void Dispose() => Directory.Delete(root, true);

    [Theory]
    [InlineData(SimId.Acc, SimReadiness.OwnCarOnly)]
    [InlineData(SimId.AssettoCorsa, SimReadiness.OwnCarOnly)]
    [InlineData(SimId.RFactor2, SimReadiness.NeedsSetup)]
    public void FixSwitchesOnWhatCheckFindsMissing(SimId sim, SimReadiness before)
    {
        if (sim == SimId.RFactor2)
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(game, "Bin64", "Plugins")).FullName, SimSetup.RF2PluginDll), [0]);

        var first = SimSetup.Check(sim, game, docs);
        Assert.Equal(before, first.Readiness);
        Assert.True(first.CanFix);

        // The first Fix must report at least one change, and the empty result of the second run
        // shows nothing was left to do.
        Assert.NotEmpty(SimSetup.Fix(sim, game, docs));
        Assert.Equal(SimReadiness.Ready, SimSetup.Check(sim, game, docs).Readiness);
        Assert.Empty(SimSetup.Fix(sim, game, docs));
    }

    [Fact]
    public void FixKeepsWhatTheFilesAlreadyHold()
    {
        // ALLAVELAC starts inactive next to an unrelated OTHERAPP section; only the ACTIVE value
        // under ALLAVELAC may change.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(docs, "Assetto Corsa", "cfg")).FullName, "python.ini"),
            "[OTHERAPP]\nACTIVE=1\n\n[ALLAVELAC]\nACTIVE=0\n");
        // The quote and backslash check that the value is escaped on save and read back intact;
        // port 0 is expected to become Suggested.Port after Fix.
        new BroadcastingConfig(0, "se\"cr\\et", "").Save(BroadcastingConfig.PathIn(docs));

        SimSetup.Fix(SimId.AssettoCorsa, game, docs);
        SimSetup.Fix(SimId.Acc, game, docs);

        var ini = File.ReadAllLines(SimSetup.AcPythonIni(docs));
        Assert.Equal(["[OTHERAPP]", "ACTIVE=1", "", "[ALLAVELAC]", "ACTIVE=1"], ini);
        Assert.True(File.Exists(SimSetup.AcPythonIni(docs) + ".before-allavel"));
        Assert.Equal(SimSetup.AcAppSource(), File.ReadAllText(SimSetup.AcAppPath(game)));
        Assert.Equal(new BroadcastingConfig(BroadcastingConfig.Suggested.Port, "se\"cr\\et", ""), BroadcastingConfig.Load(BroadcastingConfig.PathIn(docs)));
    }

    [Theory]
    // No install: not found, except ACC whose broadcasting.json alone shows it.
    [InlineData(SimId.RFactor2, false, SimReadiness.NotFound)]
    [InlineData(SimId.Acc, false, SimReadiness.NotFound)]
    [InlineData(SimId.Acc, true, SimReadiness.Ready)]
    // rF2 without the plugin: set up by hand, nothing Fix can do.
    [InlineData(SimId.RFactor2, true, SimReadiness.NeedsSetup)]
    public void CheckWithoutWhatFixNeeds(SimId sim, bool installed, SimReadiness expected)
    {
        if (sim == SimId.Acc && installed)
            BroadcastingConfig.Suggested.Save(BroadcastingConfig.PathIn(docs));

        // ACC always gets a null game folder, so only broadcasting.json in Documents decides; rF2
        // gets the game folder only when installed is true.
        var status = SimSetup.Check(sim, sim == SimId.Acc || !installed ? null : game, docs);

        Assert.Equal(expected, status.Readiness);
        // Found must be true exactly when the readiness is anything other than NotFound.
        Assert.Equal(expected != SimReadiness.NotFound, status.Found);
        Assert.False(status.CanFix);
    }

    [Fact]
    public void SteamLibraryListsEveryPathInLibraryFolders()
    {
        var vdf = Path.Combine(root, "libraryfolders.vdf");
        File.WriteAllText(vdf, """
            "libraryfolders"
            {
                "0"
                {
                    "path"		"C:\\Program Files (x86)\\Steam"
                    "apps" { "244210" "1" }
                }
                "1"
                {
                    "path"		"D:\\SteamLibrary"
                    "label"		""
                }
            }
            """);

        // Doubled backslashes come back as single ones, paths keep file order, and the apps and
        // label entries are ignored.
        Assert.Equal([@"C:\Program Files (x86)\Steam", @"D:\SteamLibrary"], SteamLibrary.ParseLibraryFolders(File.ReadAllText(vdf)));
    }
}

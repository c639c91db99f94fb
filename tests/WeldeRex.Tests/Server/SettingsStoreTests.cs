/*
 * Tests the settings store on a settings.json in a fresh temporary folder. A valid patch is saved
 * under snake_case keys, raises Changed with the new settings and raises Version to 1; a patch
 * with any rejected value leaves the in-memory settings, the version and the file untouched.
 * Loading a file that holds port 8765 under the Sim edition moves the port to 8766 and records the
 * old one.
 */
using System.Text.Json.Nodes;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Settings;

namespace WeldeRex.Tests.Server;

public class SettingsStoreTests : IDisposable
{
    private readonly string dir = ServerProcess.TempDir();
    /// <summary>
    /// This property hides System.IO.File inside the class, which is why the tests write
    /// System.IO.File in full.
    /// </summary>
    private string File => Path.Combine(dir, "settings.json");

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ApplyPatch_SavesSnakeCaseSettingsAndTellsListeners()
    {
        var store = new SettingsStore(File, Edition.Motorsport, relayKeys: false);
        ServerSettings? heard = null;
        store.Changed += s => heard = s;

        // The key pit_limit_kmh is read into PitSpeedKmh.
        var (updated, error) = store.ApplyPatch(new JsonObject { ["team_name"] = "Blue", ["pit_limit_kmh"] = 60 });

        Assert.Null(error);
        Assert.Equal(60, updated!.PitSpeedKmh);
        Assert.Same(updated, heard);
        Assert.Equal(1, store.Version);
        var saved = JsonNode.Parse(System.IO.File.ReadAllText(File))!;
        Assert.Equal("Blue", (string?)saved["team_name"]);
        // A second store opened on the same file sees the saved name, so the patch was written to
        // disk.
        Assert.Equal("Blue", new SettingsStore(File, Edition.Motorsport, false).Current.TeamName);
    }

    /// <summary>
    /// Every row pairs a valid team_name with one bad entry, so a partly valid patch is still
    /// rejected as a whole.
    /// </summary>
    [Theory]
    [InlineData("""{"team_name":"Red","pit_speed_kmh":5}""")]
    [InlineData("""{"team_name":"Red","stopped_after_s":0}""")]
    [InlineData("""{"team_name":"Red","pit_length_mode":"guess"}""")]
    [InlineData("""{"team_name":"Red","plus_one_lap":{"2024-02-30|Race":true}}""")]
    [InlineData("""{"team_name":"Red","ui_port":70000}""")]
    [InlineData("""{"team_name":"Red","team_cars":"12"}""")]
    [InlineData("""{"team_name":"Red","relay_url":"wss://relay.example/"}""")]
    [InlineData("""{"team_name":"Red","no_such_setting":1}""")]
    public void ApplyPatch_ARejectedValueSavesNothing(string patch)
    {
        var store = new SettingsStore(File, Edition.Motorsport, relayKeys: false);
        // Saving first gives Version 1 and a file whose exact text can be compared afterwards.
        store.Save(store.Current with { TeamName = "Blue" });
        var before = System.IO.File.ReadAllText(File);

        var (updated, error) = store.ApplyPatch(JsonNode.Parse(patch)!.AsObject());

        Assert.Null(updated);
        Assert.NotNull(error);
        Assert.Equal("Blue", store.Current.TeamName);
        // Version stays at the 1 from the save above.
        Assert.Equal(1, store.Version);
        Assert.Equal(before, System.IO.File.ReadAllText(File));
    }

    [Fact]
    public void SimEdition_MovesOffWeldeRexsPort()
    {
        System.IO.File.WriteAllText(File, """{"ui_port":8765,"team_name":"Blue"}""");

        var store = new SettingsStore(File, Edition.Sim, relayKeys: false);

        Assert.Equal(8766, store.Current.UiPort);
        Assert.Equal(8765, store.PortMovedFrom);
        Assert.Equal("Blue", store.Current.TeamName);
        // UiPortOf reads the port from the file for an edition without the store instance and
        // gives the moved port too.
        Assert.Equal(8766, SettingsStore.UiPortOf(File, Edition.Sim));
    }
}

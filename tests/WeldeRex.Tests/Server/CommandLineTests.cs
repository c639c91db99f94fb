/*
 * Runs the server as its own process with command-line flags, then checks the exit code and the
 * printed text. The version flag prints the chosen edition's product name. The learned-tracks
 * import reports each entry, exits with 0 and leaves out the version line even when both flags are
 * given. Bad import input exits with 2 and writes a message on the error stream.
 */
namespace WeldeRex.Tests.Server;

public class CommandLineTests
{
    [Theory]
    [InlineData(new string[0], "WeldeRex 0.1.0")]
    [InlineData(new[] { "--edition", "sim" }, "Allavel Sim 0.1.0")]
    public void Version_PrintsTheEditionsProductAndVersion(string[] edition, string expected)
    {
        // The collection expression spreads the edition flags after --version, so the empty case
        // passes only --version and gets the default edition's name.
        var (exit, output, _) = ServerProcess.Run(["--version", .. edition]);

        Assert.Equal(0, exit);
        Assert.StartsWith(expected, output.Trim());
    }

    [Fact]
    public void ImportLearned_FoldsAnExportIntoTheTracksFolder_AndOnlyImports()
    {
        var dir = ServerProcess.TempDir();
        var tracks = Directory.CreateDirectory(Path.Combine(dir, "tracks")).FullName;
        var export = Path.Combine(dir, "learned.json");
        File.WriteAllText(export, """{"kind":"welderex-learned-tracks","tracks":[{"file":"nowhere.json","code":"NW"}]}""");

        var (exit, output, _) = ServerProcess.Run("--import-learned", export, "--tracks_dir", tracks, "--version");

        Assert.Equal(0, exit);
        Assert.Contains("Importing " + export + " into " + tracks, output);
        // The export names a file the tracks folder lacks, so the import reports that entry and
        // still exits with 0.
        Assert.Contains("nowhere.json: no such file", output);
        Assert.DoesNotContain("WeldeRex 0.1.0", output);
        Directory.Delete(dir, true);
    }

    [Theory]
    [InlineData("""{"kind":"something-else","tracks":[]}""", true, "Import failed: not a learned-tracks export")]
    [InlineData("""[1, 2]""", true, "is not a JSON object")]
    [InlineData("""{"kind":"welderex-learned-tracks","tracks":[]}""", false, "Tracks folder not found")]
    [InlineData(null, true, "--import-learned needs the export file")]
    public void ImportLearned_RefusesWithExitCode2(string? content, bool tracksExist, string message)
    {
        var dir = ServerProcess.TempDir();
        var tracks = Path.Combine(dir, "tracks");
        if (tracksExist) Directory.CreateDirectory(tracks);
        var export = Path.Combine(dir, "learned.json");
        if (content is not null) File.WriteAllText(export, content);

        // With no content the flag is passed alone, which checks the refusal for a missing file
        // argument.
        var (exit, _, error) = content is null
            ? ServerProcess.Run("--import-learned")
            : ServerProcess.Run("--import-learned", export, "--tracks_dir", tracks);

        Assert.Equal(2, exit);
        Assert.Contains(message, error);
        Directory.Delete(dir, true);
    }
}

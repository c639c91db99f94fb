/*
 * Starts a server process with the sim edition and puts two files in its tracks folder: a valid
 * track copied from test data and a file that cannot be parsed as JSON. It then reads api/track
 * and checks that the library lists the valid file.
 */
using System.Text.Json.Nodes;

namespace WeldeRex.Tests.Server.Tracks;

public sealed class TrackRouteTests
{
    [Fact]
    public async Task TrackRoute_ListsTheLibraryAndTheFilesItLeftOutWithWhy()
    {
        using var server = await ServerProcess.StartAsync("--edition", "sim");
        string tracks = Path.Combine(server.DataRoot, "tracks");
        Directory.CreateDirectory(tracks);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "tracks", "beta.json"), Path.Combine(tracks, "beta.json"), true);
        // The library must leave this file out and explain why; Assert.Single requires it to be
        // the only skipped entry, and its reason must not be empty.
        File.WriteAllText(Path.Combine(tracks, "broken.json"), "{ not json");

        var library = JsonNode.Parse(await server.Http.GetStringAsync("api/track"))!["library"]!;

        Assert.Contains(library["files"]!.AsArray(), f => (string?)f!["file_name"] == "beta.json");
        var skipped = Assert.Single(library["skipped"]!.AsArray())!;
        Assert.Equal("broken.json", (string?)skipped["file_name"]);
        Assert.False(string.IsNullOrEmpty((string?)skipped["reason"]));
    }
}

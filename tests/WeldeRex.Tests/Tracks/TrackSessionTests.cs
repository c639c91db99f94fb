/*
 * Tests TrackSession and TrackExport against private copies of the tests/data/tracks library, with
 * the session clock fixed. Observe is given a feed-side TrackInfo and must resolve it to a library
 * file by code or alias when the length is close enough. A live observation makes the session
 * learn loops. Current builds a map from the matched file's outline. An export from one library is
 * imported into another, and a second import must add nothing.
 */
using System.Text.Json.Nodes;
using WeldeRex.Contracts.Events;
using WeldeRex.Tracks;

namespace WeldeRex.Tests.Tracks;

public sealed class TrackSessionTests : IDisposable
{
    /// <summary>
    /// Fixed so the session's clock and the export time do not depend on when the test runs.
    /// </summary>
    private static readonly DateTime Utc = new(2026, 3, 14, 9, 0, 0, DateTimeKind.Utc);
    private readonly string root = Path.Combine(Path.GetTempPath(), "welderex-tracks-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Guarded because a test may finish without Library ever creating the folder.
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>A copy of tests/data/tracks in a folder of its own.</summary>
    private string Library(string name)
    {
        string dir = Path.Combine(root, name);
        Directory.CreateDirectory(dir);
        // Copying every JSON file under a separate name lets one test hold two independent
        // libraries, as the export test does with learning and target.
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data", "tracks"), "*.json"))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        return dir;
    }

    private static TrackSession Session(string dir) => new(new TrackSessionOptions { TracksDir = dir, UtcNow = () => Utc });

    private static TrackInfo Track(string code, string name, double km, params TrackLoop[] loops) =>
        new() { Code = code, Name = name, LengthKm = km, Loops = loops };

    /// <summary>
    /// 1.0 km matches alpha's 1000 m by code, and 1.03 km (30 m off) matches by the alias alx. At
    /// 1.2 km (200 m off) the same code is rejected, and the note must say so.
    /// </summary>
    [Theory]
    [InlineData("ALP", 1.0, "code", "alpha.json")]
    [InlineData("alx", 1.03, "alias", "alpha.json")]
    [InlineData("ALP", 1.2, "none", null)]
    public void Observe_ResolvesTheFeedsTrackByCodeOrAliasWithinTheLengthGate(string code, double km, string matchedBy, string? file)
    {
        var observation = Session(Library("lib")).Observe(Track(code, "Some Circuit", km), "a.nrs", live: false);

        Assert.Equal(matchedBy, observation!.Resolution.MatchedBy);
        Assert.Equal(file, observation.Resolution.File?.FileName);
        if (file == null)
            Assert.Contains("alpha.json (1000 m) by code ALP rejected", observation.Resolution.Note);
    }

    [Fact]
    public void ExportedLearnedTracks_ImportIntoAnotherLibrary_OnceOnly()
    {
        string learning = Library("learning");
        // Passing live: true lets the session write the observed name, length and loops into the
        // learning library's beta.json.
        Session(learning).Observe(Track("BET", "Beta Raceway Natsoft", 2.05,
            new TrackLoop { Id = 1, Type = "Int1", PassType = "5", FromMainMetres = 700 },
            new TrackLoop { Id = 2, Type = "Int2", PassType = "6", FromMainMetres = 1400 }), "beta.nrs", live: true);

        JsonObject export = TrackExport.Build(TrackLibrary.Load(learning), Utc, "WeldeRex test");
        // Import is fed text parsed back from this output, so the test covers the written JSON and
        // not only the in-memory object.
        string text = TrackJson.Write(export, new TrackJsonLayout(2, ' ', "\n", true, false));
        string target = Library("target");

        IReadOnlyList<string> first = TrackExport.Import((JsonObject)TrackJson.Parse(text)!, target);
        // The same export goes into the same target again; both files must then report nothing
        // new.
        IReadOnlyList<string> again = TrackExport.Import((JsonObject)TrackJson.Parse(text)!, target);

        Assert.Contains("alpha.json: nothing new", first);
        Assert.Contains(first, line => line.StartsWith("beta.json: took ", StringComparison.Ordinal));
        TrackFile beta = TrackFile.Load(Path.Combine(target, "beta.json"));
        Assert.Equal("Beta Raceway Natsoft", beta.NatsoftName);
        // The observed 2.05 km is stored as 2050 metres.
        Assert.Equal(2050, beta.LengthMetres);
        Assert.Equal([(1, "Int1", 700.0), (2, "Int2", 1400.0)], beta.Loops.Select(l => (l.Id, l.Type, l.Distance!.Value)));
        // The imported file's text must equal the learned file's text exactly.
        Assert.Equal(File.ReadAllText(Path.Combine(learning, "beta.json")), beta.Text);
        Assert.Equal(["alpha.json: nothing new", "beta.json: nothing new"], again);
    }

    [Fact]
    public void Current_BuildsTheMapFromTheMatchedFilesOutline()
    {
        var session = Session(Library("lib"));
        // The feed places loop 1 at 320 m from the main line.
        session.Observe(Track("ALP", "Alpha Park", 1.0, new TrackLoop { Id = 1, Type = "Int1", PassType = "5", FromMainMetres = 320 }), null, live: false);

        var (map, version) = session.Current([1]);

        Assert.NotNull(map);
        Assert.True(map.HasOutline);
        Assert.Equal("alpha.json", map.File);
        Assert.Equal(1000, map.LengthM);
        Assert.Equal(5, map.Outline.Count);
        // Each outline point holds x, y and distance. The first point sits at 0 m, the last at
        // 1000 m, and both share x and y, so the outline closes on itself.
        Assert.Equal(0, map.Outline[0][2]);
        Assert.Equal(1000, map.Outline[^1][2], 0);
        Assert.Equal(map.Outline[0][..2], map.Outline[^1][..2]);
        // Bounds[2] minus Bounds[0] and Bounds[3] minus Bounds[1] must both round to 250.
        Assert.Equal((250, 250), (Math.Round(map.Bounds[2] - map.Bounds[0]), Math.Round(map.Bounds[3] - map.Bounds[1])));
        var loop = Assert.Single(map.Loops);
        // The loop keeps the feed's 320 m as D and the file's 300 m as FileD, and is marked live.
        Assert.Equal(("S1", 320.0, 300.0, true), (loop.Label, loop.D, loop.FileD, loop.Live));
        Assert.Contains("Control line not calibrated: it is placed at the outline's first point.", map.Notes);
        // The returned version must equal VersionOf for the same map.
        Assert.Equal(TrackSession.VersionOf(map), version);
    }
}

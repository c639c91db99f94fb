/*
 * Checks the simcap capture format from both ends. A recorded Assetto Corsa capture from test data
 * is loaded and its decoded event batches are inspected. A file written here with SimCapWriter is
 * read back through SimCapReader and SimCapStream into a recording SimReader. The header is
 * written first and maps channel 0 to graphics and channel 1 to acc_broadcasting, and the Recorder
 * asserts those keys.
 */
using WeldeRex.Connectors.Sims.Capture;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Model;
using WeldeRex.Connectors.Sims.Readers;
using WeldeRex.Connectors.Sims.Replay;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Tests.Sims;

public sealed class SimCapReplayTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, which Dispose
    /// removes with everything in it.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "welderex-simcap-" + Guid.NewGuid().ToString("N"));

    public SimCapReplayTests() => Directory.CreateDirectory(root);

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void AcCaptureReplaysIntoSessionAndLaps()
    {
        // tests/data/sims/ac-practice.simcap: SimCapWriter output, the Allavel AC region of two cars at 2 Hz.
        var file = SimCapReplayFile.Load(Path.Combine(AppContext.BaseDirectory, "data", "sims", "ac-practice.simcap"));

        Assert.Equal(SimId.AssettoCorsa, file.Sim);
        // One decoded event batch is expected for each stored record, so the two counts must
        // match.
        Assert.Equal(file.Batches.Count, file.Records.Count);
        var events = file.Batches.SelectMany(b => b).ToList();
        var header = Assert.IsType<SessionHeader>(events[0]);
        Assert.Equal(["1", "2"], header.Competitors.Select(c => c.Number));
        Assert.Equal("AC-stand-in-ring", header.Track.Code);
        var laps = events.OfType<ClassificationUpdated>().SelectMany(e => e.Rows)
            .Where(r => r.CompId == "1" && r.LastLap > 0).ToList();
        // Lap 2 carries the sim's own time and sectors; lap 3 is timed on the virtual loops.
        Assert.Contains(laps, r => r.LastLap == 2 && r.LastTime == 30.0 && r.LastSec1Time == 10.0);
        // A lap timed from loop crossings is only checked to within 0.01 s of 30.
        Assert.Contains(laps, r => r.LastLap == 3 && Math.Abs(r.LastTime!.Value - 30.0) < 0.01);
        Assert.True(file.Timeline.Count > 0);
    }

    [Fact]
    public void RegionDeltasAndPacketsComeBackAsWritten()
    {
        var path = Path.Combine(root, "roundtrip.simcap");
        var utc = new DateTime(2026, 7, 22, 14, 0, 0, DateTimeKind.Utc);
        // The second image differs from the first only at byte 1, and the third differs from the
        // second at bytes 0 and 3, all four bytes long; the fourth image is two bytes long.
        byte[][] images = [[1, 2, 3, 4], [1, 9, 3, 4], [7, 9, 3, 0], [5, 5]];
        using (var w = new SimCapWriter(path))
        {
            w.WriteText(SimRecordType.Header, utc, """{"sim":"acc","channels":[{"index":0,"key":"graphics"},{"index":1,"key":"acc_broadcasting"}]}""");
            for (var i = 0; i < images.Length; i++)
                w.WriteRegion(0, utc.AddSeconds(i), images[i]);
            // This goes on channel 1, so the Recorder must receive it under the acc_broadcasting
            // key and nothing else.
            w.WritePacket(1, utc.AddSeconds(9), [42, 43]);
            w.WriteFile(utc.AddSeconds(10), "content/tracks/x/map.ini", [8]);
        }

        var seen = new Recorder();
        var stream = new SimCapStream();
        var snapshots = stream.Run(SimCapReader.Read(path), _ => seen).ToList();

        // Key frame, two XOR deltas, and a key frame again on the size change.
        Assert.Equal(images, seen.Regions);
        Assert.Equal([42, 43], Assert.Single(seen.Packets));
        Assert.Equal("content/tracks/x/map.ini", Assert.Single(seen.Files));
        // Four regions plus one packet give 5 snapshots; the file record adds none because File
        // returns nothing.
        Assert.Equal(5, snapshots.Count);
        // The stream takes its sim from the header's "acc" value, not from the reader.
        Assert.Equal(SimId.Acc, stream.Sim);
    }

    /// <summary>Keeps what the stream hands over, one snapshot per region or packet.</summary>
    private sealed class Recorder : SimReader
    {
        public List<byte[]> Regions { get; } = [];
        public List<byte[]> Packets { get; } = [];
        public List<string> Files { get; } = [];
        public override SimId Sim => SimId.Acc;

        /// <summary>
        /// The key is checked inside the reader, so a wrong channel-to-key mapping fails the test
        /// at the moment the data arrives.
        /// </summary>
        public override SimSnapshot? Region(string key, byte[] data, DateTime utc)
        {
            Assert.Equal("graphics", key);
            Regions.Add(data);
            return new SimSnapshot { Utc = utc, Session = new SimSession() };
        }

        public override SimSnapshot? Packet(string key, byte[] data, DateTime utc)
        {
            Assert.Equal("acc_broadcasting", key);
            Packets.Add(data);
            return new SimSnapshot { Utc = utc, Session = new SimSession() };
        }

        /// <summary>
        /// Only the name is kept; the test checks that the path comes back unchanged.
        /// </summary>
        public override void File(string name, byte[] bytes) => Files.Add(name);
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeRex.Connectors.IRacing.Maps;
using WeldeRex.Connectors.Sims.Decoding;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Maps;
using WeldeRex.Connectors.Sims.Model;
using WeldeRex.Contracts.Events;
using WeldeRex.Server.Hosting;

namespace WeldeRex.Server.Timing;

/// Keeps a track map's outline for the simulators other than iRacing. Two sources: Assetto
/// Corsa's AI racing line, read from the track's files, or the outline learned from the cars'
/// positions once the learning is ready. A map file that already holds an outline is never
/// overwritten. Everything is keyed on the code the sim decoder gives the track.
public sealed class SimTrackMapService
{
    /// How often the learned map is saved while the picture is still incomplete. A completed map
    /// is saved when its outline is written.
    private static readonly TimeSpan s_flushEvery = TimeSpan.FromSeconds(30);

    private readonly ServerPaths _paths;
    private readonly ILogger _log;
    /// <summary>
    /// Maps being learned, one per track code. A map stays here after its outline is written, so
    /// Flush has to skip those codes itself.
    /// </summary>
    private readonly Dictionary<string, LearnedTrackMap> _learned = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Codes whose map file is finished or already had an outline. Once a code is in here, Observe
    /// and AcTrackFiles return at once for the rest of the process.
    /// </summary>
    private readonly HashSet<string> _done = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When each code's learned map was last saved during learning. The Save made when the map is
    /// ready does not update it.
    /// </summary>
    private readonly Dictionary<string, DateTime> _flushedAt = new(StringComparer.OrdinalIgnoreCase);

    public SimTrackMapService(ServerPaths paths, ILogger log)
    {
        _paths = paths;
        _log = log;
    }

    /// Raised for every code whose map file has just been written.
    public event Action<string>? OutlineWritten;

    /// Where the maps still being learned are kept.
    public string LearnedDir => Path.Combine(_paths.TrackMapCacheDir, "learned");

    /// Feed every scored second to the map of the track it is at. Maps that already have
    /// an outline, and the replay player's readings, are left alone - the file wins.
    public void Observe(SimSnapshot snapshot)
    {
        var session = snapshot.Session;
        if (session.Sim == SimId.IRacing || session.Replay
            || session.TrackKey.Length == 0 || session.TrackLengthM <= 0) return;

        string code = SimDecoder.TrackCode(session.Sim, session.TrackKey);
        if (_done.Contains(code)) return; // this process has already written one for it
        if (!_learned.TryGetValue(code, out var map))
        {
            // A file that already holds an outline wins, so nothing is learned for this track.
            if (HasOutline(code)) { _done.Add(code); return; }
            var loaded = Load(code);
            // A saved learning is kept only when it comes from the same track key. A different key
            // under the same code starts a fresh map at the current length.
            map = loaded is not null && loaded.TrackKey == session.TrackKey
                ? loaded : new LearnedTrackMap(session.TrackKey, session.TrackLengthM);
            _learned[code] = map;
        }
        map.Observe(snapshot);

        var at = snapshot.Utc;
        // The map is saved once more before its outline is written. The learned file then holds
        // the finished picture even if Write fails.
        if (map.Ready && map.Outline() is { } outline)
        {
            Save(code, map);
            Write(code, session, outline,
                "learned from the cars' positions on this PC");
        }
        else if (!_flushedAt.TryGetValue(code, out var saved) || at - saved >= s_flushEvery)
        {
            _flushedAt[code] = at; // the picture is still growing; keep it on disk
            Save(code, map);
        }
    }

    /// Offer the files of the track now loaded in Assetto Corsa for a track whose map does not
    /// exist or holds no outline yet.
    public void AcTrackFiles(SimSnapshot snapshot, IReadOnlyDictionary<string, byte[]> files)
    {
        var session = snapshot.Session;
        if (session.TrackKey.Length == 0) return;
        string code = SimDecoder.TrackCode(session.Sim, session.TrackKey);
        // Marking the code done here also stops Observe from learning a track whose file already
        // has an outline.
        if (_done.Contains(code) || HasOutline(code)) { _done.Add(code); return; }

        // A null outline leaves the code open, so Observe can go on learning it.
        TrackOutline? outline = AcTrackMap.FromFiles(files, session.TrackLengthM);
        if (outline is not null)
            Write(code, session, outline, "Assetto Corsa's AI racing line on this PC");
    }

    /// Save the maps still on the bench ahead of a restart.
    public void Flush()
    {
        // Maps whose outline was written are skipped, and their learned files keep the state saved
        // when they became ready.
        foreach (var (code, map) in _learned)
            if (!_done.Contains(code)) Save(code, map);
    }

    /// Whether the track's map file already holds an outline.
    private bool HasOutline(string code)
        => IRacingTrackMapService.ReadObject(Path.Combine(_paths.TracksDir, code + ".json"))?["outline"]
               is JsonObject;

    private void Write(string code, SimSession s, TrackOutline outline, string from)
    {
        // The code is marked done before the write. A write that fails is not tried again for this
        // code until the process restarts.
        _done.Add(code);
        try
        {
            var path = Path.Combine(_paths.TracksDir, code + ".json");
            var o = IRacingTrackMapService.ReadObject(path)
                    ?? new JsonObject { ["code"] = code, ["name"] = s.Track };
            // An outline may have been written since HasOutline was checked, for example by
            // another source, and it is kept.
            if (o["outline"] is JsonObject) return; // never overwrite an outline
            var info = new TrackInfo
            {
                Code = code,
                Name = s.Track,
                // The sim's length is in metres; the file speaks kilometres.
                LengthKm = s.TrackLengthM / 1000.0,
            };
            IRacingTrackMapService.FillOutline(o, outline, info, 0, 0,
                $"{SimInfo.Label(s.Sim)}: {from}; {outline.Note}",
                "the sim's start-finish line");
            Directory.CreateDirectory(_paths.TracksDir);
            // The file is written to a side file and then moved over the real one. A crash
            // mid-write then leaves the old file whole, never a half-written one.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, overwrite: true);
            _log.LogInformation("Track map for {Code} ({Name}): {Note}", code, s.Track,
                outline.Note);
            OutlineWritten?.Invoke(code);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _log.LogWarning(ex, "No track map written for {Code}: {Message}", code, ex.Message);
        }
    }

    private LearnedTrackMap? Load(string code)
    {
        try
        {
            var path = Path.Combine(LearnedDir, code + ".json");
            return File.Exists(path)
                ? LearnedTrackMap.FromJson(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // FromJson errors are not caught here and reach the caller.
            return null; // a learning that cannot be read is a learning that starts now
        }
    }

    private void Save(string code, LearnedTrackMap map)
    {
        try
        {
            Directory.CreateDirectory(LearnedDir);
            var path = Path.Combine(LearnedDir, code + ".json");
            // Same side-file-then-move pattern as Write, so a learned file is never left
            // half-written.
            File.WriteAllText(path + ".tmp", map.ToJson());
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "The learned map of {Code} was not saved: {Message}", code, ex.Message);
        }
    }
}

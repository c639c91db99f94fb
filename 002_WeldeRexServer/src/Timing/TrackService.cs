using System.Collections.Concurrent;

using Microsoft.Extensions.Logging;

using WeldeRex.Contracts.Events;
using WeldeRex.Contracts.State;
using WeldeRex.Server.Hosting;
using WeldeRex.Tracks;

namespace WeldeRex.Server.Timing;

/// <summary>
/// Wires the track memory / map resolution (<see cref="TrackSession"/>) into the
/// server: it observes the connector's track selection, persists first-learned lines, and serves
/// the bundled map for the dashboard's track tab. Everything but the file access lives in
/// <c>WeldeRex.Tracks</c>; this class is the thin wiring.
/// </summary>
public sealed class TrackService
{
    private readonly TrackSession _session;

    private readonly ServerPaths _paths;
    private readonly ILogger<TrackService> _log;

    public TrackService(ServerPaths paths, ILogger<TrackService> log)
    {
        _paths = paths;
        _log   = log;
        _session = new TrackSession(new TrackSessionOptions
        {
            TracksDir = paths.TracksDir,
            WriteBack = true,
            Log       = message => log.LogInformation("{Message}", message),
            Warn      = message => log.LogWarning("{Message}", message),
            // The data pack's base tracks, when this build installed them, under the team's overlays.
            Bases     = TrackBases.Installed ?? TrackBases.Empty,
        });

        // A missing track library is reported rather than ignored.
        if (_session.LibraryExists)
            log.LogInformation("Track library: {Dir}", paths.TracksDir);
        else
            log.LogWarning("{Message}",
                TrackSession.MissingFolderMessage(paths.TracksDir));
    }

    /// <summary>Where the track library lives.</summary>
    public string TracksDir => _paths.TracksDir;

    /// <summary>Fired when this session's current track or circuit figures change.</summary>
    public event Action? Changed;

    /// <summary>Report the connector's current track; learns first-seen tracks.</summary>
    public void Observe(TrackInfo track, string source, bool live)
    {
        // Resolution faults are logged and swallowed, so a bad track code never reaches the
        // connector that reports it, and Changed is not raised for that call.
        try
        {
            // A null result means the observation changed nothing, so listeners are only woken
            // when the current track or its figures actually moved.
            if (_session.Observe(track, source, live) is not null)
                Changed?.Invoke();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Resolving the track {Code} failed", track.Code);
        }
    }

    /// <summary>The (possibly circuit-calibrated) map for the current track, in the dashboard form.</summary>
    public (TrackMapView? map, string source) Current(IEnumerable<int> liveLoops)
    {
        // On failure the dashboard gets no map and an empty source rather than an exception.
        try { return _session.Current(liveLoops); }
        catch (Exception ex)
        {
            _log.LogError(ex, "Building the track map failed");
            return (null, "");
        }
    }

    /// <summary>The current track's learned per-circuit, per-loop-point share (+ pit/finish loop pair); null when nothing is learned or reading fails.</summary>
    public (string Code,
            IReadOnlyDictionary<string, IReadOnlyDictionary<double, double>> Pace,
            IReadOnlyDictionary<string, (double? Pit, double? Sc)> Sc)?
        CurrentPace()
    {
        // A read failure is folded into null, which callers see the same way as nothing having
        // been learned yet.
        try { return _session.CurrentPace(); }
        catch (Exception ex)
        {
            _log.LogError(ex, "Reading the track memory failed");
            return null;
        }
    }

    /// <summary>
    /// Put this circuit's figures on a finalised session before it is written; on failure the
    /// session is returned unchanged.
    /// </summary>
    public SessionSnapshot WithSessionFigures(SessionSnapshot snapshot)
    {
        // Falling back to the untouched snapshot lets the session still be written even when the
        // circuit figures cannot be attached.
        try { return _session.WithSessionFigures(snapshot); }
        catch (Exception ex)
        {
            _log.LogError(ex, "Handing the circuit figures to the finalised session failed");
            return snapshot;
        }
    }

    /// <summary>The measured pit-lane limit (km/h), or null.</summary>
    public double? MeasuredPitSpeed()
    {
        try { return _session.MeasuredPitSpeed(); }
        catch (Exception ex)
        {
            _log.LogError(ex, "Reading the measured pit limit failed");
            return null;
        }
    }

    /// <summary>Persist the learned share (per-loop, by circuit; + per-circuit pit/finish loop pair) for a circuit into the track memory.</summary>
    public void SavePace(
        string trackCode,
        IReadOnlyDictionary<string, IReadOnlyDictionary<double, double>> pace,
        IReadOnlyDictionary<string, (double? Pit, double? Sc)>? sc = null)
    {
        // A failed save is only logged; the caller cannot tell from here that the track memory was
        // not updated.
        try { _session.SavePace(trackCode, pace, sc); }
        catch (Exception ex) { _log.LogError(ex, "Saving the track memory failed"); }
    }

    /// <summary>Calibrate the current track from the start/finish crossing; fires Changed on success.</summary>
    public CalibrationOutcome Calibrate(double startFinishD, IEnumerable<int> liveLoops)
    {
        // Unlike the readers above, calibration and assignment are not wrapped, so their
        // exceptions reach the caller.
        var outcome = _session.Calibrate(startFinishD, liveLoops);
        if (outcome.Ok) Changed?.Invoke();
        return outcome;
    }

    /// <summary>Pick an existing track file for this session's track; fires Changed on success.</summary>
    public AssignOutcome Assign(string fileName)
    {
        var outcome = _session.Assign(fileName);
        if (outcome.Ok) Changed?.Invoke();
        return outcome;
    }

    /// <summary>
    /// Write everything this server has learned as one importable document.
    /// Nothing is written unless this is called.
    /// </summary>
    public (string Path, int Tracks) ExportLearned(string product, DateTime utc)
    {
        // The document is built from a fresh load of the library on disk, not from this session's
        // in-memory state.
        var doc   = TrackExport.Build(Library(), utc, product, _paths.ShippedCopiesDir);
        var dir   = Path.Combine(_paths.DataRoot, "exports");
        // CreateDirectory does nothing when the folder already exists, so repeated exports reuse
        // it.
        Directory.CreateDirectory(dir);
        // The name uses local time to the second, so two exports within the same second target the
        // same file.
        var file  = Path.Combine(dir, $"learned-tracks-{utc.ToLocalTime():yyyyMMdd-HHmmss}.json");
        TrackJson.WriteFile(file, TrackJson.Write(doc, new TrackJsonLayout(2, ' ', "\n", true, false)));
        // The count falls back to 0 when the document has no "tracks" array.
        var n     = (doc["tracks"] as System.Text.Json.Nodes.JsonArray)?.Count ?? 0;
        _log.LogInformation("Learned track data exported: {Path} ({Count} tracks)", file, n);
        return (file, n);
    }

    /// <summary>
    /// Reset is passed straight through and does not raise Changed.
    /// </summary>
    public void Reset() => _session.Reset();

    /// <summary>
    /// Every call reads the library from disk again; nothing is cached here.
    /// </summary>
    public TrackLibrary Library() => TrackLibrary.Load(_paths.TracksDir);

    public TrackObservation? Last => _session.Last;
}

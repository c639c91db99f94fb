using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeRex.Contracts;
using WeldeRex.Contracts.State;

namespace WeldeRex.Tracks;

/// <summary>
/// The Track layer's one entry point: the library folder, the timing
/// feed's Track record, and the track map built from them.
///
/// <para>
/// Each new Track record is resolved against the library files; on a
/// live feed the match is written back into the matched file, and a
/// record with no match earns one stub file. Replay resolves through
/// the same match but writes nothing.
/// </para>
///
/// <para>
/// All calls are serialised by one lock; the library is read once per
/// feed-record change, and the map is built once per generation.
/// </para>
/// </summary>
public sealed class TrackSession
{
    // One lock serialises every call that touches the shared state.
    // TracksDir is fixed at construction and read unlocked.
    private readonly object gate = new();
    private readonly TrackSessionOptions options;
    private string? signature;
    private string? sourceFile;
    private bool live;
    private TrackFeed? feed;
    private TrackResolution? resolution;
    private IReadOnlyList<CircuitFigure>? sessionFigures;
    private long generation;
    private (long generation, string loops, TrackMapView map, string version)? cache;

    /// <summary>The backups folder's name, created beside the files it backs up.</summary>
    public const string PreviousFolder = "_previous";

    public TrackSession(TrackSessionOptions options)
    {
        this.options = options;
    }

    public string TracksDir => options.TracksDir;

    /// <summary>
    /// Bumped on every resolution change: a new Track record, an
    /// assignment, a calibration, a reset.
    /// </summary>
    public long Generation
    {
        get
        {
            lock (gate)
            {
                return generation;
            }
        }
    }

    /// <summary>The most recent observation (empty until a record arrives).</summary>
    public TrackObservation? Last { get; private set; }

    /// <summary>True when the library folder exists on disk.</summary>
    public bool LibraryExists => Directory.Exists(options.TracksDir);

    /// <summary>The operator-facing warning for a missing library folder.</summary>
    public static string MissingFolderMessage(string dir) => $"track library folder not found: {dir}";

    /// <summary>
    /// Observes the feed's Track record: null if nothing changed since
    /// the last record, else the new observation (also kept as
    /// <see cref="Last"/>). Resolution, the write-back, and the
    /// session-figure capture run once per change; nothing is written
    /// when the feed is replay.
    /// </summary>
    public TrackObservation? Observe(Contracts.Events.TrackInfo track, string? sourceFile, bool live)
    {
        // The feed record is reduced to its signature before taking the lock, so an unchanged
        // record returns quickly without loading the library.
        TrackFeed current = TrackFeed.From(track);
        lock (gate)
        {
            // A record equal to the last one is ignored, so resolution, write-back and figure
            // capture run once per change. Reset clears the signature, so the same record is
            // observed again afterwards.
            if (current.Signature == signature)
            {
                return null;
            }
            signature = current.Signature;
            this.sourceFile = sourceFile;
            this.live = live;
            // The source file and live flag are stored before Make runs, so a later Assign stamps
            // its changes with the same source.
            return Make(current, sourceFile, live);
        }
    }

    /// <summary>
    /// Callers must hold the gate. Every path ends by bumping the generation and dropping the
    /// cached map, so a Current call made after it never returns a map built from the previous
    /// resolution.
    /// </summary>
    private TrackObservation Make(TrackFeed current, string? sourceFile, bool live)
    {
        IReadOnlyList<string> learned = Array.Empty<string>();
        string? created = null;
        IReadOnlyList<CircuitFigure>? figures = null;
        TrackResolution resolution;
        if (!LibraryExists)
        {
            string message = MissingFolderMessage(options.TracksDir);
            (options.Warn ?? options.Log)?.Invoke(message);
            resolution = TrackResolution.None with
            {
                Note = $"Track library folder not found ({options.TracksDir}): nothing resolved, circle map.",
            };
        }
        else
        {
            resolution = TrackResolver.Resolve(TrackLibrary.Load(options.TracksDir, options.Log, options.Bases), current, options.Log);
            figures = CircuitFigures.Resolve(CircuitFigures.Capture(resolution.File), current);
            foreach (string line in CircuitFigures.LogLines(current.Code, figures))
            {
                options.Log?.Invoke(line);
            }
            // Only a live feed writes to the library; on replay the match is still computed and
            // stored.
            if (options.WriteBack && live)
            {
                (resolution, learned, created) = ApplyWriteBack(resolution, current, sourceFile);
            }
            else if (options.WriteBack && resolution.MatchedBy is "code" or "name" or "none")
            {
                options.Log?.Invoke($"Track {current.Code}: replay, so nothing is written to the track library");
            }
        }
        feed = current;
        this.resolution = resolution;
        sessionFigures = figures;
        // The generation rises even when the new resolution equals the old one, so any cached map
        // keyed on the old generation is never reused.
        generation++;
        cache = null;
        Last = new TrackObservation(resolution, current, learned, created);
        options.Log?.Invoke(Describe(Last));
        return Last;
    }

    /// <summary>
    /// The operator assigns the feed's Track code to a library file.
    /// Refused (nothing written) when there is no Track record, the
    /// code is empty, the folder is missing, or no file carries that
    /// name. Otherwise a created stub holding only this code is moved
    /// to the backups folder, the code is taken off every other file
    /// that carries it, and it is saved into the target file as the
    /// operator's choice. The feed then re-resolves: the outcome says
    /// whether the target is now what the feed resolves to, with the
    /// changes made.
    /// </summary>
    public AssignOutcome Assign(string fileName)
    {
        lock (gate)
        {
            TrackFeed? current = feed;
            if (current == null)
            {
                return new AssignOutcome(false, "no Track record yet: start a session first", Array.Empty<string>());
            }
            if (current.Code.Length == 0)
            {
                return new AssignOutcome(false, "the timing feed's Track record has no code to save", Array.Empty<string>());
            }
            if (!LibraryExists)
            {
                return new AssignOutcome(false, MissingFolderMessage(options.TracksDir), Array.Empty<string>());
            }
            TrackLibrary library = TrackLibrary.Load(options.TracksDir, options.Log, options.Bases);
            TrackFile? target = library.ByFileName(fileName);
            if (target == null)
            {
                return new AssignOutcome(false, $"no track file {fileName} in the library", Array.Empty<string>());
            }
            DateTime utc = options.UtcNow();
            List<string> changes = new();
            try
            {
                // The target is compared by reference, so only the very file object being assigned
                // is skipped; every other file that shares the code is handled.
                foreach (TrackFile competitor in library.Files.Where(f => !ReferenceEquals(f, target)))
                {
                    // A created stub that carries only this code matches
                    // nothing once the code is gone: it is retired whole.
                    if (competitor.IsCreatedStub
                        && competitor.TimekeeperCodes.Count == 1
                        && string.Equals(competitor.TimekeeperCodes[0], current.Code, StringComparison.OrdinalIgnoreCase))
                    {
                        // The stub is moved rather than edited, so it stays in the backups folder
                        // instead of being lost.
                        string backup = RetireFile(competitor.Path, utc);
                        changes.Add($"stub {competitor.FileName} moved to {PreviousFolder}/{Path.GetFileName(backup)}");
                        continue;
                    }
                    // RemoveCode reports whether anything was removed; a file that never carried
                    // the code is left unsaved and unstamped.
                    if (LearnedWriter.RemoveCode(competitor.Root, current.Code))
                    {
                        LearnedWriter.Stamp(competitor.Root, utc, sourceFile, [$"code {current.Code} given to {target.FileName} by the operator"]);
                        competitor.Save();
                        changes.Add($"code {current.Code} taken off {competitor.FileName}");
                    }
                }
                string? added = LearnedWriter.AddCode(target.Root, current.Code, "chosen by the operator");
                // The operator mark is read before MarkOperatorCode runs, so a code that is
                // already present but newly marked still counts as a change and gets saved.
                bool alreadyListed = target.OperatorCodes.Contains(current.Code, StringComparer.OrdinalIgnoreCase);
                LearnedWriter.MarkOperatorCode(target.Root, current.Code);
                // Nothing is saved when the code was already present and already marked, so
                // repeating an assignment writes nothing and reports no changes.
                if (added != null || !alreadyListed)
                {
                    LearnedWriter.Stamp(target.Root, utc, sourceFile, [added ?? $"code {current.Code} confirmed by the operator"]);
                    target.Save();
                    changes.Add($"{target.FileName}: {added ?? $"code {current.Code} confirmed by the operator"}");
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Changes made before the failure are already on disk and are returned, so the
                // caller can see how far the assignment got.
                return new AssignOutcome(false, $"cannot write the track library: {e.Message}", changes);
            }
            foreach (string change in changes)
            {
                options.Log?.Invoke($"Track {current.Code} assigned to {target.FileName}: {change}");
            }
            // Re-match with the saved codes against the same feed,
            // writing nothing back.
            TrackObservation refreshed = Make(current, sourceFile, false);
            // Names are compared case-insensitively, in line with how file names are looked up in
            // the library.
            bool resolvesToTarget = string.Equals(refreshed.Resolution.File?.FileName, target.FileName, StringComparison.OrdinalIgnoreCase);
            if (!resolvesToTarget)
            {
                // The feed still resolves to another file: say which.
                return new AssignOutcome(false, $"the code was saved to {target.FileName}, but the timing feed still resolves to {refreshed.Resolution.File?.FileName ?? "no file"}: check that file's codes", changes);
            }
            // With no changes there is nothing new to report, so the refreshed observation from
            // Make stands as it is.
            if (changes.Count > 0)
            {
                // The resolution carries the saved code, so the cached
                // map is dropped.
                resolution = refreshed.Resolution with
                {
                    CodeAdded = $"Natsoft code {current.Code} saved to {target.FileName} (chosen by the operator)",
                };
                Last = refreshed with { Resolution = resolution };
                cache = null;
            }
            return new AssignOutcome(true, null, changes);
        }
    }

    /// <summary>
    /// Moves a file into the backups folder (see <see cref="BackupFile"/>).
    /// Returns the backup path; IO failures surface to the caller.
    /// </summary>
    public static string RetireFile(string path, DateTime utc)
    {
        return BackupFile(path, utc, move: true);
    }

    /// <summary>
    /// Copies a file (or, for <paramref name="move"/>, moves it) into
    /// the backups folder beside it. Deterministic name: the file name
    /// plus a local-time timestamp, suffixed -2, -3, … on a collision.
    /// Returns the backup path; IO failures surface to the caller.
    /// </summary>
    public static string BackupFile(string path, DateTime utc, bool move = false)
    {
        // Resolving to a full path first means a bare file name still yields a folder, so the
        // backups folder is always created beside the file itself.
        string folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        string previous = Path.Combine(folder, PreviousFolder);
        Directory.CreateDirectory(previous);
        // The stamp has one-second resolution, so two backups of one file within the same second
        // fall through to the -2, -3 suffixes.
        string stamp = utc.ToLocalTime().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        string baseName = Path.GetFileNameWithoutExtension(path) + "." + stamp;
        string backup = Path.Combine(previous, baseName + ".json");
        // The probe and the copy or move are not atomic; a file that appears in between makes Copy
        // or Move throw, and the exception reaches the caller.
        for (int n = 2; File.Exists(backup); n++)
        {
            backup = Path.Combine(previous, $"{baseName}-{n}.json");
        }
        if (move)
        {
            File.Move(path, backup);
        }
        else
        {
            File.Copy(path, backup);
        }
        return backup;
    }

    /// <summary>
    /// The current session's figures, captured once per observation.
    /// Null before the first observation.
    /// </summary>
    public IReadOnlyList<CircuitFigure>? SessionFigures()
    {
        lock (gate)
        {
            if (feed == null)
            {
                return null;
            }
            return sessionFigures;
        }
    }

    /// <summary>
    /// A snapshot with this session's Track figures attached. Unchanged
    /// when no feed has resolved, there are no figures, or the code
    /// does not match the snapshot's Track. Read under the gate:
    /// figures and feed must be the same observation.
    /// </summary>
    public SessionSnapshot WithSessionFigures(SessionSnapshot snapshot)
    {
        IReadOnlyList<CircuitFigure>? figures;
        lock (gate)
        {
            // Codes are compared case-insensitively, with null treated as empty, so a missing code
            // on both sides still counts as a match.
            if (feed == null || sessionFigures is not { Count: > 0 }
                || !string.Equals(feed.Code ?? "", snapshot.Session.Track.Code ?? "", StringComparison.OrdinalIgnoreCase))
            {
                return snapshot;
            }
            // The list is taken under the gate and attached outside it; the list is replaced whole
            // on each observation and never changed in place.
            figures = sessionFigures;
        }
        return snapshot with
        {
            Session = snapshot.Session with
            {
                Track = snapshot.Session.Track with { SessionFigures = figures },
            },
        };
    }

    /// <summary>
    /// The feed's Track code with the resolved file's pace per car and
    /// safety-car pair per car (empty when no file resolves), or null
    /// before the first observation.
    /// </summary>
    public (string TrackCode, IReadOnlyDictionary<string, IReadOnlyDictionary<double, double>> Pace, IReadOnlyDictionary<string, (double? LapRatio, double? Share)> SafetyCarRatios)? CurrentPace()
    {
        lock (gate)
        {
            return feed == null
                ? null
                : (feed.Code ?? "",
                    resolution?.File?.Pace ?? new Dictionary<string, IReadOnlyDictionary<double, double>>(),
                    resolution?.File?.PaceSc ?? new Dictionary<string, (double? LapRatio, double? Share)>());
        }
    }

    /// <summary>
    /// The measured pit-lane speed the resolved file carries, or null
    /// while no feed or file resolves or nothing has been measured.
    /// </summary>
    public double? MeasuredPitSpeed()
    {
        lock (gate)
        {
            return feed == null ? null : resolution?.File?.PitSpeedMeasuredKmh;
        }
    }

    /// <summary>
    /// The current track map, built once per generation and set of
    /// <paramref name="liveLoops"/>: the map, and its version hash.
    /// </summary>
    public (TrackMapView? Map, string MapVersion) Current(IEnumerable<int>? liveLoops = null)
    {
        // Sorting and de-duplicating the loops makes the cache key independent of order, so
        // {3,1,3} and {1,3} both give the key "1,3"; no loops gives the empty key.
        var loops = liveLoops == null ? new SortedSet<int>() : new SortedSet<int>(liveLoops);
        string key = string.Join(",", loops);
        lock (gate)
        {
            if (resolution == null || feed == null)
            {
                return (null, "");
            }
            // The cache holds one map only: it is reused when both the generation and the sorted
            // loop list match, and a call with a different loop set rebuilds and replaces it.
            if (cache is { } cached && cached.generation == generation && cached.loops == key)
            {
                return (cached.map, cached.version);
            }
            TrackMapView map = TrackMapBuilder.Build(resolution, feed, loops, sessionFigures);
            string version = VersionOf(map);
            cache = (generation, key, map, version);
            return (map, version);
        }
    }

    /// <summary>
    /// Calibrates the resolved file's start/finish: the distance of the
    /// timing origin along the outline, metres from the outline's
    /// start. Refused with nothing written when no file is resolved,
    /// the file cannot be read or has no outline, the figure lies
    /// outside the outline, or the save fails. On success the map is
    /// rebuilt with the new anchor.
    /// </summary>
    public CalibrationOutcome Calibrate(double startFinishD, IEnumerable<int>? liveLoops = null)
    {
        // NaN and infinities are refused first, because the range comparisons below would let NaN
        // through.
        if (!double.IsFinite(startFinishD))
        {
            return new CalibrationOutcome(false, "start_finish_d must be a number", null, "", Array.Empty<string>());
        }
        IReadOnlyList<string> changes;
        TrackMapView? map;
        string version;
        lock (gate)
        {
            TrackFile? current = resolution?.File;
            if (current == null || feed == null)
            {
                return new CalibrationOutcome(false, "no track file is resolved for this session", null, "", Array.Empty<string>());
            }
            TrackFile file;
            try
            {
                // The file is reloaded from disk so the calibration edits its current contents
                // rather than the copy held since resolution.
                file = TrackFile.Load(current.Path, current.Bases ?? options.Bases);
            }
            catch (TrackFileException e)
            {
                return new CalibrationOutcome(false, $"{current.FileName}: {e.Message}", null, "", Array.Empty<string>());
            }
            if (!file.HasOutline)
            {
                return new CalibrationOutcome(false, $"{file.FileName} has no outline to calibrate on", null, "", Array.Empty<string>());
            }
            // The outline's length in metres, for the range check.
            var geom = TrackMapBuilder.MeasureScales(file, feed);
            // A missing outline end counts as zero, giving a length of 0 and so refusing every
            // figure. The range is half-open: the outline's end point itself is refused.
            double outlineLength = geom.OutlineEnd.GetValueOrDefault() * geom.Scale;
            if (startFinishD < 0 || startFinishD >= outlineLength)
            {
                return new CalibrationOutcome(false, $"start_finish_d {startFinishD.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} is outside [0, {outlineLength.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}) m of the outline", null, "", Array.Empty<string>());
            }
            changes = TrackCalibration.Apply(file, feed, startFinishD, options.UtcNow());
            try
            {
                file.Save();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new CalibrationOutcome(false, $"cannot write {file.FileName}: {e.Message}", null, "", Array.Empty<string>());
            }
            // Refresh the resolved file so the map build reads the
            // calibrated origin.
            resolution = resolution with { File = file };
            // The generation is bumped under the lock, and the map is then rebuilt outside it
            // through Current, which takes the lock again.
            generation++;
            cache = null;
            options.Log?.Invoke($"Track {file.FileName} calibrated: {string.Join("; ", changes)}");
        }
        // Rebuild the map with the saved anchor.
        (map, version) = Current(liveLoops);
        return new CalibrationOutcome(true, null, map, version, changes);
    }

    /// <summary>
    /// Saves the session's pace into the resolved file beneath
    /// <c>pace</c>: each car's speed per ordinal is merged over the
    /// stored one, the stored safety-car pair is kept, and a measured
    /// safety-car pair overwrites its side. No pace, no resolved file,
    /// a feed whose code differs, or a failed save keeps the file as it
    /// is. Returns the saved file's name, or null.
    /// </summary>
    public string? SavePace(
        string trackCode,
        IReadOnlyDictionary<string, IReadOnlyDictionary<double, double>> pace,
        IReadOnlyDictionary<string, (double? LapRatio, double? Share)>? sc = null)
    {
        // Calling with nothing to save returns at once, without taking the lock or reading the
        // file.
        if (pace.Count == 0 && (sc == null || sc.Count == 0))
        {
            return null;
        }
        TrackFile? current;
        TrackFile file;
        JsonObject controlCars;
        lock (gate)
        {
            current = resolution?.File;
            // Pace recorded for one track is never written into a file resolved for a different
            // feed code.
            if (current == null || feed == null || !string.Equals(feed.Code, trackCode, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Work on a fresh copy of the file, so bytes written
            // meanwhile are kept.
            try
            {
                file = TrackFile.Load(current.Path, current.Bases ?? options.Bases);
            }
            catch (TrackFileException)
            {
                return null;
            }
            if (file.Root["pace"] is not JsonObject existingPace)
            {
                existingPace = new JsonObject();
                file.Root["pace"] = existingPace;
            }
            controlCars = existingPace;
            foreach (var (code, points) in pace)
            {
                JsonObject? existing = controlCars[code] as JsonObject;
                var merged = new SortedDictionary<double, JsonNode?>();
                foreach ((string ordinal, JsonNode? speed) in existing ?? new JsonObject())
                {
                    // Keys that do not parse as numbers, such as scLapRatio and scShare, are
                    // skipped here and copied back further down.
                    if (double.TryParse(ordinal, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d))
                    {
                        merged[d] = speed?.DeepClone();
                    }
                }
                foreach ((double ordinal, double speed) in points)
                {
                    // Ordinals are rounded to whole numbers, so 12.4 and 12.0 both land on key 12,
                    // and a new speed replaces the stored one. Speeds keep three decimals.
                    merged[Math.Round(ordinal)] = Math.Round(speed, 3);
                }
                var car = new JsonObject();
                foreach ((double ordinal, JsonNode? speed) in merged)
                {
                    // Keys are written in ascending numeric order because the merged dictionary is
                    // sorted, so "9" comes before "10".
                    car[ordinal.ToString("0", System.Globalization.CultureInfo.InvariantCulture)] = speed;
                }
                // The safety-car pair, carried over untouched: the pace
                // refresh overwrites ordinals only.
                foreach (string key in new[] { "scLapRatio", "scShare" })
                {
                    if (existing?[key] is JsonNode kept)
                    {
                        car[key] = kept.DeepClone();
                    }
                }
                controlCars[code] = car;
            }
            // Measured pair per code (null leaves a side alone; a
            // second measurement overwrites), also for codes with no
            // pace points.
            foreach ((string code, (double? scLapRatio, double? scShare)) in sc ?? new Dictionary<string, (double? LapRatio, double? Share)>())
            {
                JsonObject? car = controlCars[code] as JsonObject;
                if (car == null)
                {
                    controlCars[code] = car = new JsonObject();
                }
                // A null side leaves the stored value as it is, so a measurement that has only the
                // lap ratio keeps the earlier share.
                if (scLapRatio is double r)
                {
                    car["scLapRatio"] = Math.Round(r, 3);
                }
                if (scShare is double share)
                {
                    car["scShare"] = Math.Round(share, 3);
                }
            }
            bool saved;
            try
            {
                saved = file.Save();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                options.Log?.Invoke($"Track memory not saved to {file.FileName}: {e.Message}");
                return null;
            }
            // A Save that returns false writes no log line, and the resolution keeps the
            // previously loaded file.
            if (!saved)
            {
                return null;
            }
            // The resolution carries the saved file from now on.
            resolution = resolution with { File = file };
            options.Log?.Invoke($"Track memory saved to {file.FileName}: {string.Join(", ", pace.Keys)}");
            return file.FileName;
        }
    }

    /// <summary>Drops the session (stop): next record starts fresh.</summary>
    public void Reset()
    {
        lock (gate)
        {
            signature = null;
            feed = null;
            resolution = null;
            sessionFigures = null;
            cache = null;
            generation++;
            Last = null;
        }
    }

    /// <summary>
    /// Content address of the map, as recorded with telemetry:
    /// lowercase hex of the first eight SHA-256 bytes of the map's
    /// invariant JSON.
    /// </summary>
    public static string VersionOf(TrackMapView map)
    {
        // The hash covers the map as serialised with the contract's JSON options, so a change to
        // those options or to any map field changes every version string.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(map, ContractInfo.Json);
        // Sixteen hex characters are the first eight hash bytes; two maps that serialise to
        // identical bytes always share a version.
        return Convert.ToHexStringLower(SHA256.HashData(bytes))[..16];
    }

    /// <summary>
    /// The write-back pass: teach the matched file what the record
    /// says, or create a "please complete" stub for an unmatched
    /// record.
    /// </summary>
    private (TrackResolution Resolution, IReadOnlyList<string> Learned, string? Created) ApplyWriteBack(TrackResolution resolution, TrackFeed record, string? sourceFile)
    {
        DateTime utc = options.UtcNow();
        try
        {
            switch (resolution.MatchedBy)
            {
                // An ambiguous name match is never written to, so a guess never puts a code into
                // the wrong file.
                case "name" when resolution.Ambiguous:
                    options.Log?.Invoke($"Track {record.Code}: matched {resolution.File?.FileName} by name, but not certainly: nothing written");
                    return (resolution, Array.Empty<string>(), null);
                // This case applies only when the matched file already carries a code, and it only
                // adds the feed code. Files without a code fall through to the full learning pass
                // below.
                case "name" when resolution.File is { Code: not null } file:
                {
                    var changes = new List<string>();
                    string? added = LearnedWriter.AddCode(file.Root, record.Code, "matched by name");
                    if (added != null)
                    {
                        LearnedWriter.Stamp(file.Root, utc, sourceFile, [added]);
                        if (file.Save())
                        {
                            options.Log?.Invoke($"Track {file.FileName}: {added}");
                        }
                        changes.Add(added);
                        resolution = resolution with
                        {
                            CodeAdded = $"Natsoft code {record.Code} saved to {file.FileName} (matched by name and length)",
                        };
                    }
                    return (resolution, changes, null);
                }
                // The "when" clause applies to both patterns: a code or name match with no file
                // falls through to default.
                case "code" or "name" when resolution.File is { } file:
                {
                    var notes = new List<string>();
                    IReadOnlyList<string> learned = LearnedWriter.Apply(file, record, resolution.MatchedBy == "name", utc, sourceFile, notes);
                    foreach (string note in notes)
                    {
                        options.Log?.Invoke($"Track {file.FileName}: {note}; the file keeps its own value");
                    }
                    if (learned.Count > 0 && file.Save())
                    {
                        options.Log?.Invoke($"Track {file.FileName}: learned from the Track record ({string.Join("; ", learned)})");
                    }
                    // CodeAdded is set only when the learning pass actually added a code, which
                    // shows up as a learned entry starting with "code ".
                    if (learned.Any(l => l.StartsWith("code ", StringComparison.Ordinal)))
                    {
                        resolution = resolution with
                        {
                            CodeAdded = $"Natsoft code {record.Code} saved to {file.FileName} (matched by name and length)",
                        };
                    }
                    return (resolution, learned, null);
                }
                case "none" when record.Code.Length > 0:
                {
                    string? stubName = LearnedWriter.StubFileName(record.Code);
                    if (stubName == null)
                    {
                        options.Log?.Invoke($"Track code \"{record.Code}\" is not a safe file name: no stub written");
                        return (resolution, Array.Empty<string>(), null);
                    }
                    string stubPath = Path.Combine(options.TracksDir, stubName);
                    // An existing file, or a name covered by the installed bases, blocks the stub,
                    // so a file is never overwritten.
                    if (File.Exists(stubPath) || (options.Bases ?? TrackBases.Installed)?.Covers(stubPath) == true)
                    {
                        options.Log?.Invoke($"Track stub {stubName} not written: a file of that name exists");
                        return (resolution, Array.Empty<string>(), null);
                    }
                    var root = LearnedWriter.NewStub(record, utc, sourceFile);
                    TrackJson.WriteFile(stubPath, TrackJson.Write(root, TrackJsonLayout.Default));
                    // The stub is reloaded from disk so the returned resolution carries a parsed
                    // file; the other resolution fields remain those of the "none" match.
                    TrackFile created = TrackFile.Load(stubPath, null);
                    options.Log?.Invoke($"Track stub {stubName} created from the Track record ({record.Name}, {record.LengthMetres} m)");
                    return (resolution with { File = created }, new[] { "created stub" }, stubName);
                }
                default:
                    return (resolution, Array.Empty<string>(), null);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or TrackFileException)
        {
            options.Log?.Invoke($"Track write-back failed: {e.Message}");
            return (resolution, Array.Empty<string>(), null);
        }
    }

    private static string Describe(TrackObservation observation)
    {
        TrackFeed record = observation.Feed;
        string? file = observation.Resolution.File?.FileName ?? "no file";
        string how = observation.Resolution.MatchedBy switch
        {
            "alias" => $"alias {observation.Resolution.MatchedValue}",
            "name" => $"name ({observation.Resolution.MatchedValue})",
            _ => observation.Resolution.MatchedBy,
        };
        return $"Track {record.Code} \"{record.Name}\" {record.LengthMetres} m → {file} by {how}" +
               (observation.Learned.Count > 0 ? $"; learned: {string.Join("; ", observation.Learned)}" : "");
    }
}

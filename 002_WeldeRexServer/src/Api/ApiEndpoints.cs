/*
 * Maps the server's HTTP routes onto the web app: the snapshot and push stream, persisted
 * settings, source control (live feed, sims, replays and seeking), the track map and its
 * calibration, per-car operator overrides, report listing, serving, rebuilding and opening, and a
 * capped sink for display crash reports. Each handler parses its body with the shared readers
 * below, checks the edition and any licence guard, and only then calls TimingService or another
 * injected service. Every answer goes out through Json, Bytes, Ok or Error, so failures reach
 * clients as a JSON object with an "error" field and a status code. The crash-report rate cap
 * keeps its state in static fields shared by all requests and guarded by one lock.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeldeRex.Contracts;
using WeldeRex.Contracts.State;
using WeldeRex.Connectors.Natsoft.Replay;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Readers;
using WeldeRex.Engine;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Licensing;
using WeldeRex.Server.Phones;
using WeldeRex.Server.Push;
using WeldeRex.Server.Relay;
using WeldeRex.Server.Settings;
using WeldeRex.Server.Support;
using WeldeRex.Server.Timing;

namespace WeldeRex.Server.Api;

/// <summary>The HTTP API: the snapshot for polling, the push stream, and the remote controls
/// (source, replay).</summary>
public static partial class ApiEndpoints
{
    private static readonly TimeSpan SseHeartbeat = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Extensions ReportFile will serve. The comparer ignores case, so "Report.HTML" matches
    /// ".html". The check runs on both the requested path and the resolved file.
    /// </summary>
    private static readonly HashSet<string> ReportExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".html", ".json", ".pdf", ".png", ".jpg", ".jpeg", ".txt", ".csv" };

    /// <summary>
    /// Start of the current one-minute crash-report window, in Environment.TickCount64
    /// milliseconds. It starts at 0, so the first window runs from the tick origin.
    /// </summary>
    private static long ClientErrorWindowStart;
    /// <summary>
    /// Crash reports counted in the current window. Rejected ones are counted too, because
    /// ClientErrorAllowed increments before it compares.
    /// </summary>
    private static int ClientErrorInWindow;
    /// <summary>
    /// Both window fields are read and written only under this lock, because requests call
    /// ClientErrorAllowed concurrently.
    /// </summary>
    private static readonly object ClientErrorLock = new();

    // A crash report is one page of text; this caps the body the endpoint buffers.
    public const int ClientErrorMaxBytes = 16 * 1024;

    /// <summary>
    /// Registers every route on the app, once, at startup. The write gate is set up before any
    /// route is mapped.
    /// </summary>
    public static void MapTimingApi(this WebApplication app)
    {
        // Writes are only accepted from the laptop's own page.
        LaptopControl.UseLaptopOnlyWrites(app);

        // Does this browser hold a control credential? No state: answer and forget.
        app.MapGet("/api/access", (HttpContext context) =>
            Bytes(LaptopControl.HasControl(context) ? """{"control":true}"""u8.ToArray() : """{"control":false}"""u8.ToArray()));

        // The address a phone reaches this server on — or none, while this copy isn't driving one.
        app.MapGet("/api/lan", (HttpContext context, TimingService timing, PhoneService phones) =>
        {
            // The sim edition looks up this machine's own LAN address. Otherwise the address comes
            // from PhoneService's current choice, and it is null when nothing is chosen, which
            // makes Url null.
            var address = timing.Paths.Edition.IsSim ? LanAddress.Find() : phones.Chosen()?.Address;
            var port = context.Connection.LocalPort;
            return Json(new LanInfo { Url = address is null ? null : $"http://{address}:{port}/" });
        });

        // The current shareable snapshot, for polling/debugging.
        app.MapGet("/api/state", (IScreenStatePublisher hub) => Bytes(hub.CurrentSnapshot().Json));

        // The push stream: Server-Sent Events, one event per changed snapshot.
        app.MapGet("/api/stream", StreamAsync);

        // The phone channel.
        PhoneEndpoints.MapPhoneApi(app);

        SupportEndpoints.MapSupportApi(app);

        // A car's page: its own laps, result, position and splits.
        app.MapGet(
            "/api/cars/{number}",
            (string number, TimingService timing) =>
            {
                // GetCar returns null for a number not entered in the session, and that case
                // answers 404 rather than an empty object.
                CarView? car = timing.GetCar(number);
                return car is not null
                    ? Json(car)
                    : Error(StatusCodes.Status404NotFound, $"car {number} is not entered in this session");
            });

        // Persisted settings. GET: the current settings; PUT: a JSON object of setting names to new
        // values, merged over what's there. A value that is rejected means nothing is saved, and the
        // response echoes what was actually applied.
        app.MapGet(
            "/api/settings",
            (SettingsStore settings, TimingService timing) =>
                Json(settings.Current.DisplayJson(timing.Paths.Edition.IsSim, settings.RelayKeys)));

        // The series categories.
        CategoriesApi.MapCategoriesApi(app);

        // The flow is: parse the body, refuse keys the sim edition doesn't have, apply the patch
        // to the store, then push only the settings that changed into the running TimingService.
        app.MapPut(
            "/api/settings",
            async (HttpRequest request, SettingsStore settings, TimingService timing) =>
            {
                // Null covers an empty body, invalid JSON, and JSON that isn't an object, such as
                // an array; all three answer 400.
                var patch = await ReadObjectAsync(request);
                if (patch is null)
                {
                    return Error(
                        StatusCodes.Status400BadRequest,
                        "the body must be a JSON object of settings");
                }

                // The sim edition has no Natsoft recordings folder.
                if (timing.Paths.Edition.IsSim && patch.ContainsKey("natsoft_recording_dir"))
                {
                    return Error(
                        StatusCodes.Status400BadRequest, "the sim edition has no Natsoft recordings folder");
                }

                // The sim edition has no relay uplink.
                if (timing.Paths.Edition.IsSim &&
                    (patch.ContainsKey("relay_enabled")
                     || patch.ContainsKey("relay_url")
                     || patch.ContainsKey("relay_token")))
                {
                    return Error(StatusCodes.Status400BadRequest, "the sim edition has no relay uplink");
                }

                // The sims have no pit speed setting.
                if (timing.Paths.Edition.IsSim
                    && (patch.ContainsKey("pit_speed_kmh") || patch.ContainsKey("pit_limit_kmh")
                        || patch.ContainsKey("pit_length_mode") || patch.ContainsKey("pit_length_m")))
                {
                    return Error(StatusCodes.Status400BadRequest, "the sim edition has no pit speed setting");
                }

                // +1 lap is a Natsoft time-certain race setting.
                if (timing.Paths.Edition.IsSim && patch.ContainsKey("plus_one_lap"))
                {
                    return Error(StatusCodes.Status400BadRequest, "the sim edition has no +1 lap setting (Natsoft time-certain races only)");
                }

                // The sim edition reads stopping out of iRacing — no threshold to set.
                if (timing.Paths.Edition.IsSim && patch.ContainsKey("stopped_after_s"))
                {
                    return Error(StatusCodes.Status400BadRequest, "the sim edition reads stopped cars from iRacing; there is no threshold to set");
                }

                // All edition refusals above run before this point, so a patch that mixes valid
                // keys with one refused key saves nothing. The old settings are kept so the
                // applied result can be diffed against them.
                var before = settings.Current;
                // ApplyPatch gives either the new settings or an error text. When it gives
                // neither, the fallback message "invalid settings" is used.
                var (updated, error) = settings.ApplyPatch(patch);
                if (updated is null)
                {
                    return Error(StatusCodes.Status400BadRequest, error ?? "invalid settings");
                }

                // TeamCars is compared in order, so reordering the same cars counts as a change.
                // Category maps are sorted by key before comparing, so {"7":"A","3":"B"} and
                // {"3":"B","7":"A"} count as equal whatever their enumeration order.
                if (updated.TeamName != before.TeamName ||
                    !updated.TeamCars.SequenceEqual(before.TeamCars) ||
                    !updated.TeamCarCategories.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                        .SequenceEqual(before.TeamCarCategories.OrderBy(kv => kv.Key, StringComparer.Ordinal)))
                {
                    timing.ApplyTeam(updated);
                }
                // Each apply call runs only when its own setting differs from before. A PUT that
                // leaves a setting as it was never calls that setting's apply method.
                if (updated.StoppedAfterS != before.StoppedAfterS)
                {
                    timing.ApplyStoppedAfter(updated);
                }
                if (updated.KerbHopsInvalidate != before.KerbHopsInvalidate)
                {
                    timing.ApplyKerbHopsInvalidate(updated);
                }
                if (updated.PitSpeedKmh != before.PitSpeedKmh)
                {
                    timing.ApplyPitSpeed(updated);
                }

                // The pit length is compared through its nullable form, so switching between "no
                // length" and a length also counts as a change.
                if (updated.PitLengthOrNull != before.PitLengthOrNull)
                {
                    timing.ApplyPitLength(updated);
                }
                // Compared key-sorted, like the team categories, so a mere change in dictionary
                // order doesn't trigger ApplyPlusOneLap.
                if (!updated.PlusOneLap.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                        .SequenceEqual(before.PlusOneLap.OrderBy(kv => kv.Key, StringComparer.Ordinal)))
                {
                    timing.ApplyPlusOneLap(updated);
                }
                // A colour-only change also goes through ApplyTeam, the same path as the team
                // name, cars and categories.
                if (!updated.TeamCarColours.SequenceEqual(before.TeamCarColours))
                {
                    timing.ApplyTeam(updated);
                }

                // The echo is built from the settings the store actually applied, not from the
                // request's own values.
                return Json(updated.DisplayJson(timing.Paths.Edition.IsSim, settings.RelayKeys));
            });

        // The streaming and sharing warning: read it, and acknowledge it (sim edition only).
        app.MapGet("/api/streaming-warning", (SettingsStore settings, ProductLicence licence) =>
            Json(StreamingWarning.Json(licence, settings.Current, 1)));
        // Refused with 409 unless the licence is the sim one. Note that this check reads
        // ProductLicence, not TimingService's edition.
        app.MapPost("/api/streaming-warning/acknowledge", (SettingsStore settings, ProductLicence licence) =>
        {
            if (!licence.IsSim)
            {
                return Error(StatusCodes.Status409Conflict, "only Allavel Sim has the streaming and sharing warning");
            }
            // The same version number, 1, is passed here and to both Json calls on these routes,
            // so the acknowledgment and the displayed warning refer to the same version. The time
            // is recorded in UTC.
            var updated = settings.AcknowledgeStreamingWarning(1, DateTimeOffset.UtcNow);
            return Json(StreamingWarning.Json(licence, updated, 1));
        });

        app.MapPost(
            "/api/source/iracing",
            async (TimingService timing) =>
            {
                // Outside the sim edition this answers 409 before anything starts. Otherwise it
                // awaits the start and then answers {"ok":true}.
                if (!timing.Paths.Edition.IsSim)
                {
                    return Error(StatusCodes.Status409Conflict, "iRacing is timed by Allavel Sim");
                }

                await timing.StartIRacingAsync();
                return Ok();
            });

        // Start timing the installed sims (sim edition only).
        app.MapPost(
            "/api/source/sims",
            async (TimingService timing) =>
            {
                if (!timing.Paths.Edition.IsSim)
                {
                    return Error(StatusCodes.Status409Conflict, "the sims are timed by Allavel Sim");
                }

                await timing.StartSimsAsync();
                return Ok();
            });

        // Each sim's setup, checked and — on demand — repaired (sim edition only).
        app.MapGet("/api/sims/setup", (TimingService timing) =>
        {
            // Setup status is read only in the sim edition; the other edition gets 409.
            if (!timing.Paths.Edition.IsSim)
            {
                return Error(StatusCodes.Status409Conflict, "only Allavel Sim reads the sims");
            }

            // Each status goes through SimSetupJson and is wrapped as {"sims":[...]}.
            return Json(
                new { sims = timing.SimSetupStatuses().Select(SimSetupJson).ToList() });
        });

        app.MapPost(
            "/api/sims/setup/{sim}",
            (string sim, TimingService timing) =>
            {
                if (!timing.Paths.Edition.IsSim)
                {
                    return Error(StatusCodes.Status409Conflict, "only Allavel Sim reads the sims");
                }

                // FromCode gives null for an unknown code. SimId.None is refused as well, so the
                // "no sim" value can never reach FixSimSetup.
                var id = SimReader.FromCode(sim);
                if (id is null or SimId.None)
                {
                    return Error(StatusCodes.Status404NotFound, $"no sim '{sim}' to set up (acc, ac, rf2 or lmu)");
                }

                // The fix's own result is returned alongside a fresh list of every sim, so the
                // client can redraw all rows from one answer.
                var status = timing.FixSimSetup(id.Value);
                return Json(new { status = status, sims = timing.SimSetupStatuses().Select(SimSetupJson).ToList() });
            });

        // Starts the live feed. Three checks run first, in this order: the edition, the licence
        // guard, and then the body.
        app.MapPost(
            "/api/source/live",
            async (HttpRequest request, SettingsStore settings, TimingService timing) =>
            {
                if (timing.Paths.Edition.IsSim)
                {
                    return Error(
                        StatusCodes.Status409Conflict, "Allavel Sim times iRacing; Natsoft is timed by WeldeRex");
                }
                // A non-null guard is a ready-made response to send back as it is; null means the
                // check passed.
                var guard = LicenceSpotChecks.SourceGuard(request.HttpContext);
                if (guard is not null)
                {
                    return guard;
                }

                // allowEmpty turns an empty body into {}, so an empty POST starts with the saved
                // host and port. A malformed or non-object body still answers 400.
                var body = await ReadObjectAsync(request, allowEmpty: true);
                if (body is null)
                {
                    return Error(StatusCodes.Status400BadRequest, "the body must be a JSON object { \"host\", \"port\" }");
                }

                // The saved host and port are the defaults, and each field present in the body
                // overrides one of them. A JSON null reads as absent here, because the indexer
                // returns null for it.
                var host = settings.Current.NatsoftHost;
                var port = settings.Current.NatsoftPort;
                if (body["host"] is { } hostNode)
                {
                    if (hostNode is not JsonValue hostValue ||
                        !hostValue.TryGetValue<string>(out var hostText) ||
                        hostText.Trim().Length == 0)
                    {
                        return Error(StatusCodes.Status400BadRequest, "host must be a host name or address");
                    }

                    host = hostText.Trim();
                }

                if (body["port"] is { } portNode)
                {
                    // TryGetValue<int> refuses 5000.5 and the string "5000", and the range check
                    // refuses 0 and 70000.
                    if (portNode is not JsonValue portValue ||
                        !portValue.TryGetValue<int>(out var portNumber) ||
                        portNumber is < 1 or > 65535)
                    {
                        return Error(StatusCodes.Status400BadRequest, "port must be a port number 1–65535");
                    }

                    port = portNumber;
                }

                await timing.StartLiveAsync(host, port);
                return Ok();
            });

        // A crash report from the bundled display: the message, where the code was, and the stack
        // are written to the server log.
        //
        // Bounded: the body is read at most ClientErrorMaxBytes (then 413), fields are clamped,
        // control characters are neutralised, and a server-wide rate cap keeps the log from flooding.
        app.MapPost("/api/client-error", async (HttpRequest request, ILogger<ServerPaths> log) =>
        {
            // The size check decides first: an oversized body answers 413 even if it would have
            // parsed.
            var (body, tooLarge) = await ReadBoundedObjectAsync(request, ClientErrorMaxBytes);
            if (tooLarge)
            {
                return Error(StatusCodes.Status413PayloadTooLarge, "the body is too large");
            }
            if (body is null)
            {
                return Error(StatusCodes.Status400BadRequest, "the body must be a JSON object { \"where\", \"message\", \"stack\" }");
            }
            // The request answers 200 even when the rate cap drops it from the log, so the display
            // has no reason to retry.
            if (ClientErrorAllowed(Environment.TickCount64))
            {
                // The fields are capped at 120, 500 and 1500 characters. A missing or non-string
                // field logs as an empty string.
                log.LogWarning("Display error in the web app: {Where}: {Message} | {Stack}",
                    ClientErrorText(body["where"], 120), ClientErrorText(body["message"], 500), ClientErrorText(body["stack"], 1500));
            }
            return Ok();
        });

        app.MapPost(
            "/api/source/replay",
            async (HttpRequest request, FilesCatalog files, TimingService timing) =>
            {
                // Unlike the live source, replay has no edition check; only the licence guard runs
                // before the body is read.
                var guard = LicenceSpotChecks.SourceGuard(request.HttpContext);
                if (guard is not null)
                {
                    return guard;
                }

                var body = await ReadObjectAsync(request);
                if (body is null)
                {
                    return Error(
                        StatusCodes.Status400BadRequest,
                        "the body must be a JSON object { \"file\", \"speed\" }");
                }

                // A missing or non-string "file" becomes null and is handed to Resolve as is.
                // Whenever Resolve gives null, the answer is a 404 naming the requested file.
                string? file =
                    (body["file"] as JsonValue)?.TryGetValue(out string? replayFile) == true ? replayFile : null;
                string? path = files.Resolve(file);
                if (path is null)
                {
                    return Error(StatusCodes.Status404NotFound, $"not a replayable file: {file}");
                }

                // With no "speed" field, or "speed": null, the replay runs at 10. A value that is
                // present must be a number that IsValidSpeed accepts.
                double speed = 10;
                if (body["speed"] is { } speedNode)
                {
                    if (!TryDouble(speedNode, out speed) || !NatsoftReplayer.IsValidSpeed(speed))
                    {
                        return Error(
                            StatusCodes.Status400BadRequest,
                            "speed must be 1, 2, 5, 10, 30, 60 or 0 (instant)");
                    }
                }

                await timing.StartReplayAsync(path, speed, null);
                return Ok();
            });

        // Freeze the replay at the TOD being shown.
        app.MapPost(
            "/api/source/pause",
            (TimingService timing) => timing.Pause() ? Ok() : Error(StatusCodes.Status409Conflict, "no replay is running"));

        app.MapPost(
            "/api/source/resume",
            (TimingService timing) => timing.Resume() ? Ok() : Error(StatusCodes.Status409Conflict, "no replay is running"));

        // Back to the start of the replay.
        app.MapPost(
            "/api/source/seek-start",
            async (TimingService timing) =>
            {
                // A false result means no replay is running, which answers 409.
                // SeekFailedException answers 500 carrying its own message.
                try
                {
                    return await timing.SeekToStartAsync()
                        ? Ok()
                        : Error(StatusCodes.Status409Conflict, "no replay is running");
                }
                catch (SeekFailedException exception)
                {
                    return Error(StatusCodes.Status500InternalServerError, exception.Message);
                }
            });

        // Where the open file's records are — for the replay control's slider.
        app.MapGet(
            "/api/source/index",
            (TimingService timing) =>
            {
                // IndexJson is already serialised JSON and is sent unchanged through Bytes; null
                // means no replay is open.
                var map = timing.IndexJson();
                return map is null ? Error(StatusCodes.Status409Conflict, "no replay is running") : Bytes(map);
            });

        // Jump anywhere a replay can go. `tod` is the file's TOD (seconds, the scale of the index map
        // above); `record` is the index of the last record to apply (-1: the very start).
        app.MapPost(
            "/api/source/seek",
            async (HttpRequest request, TimingService timing) =>
            {
                var body = await ReadObjectAsync(request);
                if (body is null)
                {
                    return Error(
                        StatusCodes.Status400BadRequest,
                        "the body must be a JSON object {\"tod\": seconds} or {\"record\": index}");
                }

                // The body must have exactly one key, and that key must be "tod" or "record".
                // {"tod":5,"record":3} fails on the count, and {"x":1} fails on the XOR because
                // both tests are false.
                if (body.Count != 1 ||
                    !(body.ContainsKey("tod") ^ body.ContainsKey("record")))
                {
                    return Error(
                        StatusCodes.Status400BadRequest,
                        "send exactly one of \"tod\" (file TOD, seconds) or \"record\" (index of the last record to apply, −1 for the start)");
                }

                int? record = null;
                double? tod = null;
                if (body.ContainsKey("record"))
                {
                    // The record must be a JSON integer of -1 or more. -1 seeks to the very start,
                    // and 2.5 or "3" are refused.
                    if (body["record"] is not JsonValue recordValue ||
                        !recordValue.TryGetValue<int>(out int index) ||
                        index < -1)
                    {
                        return Error(StatusCodes.Status400BadRequest, "record must be an integer, −1 or more");
                    }

                    record = index;
                }
                else
                {
                    // The TOD must be a JSON number and finite; strings are refused by TryDouble.
                    if (body["tod"] is not { } todNode ||
                        !TryDouble(todNode, out double todSeconds) ||
                        !double.IsFinite(todSeconds))
                    {
                        return Error(StatusCodes.Status400BadRequest, "tod must be a number of seconds (the file's TOD)");
                    }

                    tod = todSeconds;
                }

                // The upper bound is checked only when the replay reports a total. With 500
                // records, record 500 is refused with "−1 … 499". With no total, the record goes
                // to SeekAsync unchecked.
                if (record is int at && timing.ReplayTotalRecords is int total && at >= total)
                {
                    return Error(StatusCodes.Status400BadRequest, $"record must be −1 … {total - 1}");
                }

                SeekResult? result;
                try
                {
                    // Cancellation answers 409, and the message tells apart a replay that stopped
                    // meanwhile from no replay at all. A null result also means no replay.
                    result = await timing.SeekAsync(record, tod);
                }
                catch (OperationCanceledException)
                {
                    return Error(
                        StatusCodes.Status409Conflict,
                        timing.ReplayActive ? "the replay stopped before the seek ran" : "no replay is running");
                }
                catch (SeekFailedException exception)
                {
                    return Error(StatusCodes.Status500InternalServerError, exception.Message);
                }

                return result is null
                    ? Error(StatusCodes.Status409Conflict, "no replay is running")
                    : Json(result);
            });

        app.MapPost(
            "/api/source/stop",
            async (TimingService timing) =>
            {
                // Answers {"ok":true} once StopAsync completes, whether or not a source was
                // running.
                await timing.StopAsync();
                return Ok();
            });

        app.MapPost(
            "/api/source/speed",
            async (HttpRequest request, TimingService timing) =>
            {
                var body = await ReadObjectAsync(request);
                // An empty or invalid body, a missing speed, or a speed IsValidSpeed refuses all
                // answer 400. A valid speed with no replay running answers 409.
                if (body?["speed"] is not { } node ||
                    !TryDouble(node, out double speed) ||
                    !NatsoftReplayer.IsValidSpeed(speed))
                {
                    return Error(StatusCodes.Status400BadRequest, "speed must be 1, 2, 5, 10, 30, 60 or 0 (instant)");
                }

                return timing.SetSpeed(speed)
                    ? Ok()
                    : Error(StatusCodes.Status409Conflict, "no replay is running");
            });

        // Generate the report now, with what the session holds, instead of waiting out the grace period.
        app.MapPost(
            "/api/finalize",
            (TimingService timing) => timing.FinalizeNow()
                ? Ok()
                : Error(StatusCodes.Status409Conflict, "no session is running (or it has already ended)"));

        // The session's track map, what this PC has learned, and the track library.
        app.MapGet(
            "/api/track",
            (TimingService timing) =>
            {
                // The map comes from a fresh capture of the session, not from the library. A null
                // Last reads as an empty learned list with a null stub.
                var state = timing.Capture(DateTime.UtcNow);
                var library = timing.Tracks.Library();
                var learned = timing.Tracks.Last;
                return Json(
                    new
                    {
                        map = state.Snapshot.Session.Track.Map,
                        map_version = state.Snapshot.Session.Track.MapVersion,
                        learned = learned?.Learned ?? Array.Empty<string>(),
                        learned_stub = learned?.CreatedStub,
                        library = new
                        {
                            files = library.Files.Select(f => new
                            {
                                file_name = f.FileName, code = f.Code, aliases = f.Aliases,
                                primary_code = f.PrimaryCode, venue = f.Venue, length_metres = f.LengthMetres, name = f.Name, has_outline = f.HasOutline,
                                start_finish_source = f.StartFinishSource,
                            }),
                            skipped = library.Skipped.Select(s => new { file_name = s.FileName, reason = s.Reason }),
                        },
                    });
            });

        // Move the session's start/finish to the posted distance along the outline.
        app.MapPut("/api/track/calibration", async (HttpRequest request, TimingService timing) =>
        {
            // start_finish_d must be a finite JSON number in metres. Whether the calibration
            // succeeds is decided by CalibrateTrack's outcome.
            var body = await ReadObjectAsync(request);
            if (body?["start_finish_d"] is not { } node || !TryDouble(node, out double d) || !double.IsFinite(d))
            {
                return Error(StatusCodes.Status400BadRequest,
                    "the body must be a JSON object { \"start_finish_d\": metres along the outline }");
            }
            var outcome = timing.CalibrateTrack(d);
            return outcome.Ok
                ? Json(new { ok = true, map = outcome.Map, map_version = outcome.MapVersion, changes = outcome.Changes })
                : Error(StatusCodes.Status400BadRequest, outcome.Error ?? "calibration failed");
        });

        // Assign the session's circuit by library file.
        app.MapPut("/api/track/assign", async (HttpRequest request, TimingService timing) =>
        {
            var body = await ReadObjectAsync(request);
            // When TryGetValue fails, the || short-circuits, so Trim never runs on a null
            // selection. A blank or whitespace-only name answers 400, and the name is trimmed
            // before Assign.
            if ((body?["file"] as JsonValue)?.TryGetValue(out string? selected) != true || selected.Trim().Length == 0)
            {
                return Error(StatusCodes.Status400BadRequest,
                    "the body must be a JSON object { \"file\": \"SURF.json\" }");
            }
            var outcome = timing.Tracks.Assign(selected.Trim());
            if (!outcome.Ok)
            {
                return Error(StatusCodes.Status400BadRequest, outcome.Error ?? "could not assign the circuit");
            }
            // The refreshed map, so the client shows the assigned circuit at once.
            var capture = timing.Capture(DateTime.UtcNow);
            // The capture is taken after Assign, so the returned map and map_version already
            // reflect the newly assigned circuit.
            return Json(new
            {
                ok = true,
                changes = outcome.Changes,
                map = capture.Snapshot.Session.Track.Map,
                map_version = capture.Snapshot.Session.Track.MapVersion,
            });
        });

        // Export what this copy has learned as circuit files.
        app.MapPost("/api/track/export_learned", (TimingService timing, ServerInfo info) =>
        {
            try
            {
                // The export is tagged with "Product Version" and the current UTC time. IO and
                // permission failures answer 409; any other exception is not caught here.
                var (path, count) = timing.Tracks.ExportLearned(
                    $"{info.Product} {info.Version}", DateTime.UtcNow);
                return Json(new { ok = true, folder = path, exported = count });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { return Error(StatusCodes.Status409Conflict, $"cannot write the export: {e.Message}"); }
        });

        // A car's to-go time overrides: set fields (seconds, or null to clear one), or clear them all.
        app.MapPut("/api/to_go/overrides", async (HttpRequest request, TimingService timing) =>
        {
            var body = await ReadObjectAsync(request);
            if (body is null)
            {
                return Error(StatusCodes.Status400BadRequest,
                    """the body must be a JSON object { "car", "lap_s" | "out_lap_s" | "pit_lane_s" | "sigma_s" | "pace_margin_s": seconds or null, "clear": true }""");
            }
            // The car must be a non-blank JSON string, such as "12". A number like 12 is refused.
            // The number is used trimmed from here on.
            if ((body["car"] as JsonValue)?.TryGetValue(out string? carNumber) != true || carNumber.Trim().Length == 0)
            {
                return Error(StatusCodes.Status400BadRequest, "car must be the car number as a string, e.g. \"12\"");
            }

            // "clear": false is accepted and simply leaves remove false. Only a JSON boolean is
            // accepted for clear.
            var remove = false;
            var values = new Dictionary<string, double?>(StringComparer.Ordinal);
            // Every key is validated before anything is applied. The first bad key ends the
            // request with 400, and SetToGoOverrideAsync is never reached.
            foreach ((string key, JsonNode? valueNode) in body)
            {
                if (key == "car")
                {
                    continue;
                }
                if (key == "clear")
                {
                    if ((valueNode as JsonValue)?.TryGetValue(out bool flag) == true)
                    {
                        remove = flag;
                        continue;
                    }
                    return Error(StatusCodes.Status400BadRequest, "clear must be true or false");
                }
                if (!ToGoFields.All.Contains(key))
                {
                    return Error(StatusCodes.Status400BadRequest,
                        $"unknown field {key}: use lap_s, out_lap_s, pit_lane_s, sigma_s, pace_margin_s or clear");
                }

                // A JSON null keeps seconds null, and that entry asks for the field to be cleared
                // rather than set.
                double? seconds = null;
                if (valueNode is not null)
                {
                    if (!TryDouble(valueNode, out double parsed))
                    {
                        return Error(StatusCodes.Status400BadRequest, $"{key} must be a number of seconds, or null to clear it");
                    }

                    seconds = parsed;
                }
                // ToGoFields.Problem gives a rejection text per field, or null when the value is
                // acceptable; a null seconds value is checked the same way.
                string? problem = ToGoFields.Problem(key, seconds);
                if (problem is not null)
                {
                    return Error(StatusCodes.Status400BadRequest, problem);
                }
                values[key] = seconds;
            }

            // {"car":"12"} on its own, or with "clear": false, has nothing to apply, so it answers
            // 400.
            if (!remove && values.Count == 0)
            {
                return Error(
                    StatusCodes.Status400BadRequest,
                    """nothing to change: send a field (seconds or null) or "clear": true""");
            }

            (ToGoOverridesView? displayed, int status, string? error) =
                await timing.SetToGoOverrideAsync(carNumber.Trim(), values, remove);
            // A null view means the change wasn't applied, and the status code returned by
            // SetToGoOverrideAsync is used as the response status.
            return displayed is null
                ? Error(status, error ?? "not applied")
                : Json(new { ok = true, car = carNumber.Trim(), to_go = displayed });
        });

        // The operator's car-out decision: true/false sets it, null goes back to the feed's own reading.
        app.MapPut("/api/cars/{number}/out", async (string number, HttpRequest request, TimingService timing) =>
        {
            var body = await ReadObjectAsync(request);
            // TryGetPropertyValue tells apart {"out":null}, which passes with a null node and
            // reverts to the feed's reading, from {}, which is refused.
            if (body is null || !body.TryGetPropertyValue("out", out JsonNode? node))
            {
                return Error(StatusCodes.Status400BadRequest,
                    """the body must be a JSON object { "out": true | false | null }""");
            }

            bool? isOut = null;
            if (node is not null)
            {
                if (node is not JsonValue value || !value.TryGetValue(out bool flag))
                {
                    return Error(StatusCodes.Status400BadRequest, "out must be true, false or null");
                }
                isOut = flag;
            }
            // The edition check comes after body validation, so a malformed body in the sim
            // edition gets the body error first.
            if (timing.Paths.Edition.IsSim)
            {
                return Error(StatusCodes.Status400BadRequest, "the sim edition reads retirements from the sim");
            }

            // The car number is trimmed. A false result from SetCarOutAsync answers 404.
            return await timing.SetCarOutAsync(number.Trim(), isOut)
                ? Json(new { ok = true, car = number.Trim(), @out = isOut })
                : Error(StatusCodes.Status404NotFound, $"car {number.Trim()} is not entered in this session");
        });

        // The replayable files and their folders, as listed by FilesCatalog, serialised as they
        // come.
        app.MapGet("/api/files", async (FilesCatalog files) => Json(await files.ListAsync()));
        app.MapGet("/api/replay_folders", async (FilesCatalog files) => Json(await files.FoldersAsync()));
        // The reports this copy has produced.
        app.MapGet("/api/reports", (TimingService timing) => Json(timing.Reports.All));
        app.MapGet("/api/reports/finishing", (TimingService timing) =>
            Json(new { in_progress = timing.Reports.LiveJobs }));
        app.MapGet("/api/reports/left-out", (TimingService timing) => Json(timing.Reports.LeftOut));

        // Report content serving.
        app.MapGet(
            "/reports/{**path}",
            (string path, TimingService timing) => ReportFile(path, timing));

        // The report options, applied to this copy's next generation.
        app.MapGet("/api/reports/options", (TimingService timing) => Json(timing.Reports.Options.ToJson()));
        // A null body, whether empty or invalid, is passed to Update as it is, and Update decides.
        // A non-null return is an error text, and nothing else answers 400.
        app.MapPut("/api/reports/options", async (HttpRequest request, TimingService timing) =>
        {
            var body = await ReadObjectAsync(request);
            var error = timing.Reports.Options.Update(body);
            return error is not null
                ? Error(StatusCodes.Status400BadRequest, error)
                : Json(timing.Reports.Options.ToJson());
        });

        // The report templates.
        app.MapGet("/api/reports/templates", ExportApi.Templates);

        // Re-cut an existing report from its own archived JSON; `weekend: true` re-cuts the whole
        // weekend instead.
        app.MapPost("/api/reports/rebuild", async (HttpRequest request, TimingService timing) =>
        {
            // The report licence guard runs before the body is read.
            var guard = LicenceSpotChecks.ReportGuard(request.HttpContext);
            if (guard is not null)
            {
                return guard;
            }

            var body = await ReadObjectAsync(request);
            // The path must be a JSON string. weekend is true only for the JSON literal true, so
            // "true" or 1 both read as false.
            var path = (body?["path"] as JsonValue)?.TryGetValue(out string? p) == true ? p : null;
            var weekend = body?["weekend"] is JsonNode n && n.GetValueKind() == JsonValueKind.True;
            if (string.IsNullOrWhiteSpace(path))
            {
                return Error(StatusCodes.Status400BadRequest, "path (a report.html under data/) is needed");
            }

            // A false result from Rebuild answers 404.
            return timing.Reports.Rebuild(path, weekend)
                ? Json(new { ok = true, weekend })
                : Error(StatusCodes.Status404NotFound, "no such session report");
        });

        // Send a meeting folder through the relay, on demand.
        if (RelayServices.Registered(app.Services))
        {
            // Mapped only when relay services are registered. Without them, this path falls to the
            // /api catch-all and answers 404.
            app.MapPost("/api/reports/send-weekend", async (HttpRequest request, ReportSender sender) =>
            {
                var body = await ReadObjectAsync(request);
                string? meeting = (body?["meeting"] as JsonValue)?.TryGetValue(out string? m) == true ? m : null;
                if (string.IsNullOrWhiteSpace(meeting))
                {
                    return Error(StatusCodes.Status400BadRequest, "meeting (a meeting folder) is needed");
                }

                // queued echoes whatever SendMeeting returns for the meeting folder.
                return Json(new { ok = true, queued = sender.SendMeeting(meeting) });
            });
        }

        app.MapPost(
            "/api/reports/show-folder",
            async (HttpRequest request, TimingService timing) =>
            {
                var body = await ReadObjectAsync(request);
                string? path = (body?["path"] as JsonValue)?.TryGetValue(out string? p) == true ? p : null;
                // On any OS other than Windows this answers 400 even when a path is given.
                if (string.IsNullOrWhiteSpace(path) || !OperatingSystem.IsWindows())
                {
                    return Error(StatusCodes.Status400BadRequest, "path is needed (Windows only)");
                }

                // Only a path that ResolveFile maps to a full path is passed on to the file
                // browser; anything else answers 404.
                string? full = timing.Reports.ResolveFile(path);
                if (full is null)
                {
                    return Error(StatusCodes.Status404NotFound, "not found");
                }

                // "/select,<full>" goes as one ArgumentList entry with UseShellExecute off. The
                // process is not waited on, so Ok returns straight away.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
                {
                    ArgumentList = { $"/select,{full}" }, UseShellExecute = false,
                });
                return Ok();
            });

        // Open a report file in the computer's own app for its type.
        app.MapPost(
            "/api/reports/open",
            async (HttpContext context, TimingService timing) =>
            {
                var body = await ReadObjectAsync(context.Request);
                string? path = (body?["path"] as JsonValue)?.TryGetValue(out string? p) == true ? p : null;
                if (string.IsNullOrWhiteSpace(path))
                {
                    return Error(StatusCodes.Status400BadRequest, "path (a report .html or .pdf under the reports folder) is needed");
                }
                // ReportOpener decides what counts as a report file, and null answers 404.
                string? full = ReportOpener.Resolve(timing.Reports, path);
                if (full is null)
                {
                    return Error(StatusCodes.Status404NotFound, "not a report file");
                }
                // An IReportLauncher registered in DI is used when one exists; otherwise
                // ShellReportLauncher.Instance is used.
                IReportLauncher launcher = context.RequestServices.GetService<IReportLauncher>() ?? ShellReportLauncher.Instance;
                return launcher.Open(full)
                    ? Json(new { ok = true })
                    : Error(StatusCodes.Status500InternalServerError, "could not open the report on this PC");
            });

        // The reports browser's table.
        ExportApi.MapExportApi(app);

        // An API path nothing else handled is an API miss, not a page.
        app.Map("/api/{**rest}", () => Error(StatusCodes.Status404NotFound, "no such API"));
    }

    // A report file under the reports folder, by extension; anything else is not found.
    private static IResult ReportFile(string path, TimingService timing)
    {
        // Both the requested path and the file it resolves to must carry a listed extension. A
        // request for "x.html" that resolves to a file with an unlisted extension is still a 404.
        if (string.IsNullOrWhiteSpace(path) ||
            !ReportExtensions.Contains(Path.GetExtension(path)) ||
            timing.Reports.ResolveFile(path) is not { } full ||
            !ReportExtensions.Contains(Path.GetExtension(full)))
        {
            return Error(StatusCodes.Status404NotFound, "not found");
        }

        // The content type follows the resolved file's extension, lowercased first. ".txt" takes
        // the default, text/plain.
        string contentType = Path.GetExtension(full).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpeg" or ".jpg" => "image/jpeg",
            ".csv" => "text/csv; charset=utf-8",
            _ => "text/plain; charset=utf-8",
        };
        return Results.File(full, contentType);
    }

    // A crash report field, clipped to max characters, on one line, with control characters
    // neutralised.
    public static string ClientErrorText(string text, int max)
    {
        // Clipping happens before line ends are rewritten, so max counts input characters. The
        // output can be longer, because each line end becomes the three characters " / ".
        string clipped = text.Length > max ? text[..max] : text;
        var message = new System.Text.StringBuilder(clipped.Length);
        for (int i = 0; i < clipped.Length; i++)
        {
            char ch = clipped[i];
            switch (ch)
            {
                // A line end becomes a visible mark, so a posted stack trace stays one line:
                // LF, CR (a CRLF counts as one), and the C1 / Unicode line separators.
                case '\n':
                case '\r':
                case '\u0085':
                case '\u2028':
                case '\u2029':
                    // A CR followed by LF is consumed as one line end, so "a\r\nb" becomes "a / b"
                    // rather than "a /  / b".
                    if (ch == '\r' && i + 1 < clipped.Length && clipped[i + 1] == '\n')
                    {
                        i++;
                    }
                    message.Append(" / ");
                    break;
                // Any other control character is neutralised to a space; printable text passes through.
                default:
                    // A tab or NUL becomes a space, and all other characters are copied unchanged.
                    message.Append(char.IsControl(ch) ? ' ' : ch);
                    break;
            }
        }

        return message.ToString();
    }

    // The body, buffered up to a cap: (null, true) on oversize — the endpoint answers 413 there.
    private static async Task<(JsonObject? Body, bool TooLarge)> ReadBoundedObjectAsync(HttpRequest request, int maxBytes)
    {
        // With no Content-Length, for example a chunked body, this comparison is false and the
        // read loop below enforces the cap.
        if (request.ContentLength > maxBytes)
        {
            return (null, true);
        }
        // The buffer is one byte over the cap, so overflow can be detected. With a 16384-byte cap,
        // reading 16385 bytes makes total exceed maxBytes and answers 413.
        var data = new byte[maxBytes + 1];
        int total = 0;
        while (total < data.Length)
        {
            int read = await request.Body.ReadAsync(data.AsMemory(total));
            if (read == 0)
            {
                break;
            }
            total += read;
        }
        if (total > maxBytes)
        {
            return (null, true); // a body that outruns the content-length gate — same 413
        }
        try
        {
            // Valid JSON that isn't an object, such as an array, gives (null, false), and the
            // endpoint answers 400.
            return (JsonNode.Parse(data.AsSpan(0, total)) as JsonObject, false);
        }
        catch (JsonException)
        {
            return (null, false);
        }
    }

    /// <summary>
    /// A fixed 60-second window allowing 30 reports. For example, reports at 0 s…59 s log the first
    /// 30 and drop the rest, and the first report at 60 s or later opens a new window.
    /// </summary>
    private static bool ClientErrorAllowed(long nowMs)
    {
        lock (ClientErrorLock)
        {
            if (nowMs - ClientErrorWindowStart >= 60_000)
            {
                ClientErrorWindowStart = nowMs;
                ClientErrorInWindow = 0;
            }

            // The counter increments even past the cap, so it keeps growing until the next window
            // resets it.
            return ++ClientErrorInWindow <= 30;
        }
    }

    // One JSON string field of a crash body, cleaned for the log line; a missing or non-string
    // field reads as empty, so a half-formed report still lands.
    internal static string ClientErrorText(JsonNode? n, int max) =>
        n is JsonValue value && value.TryGetValue(out string? text) ? ClientErrorText(text, max) : "";

    /// <summary>
    /// Reads the whole body as text. An empty or whitespace body gives null, or {} when allowEmpty
    /// is set. Invalid JSON or a non-object body gives null.
    /// </summary>
    private static async Task<JsonObject?> ReadObjectAsync(HttpRequest request, bool allowEmpty = false)
    {
        string body;
        using (var reader = new StreamReader(request.Body))
        {
            body = await reader.ReadToEndAsync();
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            return allowEmpty ? new JsonObject() : null;
        }

        try
        {
            return JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts only a JSON number; "5" as a string is refused. An integer such as 10 reads as 10.0.
    /// On failure the value is 0.
    /// </summary>
    private static bool TryDouble(JsonNode node, out double value)
    {
        value = 0;
        return node is JsonValue jv && jv.TryGetValue(out value);
    }

    // JSON responses, serialised with the contracts' shared options.
    private static IResult Json<T>(T value) =>
        Results.Bytes(JsonSerializer.SerializeToUtf8Bytes(value, ContractInfo.Json), "application/json; charset=utf-8");

    /// <summary>
    /// Sends bytes that are already serialised UTF-8 JSON, untouched, with the JSON content type.
    /// </summary>
    private static IResult Bytes(byte[] json) => Results.Bytes(json, "application/json; charset=utf-8");

    // A sim reader's readiness for the wire ("not_found", "needs_setup", "own_car_only", "ready").
    private static object SimSetupJson(SimSetupStatus status) => new
    {
        sim = SimInfo.Code(status.Sim),
        sim_label = SimInfo.Label(status.Sim),
        readiness = status.Readiness switch
        {
            SimReadiness.NotFound => "not_found",
            SimReadiness.NeedsSetup => "needs_setup",
            SimReadiness.OwnCarOnly => "own_car_only",
            _ => "ready",
        },
        summary = status.Summary,
        steps = status.Steps,
        can_fix = status.CanFix,
    };

    /// <summary>
    /// The shared success body, {"ok":true}, with status 200.
    /// </summary>
    private static IResult Ok() => Bytes("""{"ok":true}"""u8.ToArray());

    /// <summary>
    /// Every failure goes out as {"error": message} with the given status, serialised with the same
    /// shared options as Json.
    /// </summary>
    public static IResult Error(int status, string message) =>
        Results.Content(JsonSerializer.Serialize(new { error = message }, ContractInfo.Json), "application/json; charset=utf-8", System.Text.Encoding.UTF8, status);
}

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http.Features;
using WeldeRex.Connectors.IRacing;
using WeldeRex.Connectors.IRacing.Maps;
using WeldeRex.Connectors.IRacing.Overlay;
using WeldeRex.Connectors.IRacing.Spotter;
using WeldeRex.Contracts;

using WeldeRex.Server.Api;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Timing;

namespace WeldeRex.Server.Overlays;

/// <summary>
/// The HTTP surface of the streaming overlays: <c>/api/overlay/*</c> serves the renderers,
/// <c>/api/overlays/*</c> the Settings tab.
/// </summary>
public static class OverlayEndpoints
{
    public const string StreamPath = "/api/overlay/stream";

    /// <summary>The session flags that count as <c>flag_out</c>.</summary>
    internal const uint FlagOutMask = 1818939u;

    /// <summary>
    /// Opts the SSE stream out of response compression, per request: its Accept-Encoding
    /// becomes <c>identity</c>, so events are not held back in a compression buffer. Only the
    /// stream path is touched; every other response keeps compressing.
    ///
    /// Must run before UseResponseCompression in the pipeline.
    /// </summary>
    public static IApplicationBuilder UseUncompressedOverlayStream(this IApplicationBuilder app) =>
        app.Use((context, next) =>
        {
            if (context.Request.Path.Equals(StreamPath, StringComparison.OrdinalIgnoreCase))
                context.Request.Headers.AcceptEncoding = "identity";
            return next();
        });

    public static void MapOverlayApi(this WebApplication app)
    {
        app.MapGet("/api/overlays", (OverlayStore store, OverlayFeed feed, SpotterService spotter) =>
            Bytes(Describe(store, feed, spotter.Voices, spotter.Mics)));
        app.MapPut("/api/overlays", async (HttpRequest request, OverlayStore store, OverlayFeed feed, SpotterService spotter) =>
        {
            var body = await ReadObjectAsync(request);
            if (body is null) return ApiEndpoints.Error(400, "the body must be a JSON object");
            var why = store.PatchGlobal(body);
            return why is null ? Bytes(Describe(store, feed, spotter.Voices, spotter.Mics)) : ApiEndpoints.Error(400, why);
        });
        app.MapPut("/api/overlays/{id}", async (string id, HttpRequest request, OverlayStore store, OverlayFeed feed, SpotterService spotter) =>
        {
            var body = await ReadObjectAsync(request);
            if (body is null) return ApiEndpoints.Error(400, "the body must be a JSON object");
            var why = store.Patch(id, body);
            return why switch
            {
                "unknown" => ApiEndpoints.Error(404, $"no overlay {id}"),
                not null => ApiEndpoints.Error(400, why),
                _ => Bytes(Describe(store, feed, spotter.Voices, spotter.Mics)),
            };
        });

        // One-shot reads of the feed's current roster and frame, for overlays that do not
        // hold the SSE stream open.
        app.MapGet("/api/overlay/roster", (OverlayFeed feed) =>
            Bytes(OverlayJson.Roster(feed.Current().Roster)));
        app.MapGet("/api/overlay/frame", (HttpRequest request, OverlayFeed feed) =>
        {
            var (frame, roster, source) = feed.Current();
            return Bytes(OverlayJson.Frame(frame, roster, source, OverlayJson.ParseParts((string?)request.Query["parts"])));
        });
        app.MapGet(StreamPath, StreamAsync);
        app.MapGet("/api/overlays/chat", (HttpContext context, TwitchChat chat) =>
            LaptopControl.HasControl(context) ? Bytes(Encoding.UTF8.GetBytes(chat.Snapshot().ToJsonString())) : ApiEndpoints.Error(403, "this PC only"));
        app.MapGet("/api/overlays/heartrate", (HttpContext context, PulsoidHeartRate hr) =>
            LaptopControl.HasControl(context)
                ? Bytes(Encoding.UTF8.GetBytes(hr.Snapshot(DateTimeOffset.UtcNow).ToJsonString()))
                : ApiEndpoints.Error(403, "this PC only"));
        // The Pulsoid token is set here, from the Settings tab.
        app.MapPut("/api/overlays/heartrate/token", async (HttpRequest request, PulsoidHeartRate hr) =>
        {
            var body = await ReadObjectAsync(request);
            if (body is null) return ApiEndpoints.Error(400, "the body must be a JSON object");
            return hr.SetToken((string?)body["token"])
                ? Bytes(Encoding.UTF8.GetBytes(new JsonObject { ["token_set"] = hr.HasToken }.ToJsonString()))
                : ApiEndpoints.Error(400, "that is not a Pulsoid token");
        });
        app.MapGet("/api/overlays/track", (OverlayStore store, OverlayFeed feed, ServerPaths paths) =>
            Bytes(Encoding.UTF8.GetBytes(TrackInfo(feed.Current().Roster?.TrackId ?? 0,
                store.Current.CornerLabels, paths.SettingsDir, paths.TrackMapCacheDir).ToJsonString())));
        // The report links of the current session and of its weekend.
        app.MapGet("/api/reports/link", (ISessionEngine engine, ReportLinks links) =>
        {
            var (session, weekend) = links.For(engine.Snapshot());
            return Bytes(Encoding.UTF8.GetBytes(new JsonObject
            {
                ["session"] = ReportLinkJson(session),
                ["weekend"] = ReportLinkJson(weekend),
            }.ToJsonString()));
        });
        // The garage cover: the pitbox's own picture.
        // Public by design: an <img> carries no custom header.
        app.MapGet("/api/overlays/garagecover/image", (ServerPaths paths) =>
        {
            var found = CoverImage.Find(paths.SettingsDir);
            return found is null ? Results.NotFound() : Results.File(found.Value.Item1, found.Value.Item2);
        });
        app.MapPut("/api/overlays/garagecover/image", async (HttpRequest request, ServerPaths paths) =>
        {
            var why = await CoverImage.SaveAsync(paths.SettingsDir, request.ContentType, request.Body, request.HttpContext.RequestAborted);
            return why is null ? Results.NoContent() : ApiEndpoints.Error(400, why);
        });
        app.MapDelete("/api/overlays/garagecover/image", (ServerPaths paths) =>
        {
            CoverImage.Remove(paths.SettingsDir);
            return Results.NoContent();
        });
    }

    /// <summary>The user's corner-names override file.</summary>
    public static string UserCornerNames(string settingsDir)
        => Path.Combine(settingsDir, "corner-names.user.json");

    /// <summary>
    /// The track's corners, each labelled in the given style, and the pit lane's
    /// span as lap fractions (`entry_pct`/`exit_pct`), null where the track has none.
    /// </summary>
    public static JsonObject TrackInfo(int trackId, string style, string settingsDir, string? trackMapCacheDir = null)
    {
        var layered = trackId > 0 && trackMapCacheDir is not null ? IRacingTrackMapService.LayerTurns(trackMapCacheDir, trackId) : null;
        var result = new JsonObject
        {
            ["track_id"] = trackId,
            ["corner_labels"] = style,
            ["corners"] = new JsonArray([.. (trackId <= 0 ? [] : CornerNames.For(trackId, UserCornerNames(settingsDir), layered))
                .Select(c => (JsonNode)new JsonObject
                {
                    ["turn"] = c.Turn,
                    ["pct"] = Math.Round(c.LapFraction, 5),
                    ["name"] = c.Name,
                    ["label"] = c.Label(style),
                    ["direction"] = c.Direction,
                })]),
        };
        var pit = trackId <= 0 ? null : TrackExtras.PitLane(trackId);
        result["pit"] = pit is { } span ? new JsonObject { ["entry_pct"] = span.Entry, ["exit_pct"] = span.Exit } : null;
        return result;
    }

    /// <summary>
    /// The settings snapshot the Settings tab reads: the settings in force for the current
    /// car, series and session, plus the stream's source state, the layouts, the VR options,
    /// the overlays, the spotter's voices and its calls.
    /// A null <paramref name="voices"/> or <paramref name="mics"/> reads as empty.
    /// </summary>
    public static byte[] Describe(
        OverlayStore store,
        OverlayFeed feed,
        IReadOnlyList<JsonObject>? voices = null,
        IReadOnlyList<string>? mics = null)
    {
        var (frame, roster, source) = feed.Current();
        var (car, series, session) = Moment(frame, roster);
        // The settings in force follow the open session.
        store.Follow(car, series, session);
        var settings = store.Current;
        var grid = new JsonObject
        {
            ["version"] = store.Version,
            ["show"] = settings.Show,
            ["render"] = settings.Render,
            ["edit"] = store.Edit,
            ["hidden"] = store.Hidden,
            ["source"] = new JsonObject
            {
                ["mode"] = source,
                ["frame"] = frame is not null,
                ["on_track"] = frame?.OnTrack ?? false,
                ["in_garage"] = frame?.InGarage ?? false,
                ["sim_replay"] = frame?.SimReplay ?? false,
                ["session_kind"] = session,
                ["flag_out"] = frame is not null && (frame.SessionFlags & FlagOutMask) != 0,
            },
            ["layouts"] = new JsonArray([.. settings.Layouts.Select((WeldeRex.Server.Overlays.OverlayLayout l) => (JsonNode)new JsonObject
            {
                ["name"] = l.Name,
                ["car"] = l.Car,
                ["series"] = l.Series,
                ["sessions"] = new JsonArray([.. l.Sessions.Select(static (string x) => (JsonNode)x)]),
                ["active"] = l.Name == settings.ActiveLayout,
            })]),
            ["active_layout"] = settings.ActiveLayout,
            ["auto_layouts"] = settings.AutoLayouts,
            ["corner_labels"] = settings.CornerLabels,
            ["ask_binding"] = store.AskBinding,
            // The talk-to-spotter window's inputs, for its mic picker.
            ["mics"] = new JsonArray([.. (mics ?? [])
                .Select(static (string m) => (JsonNode)JsonValue.Create(m)!)]),
            ["vr"] = new JsonObject
            {
                ["overlays"] = new JsonArray([.. settings.Vr.Overlays.Select(static (string x) => (JsonNode)JsonValue.Create(x)!)]),
                ["size"] = settings.Vr.Size,
                ["columns"] = settings.Vr.Columns,
                ["text_size"] = settings.Vr.TextSize,
                ["theme"] = settings.Vr.Theme,
                ["opacity"] = settings.Vr.Opacity,
                ["sizes"] = new JsonArray([.. OverlayStore.VrSizes.Select(static (string x) => (JsonNode)JsonValue.Create(x)!)]),
            },
            ["context"] = new JsonObject
            {
                ["car"] = car,
                ["series"] = series,
                ["session"] = session,
            },
            ["overlays"] = new JsonArray([.. settings.Overlays.Select(static (OverlayConfig c) =>
            {
                var node = JsonSerializer.SerializeToNode(c, ContractInfo.Json)!.AsObject();
                node["title"] = OverlayStore.Known.First(k => k.Id == c.Id).Name;
                return (JsonNode)node;
            })]),
            ["hotkeys"] = JsonSerializer.SerializeToNode(settings.Hotkeys, ContractInfo.Json),
            ["autostart"] = JsonSerializer.SerializeToNode(settings.AutoStart, ContractInfo.Json),
            ["spotter"] = JsonSerializer.SerializeToNode(settings.Spotter, ContractInfo.Json),
            // The voice library, one object per voice, copied as given.
            ["voices"] = new JsonArray([.. (voices ?? []).Select(static (JsonObject v) => v.DeepClone())]),
            // What the spotter can say: id, screen overlay, label, example, level,
            // priority and whether it is on by default.
            ["calls"] = new JsonArray([.. WeldeRex.Connectors.IRacing.Spotter.SpotterCalls.All
                .Select(static c => (JsonNode)new JsonObject
                {
                    ["id"] = c.Id,
                    ["overlay"] = c.Overlay,
                    ["label"] = c.Label,
                    ["example"] = c.Example,
                    ["level"] = c.Level.ToString().ToLowerInvariant(),
                    ["priority"] = c.Priority == SpotterPriority.Safety ? "safety" : "info",
                    ["default"] = c.DefaultOn,
                })]),
        };
        return Encoding.UTF8.GetBytes(grid.ToJsonString(ContractInfo.Json));
    }

    /// <summary>The current car, series and session kind, all empty without a roster.
    /// The session kind is race / qualify / practice / "", folded from the session type.</summary>
    internal static (string Car, string Series, string Session) Moment(SimFrame? frame, SimRoster? roster)
    {
        if (roster is null) return ("", "", "");
        var car = roster.CarAt(frame?.PlayerIdx is int idx && idx >= 0 ? idx : roster.PlayerIdx)?.Car ?? "";
        var type = roster.SessionType;
        var session =
            roster.IsRace || type.Contains("Race", StringComparison.OrdinalIgnoreCase) ? "race" :
            type.Contains("Qualif", StringComparison.OrdinalIgnoreCase) ? "qualify" :
            type.Length > 0 ? "practice" : "";
        return (car, roster.SeriesId, session);
    }

    /// <summary>One report link as JSON.</summary>
    internal static JsonObject ReportLinkJson(ReportLink l)
        => new() { ["url"] = l.Url, ["label"] = l.Label, ["available"] = l.Available };

    /// <summary>
    /// The SSE stream: a roster event whenever the roster or the source changes, a frame
    /// on each tick that brings a new one (at <c>hz</c>, 30 by default), and a keepalive
    /// ping after 5 s of quiet.
    /// </summary>
    private static async Task StreamAsync(HttpContext context, OverlayFeed feed)
    {
        var ct = context.RequestAborted;
        var response = context.Response;
        var parts = OverlayJson.ParseParts(context.Request.Query["parts"]);
        var hz = int.TryParse(context.Request.Query["hz"], out var requested) ? Math.Clamp(requested, 1, 60) : 30;

        response.Headers.ContentType = "text/event-stream; charset=utf-8";
        response.Headers.CacheControl = "no-store";
        response.Headers["X-Accel-Buffering"] = "no";
        context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

        SimFrame? lastFrame = null;
        var sentSource = "";
        var sentFrameNull = false;
        var lastRosterVersion = -1;
        var lastSourceVersion = -1L;
        var lastWrite = DateTime.UtcNow;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(1000.0 / hz));
        try
        {
            await response.Body.FlushAsync(ct);
            while (true)
            {
                var (frame, roster, source) = feed.Current();
                // The source can change under a steady frame.
                var sourceVersion = feed.SourceVersion;
                var changed = false;
                if ((roster?.Version ?? 0) != lastRosterVersion || sourceVersion != lastSourceVersion)
                {
                    lastRosterVersion = roster?.Version ?? 0; lastSourceVersion = sourceVersion;
                    await Write(response, "roster", OverlayJson.Roster(roster), ct);
                    changed = true;
                    sentFrameNull = false;
                }
                if (!ReferenceEquals(frame, lastFrame) || source != sentSource || frame is null != sentFrameNull)
                {
                    await Write(response, null, OverlayJson.Frame(frame, roster, source, parts), ct);
                    lastFrame = frame; sentSource = source; sentFrameNull = frame is null;
                    changed = true;
                }
                if (changed) { await response.Body.FlushAsync(ct); lastWrite = DateTime.UtcNow; }
                else if (DateTime.UtcNow - lastWrite > PingAfter)
                {
                    await response.Body.WriteAsync(": ping\n\n"u8.ToArray(), ct);
                    await response.Body.FlushAsync(ct);
                    lastWrite = DateTime.UtcNow;
                }
                // Drop the frame's reference before the wait.
                frame = null; roster = null;
                if (!await timer.WaitForNextTickAsync(ct)) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
    }

    /// <summary>One frame: an optional `event:` line, `data:` per the SSE contract.</summary>
    private static async Task Write(HttpResponse response, string? evt, byte[] json, CancellationToken ct)
    {
        if (evt is not null) await response.Body.WriteAsync(Encoding.UTF8.GetBytes("event: " + evt + "\n"), ct);
        await response.Body.WriteAsync("data: "u8.ToArray(), ct);
        await response.Body.WriteAsync(json, ct);
        await response.Body.WriteAsync("\n\n"u8.ToArray(), ct);
    }

    /// <summary>The request body as a JSON object; null when it is empty, not JSON or not an object.</summary>
    internal static async Task<JsonObject?> ReadObjectAsync(HttpRequest request)
    {
        try
        {
            using var reader = new StreamReader(request.Body);
            var text = await reader.ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>An idle stream is pinged after this long.</summary>
    private static readonly TimeSpan PingAfter = TimeSpan.FromSeconds(5);

    // JSON bytes as the response, with the content type spelled out.
    private static IResult Bytes(byte[] json) =>
        Results.Bytes(json, "application/json; charset=utf-8");
}

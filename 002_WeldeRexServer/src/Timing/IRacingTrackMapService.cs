using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WeldeRex.Connectors.IRacing.Maps;
using WeldeRex.Contracts.Events;
using WeldeRex.Server.Hosting;
using WeldeRex.Tracks;
using Microsoft.Extensions.Logging;

namespace WeldeRex.Server.Timing;

/// <summary>
/// Serves iRacing track maps for circuits that have no measured outline. The map's SVG layers are downloaded once into this PC's cache; from them come the
/// outline, the start/finish line and the distance along the lap, written into the track's file. The circle map is shown until then.
/// </summary>
/// <param name="get">Fetches a layer SVG from its URL — the network in service, a fixture in its tests.</param>
public sealed class IRacingTrackMapService(ServerPaths paths, ILogger log, Func<string, CancellationToken, Task<string>>? get = null)
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);    // an unreachable host cannot stall startup

    /// The file in a track's cache folder that holds its numbered corners, placed on the lap.
    public const string TurnsFile = "turns.json";

    private readonly object @lock = new();
    private readonly HashSet<int> requestsInFlight = [];    // one per track, so two queued sessions do not flip-flop the file mid-write

    /// Fetches the track's map if it is not already there, writes the outline into its file, and calls back once the file has changed.
    /// Tracks with no map on record never reach the network.
    public Task Ensure(TrackInfo track, Action ready)
    {
        // A length is required because the outline's distances are scaled to it; a missing or zero
        // length ends here before any lock or network use.
        if (TrackMapIndex.TrackIdOf(track.Code) is not { } id || track.LengthKm is not > 0) { return Task.CompletedTask; }
        lock (@lock)
        {
            // Add fails when the id is already present, so a second call for the same track
            // returns at once while the first still runs. Nothing shown removes an id afterwards,
            // so each track is attempted at most once for the life of this service.
            if (!requestsInFlight.Add(id)) { return Task.CompletedTask; }
        }
        // The work runs off the caller's thread, and every exception is caught and logged so that
        // a failed map never faults the returned task.
        return Task.Run(async () =>
        {
            try
            {
                // ready is called only when the track's file or turns file was actually written;
                // false means nothing changed and the display keeps what it has.
                if (await EnsureCoreAsync(id, track).ConfigureAwait(false)) { ready(); }
            }
            catch (Exception ex) { log.LogWarning(ex, "No track map for {Code}: {Message}", track.Code, ex.Message); }
        });
    }

    private async Task<bool> EnsureCoreAsync(int id, TrackInfo track)
    {
        var file = Path.Combine(paths.TracksDir, track.Code + ".json");
        var existing = ReadObject(file);
        if (existing?["outline"] is JsonObject)
        {
            // Already here: ask for the turns layer all the same — tracks from before it existed get it on their next trip, not only first timers.
            var turned = await EnsureTurnsAsync(id, track).ConfigureAwait(false);
            // Apply returns false when the extras are already present, so the file is rewritten
            // only when something new was added to it.
            if (!TrackExtras.Apply(existing, id)) { return turned; }
            await WriteAsync(file, existing).ConfigureAwait(false);
            log.LogInformation("Turns and pit lane added to {Code} ({Name})", track.Code, track.Name);
            return true;
        }
        if (TrackMapIndex.Find(id) is not { } map) { log.LogInformation("No iRacing track map is known for {Code} ({Name}); the circle map is shown", track.Code, track.Name); return false; }

        var folder = Path.Combine(paths.TrackMapCacheDir, id.ToString(CultureInfo.InvariantCulture));  // what we fetch once, kept on this PC
        var svgs = new Dictionary<string, string>();
        foreach (var layer in TrackMapEntry.Layers)
        {
            var cached = Path.Combine(folder, layer + ".svg");
            // A layer already cached is never fetched again, so a partly filled folder finishes
            // from where the last attempt stopped.
            if (File.Exists(cached)) { svgs[layer] = await File.ReadAllTextAsync(cached).ConfigureAwait(false); continue; }
            // Each layer gets its own timeout, so a slow first layer does not shorten the time
            // allowed for the next.
            using var attempt = new CancellationTokenSource(Timeout);
            var svg = await (get ?? Download)(map.LayerUrl(layer), attempt.Token).ConfigureAwait(false);
            // Any reply without an svg tag, such as an error page, throws before it is cached, so
            // a bad body is never kept and read back later.
            if (!svg.Contains("<svg", StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException(map.LayerUrl(layer) + " is not an SVG"); }
            Directory.CreateDirectory(folder);
            await File.WriteAllTextAsync(cached, svg).ConfigureAwait(false);
            svgs[layer] = svg;
        }
        // The active layer must be present; start-finish may be absent and is passed as null.
        // Lengths are given in metres, so 5.8 km becomes 5800.
        var built = SvgTrackOutline.Build(svgs["active"], svgs.GetValueOrDefault("start-finish"), track.LengthKm!.Value * 1000)
            ?? throw new InvalidDataException("the map has no track line");

        // The file is read again after the downloads, so a line written meanwhile by another
        // source is seen and kept.
        var root = ReadObject(file) ?? new JsonObject { ["code"] = track.Code, ["name"] = track.Name };
        if (root["outline"] is JsonObject) { return false; }     // our preview, or the commercial one — either is a measured line already; never overwrite
        Fill(root, built, track, map);
        TrackExtras.Apply(root, id);
        await WriteAsync(file, root).ConfigureAwait(false);
        log.LogInformation("Track map for {Code} ({Name}) from iRacing's map: {Note}", track.Code, track.Name, built.Note);
        await EnsureTurnsAsync(id, track).ConfigureAwait(false);
        return true;
    }

    /// Downloads the turns layer once into the track's cache folder and places its numbered corners on the lap; false where they are already placed or
    /// cannot be placed yet.
    private async Task<bool> EnsureTurnsAsync(int id, TrackInfo track)
    {
        var folder = Path.Combine(paths.TrackMapCacheDir, id.ToString(CultureInfo.InvariantCulture));
        var file = Path.Combine(folder, TurnsFile);
        // An existing turns file ends the work, so corners are placed once per track and reading
        // them back is up to LayerTurns.
        if (File.Exists(file) || TrackMapIndex.Find(id) is not { } map || track.LengthKm is not > 0) { return false; }
        var active = Path.Combine(folder, "active.svg");
        // Turns are placed by distance along the lap, which needs the active layer that only the
        // outline step downloads.
        if (!File.Exists(active)) { return false; }     // the outline step above is what teaches us the track; until then there is no lap
        var turns = Path.Combine(folder, "turns.svg");
        string svg;
        try
        {
            if (File.Exists(turns))
            {
                svg = await File.ReadAllTextAsync(turns).ConfigureAwait(false);
            }
            else
            {
                using var attempt = new CancellationTokenSource(Timeout);
                svg = await (get ?? Download)(map.LayerUrl("turns"), attempt.Token).ConfigureAwait(false);
                // A reply that is not an SVG is neither cached nor thrown here; the next run asks
                // for it again.
                if (!svg.Contains("<svg", StringComparison.OrdinalIgnoreCase)) { return false; }
                await File.WriteAllTextAsync(turns, svg).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            log.LogInformation("No turns layer for {Code} ({Name}) yet: {Kind}", track.Code, track.Name, ex.GetType().Name);
            return false;
        }
        var startFinish = Path.Combine(folder, "start-finish.svg");
        var activeSvg = await File.ReadAllTextAsync(active).ConfigureAwait(false);
        var startFinishSvg = File.Exists(startFinish) ? await File.ReadAllTextAsync(startFinish).ConfigureAwait(false) : null;
        // The outline is rebuilt from the cached layers, so the turns are placed on the same lap
        // the track file was built from.
        var built = SvgTrackOutline.Build(activeSvg, startFinishSvg, track.LengthKm.Value * 1000);
        if (built is null) { return false; }
        var placed = TurnsLayer.Place(svg, built);
        var document = new JsonObject
        {
            ["version"] = 1,
            ["note"] = "iRacing's turns layer, placed on the lap on this PC (Allavel Sim); never shipped",
            ["turns"] = new JsonArray([.. placed.Select(t => (JsonNode)new JsonObject { ["turn"] = t.Turn, ["lapFraction"] = t.LapFraction, ["name"] = t.Name })])
        };
        await File.WriteAllTextAsync(file, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(false);
        log.LogInformation("Turns layer for {Code} ({Name}): {Count} turns placed", track.Code, track.Name, placed.Count);
        return true;
    }

    /// Where on the lap each numbered corner stands, read from the file placed for it; null where none was or it cannot be read.
    public static IReadOnlyList<LayerTurn>? LayerTurns(string trackMapCacheDir, int trackId)
    {
        var file = Path.Combine(trackMapCacheDir, trackId.ToString(CultureInfo.InvariantCulture), TurnsFile);
        try
        {
            // A missing file, unreadable JSON or a missing turns array all yield null rather than
            // an empty list.
            if (!File.Exists(file) || JsonNode.Parse(File.ReadAllText(file))?["turns"] is not JsonArray turns) { return null; }
            List<LayerTurn> read = new(turns
                .OfType<JsonObject>().Where(t => t["turn"] is JsonValue && t["lapFraction"] is JsonValue)
                .Select(t => new LayerTurn((int)t["turn"]!, (double)t["lapFraction"]!, (string?)t["name"])));
            return read;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or FormatException) { return null; }
    }

    internal static void Fill(JsonObject root, TrackOutline outline, TrackInfo track, TrackMapEntry entry) =>
        FillOutline(root, outline, track, entry.Lat.GetValueOrDefault(), entry.Lon.GetValueOrDefault(),
            source: "iRacing's track map (" + entry.FolderUrl + "), downloaded on first use on this PC; " + outline.Note,
            anchor: "iRacing start-finish layer");

    /// <summary>
    /// Lays an outline into its file. <paramref name="source"/>: who made the line. <paramref name="anchor"/>: what distance 0 was taken from.
    /// Length and direction already present keep their values.
    /// </summary>
    internal static void FillOutline(JsonObject root, TrackOutline outline, TrackInfo track, double lat, double lon, string source, string anchor)
    {
        var points = outline.Points;
        var metres = outline.Metres;
        // The ratio is SVG units per metre, found by comparing drawn length with lap metres: a
        // drawn length of 2900 over 5800 m gives 0.5. A zero lap length falls back to 1 to avoid
        // dividing by zero.
        var scale = metres[^1] > 0 ? Length(points) / metres[^1] : 1; // SVG units per metre
        var cx = points.Average(p => p.X);
        var cy = points.Average(p => p.Y);                              // north-up, so local south is positive SVG y
        LocalProjection projection = new(lat, lon);
        JsonArray coordinates = new();
        for (var i = 0; i < points.Count; i++)
        {
            // Points are centred on their mean and SVG y is negated, so up on the map means north
            // and the centre lands on the entry's latitude and longitude.
            var (localNorth, localEast) = projection.Unproject((points[i].X - cx) / scale, -(points[i].Y - cy) / scale);
            coordinates.Add(new JsonArray { (JsonNode)Math.Round(localNorth, 7), (JsonNode)Math.Round(localEast, 7), (JsonNode)Math.Round(metres[i], 1) });
        }

        // Signed area of the line: its sign tells which way round the points run.
        var sign = 0.0;
        // This is the shoelace sum over consecutive points; the closing segment from last point to
        // first is left out.
        for (var i = 1; i < points.Count; i++) { sign += points[i - 1].X * points[i].Y - points[i].X * points[i - 1].Y; }
        // Assignment with ??= keeps a length or direction already in the file and only fills a
        // gap.
        root["lengthMetres"] ??= Math.Round(track.LengthKm!.Value * 1000);
        if (outline.DirectionKnown) { root["direction"] ??= sign > 0 ? "clockwise" : "anticlockwise"; }   // looking down, in this map's north-up frame

        root["outline"] = new JsonObject
        {
            ["type"] = "polyline",
            ["coordinateFormat"] = "[lat, lon, distanceMetresFromControlLine]",
            ["coordinates"] = coordinates,
            ["source"] = source
        };
        // Distance 0 is the start/finish anchor, matching the third value of each coordinate.
        root["startFinish"] = new JsonObject { ["distanceMetres"] = 0, ["estimated"] = false, ["anchor"] = anchor };
    }

    /// Written beside its real file and swapped in, so a reader never sees half of it.
    private async Task WriteAsync(string file, JsonObject root)
    {
        Directory.CreateDirectory(paths.TracksDir);
        var temporary = file + ".tmp";
        await File.WriteAllTextAsync(temporary, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(false);
        // Overwriting in one move means a reader sees either the old file or the new one in full.
        File.Move(temporary, file, overwrite: true);
    }

    private static double Length(IReadOnlyList<Pt> pts)
    {
        var total = 0.0;
        for (var i = 1; i < pts.Count; i++) { total += Pt.Dist(pts[i - 1], pts[i]); }
        return total;
    }

    internal static JsonObject? ReadObject(string file)
    {
        // A file that cannot be read or parsed counts as absent, so a later write replaces it with
        // a freshly built object.
        try { return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private static async Task<string> Download(string url, CancellationToken ct)
    {
        var uri = new Uri(url);
        // The https scheme and the exact host are checked before any request is made.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != "members-assets.iracing.com") { throw new InvalidOperationException("not iRacing's asset server: " + url); }   // nothing downloads from any other host
        using HttpClient http = new() { Timeout = Timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("WeldeRexSim");     // some hosts refuse a client with no user agent
        return await http.GetStringAsync(uri, ct).ConfigureAwait(false);
    }
}

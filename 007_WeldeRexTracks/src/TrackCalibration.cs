using WeldeRex.Contracts;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using static WeldeRex.Tracks.LearnedWriter;

namespace WeldeRex.Tracks;

/// <summary>
/// Calibrates a track file against the current trace: the control line dragged
/// on the track map is written back into the file (ADR-009's calibration step).
/// </summary>
/// <remarks>
/// <para>
/// The control line drags the whole rigid map, so <c>startFinish</c> and
/// <c>finishLine</c> are placed perpendicular to the racing direction at the
/// dragged distance, and derived sector lines at the matching distances shifted
/// by the same amount.
/// </para>
/// <para>
/// The result carries <c>source: calibrated</c> and no tolerance; sector lines
/// already calibrated are kept, and everything else in the file — codes, venue,
/// Natsoft values, loops, pace bands — is left exactly as found.
/// </para>
/// </remarks>
public static class TrackCalibration
{
    /// <summary>The finish line's width, in metres, when the file carries none of its own.</summary>
    public const double DefaultWidthMetres = 12.0;

    /// <summary>
    /// Applies a calibration: drags the control line to
    /// <paramref name="startFinishD"/> metres along the centre line and places
    /// the finish transit line and the derived sector lines on the matching
    /// positions. <paramref name="feed"/> supplies the detected sector positions the
    /// track's own distances are matched to; <paramref name="utc"/> stamps the
    /// record. Returns what changed, for the host's log. Throws
    /// <see cref="InvalidOperationException"/> when the file has no outline.
    /// </summary>
    public static IReadOnlyList<string> Apply(TrackFile file, TrackFeed feed, double startFinishD, DateTime utc)
    {
        // Only the scale is taken from this build; the outline used for placing lines is the
        // unscaled one built next.
        var builder = TrackMapBuilder.MeasureScales(file, feed);
        var scale = builder.Scale;
        // The drag happens on the rendered map — the outline scaled about its
        // projection origin (TrackMapBuilder.Place); inverting it recovers the
        // metres of the track's own reduction, which is what the file stores.
        var outline = TrackMapBuilder.CircuitFrame(file, 1.0) ?? throw new InvalidOperationException(file.FileName + " has no outline to calibrate on");
        var circumference = outline.Length;
        // The lap length in map metres, the range the sector shift below is wrapped into.
        var rescaled = circumference * scale;
        // The drag arrives in map metres; dividing by the scale returns to outline metres, wrapped
        // into one lap. With scale 2 and a 1000 m outline, a drag to 2400 lands at 200 m.
        var trackD = Geo.Mod(startFinishD / scale, circumference);
        var stamp = utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var changes = new List<string>();
        var root = file.Root;

        // the control line's position on the outline
        var (cx, cy, _, _) = Geo.At(outline.Xs, outline.Ys, outline.Ds, trackD);
        var (controlLat, controlLon) = outline.Projection.Unproject(cx, cy);
        var startFinish = root["startFinish"] as JsonObject;
        if (startFinish is null)
        {
            startFinish = new JsonObject();
            Set(root, "startFinish", startFinish, "outline", "direction");
        }
        // A file with no recorded distance reports its old position as 0 in the note and the
        // change log.
        var before = TrackJson.Num(startFinish["distanceMetres"]) ?? 0.0;
        startFinish["distanceMetres"] = TrackJson.Number(Math.Round(trackD, 1));
        Set(startFinish, "lat", Math.Round(controlLat, 7), "distanceMetres");
        Set(startFinish, "lon", Math.Round(controlLon, 7), "lat");
        Set(startFinish, "estimated", false, "lon");
        Set(startFinish, "source", "calibrated", "estimated");
        Set(startFinish, "utc", stamp, "source");
        // A calibrated line carries no tolerance, so a tolerance left over from an estimate is
        // dropped.
        startFinish.Remove("toleranceMetres");
        startFinish["note"] = $"Calibrated in WeldeRex {stamp}: the control line dragged on the track map to {Math.Round(trackD, 1).ToString("0.#", CultureInfo.InvariantCulture)} m along the outline (was {before.ToString("0.#", CultureInfo.InvariantCulture)} m).";
        changes.Add($"startFinish {before:0.#} → {trackD:0.#} m (calibrated)");

        // the finish transit line: perpendicular to the racing direction at the
        // control line, as wide as the track (the file's width, the line's own,
        // or the default)
        var finish = file.FinishLine;
        // Width preference runs from the file's track width, to the line's stated width, to the
        // distance between its ends, to the default.
        var width = file.TrackWidthMetres ?? finish?.Width ?? (finish is not null ? Geo.Distance(finish.Left, finish.Right) : (double?)null) ?? DefaultWidthMetres;
        // A zero or negative width from any of those sources would collapse the line, so it falls
        // back to the default too.
        if (width <= 0)
        {
            width = DefaultWidthMetres;
        }
        var (left, right) = Geo.Perpendicular(outline.Xs, outline.Ys, outline.Ds, trackD, width);
        var finishLine = root["finishLine"] as JsonObject;
        if (finishLine is null)
        {
            finishLine = new JsonObject();
            Set(root, "finishLine", finishLine, "startFinish");
        }
        finishLine["left"] = At(outline.Projection, left);
        finishLine["right"] = At(outline.Projection, right);
        finishLine["widthMetres"] = TrackJson.Number(Math.Round(width, 2));
        finishLine["source"] = "calibrated";
        finishLine["note"] = $"Calibrated in WeldeRex {stamp}: perpendicular to the racing direction at the calibrated control line, left/right looking forward, {width.ToString("0.#", CultureInfo.InvariantCulture)} m wide. Used for GPS lap beacons in Allavel.";
        changes.Add($"finishLine perpendicular at {trackD:0.#} m, {width:0.#} m wide (calibrated)");

        // the derived sector lines follow the control line onto the rigid
        // map's matching positions — the track's own sector distance shifted
        // by the same drag
        var sectorDistances = new List<(string name, double metres)>();
        foreach (var (type, lineName) in new[] { ("Int1", "S1"), ("Int2", "S2") })
        {
            // The live feed's detected position wins; the file's own loop distance, scaled to map
            // metres, is the fallback, and a sector found in neither is left out.
            var detected = feed.Loops.FirstOrDefault(l => string.Equals(l.Type, type, StringComparison.OrdinalIgnoreCase))?.FromMain
                ?? file.Loops.FirstOrDefault(l => string.Equals(l.Type, type, StringComparison.OrdinalIgnoreCase))?.Distance * scale;
            if (detected is { } cut)
            {
                sectorDistances.Add((lineName, cut));
            }
        }
        if (sectorDistances.Count > 0)
        {
            var sectorLines = root["sectorLines"] as JsonArray;
            if (sectorLines is null)
            {
                sectorLines = new JsonArray();
                Set(root, "sectorLines", sectorLines, "finishLine", "trackWidthMetres");
            }
            foreach (var sector in sectorDistances)
            {
                var existing = sectorLines.OfType<JsonObject>().FirstOrDefault(o => TrackJson.Str(o["name"]) == sector.name);
                // A sector line someone already calibrated is never overwritten by a derived one.
                if (existing is not null && TrackJson.Str(existing["source"]) == "calibrated")
                {
                    changes.Add($"sectorLine {sector.name} kept (calibrated)");
                    continue;
                }
                // The sector distance shifted by the same drag, wrapped to the map lap, then
                // scaled back to outline metres. With a map lap of 2000, a sector at 1500 and a
                // drag to 800, the line lands at 300 map metres.
                var after = Geo.Mod(sector.metres + startFinishD, rescaled);
                var (aleft, aright) = Geo.Perpendicular(outline.Xs, outline.Ys, outline.Ds, after / scale, width);
                var node = new JsonObject
                {
                    ["name"] = sector.name,
                    ["distanceMetres"] = TrackJson.Number(Math.Round(sector.metres, 1)),
                    ["left"] = At(outline.Projection, aleft),
                    ["right"] = At(outline.Projection, aright),
                    ["source"] = "derived",
                };
                if (existing is null)
                {
                    sectorLines.Add(node);
                }
                else
                {
                    // Replaced in place so the array keeps its order.
                    sectorLines[sectorLines.IndexOf(existing)] = node;
                }
                changes.Add($"sectorLine {sector.name} at {sector.metres:0.#} m (derived)");
            }
        }
        return changes;
    }

    /// <summary>A [lat, lon] pair rounded for the file.</summary>
    private static JsonArray At(LocalProjection projection, (double x, double y) point)
    {
        var (latitude, longitude) = projection.Unproject(point.x, point.y);
        return new JsonArray { Math.Round(latitude, 7), Math.Round(longitude, 7) };
    }
}

using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;
using WeldeRex.Connectors.IRacing.Maps;
using WeldeRex.Connectors.Sims.Model;

namespace WeldeRex.Connectors.Sims.Maps;

/// <summary>
/// Assetto Corsa track maps, drawn from the files the game ships with each circuit.
///
/// <para>The outline comes from the AI racing line (`fast_lane.ai`): its X/Z floats are resampled into
/// a closed polyline in metres, in AC's own frame. `map.ini` supplies the `[PARAMETERS]` numbers.
/// </para>
/// </summary>
public static class AcTrackMap
{
    /// <summary>The trace is resampled by arc length to this many points.</summary>
    public const int Samples = 1000;

    /// <summary>The files a track map may need, relative to the game folder.</summary>
    public static IReadOnlyList<string> FilesFor(string track, string layout)
    {
        // An empty layout means the track has a single layout, so its files sit directly under the
        // track folder.
        string root = "content/tracks/" + track, dir = layout.Length > 0 ? root + "/" + layout : root;
        return
        [
            dir + "/map.png",
            dir + "/data/map.ini",
            dir + "/data/sections.ini", dir + "/data/surfaces.ini",
            dir + "/ai/fast_lane.ai", dir + "/ai/pit_lane.ai",
            layout.Length > 0 ? root + "/ui/" + layout + "/ui_track.json" : root + "/ui/ui_track.json",
        ];
    }

    /// <summary>The racing line off the bytes read for `fast_lane.ai`, or null when the file is missing
    /// or does not parse.</summary>
    public static TrackOutline? FromFiles(IReadOnlyDictionary<string, byte[]> files, double lengthMetres)
    {
        // Matched by suffix and case-blind because the keys carry whatever path prefix and casing
        // the caller used; the first match wins.
        byte[]? ai = files.FirstOrDefault(f => f.Key.EndsWith("ai/fast_lane.ai", StringComparison.OrdinalIgnoreCase)).Value;
        var line = ai is null ? null : ReadAiSpline(ai);
        return line is null ? null : Outline(line, lengthMetres);
    }

    /// <summary>`fast_lane.ai` binary → a polyline: a 16-byte header starting with two ints (version,
    /// count), then points 20 bytes apart, each starting with X Y Z and a fourth float. A version outside
    /// 1..100, fewer than 3 points, a file too short for its count, or a non-finite X/Z return null.
    /// </summary>
    public static IReadOnlyList<AiPoint>? ReadAiSpline(ReadOnlySpan<byte> file)
    {
        if (file.Length < 16) return null;
        int version = BinaryPrimitives.ReadInt32LittleEndian(file), count = BinaryPrimitives.ReadInt32LittleEndian(file[4..]);
        // The size check is done in long so a huge count cannot overflow the int arithmetic and
        // slip past it.
        if (version is < 1 or > 100 || count is < 3 || 16L + count * 20L > file.Length) return null;
        var line = new List<AiPoint>(count);
        for (int i = 0; i < count; i++)
        {
            // Each record is 20 bytes but only its first 16 are read; the last 4 are skipped.
            var p = file.Slice(16 + i * 20);
            float x = BinaryPrimitives.ReadSingleLittleEndian(p), y = BinaryPrimitives.ReadSingleLittleEndian(p[4..]),
                  z = BinaryPrimitives.ReadSingleLittleEndian(p[8..]), pp = BinaryPrimitives.ReadSingleLittleEndian(p[12..]);
            // Only X and Z feed the outline, so a non-finite Y or fourth float is still accepted.
            if (!float.IsFinite(x) || !float.IsFinite(z)) return null;
            line.Add(new AiPoint(x, y, z, pp));
        }
        return line;
    }

    /// <summary>A resampled outline: closed (first point repeated at the end), <see cref="Samples"/> points,
    /// with the given track length scaled onto the outline's distances.</summary>
    public static TrackOutline? Outline(IReadOnlyList<AiPoint> line, double lengthMetres)
    {
        if (line.Count < 3) return null;
        var pts = line.Select(p => new Pt(p.X, p.Z)).ToList();
        // Closes the loop only when the file does not already end on its start, so the seam is
        // never counted twice.
        if (Pt.Dist(pts[0], pts[^1]) > 1e-6) pts.Add(pts[0]);
        var (poly, cum) = Resample(pts, Samples);
        // Example: a trace 5000 m round with a 5200 m track length gives a scale of 1.04, so a
        // point halfway round reports 2600 m.
        double round = cum[^1], scale = lengthMetres > 0 && round > 0 ? lengthMetres / round : 1; // fraction·length = metres along the line
        return new TrackOutline(poly, cum.Select(d => Math.Round(d * scale, 1)).ToList(), true,
                                string.Create(CultureInfo.InvariantCulture, $"AI racing line of {line.Count} points, {round:0} m round, scaled to {Math.Round(cum[^1] * scale, 1):0} m"));
    }

    /// <summary>The pit lane (pit_lane.ai) resampled to at most 200 points, or empty.</summary>
    public static IReadOnlyList<Pt> PitPath(IReadOnlyList<AiPoint> pit) =>
        pit.Count < 2 ? [] : Resample(pit.Select(p => new Pt(p.X, p.Z)).ToList(), Math.Min(200, pit.Count)).Poly;

    /// <summary>`map.ini` → its `key=number` lines (WIDTH, HEIGHT, …). Case-blind keys; `;` starts a
    /// comment.</summary>
    public static IReadOnlyDictionary<string, double> ReadMapIni(string text)
    {
        var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in text.Split('\n'))
        {
            // Splitting on '\n' leaves a trailing '\r' on CRLF files; the trim here removes it.
            var line = raw.Split(';')[0].Trim();
            int eq = line.IndexOf('=');
            // A line with no '=' or with nothing before it, such as a section header like
            // [PARAMETERS], is skipped.
            if (eq <= 0) continue;
            string key = line[..eq].Trim();
            double value;
            // A later duplicate key overwrites an earlier one; a value that fails to parse leaves
            // any earlier value in place.
            if (double.TryParse(line[(eq + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) dict[key] = value;
        }
        return dict;
    }

    /// <summary>Uniform arc-length resample: <paramref name="count"/> points equally spaced along the
    /// path, each with its cumulative arc length.</summary>
    internal static (List<Pt> Poly, List<double> Cum) Resample(List<Pt> pts, int count)
    {
        var cum = new double[pts.Count];
        for (int i = 1; i < pts.Count; i++) cum[i] = cum[i - 1] + Pt.Dist(pts[i - 1], pts[i]);
        double total = cum[^1];
        var poly = new List<Pt>(count); var cumOut = new List<double>(count);
        int seg = 1;
        for (int k = 0; k < count; k++)
        {
            // Both ends are included, so with count 1000 the spacing is total/999 and the last
            // point lands exactly on the path's end.
            double target = total * k / (count - 1);
            while (seg < pts.Count - 1 && cum[seg] < target) seg++;
            // Zero-length segments from repeated points give f = 0 instead of dividing by zero.
            double span = cum[seg] - cum[seg - 1], f = span > 0 ? Math.Clamp((target - cum[seg - 1]) / span, 0, 1) : 0;
            var a = pts[seg - 1]; var b = pts[seg];
            poly.Add(new Pt(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f));
            cumOut.Add(target);
        }
        return (poly, cumOut);
    }
}

/// <summary>
/// A circuit learned from the cars: every car on track (not in the pit lane or garage, not crawling)
/// adds its world position to the bin of its lap fraction, and the mean position per bin becomes the
/// outline once enough bins are covered.
/// </summary>
public sealed class LearnedTrackMap
{
    public const int Bins = 1000;
    /// <summary>
    /// At 1000 bins, at least 970 must hold data before an outline is produced.
    /// </summary>
    public const double Coverage = 0.97;
    public string TrackKey { get; }
    public double LengthMetres { get; private set; }
    readonly double[] Xs = new double[Bins], Zs = new double[Bins];
    readonly int[] Counts = new int[Bins];

    public LearnedTrackMap(string trackKey, double lengthMetres) { TrackKey = trackKey; LengthMetres = lengthMetres; }

    public int Filled => Counts.Count(n => n > 0);
    public bool Ready => Filled >= Bins * Coverage;

    public void Observe(SimSnapshot snapshot)
    {
        // A replay is ignored, and so is any other track, so one map never mixes circuits.
        if (snapshot.Session.TrackKey != TrackKey || snapshot.Session.Replay) return;
        if (snapshot.Session.TrackLengthM > 0) LengthMetres = snapshot.Session.TrackLengthM;
        foreach (var car in snapshot.Cars)
            if (!(car.Pct is < 0 or >= 1) && !car.InPitLane && !car.InGarage && car.WorldX is { } x && car.WorldZ is { } z && (car.Speed is not { } v || v >= 5) && (x != 0 || z != 0))
                Add(car.Pct, x, z);
    }

    public void Add(double pct, double x, double z)
    {
        // The clamp keeps a lap fraction that rounds to exactly Bins inside the last bin.
        int bin = Math.Clamp((int)(pct * Bins), 0, Bins - 1);
        int n = Counts[bin];
        if (n >= 3) // a wild car (spawn, reset) is not the mean
        {
            double mx = Xs[bin] / n - x, mz = Zs[bin] / n - z;
            // After three samples, a point more than 25 m from the bin's running mean is dropped
            // and does not shift it.
            if (mx * mx + mz * mz > 25 * 25) return;
        }
        Xs[bin] += x; Zs[bin] += z; Counts[bin] = n + 1;
    }

    public TrackOutline? Outline()
    {
        if (!Ready) return null;
        var occupied = Enumerable.Range(0, Bins).Where(b => Counts[b] > 0).ToList();
        var pts = new List<Pt>(Bins + 1);
        for (int b = 0; b < Bins; b++) // an empty bin is interpolated between its nearest filled neighbours
            if (Counts[b] > 0) pts.Add(new Pt(Xs[b] / Counts[b], Zs[b] / Counts[b]));
            else
            {
                // The fallbacks wrap round the lap: before the first filled bin the previous one
                // is the last filled bin, and after the last the next one is the first.
                int prev = occupied.LastOrDefault(k => k < b, occupied[^1]), next = occupied.FirstOrDefault(k => k > b, occupied[0]);
                // Example: prev 998, next 3, b 0 give span 5 and t 2/5, bridging the start line.
                int span = (next - prev + Bins) % Bins;
                double t = span == 0 ? 0 : (double)((b - prev + Bins) % Bins) / span;
                var a = new Pt(Xs[prev] / Counts[prev], Zs[prev] / Counts[prev]); var c = new Pt(Xs[next] / Counts[next], Zs[next] / Counts[next]);
                pts.Add(new Pt(a.X + (c.X - a.X) * t, a.Y + (c.Y - a.Y) * t));
            }
        // The ring is closed here because Smooth expects its last point to repeat the first.
        pts.Add(pts[0]);
        var (poly, cum) = AcTrackMap.Resample(Smooth(pts), Bins);
        double scale = LengthMetres > 0 && cum[^1] > 0 ? LengthMetres / cum[^1] : 1; // the track length onto the picture, so the lap fraction works
        return new TrackOutline(poly, cum.Select(d => Math.Round(d * scale, 1)).ToList(), true,
                                string.Create(CultureInfo.InvariantCulture, $"learned from the cars' positions ({Filled} of {Bins} bins), {cum[^1]:0} m round, scaled to {cum[^1] * scale:0} m"));
    }

    /// <summary>A 5-sample mean around the closed ring.</summary>
    static List<Pt> Smooth(List<Pt> ring)
    {
        int n = ring.Count - 1; // the caller's closed ring: the last point is the first one again
        var smoothed = new List<Pt>(n + 1);
        for (int i = 0; i < n; i++)
        {
            double x = 0, z = 0;
            // The double modulo keeps indexes near the seam positive, so point 0 averages 998,
            // 999, 0, 1 and 2 of a 1000-point ring.
            for (int j = -2; j <= 2; j++) { var p = ring[((i + j) % n + n) % n]; x += p.X; z += p.Y; }
            smoothed.Add(new Pt(x / 5, z / 5));
        }
        smoothed.Add(smoothed[0]);
        return smoothed;
    }

    /// <summary>
    /// The raw sums and counts are saved instead of the means, so a reloaded map keeps learning
    /// with the right weights.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new Saved(1, TrackKey, LengthMetres, Xs, Zs, Counts));
    public static LearnedTrackMap? FromJson(string json)
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(json);
            // Any other format number, or arrays of the wrong length, reject the whole file
            // instead of loading part of it.
            if (saved is null || saved.Format != 1 || saved.X?.Length != Bins || saved.Z?.Length != Bins || saved.N?.Length != Bins) return null;
            var map = new LearnedTrackMap(saved.Track, saved.Length);
            saved.X.CopyTo(map.Xs, 0); saved.Z.CopyTo(map.Zs, 0); saved.N.CopyTo(map.Counts, 0);
            return map;
        }
        catch (JsonException) { return null; }
    }
    sealed record Saved(int Format, string Track, double Length, double[] X, double[] Z, int[] N);
}

namespace WeldeRex.Connectors.IRacing.Maps;

using System.Globalization;
using System.Text.Json;

/// <summary>
/// iRacing's member-assets map folder for each track id, read from an embedded
/// JSON resource.
/// </summary>
public static class TrackMapIndex
{
    /// <summary>The host every folder URL must live on. Checked when the
    /// resource is loaded.</summary>
    public const string Host = "members-assets.iracing.com";

    /// <summary>
    /// Loaded once on first use; a bad resource throws from every later access through the Lazy.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<int, TrackMapEntry>> Tracks = new(Load);

    public static int Count => Tracks.Value.Count;

    /// <summary>The entry for an iRacing track id, or null when there is no
    /// member-assets folder for it.</summary>
    public static TrackMapEntry? Find(int trackId) =>
        Tracks.Value.TryGetValue(trackId, out var entry) ? entry : null;

    /// <summary>
    /// The track id an `IR<n>` code names, if it names one. Non-numeric codes
    /// give null.
    /// </summary>
    public static int? TrackIdOf(string? code) =>
        code is { Length: > 2 } && code.StartsWith("IR", StringComparison.Ordinal) &&
                int.TryParse(code.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            ? id
            : null;

    private static IReadOnlyDictionary<int, TrackMapEntry> Load()
    {
        using var stream = typeof(TrackMapIndex).Assembly.GetManifestResourceStream("iracing-track-maps.json")
            ?? throw new InvalidOperationException("iracing-track-maps.json is missing from the connector");
        using var doc = JsonDocument.Parse(stream);

        var root = doc.RootElement;
        // Trailing slashes are dropped so the "/" joined below never doubles.
        var baseUrl = root.GetProperty("base").GetString()!.TrimEnd('/');
        // Host and scheme are checked once here, so every FolderUrl built from baseUrl stays on
        // this host over HTTPS.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri) || baseUri.Host != Host || baseUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("iracing-track-maps.json: base must be on " + Host + " over HTTPS");
        }

        var map = new Dictionary<int, TrackMapEntry>();
        foreach (var track in root.GetProperty("tracks").EnumerateObject())
        {
            // Keys that are not plain non-negative integers are skipped rather than failing the
            // whole load.
            if (!int.TryParse(track.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            {
                continue;
            }
            var folder = track.Value.GetProperty("folder").GetString() ?? "";
            // folder becomes part of a URL; refuse anything that could move it
            // off the member assets.
            if (folder.Length == 0 || folder.Contains("..", StringComparison.Ordinal) || folder.Contains(':', StringComparison.Ordinal))
            {
                continue;
            }
            // A later duplicate id overwrites the earlier one.
            map[id] = new TrackMapEntry(id, baseUrl + "/" + folder, Num(track.Value, "lat"), Num(track.Value, "lon"));
        }
        return map;
    }

    /// <summary>
    /// A missing or non-numeric lat/lon gives null instead of throwing.
    /// </summary>
    private static double? Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
}

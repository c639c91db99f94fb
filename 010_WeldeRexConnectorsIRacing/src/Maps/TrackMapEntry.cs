namespace WeldeRex.Connectors.IRacing.Maps;

/// <summary>
/// One track iRacing has a map for: its track id, the folder holding the map's
/// SVG layers, and its location where known.
/// </summary>
public sealed record TrackMapEntry(int TrackId, string FolderUrl, double? Lat, double? Lon)
{
    /// <summary>The layers the connector offers.</summary>
    public static readonly IReadOnlyList<string> Layers = ["active", "start-finish"];

    /// <summary>
    /// The layer name is appended unchecked; callers are expected to pass one of Layers.
    /// </summary>
    public string LayerUrl(string layer) => FolderUrl + "/" + layer + ".svg";
}

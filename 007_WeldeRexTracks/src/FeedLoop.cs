namespace WeldeRex.Tracks;

/// <summary>
/// One loop entry from the live feed's <c>loops</c> list — compute's track
/// description, the live-feed counterpart of the loops a <c>TrackFile</c>
/// carries (ADR-009).
/// </summary>
/// <param name="Id">File-local loop number.</param>
/// <param name="Type">The loop's type, such as <c>"Int1"</c> or <c>"Int2"</c>.</param>
/// <param name="PassType">The loop's pass type; <c>null</c> when absent.</param>
/// <param name="FromMain">Metres from the main loop; <c>null</c> when absent.</param>
public sealed record FeedLoop(int Id, string Type, int? PassType, int? FromMain)
{
    /// <summary>A loop the feed lists without a distance: nothing to place.</summary>
    public bool IsPlaceholder => FromMain is null;

    /// <summary>A pit-lane loop (type Pit…), or a placeholder: neither is a loop on the lap.</summary>
    public bool IsPit => IsPlaceholder || Type.StartsWith("Pit", StringComparison.OrdinalIgnoreCase);
}

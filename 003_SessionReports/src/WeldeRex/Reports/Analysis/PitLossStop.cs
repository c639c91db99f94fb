namespace WeldeRex.Reports.Analysis;

/// <summary>One pit stop and the road time it cost at a circuit.</summary>
public sealed record PitLossStop
{
    public required string Number { get; init; }
    public int Lap { get; init; }
    public double EntryS { get; init; }      //< pit-in road time, seconds
    public double ExitRoadS { get; init; }   //< pit-out road time, seconds
    public double LaneS { get; init; }       //< pit-lane transit, seconds
    /// <summary>
    /// Outlier stops are still kept here; filtering is left to callers.
    /// </summary>
    public bool Outlier { get; init; }
    /// <summary>
    /// Lane transit is not added, so it must not be double-counted elsewhere.
    /// </summary>
    public double TotalS => EntryS + ExitRoadS;   //< the headline loss: pit-in + pit-out road time
}

namespace WeldeRex.Tracks;

/// <summary>Typed result of observing a feed.</summary>
public sealed record TrackObservation(
    TrackResolution Resolution,
    TrackFeed Feed,
    IReadOnlyList<string> Learned,
    string? CreatedStub);

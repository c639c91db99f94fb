/*
 * Carries a session's setup as an immutable timing event; track, event, competitors and the
 * starting grid are required and must be set when the record is built.
 */
namespace WeldeRex.Contracts.Events;

public sealed record SessionHeader : TimingEvent
{
    public HeaderKind Kind { get; init; }
    public MeetingInfo Meeting { get; init; }
    public required TrackInfo Track { get; init; }
    public required EventInfo Event { get; init; }
    public IReadOnlyList<CategoryInfo> Categories { get; init; } = Array.Empty<CategoryInfo>();
    public required IReadOnlyList<CompetitorInfo> Competitors { get; init; }
    public required IReadOnlyList<GridSlot> Grid { get; init; }
    /// <summary>
    /// Unlike Categories, Points and TeamPoints have no default, so they stay null when an
    /// initializer leaves them out.
    /// </summary>
    public IReadOnlyList<PointsLine> Points { get; init; }
    public IReadOnlyList<PointsLine> TeamPoints { get; init; }
}

/*
 * Timing event record for a feed break, giving its kind, an optional duration, expected and
 * received sequence numbers, and a note.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.Events;
public sealed record FeedGap : TimingEvent
{
    [JsonPropertyName("kind")]
    public FeedGapKind Kind { get; init; }

    [JsonPropertyName("durationSeconds")]
    public double? DurationSeconds { get; init; }

    /// <summary>
    /// Both sequence numbers are nullable and stay null when omitted.
    /// </summary>
    [JsonPropertyName("expectedNatsoftSeq")]
    public long? ExpectedNatsoftSeq { get; init; }

    [JsonPropertyName("receivedNatsoftSeq")]
    public long? ReceivedNatsoftSeq { get; init; }

    [JsonPropertyName("note")]
    public string Note { get; init; } = "";
}

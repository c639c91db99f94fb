/*
 * Timing event record for a clock's type, count, elapsed value and status, mapped to JSON names by
 * attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.Events;
public sealed record ClockUpdated : TimingEvent
{
    [JsonPropertyName("clockType")]
    public string ClockType { get; init; } = "";

    /// <summary>
    /// Null when omitted, which keeps an absent count distinct from zero.
    /// </summary>
    [JsonPropertyName("count")]
    public int? Count { get; init; }

    [JsonPropertyName("elapsed")]
    public int? Elapsed { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [JsonPropertyName("subStatus")]
    public string SubStatus { get; init; } = "";
}

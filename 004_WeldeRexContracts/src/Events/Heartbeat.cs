/*
 * Timing event record carrying only status and sub-status strings, each defaulting to empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.Events;
public sealed record Heartbeat : TimingEvent
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [JsonPropertyName("subStatus")]
    public string SubStatus { get; init; } = "";
}

/*
 * Timing event record that holds a record type string and raw text, both defaulting to empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.Events;
public sealed record Unrecognised : TimingEvent
{
    [JsonPropertyName("recordType")]
    public string RecordType { get; init; } = "";

    [JsonPropertyName("rawText")]
    public string RawText { get; init; } = "";
}

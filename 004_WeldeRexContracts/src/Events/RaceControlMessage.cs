/*
 * Timing event record for a message, holding its text, a corporate string and a list of car number
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.Events;
public sealed record RaceControlMessage : TimingEvent
{
    [JsonPropertyName("text")]
    public string Text { get; init; } = "";

    [JsonPropertyName("corporate")]
    public string Corporate { get; init; } = "";

    /// <summary>
    /// Starts empty when the JSON omits it.
    /// </summary>
    [JsonPropertyName("carNumbers")]
    public IReadOnlyList<string> CarNumbers { get; init; } = Array.Empty<string>();
}

/*
 * Timing event record carrying a points kind and its list of lines.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.Events;
public sealed record PointsUpdated : TimingEvent
{
    [JsonPropertyName("kind")]
    public PointsKind Kind { get; init; }

    /// <summary>
    /// Starts as an empty array when the JSON omits it.
    /// </summary>
    [JsonPropertyName("lines")]
    public IReadOnlyList<PointsLine> Lines { get; init; } = Array.Empty<PointsLine>();
}

/*
 * Timing event record holding the fastest lap, sector and intermediate times, each paired with a
 * competitor id string, under JSON names set by attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.Events;
public sealed record FastestUpdated : TimingEvent
{
    /// <summary>
    /// Serialized as a JSON boolean, and false when the property is absent.
    /// </summary>
    [JsonPropertyName("full")]
    public bool Full { get; init; }

    [JsonPropertyName("lapCompId")]
    public string LapCompId { get; init; } = "";

    [JsonPropertyName("lapDriverId")]
    public string LapDriverId { get; init; } = "";

    /// <summary>
    /// Each time is a nullable double, so a missing value stays null instead of reading as zero,
    /// while the id string beside it defaults to empty.
    /// </summary>
    [JsonPropertyName("lapTime")]
    public double? LapTime { get; init; }

    [JsonPropertyName("sec1CompId")]
    public string Sec1CompId { get; init; } = "";

    [JsonPropertyName("sec1Time")]
    public double? Sec1Time { get; init; }

    [JsonPropertyName("sec2CompId")]
    public string Sec2CompId { get; init; } = "";

    [JsonPropertyName("sec2Time")]
    public double? Sec2Time { get; init; }

    [JsonPropertyName("sec3CompId")]
    public string Sec3CompId { get; init; } = "";

    [JsonPropertyName("sec3Time")]
    public double? Sec3Time { get; init; }

    [JsonPropertyName("int1CompId")]
    public string Int1CompId { get; init; } = "";

    [JsonPropertyName("int1Time")]
    public double? Int1Time { get; init; }

    [JsonPropertyName("int2CompId")]
    public string Int2CompId { get; init; } = "";

    [JsonPropertyName("int2Time")]
    public double? Int2Time { get; init; }
}

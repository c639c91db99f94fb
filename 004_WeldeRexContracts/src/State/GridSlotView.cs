using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.State;

/// <summary>
/// Grid-by-class slot row: where one car qualified (or was projected
/// to qualify) and how that lines up with predicted race pace.
/// Differs + Note carry the predicted-vs-actual read-through.
/// </summary>
// Grid panels read from this shaped value; nullable Slot/QualTime/
// QualLap/QualGap/GapToP1/PredictedSlot/Differs land as null for
// non-qualified/projected rows.
public sealed record GridSlotView
{
    /// <summary>
    /// Slot is null for rows with no qualified position, so readers must handle a missing slot
    /// rather than assume a grid number.
    /// </summary>
    [JsonPropertyName("slot")]           public int?       Slot          { get; init; }
    /// <summary>
    /// Text fields default to an empty string, so a missing car, driver or note in the payload
    /// reads as empty, never null.
    /// </summary>
    [JsonPropertyName("car")]            public string      Car           { get; init; } = "";
    [JsonPropertyName("driver")]         public string      Driver        { get; init; } = "";
    [JsonPropertyName("abbrev")]         public string      Abbrev        { get; init; } = "";
    [JsonPropertyName("class")]          public string      Class         { get; init; } = "";
    /// <summary>
    /// Best qualifying lap time.
    /// </summary>
    [JsonPropertyName("qualTime")]       public double?     QualTime      { get; init; }
    /// <summary>
    /// Lap that produced the best qual.
    /// </summary>
    [JsonPropertyName("qualLap")]        public int?        QualLap       { get; init; }
    /// <summary>
    /// Gap to P1 within that class.
    /// </summary>
    [JsonPropertyName("qualGap")]        public double?     QualGap       { get; init; }
    /// <summary>
    /// Unlike QualGap, this carries no class scope of its own; both stay null on rows without a
    /// qualifying time.
    /// </summary>
    [JsonPropertyName("gapToP1")]        public double?     GapToP1       { get; init; }
    [JsonPropertyName("predictedSlot")]  public int?        PredictedSlot { get; init; }
    /// <summary>
    /// Null means no comparison was made, which is distinct from false, where the predicted slot
    /// matches the actual one.
    /// </summary>
    [JsonPropertyName("differs")]        public bool?       Differs       { get; init; }
    [JsonPropertyName("note")]           public string      Note          { get; init; } = "";
    /// <summary>
    /// Non-nullable, so an absent field reads as false.
    /// </summary>
    [JsonPropertyName("partial")]        public bool        Partial       { get; init; }
}

/*
 * Immutable record for one named circuit figure: optional numeric readings with their source
 * strings and a differs flag. Records can be copied with `with`.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.State;

public sealed record CircuitFigure
{
    public string Figure { get; init; } = "";
    public string Label { get; init; } = "";
    public string Unit { get; init; } = "m";
    public double? File { get; init; }
    /// <summary>
    /// Defaults to null despite the non-nullable type, as do Source and Note.
    /// </summary>
    public string FileSource { get; init; } = null!;
    public double? Feed { get; init; }
    public double? FeedSent { get; init; }
    public double? Chosen { get; init; }
    public string Source { get; init; } = null!;
    public bool Differs { get; init; }
    public string Note { get; init; } = null!;
}

namespace RaceCommentary;

using System;

/// <summary>
/// One decoded <c>spotter.say</c> line. Voice parameters ride along explicitly.
/// </summary>
/// <param name="Id">Line id (logging/queue identity; <c>spotter.test</c> for the test line).</param>
/// <param name="Text">What the driver hears.</param>
/// <param name="Safety">Priority safety: preempts, is never dropped for staleness.</param>
/// <param name="Utc">When the line was produced; arrival age is measured against now.</param>
/// <param name="Voice">Voice key; empty = none.</param>
/// <param name="Volume">0..100.</param>
/// <param name="Rate">-10..10.</param>
internal sealed record Utterance(
    string Id,
    string Text,
    bool Safety,
    DateTime Utc,
    string Voice,
    int Volume,
    int Rate)
{
    /// <summary>
    /// Alternative wording spoken by voice packs instead of <see cref="Text"/>;
    /// null when there is none.
    /// </summary>
    public string? Fallback { get; init; }
}

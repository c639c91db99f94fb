namespace WeldeRex.Contracts.Events;

/// <summary>
/// A single transponder seen by the system — semantically distinct from a
/// committed <see cref="Passing"/>. A line becomes a TransponderSeen first;
/// only after the reader's noise filter accepts it does <see cref="Passing"/>
/// fire. v1 maps one TransponderSeen per <c>PASSING</c> message line.
/// </summary>
public sealed record TransponderSeen : TimingEvent
{
    /// <summary>
    /// Same shape as Passing, so one source line maps to both events without conversion.
    /// </summary>
    public required string Id { get; init; }
    public required string Transmitter { get; init; }
    public required string PassType { get; init; }
    public double? Time { get; init; }
    public required string Sector { get; init; }
    /// <summary>
    /// Passed through unchanged and may be empty; it carries no filter decision.
    /// </summary>
    public required string Active { get; init; }
}

namespace WeldeRex.Contracts.Events;

/// <summary>
/// A single transponder crossing at a loop. One per <c>PASSING</c> message line.
/// <see cref="PassType"/> is the LAP<c>R/</c> code minus the leading
/// <c>K</c><c>P</c><c>R</c> prefix (so <c>KPRGD1</c> → <c>GD1</c>).
/// <see cref="Sector"/> and <see cref="Active"/> are <b>passed through verbatim</b>
/// as strings — both are firmware-set literal numeric strings (<c>"0"</c>,
/// <c>"1"</c>), not booleans. The contract must not assume they are non-empty.
/// </summary>
public sealed record Passing : TimingEvent
{
    public required string Id { get; init; }
    public required string Transmitter { get; init; }
    /// <summary>
    /// Holds the code after the prefix is stripped, so KPRGD1 arrives as GD1.
    /// </summary>
    public required string PassType { get; init; }
    public double? Time { get; init; }
    /// <summary>
    /// Required yet possibly empty; compare as strings, never parse as booleans.
    /// </summary>
    public required string Sector { get; init; }
    public required string Active { get; init; }
}

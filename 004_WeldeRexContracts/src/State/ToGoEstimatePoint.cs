/*
 * Holds one lap's estimate values in init-only properties, so a point is filled by an object
 * initializer and afterwards changed only through a with-expression copy.
 */
namespace WeldeRex.Contracts.State;

/// <summary>
/// One per-lap point of a car's estimate-to-finish trace.
/// </summary>
public sealed record ToGoEstimatePoint
{
    public int Lap { get; init; }
    public double Tod { get; init; }
    public int LapsOut { get; init; }
    public int Estimate { get; init; }
    public int EstimateLow { get; init; }
    public bool InDoubt { get; init; }

    public int Error { get; init; }

    /// <summary>
    /// Nullable, so a point can leave the margin unset.
    /// </summary>
    public double? MarginS { get; init; }

    public double? LapS { get; init; }
    public double? TLineS { get; init; }
}

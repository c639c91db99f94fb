/*
 * Holds values set once at creation through init accessors, plus a nullable lap number, a counted
 * flag and a deadline that stay settable afterwards.
 */
namespace App.Parsing;

internal sealed class LapSplitState
{
    public double CrossTod { get; init; }
    public double CrossT { get; init; }
    public double OwnTime { get; init; }
    public double S1 { get; init; }
    public double S2 { get; init; }
    public double S3 { get; init; }
    public bool InPitLane { get; init; }
    public double OfficialBefore { get; init; }
    public int? LapNo { get; set; }
    public bool Counted { get; set; }
    public double Deadline { get; set; }
}

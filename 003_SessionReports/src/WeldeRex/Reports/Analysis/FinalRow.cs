/*
 * Holds one car's row in the final classification, copied from the field entry when the session is
 * built.
 */
namespace WeldeRex.Reports.Analysis;

/// <summary>En rad i sluttabellen.</summary>
public sealed class FinalRow
{
    public string Number { get; init; } = "";
    /// <summary>
    /// A car with no position (zero or less) gets 999, so it sorts after every placed car.
    /// </summary>
    public int Pos { get; init; }
    public string PosStatus { get; init; } = "";
    public int Grid { get; init; }
    public int Laps { get; init; }
    public double RaceTime { get; init; }
    public double? GapLead { get; init; }
    public int? GapLeadLaps { get; init; }
    public double FastTime { get; init; }
    public int FastLap { get; init; }
    public int PitStops { get; init; }
    public int? PointsMeeting { get; init; }
    /// <summary>
    /// Defaults to three zero sector times. From replaces it with the field entry's list.
    /// </summary>
    public IReadOnlyList<double> SectorBest { get; init; } = [0d, 0d, 0d];
    public double? SpeedTrapBest { get; init; }
    public double? TrapAvg { get; init; }
}

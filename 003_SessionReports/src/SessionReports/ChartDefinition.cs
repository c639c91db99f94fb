/*
 * Adds a record of per-lap values to the partial ChartDefinition class.
 */
namespace SessionReports;

partial class ChartDefinition
{
    /// <summary>
    /// Gap is nullable, so a point can have no gap value.
    /// </summary>
    internal sealed record GapPoint(
        int Lap,
        double? Gap,
        int LapsDown,
        int Pos,
        bool Pit,
        bool Derived);
}

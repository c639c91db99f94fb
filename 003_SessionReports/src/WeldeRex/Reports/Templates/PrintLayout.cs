/*
 * Defines the cell value kinds and two column limits for print layouts.
 */
namespace WeldeRex.Reports.Templates;

public enum CellKind
{
    Blank,
    Text,
    Integer,
    Number,
    Delta,
    LapTime,
    Percent
}

public static class PrintLayout
{
    public const int MaxCols  = 18;
    public const int CompactFrom = 11;
}

/*
 * Holds one pit stop as an immutable record of lap, lane time, optional in-lap, out-lap and
 * partial timings, positions before and after, time of day, safety-car flag, driver change and
 * cost, and renders it as one line of text. ToString writes the fixed label TStop and braces, and
 * PrintMembers fills in every property in declaration order.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace SessionReports;

internal sealed record PitStop
{
    public int Lap { get; init; }

    public double Lane { get; init; }

    public double? InLap { get; init; }

    public double? OutLap { get; init; }

    public double? Entry { get; init; }

    public double? OutPart { get; init; }

    public int? PosIn { get; init; }

    public int? PosOut { get; init; }

    public double TimeOfDay { get; init; }

    public bool SafetyCarPeriod { get; init; }

    public double? EntryLoss { get; init; }

    public double? ExitLoss { get; init; }

    /// <summary>
    /// Driver names default to empty strings, so a record built without them prints nothing after
    /// the label.
    /// </summary>
    public string DriverIn { get; init; } = "";

    public string DriverOut { get; init; } = "";

    public double? Total { get; init; }

    public double? Cost { get; init; }

    public bool CostEstimated { get; init; }

    public override string ToString()
    {
        var value = new StringBuilder();
        value.Append("TStop");
        value.Append(" { ");
        // PrintMembers always returns true, so a space always comes before the closing brace, as
        // in TStop { Lap = 12, ... }.
        if (PrintMembers(value))
        {
            value.Append(' ');
        }

        value.Append('}');
        return value.ToString();
    }

    private bool PrintMembers(StringBuilder value)
    {
        // Throws InsufficientExecutionStackException instead of overflowing when the stack is
        // nearly exhausted.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        value.Append("Lap = ");
        value.Append(Lap);
        value.Append(", Lane = ");
        value.Append(Lane);
        value.Append(", InLap = ");
        // A null optional value appends nothing, so a missing in-lap prints as InLap = , and
        // numbers use current-culture formatting.
        value.Append(InLap);
        value.Append(", OutLap = ");
        value.Append(OutLap);
        value.Append(", Entry = ");
        value.Append(Entry);
        value.Append(", OutPart = ");
        value.Append(OutPart);
        value.Append(", PosIn = ");
        value.Append(PosIn);
        value.Append(", PosOut = ");
        value.Append(PosOut);
        // TimeOfDay and SafetyCarPeriod print under the shorter labels Tod and Sc.
        value.Append(", Tod = ");
        value.Append(TimeOfDay);
        value.Append(", Sc = ");
        value.Append(SafetyCarPeriod);
        value.Append(", EntryLoss = ");
        value.Append(EntryLoss);
        value.Append(", ExitLoss = ");
        value.Append(ExitLoss);
        value.Append(", DriverIn = ");
        value.Append(DriverIn);
        value.Append(", DriverOut = ");
        value.Append(DriverOut);
        value.Append(", Total = ");
        value.Append(Total);
        value.Append(", Cost = ");
        value.Append(Cost);
        value.Append(", CostEstimated = ");
        value.Append(CostEstimated);
        return true;
    }
}

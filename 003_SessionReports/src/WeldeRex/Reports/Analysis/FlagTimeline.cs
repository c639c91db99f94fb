using WeldeRex.Contracts.State;

namespace WeldeRex.Reports.Analysis;

/// <summary>A flag period: its start, its end (the next change's tod) and the state in force.</summary>
public readonly record struct FlagPeriodSpan(double Start, double End, string State);

/// <summary>Flag state changes as time-of-day periods, each running until the next change.</summary>
public static class FlagTimeline
{
    /// <summary>State periods from the flag entries, each running until the next one; the final
    /// state is open-ended. Yellow is recorded as SC and Checkered settles to Green; periods of half
    /// a second or less are dropped.</summary>
    public static IReadOnlyList<FlagPeriodSpan> Periods(IReadOnlyList<FlagEntry> flags)
    {
        List<FlagPeriodSpan> periods = new();
        (double Tod, string State)? cur = null;   //< the state currently in force
        foreach (FlagEntry f in flags)
        {
            string state = f.Status;
            // Other statuses neither open nor close a period.
            if (state is not ("Green" or "Yellow" or "Red" or "Checkered")) continue;
            // The previous state ends where this change starts, so periods never overlap.
            if (cur is { } c) periods.Add(new FlagPeriodSpan(c.Tod, f.Tod, c.State));
            cur = (f.Tod, state switch { "Yellow" => "SC", "Checkered" => "Green", _ => state });
        }
        // 9e12 stands in for an unbounded end, so every later tod falls inside the last state.
        if (cur is { } last) periods.Add(new FlagPeriodSpan(last.Tod, 9e12, last.State));
        // Dropping short periods can leave gaps, which StatusAt reports as Green.
        return [.. periods.Where(p => p.End - p.Start > 0.5)];
    }

    /// <summary>The flag state at a tod against precomputed periods; Green outside all periods.</summary>
    public static string StatusAt(IReadOnlyList<FlagPeriodSpan> per, double t)
    {
        // Start is inclusive and End exclusive, so a change tod belongs to the new state.
        foreach (FlagPeriodSpan p in per)
            if (p.Start <= t && t < p.End) return p.State;
        return "Green";
    }
}

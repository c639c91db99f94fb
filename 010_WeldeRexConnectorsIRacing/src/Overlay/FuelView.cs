using WeldeRex.Connectors.Common;

namespace WeldeRex.Connectors.IRacing.Overlay;

/// <summary>
/// The fuel tab, ready to show.
/// </summary>
public sealed record FuelView
{
    public double Level { get; init; }

    public double? Max { get; init; }
    public double Pct { get; init; }

    /// <summary>The plan reads this.</summary>
    public double? PerLap { get; init; }
    public double? PerLapLast { get; init; }
    public double? PerLapMax { get; init; }
    public string? PerLapSource { get; init; }   // "avg" | "est" | null
    public int LapsMeasured { get; init; }

    public double? LapsInTank { get; init; }
    public double? LapsToGo { get; init; }
    public string? LapsToGoSource { get; init; } // "laps" | "time"

    public double? ToFinish { get; init; }
    public double? ToAdd { get; init; }
}

/// <summary>The fuel model as pure functions of frame + roster.</summary>
public static class FuelMath
{
    /// <summary>The session's "no lap limit" marker, which the sim writes
    /// as 32767 — never a count worth dividing by.</summary>
    public const int UnlimitedLaps = 32767;

    public static FuelView Compute(SimFrame f, SimRoster? roster)
    {
        var s = f.Fuel;

        // A tank size of zero or less is no reading: it arrives as absence.
        double? max = roster?.Car.UsableLtr is > 0 and var ltr
            ? Math.Round(ltr, 3) : null;
        double? perLap = s.PerLap;

        // Zero or missing per-lap use yields null rather than dividing by zero.
        double? lapsInTank = perLap is > 0
            ? Math.Round(f.FuelLevel / perLap.Value, 2) : null;

        double? lapsToGo = null;
        string? source = null;

        // The sim's own counter is authoritative when the session has one; a
        // timed race counts the laps left from the fraction of this one.
        double lapPct = Math.Clamp(f.LapPct, 0f, 1f);
        // Negative counts and the unlimited marker fall through to the time-based reckoning.
        if (f.LapsRemain is { } lr and >= 0 and < FuelMath.UnlimitedLaps)
        {
            // Example: 3 laps remaining at 0.4 into this lap gives 2.6 laps to go.
            lapsToGo = Math.Max(0d, lr - lapPct);
            source = "laps";
        }
        else if (f.TimeRemain is { } tr and >= 0)
        {
            // The measured average lap time wins; the roster's estimate covers the time before any
            // lap is measured.
            double? lapTime = s.LapTimeAvg is > 0 ? s.LapTimeAvg
                : roster?.Car.EstLapTime is > 0 ? roster.Car.EstLapTime : null;
            if (lapTime is { } len)
            {
                var lapsLeft = tr / len;

                // In a race the lap under way when time runs out is still
                // completed, so the count rounds up to a whole lap from the
                // car's own position.
                lapsToGo = roster?.IsRace == true
                    ? Math.Ceiling(lapPct + lapsLeft) - lapPct
                    : lapsLeft;
                // With no usable lap time the count stays null and no source is reported.
                source = "time";
            }
        }

        // Laps to go is rounded before the fuel to finish is worked from it.
        lapsToGo = lapsToGo is { } g ? Math.Round(g, 2) : null;
        var toFinish = lapsToGo is { } gg && perLap is { } pl
            ? Math.Round(gg * pl, 2) : (double?)null;

        return new FuelView
        {
            Level = Math.Round(f.FuelLevel, 3),
            Max = max,
            Pct = Math.Round(f.FuelPct, 4),
            PerLap = perLap,
            PerLapLast = s.PerLapLast,
            PerLapMax = s.PerLapMax,
            PerLapSource = s.PerLapAvg is not null ? "avg"
                : s.PerLapEst is not null ? "est" : null,
            LapsMeasured = s.Laps,
            LapsInTank = lapsInTank,
            LapsToGo = lapsToGo,
            LapsToGoSource = source,
            ToFinish = toFinish,
            ToAdd = toFinish is { } tf ? Math.Round(Math.Max(0d, tf - f.FuelLevel), 2) : null,
        };
    }
}

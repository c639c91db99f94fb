namespace WeldeRex.Connectors.Natsoft.Parsing;

using WeldeRex.Contracts.Events;

/// <summary>
/// Turns the pit-line sensor distances of a Natsoft feed into readings
/// measured from the start/finish line. When the entry sensor lies on the
/// other side of the line, its LapMetres is the lap less the reported
/// distance, with Reading = "before_line".
/// </summary>
public static class NatsoftPitReading
{
    public const string AfterLine = "after_line";
    public const string BeforeLine = "before_line";
    public const string BeyondLap = "beyond_lap";

    /// <summary>The sensor reports no distance from the main line.</summary>
    public const string Zero = "zero";

    /// <summary>
    /// How much closer to the pit length the before-line reading has to come
    /// than the after-line one before it is chosen.
    /// </summary>
    public const double DecisiveMetres = 60d;

    public static (PitLine? Main, PitLine? Entry, PitLine? Exit) Read(
        PitLine? main, PitLine? entry, PitLine? exit, double? lapKm, int? pitLengthMetres)
    {
        // A missing, zero or negative lap length becomes 0, which turns off the lap-based checks
        // below. For example, 2.5 km gives 2500 m.
        var lapM = lapKm is > 0 ? lapKm.Value * 1000d : 0d;
        return (Convert(main, lapM), Convert(entry, exit, lapM, pitLengthMetres), Convert(exit, lapM));
    }

    /// <summary>
    /// Reads the entry sensor as lying before the line when the distance to
    /// the exit sensor then matches the pit length clearly better than when
    /// both sensors lie after the line.
    /// </summary>
    private static PitLine? Convert(PitLine? entry, PitLine? exit, double lapM, int? pitLengthMetres)
    {
        var converted = Convert(entry, lapM);
        // Only a positive after-line entry reading on a known lap can be moved before the line.
        // Zero and beyond-lap readings are returned as they are.
        if (converted is not { Reading: AfterLine, FromMainMetres: { } fact } || lapM <= 0)
        {
            return converted;
        }

        // The exit distance must lie strictly inside the lap, or neither candidate distance means
        // anything.
        if (pitLengthMetres is not > 0 || exit?.FromMainMetres is not { } run || run <= 0
                                       || run >= lapM)
        {
            return converted;
        }

        // Distance from the entry sensor to the exit sensor when both lie
        // after the line.
        var past = ((run - fact) % lapM + lapM) % lapM;

        // ... and when the entry sensor lies before the line.
        var measured = fact + run;
        // For example, on a 4000 m lap with a 300 m pit, an entry at 200 and an exit at 100 give
        // measured 300 and past 3900. That is a 0 m miss against 3600, so the entry moves before
        // the line. The 60 m margin keeps near-ties on the after-line reading.
        if (!(fact < lapM / 2 && measured < lapM
              && Math.Abs(measured - pitLengthMetres.Value) + DecisiveMetres < Math.Abs(past - pitLengthMetres.Value)))
        {
            return converted;
        }

        // For example, 4000 - 200 gives a LapMetres of 3800, measured back from the line.
        return converted with { LapMetres = (int)Math.Round(lapM - fact), Reading = BeforeLine };
    }

    private static PitLine? Convert(PitLine? fact, double lapM)
    {
        if (fact is null)
        {
            return null;
        }

        // A missing, zero or negative distance keeps its raw value as LapMetres and is never
        // treated as lying on the lap.
        if (fact.FromMainMetres is null or <= 0)
        {
            return fact with { LapMetres = fact.FromMainMetres, Reading = Zero };
        }

        // A distance at or past the lap length cannot lie on the lap. The check is skipped when
        // the lap length is unknown.
        if (lapM > 0 && fact.FromMainMetres is { } d && d >= lapM)
        {
            return fact with { LapMetres = d, Reading = BeyondLap };
        }

        var metres = fact.FromMainMetres;
        return fact with { LapMetres = metres, Reading = AfterLine };
    }
}

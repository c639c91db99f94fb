using WeldeRex.Reports.Analysis;

namespace SessionReports;

/// <summary>The race rows as the gap trace and the driver strips read them.</summary>
internal static class RaceEntries
{
    extension(RaceRow r)
    {
        /// <summary>The support-race row as a gap-trace entry.</summary>
        public CarEntry Entry => new()
        {
            Number = r.Number, Label = r.Short.Length > 0 ? r.Short : r.Driver, PosDisplay = r.PosDisplay, Pos = r.Pos,
            LapsDone = r.Laps, Laps = r.LapTimes,
        };
    }

    /// <summary>The Supercars row as a gap-trace entry.</summary>
    public static CarEntry ToResult(this CarSummary c) => new()
    {
        Number = c.Number, Label = string.Join(" / ", c.Drivers.Select(d => SessionData.Name(d.Name))), PosDisplay = c.PosDisplay,
        Pos = c.Pos, LapsDone = c.Laps, RaceTime = c.RaceTime, Laps = c.LapTimes,
    };

    /// <summary>A driver's green lap times in the race, for the distribution strip.</summary>
    public static IReadOnlyList<double> StripFor(this ScRace race, ScDriver d) =>
        [.. race.Rows.Where(c => c.Number == d.Number).SelectMany(c => c.LapTimes)
            .Where(l => l.Tag == "green" && l.Driver == d.DriverIdx && l.Time > 0).Select(l => l.Time).Order()];
}

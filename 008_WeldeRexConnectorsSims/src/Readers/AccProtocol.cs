using System.Collections.Generic;

namespace WeldeRex.Connectors.Sims.Readers
{
    /// A lap as carried in the ACC broadcast stream, with its split times and
    /// validity flags.
    public sealed record AccLap(
        double? Time,
        IReadOnlyList<double?> Splits,
        bool Invalid,
        bool ValidForBest,
        bool OutLap,
        bool InLap);

    /// A driver nameplate in the entry list. <see cref="Short"/> is ACC's own
    /// short code.
    public sealed record AccDriver(
        string First,
        string Last,
        string Short,
        int Category,
        int Nationality)
    {
        /// <summary>
        /// Trim drops the joining space when either name is empty, so a driver with only a last
        /// name gives "Smith", not " Smith", and two empty names give an empty string. Spaces
        /// inside First or Last are kept as they are. A null First or Last still joins as if it
        /// were empty.
        /// </summary>
        public string Full => (First + " " + Last).Trim();
    }

    /// One entry-list row: a car with its team, race number and the drivers
    /// signed to it.
    public sealed record AccEntryCar(
        int CarIndex,
        int Model,
        string Team,
        int RaceNumber,
        int Cup,
        int CurrentDriver,
        int Nationality,
        IReadOnlyList<AccDriver> Drivers);

    /// A live per-car update from the ACC broadcast stream.
    public sealed record AccCarUpdate(
        int CarIndex,
        int DriverIndex,
        int DriverCount,
        int Gear,
        float WorldX,
        float WorldY,
        float Yaw,
        int Location,
        int Kmh,
        int Position,
        int CupPosition,
        int TrackPosition,
        float Spline,
        int Laps,
        int DeltaMs,
        AccLap Best,
        AccLap Last,
        AccLap Current);
}

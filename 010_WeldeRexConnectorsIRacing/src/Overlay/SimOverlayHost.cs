/*
 * Builds an immutable overlay snapshot of session and driver data from parsed session info, and
 * compares two snapshots. From flattens the current session, track and car settings plus one row
 * per driver into a SimRoster. SameAs then lets a caller tell whether a newer snapshot differs
 * from an older one in anything other than Version.
 */
using WeldeRex.Connectors.IRacing.Session;

namespace WeldeRex.Connectors.IRacing.Overlay;

/// <summary>
/// Record value equality compares every property here, which lets SameAs match driver rows with
/// SequenceEqual.
/// </summary>
public sealed record SimRosterCar
{
    public int Idx { get; init; }
    public string Number { get; init; } = "";
    public string Name { get; init; } = "";
    public string Short { get; init; } = "";
    public string ClassId { get; init; } = "";
    public string ClassName { get; init; } = "";
    public string ClassColor { get; init; } = "";
    public string Car { get; init; } = "";
    /// <summary>
    /// From stores null whenever the source rating is not above zero.
    /// </summary>
    public int? IRating { get; init; }
    public string License { get; init; } = "";
    public string LicenseColor { get; init; } = "";
    public double EstLapTime { get; init; }
    public bool IsPaceCar { get; init; }
    public bool IsSpectator { get; init; }
    public bool IsAi { get; init; }
}

public sealed record SimRoster
{
    public int Version { get; init; }
    /// <summary>
    /// Stays -1 until From copies the driver car index from the session info.
    /// </summary>
    public int PlayerIdx { get; init; } = -1;
    public string Track { get; init; } = "";
    public int TrackId { get; init; }
    public double TrackLengthKm { get; init; }
    public string SessionType { get; init; } = "";
    public bool IsRace { get; init; }
    /// <summary>
    /// From clamps this with Math.Max, so a reported count of 0 becomes 1.
    /// </summary>
    public int NumClasses { get; init; } = 1;
    public SimCarSpec Car { get; init; } = new();
    public IReadOnlyList<double> SectorStarts { get; init; } = [];
    public int? IncidentLimit { get; init; }
    public double? PitSpeedKph { get; init; }
    public double? PitStallPct { get; init; }
    public string SeriesId { get; init; } = "";
    public IReadOnlyDictionary<int, string> Tyres { get; init; } = new Dictionary<int, string>();
    public IReadOnlyList<SimRosterCar> Cars { get; init; } = [];

    /// <summary>
    /// Searches by each car's Idx rather than list position, and returns null when no car matches.
    /// </summary>
    public SimRosterCar? CarAt(int idx) => Cars.FirstOrDefault(c => c.Idx == idx);

    /// <summary>
    /// Drivers are sorted by CarIdx, so the Cars order stays stable between snapshots. A SeriesId
    /// of "0" is stored as an empty string.
    /// </summary>
    public static SimRoster From(SimSessionInfo info, int version)
    {
        // If the current session is not found, SessionType falls back to an empty string and
        // IsRace to false.
        var cur = info.Session(info.CurrentSessionNum);
        return new SimRoster
        {
            Version = version,
            PlayerIdx = info.DriverCarIdx,
            Track = info.TrackLabel,
            TrackId = info.TrackId,
            TrackLengthKm = info.TrackLengthKm,
            SessionType = cur?.Type ?? "",
            IsRace = cur?.IsRace ?? false,
            NumClasses = Math.Max(1, info.NumCarClasses),
            Car = info.Car,
            SectorStarts = info.SectorStarts,
            IncidentLimit = info.IncidentLimit,
            PitSpeedKph = info.PitSpeedKph,
            PitStallPct = info.PitStallPct,
            SeriesId = info.SeriesId == "0" ? "" : info.SeriesId,
            Tyres = info.Tyres,
            Cars = [.. info.Drivers.OrderBy(d => d.CarIdx).Select(d => new SimRosterCar
            {
                Idx = d.CarIdx,
                Number = d.CarNumber,
                Name = SimNames.Full(d.UserName),
                Short = SimNames.Long(d.UserName),
                ClassId = d.CarClassId,
                ClassName = d.CarClassShortName,
                ClassColor = d.CarClassColor,
                Car = d.CarScreenName,
                IRating = d.IRating is > 0 ? d.IRating : null,
                License = d.LicString,
                LicenseColor = d.LicColor,
                EstLapTime = d.CarClassEstLapTime,
                IsPaceCar = d.IsPaceCar,
                IsSpectator = d.IsSpectator,
                IsAi = d.IsAi,
            })],
        };
    }

    /// <summary>
    /// Version is not compared. Lists are compared in order, while Tyres matches as an unordered
    /// map: the counts must be equal and every key must map to an equal value.
    /// </summary>
    public bool SameAs(SimRoster other) =>
        PlayerIdx == other.PlayerIdx && Track == other.Track && TrackId == other.TrackId
        && TrackLengthKm.Equals(other.TrackLengthKm) && SessionType == other.SessionType
        && IsRace == other.IsRace && NumClasses == other.NumClasses && Car == other.Car
        && SectorStarts.SequenceEqual(other.SectorStarts) && IncidentLimit == other.IncidentLimit
        && Cars.SequenceEqual(other.Cars) && PitSpeedKph == other.PitSpeedKph
        && PitStallPct == other.PitStallPct && SeriesId == other.SeriesId
        && Tyres.Count == other.Tyres.Count && Tyres.All(t => other.Tyres.TryGetValue(t.Key, out var v) && v == t.Value);
}

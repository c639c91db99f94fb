namespace WeldeRex.Connectors.IRacing.Session;

/// <summary>
/// One iRacing session, parsed from the <c>WeekendInfo / DriverInfo / SessionInfo /
/// SplitTimeInfo</c> blocks of the session string.
/// </summary>
public sealed record SimSessionInfo
{
    /// <summary>
    /// 0 when TrackID is absent.
    /// </summary>
    public int TrackId { get; init; }
    /// <summary>
    /// Falls back to TrackName when TrackDisplayName is empty.
    /// </summary>
    public string TrackDisplayName { get; init; } = "";
    public string TrackConfigName { get; init; } = "";

    /// <summary>The lap length in km, from <c>TrackLength</c>.</summary>
    public double TrackLengthKm { get; init; }

    /// <summary>The pit-lane speed limit in km/h, or <c>null</c> when it is not given.</summary>
    public double? PitSpeedKph { get; init; }

    /// <summary>
    /// Null when the turn count is not given.
    /// </summary>
    public int? TrackNumTurns { get; init; }

    /// <summary>The incident limit from <c>WeekendOptions</c>, or <c>null</c> when it is absent or not positive.</summary>
    public int? IncidentLimit { get; init; }

    /// <summary>
    /// These IDs are kept as text, empty when absent.
    /// </summary>
    public string SeriesId { get; init; } = "";
    public string SessionId { get; init; } = "";
    public string SubSessionId { get; init; } = "";

    public string SimMode { get; init; } = "";

    public string EventType { get; init; } = "";

    public string Category { get; init; } = "";

    /// <summary>
    /// True only when TeamRacing is a positive integer.
    /// </summary>
    public bool TeamRacing { get; init; }

    /// <summary>How many car classes the event runs; 1 when it is not given.</summary>
    public int NumCarClasses { get; init; } = 1;

    /// <summary>The number of the current session, matched against <see cref="SimSessionDef.Num"/>.</summary>
    public int CurrentSessionNum { get; init; }

    /// <summary>The driver's own <c>CarIdx</c>, or -1 when it is not given.</summary>
    public int DriverCarIdx { get; init; } = -1;

    /// <summary><c>TireIndex → compound type</c> from <c>DriverInfo/DriverTires</c>.</summary>
    public IReadOnlyDictionary<int, string> Tyres { get; init; } = new Dictionary<int, string>();

    /// <summary>
    /// Entries without a non-negative CarIdx are dropped, so each entry here has CarIdx of 0 or
    /// more.
    /// </summary>
    public IReadOnlyList<SimDriver> Drivers { get; init; } = Array.Empty<SimDriver>();

    /// <summary>
    /// Kept in the order the session string lists them, each with its finishing results; results
    /// missing a CarIdx hold -1.
    /// </summary>
    public IReadOnlyList<SimSessionDef> Sessions { get; init; } = Array.Empty<SimSessionDef>();

    /// <summary>The lap-fraction where each sector starts, ascending, each within [0, 1).</summary>
    public IReadOnlyList<double> SectorStarts { get; init; } = Array.Empty<double>();

    /// <summary>
    /// A missing MaxFuelPct defaults to 1, so a full tank is assumed; the other numbers default to
    /// 0.
    /// </summary>
    public SimCarSpec Car { get; init; } = new();

    /// <summary>The lap fraction of the driver's pit stall, or <c>null</c> when it is absent or outside [0, 1).</summary>
    public double? PitStallPct { get; init; }

    /// <summary><c>DisplayName</c> and <c>ConfigName</c> joined, unless the display name already ends with the config name.</summary>
    public string TrackLabel => TrackConfigName.Length > 0 && !TrackDisplayName.EndsWith(TrackConfigName, StringComparison.Ordinal)
        ? $"{TrackDisplayName} {TrackConfigName}"
        : TrackDisplayName;

    /// <summary>
    /// Returns the first session with that number, or null when none matches, so callers must
    /// handle a missing current session.
    /// </summary>
    public SimSessionDef? Session(int num) => Sessions.FirstOrDefault(s => s.Num == num);

    // ─── Parsing ───────────────────────────────────────────────────────────────────────────────

    public static SimSessionInfo Parse(string yaml)
    {
        // Each of the following fields falls back to a default when its key is missing, so a
        // partial session string still yields a complete record.
        var root = IrYaml.Parse(yaml);
        var weekend = root["WeekendInfo"];
        var driverInfo = root["DriverInfo"];
        var session = root["SessionInfo"];

        var tyres = new Dictionary<int, string>();
        // Reading the block through the indexer and Items with no null checks relies on absent
        // blocks yielding no items rather than failing.
        foreach (var tire in driverInfo["DriverTires"].Items)
        {
            // Tyres without a readable TireIndex are skipped, and a repeated index keeps the
            // compound of the last one listed.
            if (tire.Int("TireIndex") is { } i) tyres[i] = tire.Str("TireCompoundType");
        }

        return new SimSessionInfo
        {
            TrackId = weekend.Int("TrackID") ?? 0,
            TrackDisplayName = weekend.Str("TrackDisplayName").Length > 0 ? weekend.Str("TrackDisplayName") : weekend.Str("TrackName"),
            TrackConfigName = weekend.Str("TrackConfigName"),
            TrackLengthKm = weekend.Num("TrackLength") ?? 0,
            PitSpeedKph = weekend.Num("TrackPitSpeedLimit"),
            TrackNumTurns = weekend.Int("TrackNumTurns"),
            IncidentLimit = weekend["WeekendOptions"].Int("IncidentLimit") is > 0 and var n ? n : null,
            SeriesId = weekend.Str("SeriesID"),
            SessionId = weekend.Str("SessionID"),
            SubSessionId = weekend.Str("SubSessionID"),
            SimMode = weekend.Str("SimMode"),
            EventType = weekend.Str("EventType"),
            Category = weekend.Str("Category"),
            TeamRacing = weekend.Int("TeamRacing") is > 0,
            NumCarClasses = weekend.Int("NumCarClasses") ?? 1,
            CurrentSessionNum = session.Int("CurrentSessionNum") ?? 0,
            DriverCarIdx = driverInfo.Int("DriverCarIdx") ?? -1,
            PitStallPct = driverInfo.Num("DriverPitTrkPct") is { } stall && stall is >= 0 and < 1 ? stall : null,
            Tyres = tyres,
            Drivers = new ReadOnlyListView<SimDriver>(driverInfo["Drivers"].Items.Select(x => new SimDriver
            {
                CarIdx = x.Int("CarIdx") ?? -1,
                UserName = x.Str("UserName"),
                Initials = x.Str("Initials"),
                UserId = x.Str("UserID"),
                TeamId = x.Str("TeamID"),
                TeamName = x.Str("TeamName"),
                CarNumber = x.Str("CarNumber"),
                CarClassId = x.Str("CarClassID"),
                CarClassShortName = x.Str("CarClassShortName"),
                CarScreenName = x.Str("CarScreenName"),
                IsPaceCar = x.Int("CarIsPaceCar") is > 0,
                IsSpectator = x.Int("IsSpectator") is > 0,
                IsAi = x.Int("CarIsAI") is > 0,
                CarClassColor = ToHtmlColor(x.Str("CarClassColor")),
                CarClassEstLapTime = x.Num("CarClassEstLapTime") ?? 0,
                IRating = x.Int("IRating"),
                LicString = x.Str("LicString"),
                LicColor = ToHtmlColor(x.Str("LicColor")),
            }).Where(x => x.CarIdx >= 0).ToList()),
            Sessions = new ReadOnlyListView<SimSessionDef>(session["Sessions"].Items.Select(ParseSession).ToList()),
            Car = new SimCarSpec
            {
                FuelMaxLtr = driverInfo.Num("DriverCarFuelMaxLtr") ?? 0,
                MaxFuelPct = driverInfo.Num("DriverCarMaxFuelPct") ?? 1,
                FuelKgPerLtr = driverInfo.Num("DriverCarFuelKgPerLtr") ?? 0,
                RedLine = driverInfo.Num("DriverCarRedLine") ?? 0,
                ShiftRpm = driverInfo.Num("DriverCarSLShiftRPM") ?? 0,
                EstLapTime = driverInfo.Num("DriverCarEstLapTime") ?? 0,
                IsElectric = driverInfo.Int("DriverCarIsElectric") is > 0,
            },
            SectorStarts = new ReadOnlyListView<double>(root["SplitTimeInfo"]["Sectors"].Items
                .Select(s => s.Num("SectorStartPct") ?? -1)
                .Where(p => p >= 0 && p < 1)
                .Order()
                .ToList()),
        };
    }

    /// <summary>
    /// Non-positive lap or time values become null, so a session with neither a lap nor a time
    /// limit has both unset.
    /// </summary>
    private static SimSessionDef ParseSession(YamlNode s) => new SimSessionDef
    {
        Num = s.Int("SessionNum") ?? 0,
        Type = s.Str("SessionType"),
        Name = s.Str("SessionName"),
        Laps = s.Int("SessionLaps") is > 0 and var l ? l : null,
        Seconds = s.Num("SessionTime") is > 0 and var t ? t : null,
        Results = new ReadOnlyListView<SimResult>(s["ResultsPositions"].Items.Select(r => new SimResult
        {
            CarIdx = r.Int("CarIdx") ?? -1,
            Position = r.Int("Position") ?? 0,
            LapsComplete = r.Int("LapsComplete") ?? 0,
            FastestLap = r.Int("FastestLap") ?? 0,
            FastestTime = r.Num("FastestTime") ?? 0,
            LastTime = r.Num("LastTime") ?? 0,
            Incidents = r.Int("Incidents") ?? 0,
            ReasonOutId = r.Int("ReasonOutId") ?? 0,
            ReasonOut = r.Str("ReasonOutStr"),
        }).ToList()),
    };

    /// <summary>Turns a hex colour, with or without <c>0x</c>, into zero-padded <c>#rrggbb</c>;
    /// empty when it is not 1 to 6 hex digits.</summary>
    internal static string ToHtmlColor(string raw)
    {
        var s = raw.Trim();
        // The prefix check ignores case, so "0X" is stripped as well as "0x".
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        // Accepts only 1 to 6 hex digits after the optional prefix, so a value of 7 or more
        // digits, or any non-hex character, yields an empty string rather than a partial colour.
        if (s.Length is 0 or > 6 || !s.All(Uri.IsHexDigit)) return "";
        // Left-padding keeps short values aligned to the low bytes, so "0xFF" becomes "#0000ff",
        // and lower-casing keeps the output the same whatever case the source used.
        return "#" + s.PadLeft(6, '0').ToLowerInvariant();
    }
}

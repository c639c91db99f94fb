namespace WeldeRex.Connectors.Sims.Layouts;

/// <summary>
/// LMU's shared memory is rFactor2's byte for byte: the same buffers, the same export.
/// What differs is the driver list (104 cars) and the writer, which bumps the version on every
/// packed item since the S7v6.1 ChangeLog ("Shared memory entries for all cars have interlocking
/// version numbers").
/// </summary>
public static class LmuLayout
{
    public const string Name = "LMU_Data";
    /// <summary>
    /// A mapping of any other size is a different layout, and these offsets would read the wrong
    /// bytes.
    /// </summary>
    public const int ExpectedSize = 324_820;

    public const int GameVersion = 64;

    public const int Paths = 332;            // StagingDirectory, LMU addition
    public const int PathsLen = 1300;

    public const int ScoringInfo = 1632;
    /// <summary>
    /// TrackName is the first field of the scoring info, so both constants share the same offset.
    /// </summary>
    public const int TrackName = 1632;
    public const int TrackNameLen = 64;
    public const int NumVehicles = 1736;
    public const int PlayerName = 1748;
    public const int PlayerNameLen = 32;
    public const int PlrFileName = 1780;
    public const int PlrFileNameLen = 64;
    public const int SessionTimeRemaining = 1972;
    public const int TimeOfDay = 1976;

    public const int Vehicles = 2192;
    /// <summary>
    /// VehicleStride times MaxVehicles is 584 × 104 = 60,736 bytes, which ends at 62,928, exactly
    /// where ScoringStream begins.
    /// </summary>
    public const int VehicleStride = 584;    // rF2S64VehicleScoring::sizeof(), LMU
    public const int MaxVehicles = 104;

    public const int VehDriverName = 4;
    public const int DriverNameLen = 32;
    public const int VehPitGroup = 480;
    public const int PitGroupLen = 24;
    public const int VehSteamId = 536;       // mSteamID, new in LMU

    public const int ScoringStream = 62_928;
    public const int ScoringStreamLen = 65_536;

    /// <summary>
    /// Single-byte fields: active vehicle count, player's index and a has-vehicle flag, followed by
    /// the telemetry entries.
    /// </summary>
    public const int TelemActiveVehicles = 128_464;
    public const int TelemPlayerVehicleIdx = 128_465;
    public const int TelemPlayerHasVehicle = 128_466;
    public const int TelemInfo = 128_468;
}

namespace WeldeRex.Connectors.Sims.Layouts;

/// <summary>
/// rFactor 2's shared-memory regions as published by <c>rF2SharedMemoryMapPlugin</c>:
/// mapping names and byte offsets. Bytes are packed, so fields are read unaligned.
/// </summary>
public static class RF2Layout
{
    /// <summary>
    /// These names are opened as given, with no Local prefix, unlike the Kunos and Allavel
    /// mappings.
    /// </summary>
    public const string Telemetry = "$rFactor2SMMP_Telemetry$";
    public const string Scoring = "$rFactor2SMMP_Scoring$";
    public const string Rules = "$rFactor2SMMP_Rules$";
    public const string MultiRules = "$rFactor2SMMP_MultiRules$";
    public const string PitInfo = "$rFactor2SMMP_PitInfo$";
    public const string Weather = "$rFactor2SMMP_Weather$";
    public const string Extended = "$rFactor2SMMP_Extended$";

    /// <summary>int mVersionUpdateBegin, int mVersionUpdateEnd.</summary>
    public const int VersionBegin = 0;
    /// <summary>
    /// ReadWhole compares the words at these two offsets to decide whether an rFactor 2 read was
    /// torn.
    /// </summary>
    public const int VersionEnd = 4;

    /// <summary>
    /// Active treats a scoring car count above this as a stale or garbage region.
    /// </summary>
    public const int MaxVehicles = 128;

    /// <summary>TelemetryV01: int mBytesUpdatedHint, int mNumVehicles.</summary>
    public const int TelemetryNumVehicles = 12;

    /// <summary>
    /// The vehicle array follows the 12-byte hint and the 4-byte count: 12 + 4 = 16.
    /// </summary>
    public const int TelemetryVehicles = 16;

    /// <summary>ScoringInfoV01 begins at 12. mTrackName is 64 ANSI.</summary>
    public const int ScoringInfo = 12;
    /// <summary>
    /// Same offset as ScoringInfo because the track name is the first field of ScoringInfoV01.
    /// </summary>
    public const int TrackName = 12;
    public const int TrackNameLen = 64;
    /// <summary>
    /// Active reads this count and accepts only 1..MaxVehicles.
    /// </summary>
    public const int NumVehicles = 116;

    /// <summary>mPlayerName 128 (32), mPlrFileName 160 (64).</summary>
    public const int PlayerName = 128;
    public const int PlayerNameLen = 32;
    public const int PlrFileName = 160;
    public const int PlrFileNameLen = 64;

    /// <summary>VehicleScoringInfoV01 x 128 at 560, stride 584.</summary>
    public const int Vehicles = 560;
    public const int VehicleStride = 584;

    /// <summary>mDriverName 4, mPitGroup 480.</summary>
    public const int VehDriverName = 4;
    public const int DriverNameLen = 32;
    public const int VehPitGroup = 480;
    public const int PitGroupLen = 24;

    /// <summary>
    /// Vehicles + 128 * VehicleStride = 560 + 74752 = 75312.
    /// </summary>
    public const int ScoringSize = 75312;

    /// <summary>MultiRulesV01: participants begin at 368, stride 308.</summary>
    public const int MultiParticipants = 368;
    public const int MultiStride = 308;
    public const int MultiDriverName = 4;
    public const int MultiRulesSize = 39792;

    /// <summary>Rules: participants begin at 2776, stride 332, each with a 96-byte message at 44.</summary>
    public const int RulesMessage = 368;
    public const int RulesParticipants = 2776;
    /// <summary>
    /// 28 + 48 + 32 + 96 + 128 = 332 bytes per participant.
    /// </summary>
    public const int RulesStride = 28 + 48 + 32 + 96 + 128; // 332
    /// <summary>
    /// 8 + 8 + 20 + 8 = 44, which places the 96-byte message after the participant's leading
    /// fields.
    /// </summary>
    public const int RulesPartMessage = 8 + 8 + 20 + 8;     // 44
    public const int MessageLen = 96;
    public const int RulesSize = 45272;

    public const int ExtendedSize = 10152;

    /// <summary>
    /// The countdown grid and the option lines in the extended region: offset and text width.
    /// </summary>
    public static readonly (int Off, int Width)[] ExtendedMessages =
    [
        (9312, 128),
        (9452, 128),
        (9588, 128),
        (9736, 96),
        (9840, 96),
        (9944, 96),
        (10048, 96),
    ];
}

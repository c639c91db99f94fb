/*
 * Byte offsets into the three Kunos shared-memory mappings named below: physics, graphics and
 * static. Each offset counts from the start of its own mapping. The Ac and Acc graphics groups
 * overlap at 252, so a reader uses only one of the two groups for a given mapping.
 */
namespace WeldeRex.Connectors.Sims.Layouts;

/// Offsets in Kunos' shared memory. Field names kept so these read against KunosSharedMemory.cs.
/// Must stay byte-for-byte equivalent to the pack the live reader parses: a replayed snapshot has to
/// match the one the live path produced.
public static class KunosLayout
{
    public const string Physics = "Local\\acpmf_physics";
    public const string Graphics = "Local\\acpmf_graphics";
    public const string Static = "Local\\acpmf_static";

    /// <summary>
    /// PhysGas through PhysSpeedKmh lie four bytes apart, so each of those fields is four bytes
    /// wide.
    /// </summary>
    public const int PhysGas = 4;
    public const int PhysBrake = 8;
    public const int PhysFuel = 12;
    public const int PhysGear = 16;
    public const int PhysRpm = 20;
    public const int PhysSteer = 24;
    public const int PhysSpeedKmh = 28;
    public const int PhysPitLimiter = 248;
    public const int PhysAbs = 252;
    public const int PhysAirTemp = 288;
    public const int PhysRoadTemp = 292;
    public const int PhysClutch = 364;

    public const int GraphicsStatus = 4;
    public const int GraphicsSession = 8;
    public const int GraphicsCompletedLaps = 132;
    public const int GraphicsPosition = 136;
    public const int GraphicsICurrentTime = 140;
    public const int GraphicsILastTime = 144;
    public const int GraphicsIBestTime = 148;
    public const int GraphicsSessionTimeLeft = 152;
    public const int GraphicsIsInPit = 160;
    public const int GraphicsCurrentSector = 164;
    public const int GraphicsLastSectorTime = 168;
    public const int GraphicsNumberOfLaps = 172;
    public const int GraphicsTyreCompound = 176;
    public const int GraphicsNormalizedPosition = 248;
    /// <summary>
    /// Shares offset 252 with AccActiveCars, so these three Ac offsets and the Acc block below
    /// describe two different graphics layouts.
    /// </summary>
    public const int AcCarCoordinates = 252;
    public const int AcFlag = 268;
    public const int AcIsInPitLane = 276;

    public const int AccActiveCars = 252;
    /// <summary>
    /// Sixty cars times three four-byte floats is 720 bytes, so this block ends at 256 + 720 = 976,
    /// which is exactly where AccCarIds begins.
    /// </summary>
    public const int AccCarCoordinates = 256;   // 60 x 3 floats
    /// <summary>
    /// Sixty four-byte ids take 240 bytes, and 976 + 240 = 1216 is AccPlayerCarId, so the two
    /// arrays and the field after them sit back to back.
    /// </summary>
    public const int AccCarIds = 976;           // 60 x int32
    /// <summary>
    /// Both arrays above are sized by this count, so changing it means moving AccCarIds and every
    /// Acc offset after it.
    /// </summary>
    public const int AccMaxCars = 60;

    public const int AccPlayerCarId = 1216;
    public const int AccFlag = 1224;
    public const int AccIsInPitLane = 1236;
    public const int AccFuelPerLap = 1284;
    public const int AccSessionIndex = 1320;
    public const int AccUsedFuel = 1324;
    public const int AccIDeltaLapTime = 1360;
    public const int AccIEstimatedLapTime = 1396;
    public const int AccIsValidLap = 1408;
    public const int AccClock = 1488;
    public const int AccGlobalYellow = 1500;
    public const int AccGlobalWhite = 1516;
    public const int AccGlobalGreen = 1520;
    public const int AccGlobalChequered = 1524;
    public const int AccGlobalRed = 1528;
    /// <summary>
    /// Every Acc graphics offset above, the last being AccGlobalRed at 1528, lies below this size.
    /// </summary>
    public const int AccGraphicsSize = 1588;

    /// <summary>
    /// Static mapping from here. AcVersion at 30 is SmVersion plus VersionChars times two, so each
    /// version field spans 30 bytes.
    /// </summary>
    public const int SmVersion = 0;
    public const int AcVersion = 30;
    public const int VersionChars = 15;
    public const int NumberOfSessions = 60;
    public const int NumCars = 64;
    public const int CarModel = 68;
    public const int Track = 134;
    public const int PlayerName = 200;
    public const int PlayerSurname = 266;
    public const int PlayerNick = 332;
    /// <summary>
    /// CarModel, Track, PlayerName, PlayerSurname and PlayerNick lie 66 bytes apart, twice this
    /// count, so each name field spans 66 bytes.
    /// </summary>
    public const int NameChars = 33;
    public const int SectorCount = 400;
    public const int MaxRpm = 412;
    public const int MaxFuel = 416;
    public const int TrackSplineLength = 520;
    public const int TrackConfiguration = 524;
    public const int IsTimedRace = 596;
    public const int AccIsOnline = 684;
}

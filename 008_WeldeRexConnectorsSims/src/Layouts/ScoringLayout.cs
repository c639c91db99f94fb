/*
 * Offsets inside a scoring block. It has a global section counted from the block's start, followed
 * by per-vehicle fields counted from the start of one VehicleStride-sized entry. LmuLayout's block
 * starts at ScoringInfo 1632, and its NumVehicles at 1632 + 104 = 1736 matches this file's
 * NumVehicles.
 */
namespace WeldeRex.Connectors.Sims.Layouts;

/// Y is up, so horizontal position is (x, z).
public static class ScoringLayout
{
    // what the game is doing, globally
    public const int TrackName = 0;
    /// <summary>
    /// The track name fills bytes 0 to 63, ending just where Session starts at 64.
    /// </summary>
    public const int TrackNameLen = 64;
    public const int Session = 64;
    /// <summary>
    /// CurrentET, EndET and MaxLaps lie eight bytes apart, so each timing value here is eight bytes
    /// wide.
    /// </summary>
    public const int CurrentET = 68;
    public const int EndET = 76;
    public const int MaxLaps = 84;
    public const int LapDist = 88;
    public const int NumVehicles = 104;

    public const int GamePhase = 108;
    public const int YellowFlagState = 109;
    public const int SectorFlag = 110;     // 3 x signed char each: 0 none, 1 green, 2 yellow
    public const int InRealtime = 115;

    public const int PlayerName = 116;
    public const int PlayerNameLen = 32;
    public const int PlrFileName = 148;
    public const int PlrFileNameLen = 64;

    public const int AmbientTemp = 228;
    public const int TrackTemp = 236;

    public const int GameMode = 284;
    public const int ServerName = 296;
    public const int ServerNameLen = 32;

    public const int StartET = 328;

    /// <summary>
    /// Same stride as LmuLayout.VehicleStride. Vehicle i starts at the array base plus i * 584, so
    /// with LmuLayout.Vehicles 2192 as base, car 2's VehPlace is at 2192 + 1168 + 199 = 3559.
    /// </summary>
    public const int VehicleStride = 584;

    public const int VehId = 0;
    public const int VehDriverName = 4;
    public const int DriverNameLen = 32;
    public const int VehVehicleName = 36;
    public const int VehicleNameLen = 64;
    public const int VehTotalLaps = 100;
    public const int VehSector = 102;
    public const int VehFinishStatus = 103;
    public const int VehLapDist = 104;
    public const int VehBestSector1 = 128;     // seconds
    public const int VehBestSector2 = 136;
    public const int VehBestLapTime = 144;
    public const int VehLastSector1 = 152;
    public const int VehLastSector2 = 160;
    public const int VehLastLapTime = 168;
    public const int VehCurSector1 = 176;
    public const int VehCurSector2 = 184;
    public const int VehNumPitstops = 192;
    public const int VehIsPlayer = 196;
    public const int VehControl = 197;
    public const int VehInPits = 198;          // bool; pitState below is the finer signal
    public const int VehPlace = 199;
    public const int VehVehicleClass = 200;
    public const int VehicleClassLen = 32;
    public const int VehLapStartET = 256;      // absolute game time
    /// <summary>
    /// Three eight-byte coordinates end at 288, where VehLocalVel starts, so horizontal position
    /// reads x at 264 and z at 280.
    /// </summary>
    public const int VehPos = 264;             // x, y, z
    public const int VehLocalVel = 288;

    public const int VehPitState = 457;        // 0 none, 1 request, 2 entering, 3 stopped, 4 exiting
    public const int VehPitGroup = 480;        // 24 bytes (PitGroupLen)
    public const int PitGroupLen = 24;
    public const int VehCountLapFlag = 506;
    public const int VehInGarageStall = 507;
}

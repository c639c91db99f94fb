namespace WeldeRex.Connectors.Sims.Layouts;

/// The layout of 'Local\AllavelAC', the mapping a Python app publishes for Assetto Corsa.
///
/// Every field is at a fixed offset, there are no pointers, the blocks are aligned, and the
/// header carries two sequence numbers.
///
/// Must stay byte-for-byte equivalent to the pack the live reader parses: a replayed snapshot has to
/// match the one the live path produced.
public static class AllavelAcLayout
{
    public const string Name = @"Local\AllavelAC";

    /// <summary>
    /// Header offsets are in hex; each header field is 4 bytes unless a length constant follows it.
    /// </summary>
    public const int Magic               = 0x00;
    public const int Layout              = 0x04;
    /// <summary>
    /// SeqBegin and SeqEnd let a reader detect a torn snapshot: a copy taken while the two differ
    /// was read during a write.
    /// </summary>
    public const int SeqBegin            = 0x08;
    public const int SeqEnd              = 0x0C;
    public const int Cars                = 0x10;
    public const int Focused             = 0x14;
    public const int Clock               = 0x18;
    public const int Frames              = 0x1C;
    public const int Track               = 0x20;
    public const int TrackConfig         = 0x60;
    public const int TextLen             = 64;
    public const int TrackLength         = 0xA0;
    public const int Server              = 0xA4;
    public const int AppVersion          = 0xE4;
    public const int AcRoot              = 0xE8;
    public const int AcRootLen           = 512;
    public const int Header              = 0x400;

    public const int Stride              = 0x100;
    public const int MaxCars             = 64;
    /// <summary>
    /// 0x400 + 0x100 × 64 = 0x4400, i.e. 17,408 bytes for the whole mapping.
    /// </summary>
    public const int Size                = Header + Stride * MaxCars;

    /// <summary>
    /// Per-car offsets from here on are relative to Header + index × Stride, not to the start of
    /// the mapping.
    /// </summary>
    public const int CarId               = 0x00;
    public const int Connected           = 0x04;
    public const int DriverName          = 0x08;
    public const int CarModel            = 0x48;
    public const int Tyre                = 0x88;
    public const int TyreLen             = 32;
    public const int Spline              = 0xA8;
    public const int WorldX              = 0xAC;
    public const int WorldY              = 0xB0;
    public const int WorldZ              = 0xB4;
    public const int Speed               = 0xB8;
    public const int LapCount            = 0xBC;
    public const int BestLap             = 0xC0;
    public const int LastLap             = 0xC4;
    public const int CurrentLap          = 0xC8;
    public const int InPitlane           = 0xCC;
    public const int InPit               = 0xD0;
    public const int LeaderboardPos      = 0xD4;
    public const int RealtimePos         = 0xD8;
    public const int LapInvalid          = 0xDC;
    public const int SplitCount          = 0xE0;
    /// <summary>
    /// Split times run from 0xE4 to the end of the 0x100-byte block, so there is room for at most 7
    /// four-byte values.
    /// </summary>
    public const int Splits              = 0xE4;
}

#pragma warning disable CS1591
namespace WeldeRex.Connectors.IRacing.Decoding;

/// <summary>Bits observados en SessionFlags e irsdk_flags — IRSDK API.</summary>
public static class SimFlags
{
    public const uint Checkered = 0x0001;
    public const uint White = 0x0002;
    public const uint Green = 0x0004;
    public const uint Yellow = 0x0008;
    public const uint Red = 0x0010;
    public const uint Blue = 0x0020;
    /// <summary>
    /// Caution and CautionWaving sit in the upper half-word; Status treats either bit as a
    /// safety-car yellow.
    /// </summary>
    public const uint Caution = 0x0000_4000;
    public const uint CautionWaving = 0x0000_8000;
    public const uint Black = 0x0001_0000;
    public const uint Disqualify = 0x0002_0000;
    public const uint Furled = 0x0008_0000;
    public const uint Repair = 0x0010_0000;

    /// <summary>
    /// Values are compared directly with SessionState, so the numbering must stay 0 to 6 in this
    /// order.
    /// </summary>
    public const int StateInvalid = 0, StateGetInCar = 1, StateWarmup = 2, StateParadeLaps = 3, StateRacing = 4, StateCheckered = 5, StateCoolDown = 6;

    /// <summary>CarIdxTrackSurface: fuera de pista (en garaje, etc.).</summary>
    public const int NotInWorld = -1;
    /// <summary>CarIdxTrackSurface: en el pit box.</summary>
    public const int InPitStall = 1;

    /// <summary>
    /// (Status, SubStatus) de la sesión a partir de SessionState + SessionFlags.
    /// </summary>
    public static (string Status, string Sub) Status(int state, uint flags) => state switch
    {
        StateRacing when (flags & Red) != 0 => ("Red", ""),
        StateRacing when (flags & Checkered) != 0 => ("Checkered", ""),
        StateRacing when (flags & (Caution | CautionWaving)) != 0 => ("Yellow", "SafetyCar"),
        StateRacing => ("Green", ""),
        StateCheckered => ("Checkered", ""),
        StateCoolDown => ("Ended", ""),
        _ => ("WaitStart", ""),
    };

    /// <summary>CarIdxSessionFlags que requieren aviso explícito (SDK reference).</summary>
    public static readonly IReadOnlyList<(uint Flag, string Message)> CarMessages =
    [
        (Black, "black flag"),
        (Repair, "meatball flag (repairs)"),
        (Furled, "warning (furled black flag)"),
        (Disqualify, "disqualified"),
    ];
}

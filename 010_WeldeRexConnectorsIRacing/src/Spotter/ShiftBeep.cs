namespace WeldeRex.Connectors.IRacing.Spotter;

using WeldeRex.Connectors.IRacing.Overlay;

/// <summary>Edge detector for the shift beeps: fires once when the engine takes the last LeadS of its climb past the shift point.</summary>
public sealed class ShiftBeep
{
    /// <summary>How far before the shift point the beep fires, in seconds. Late, the beep lands in the next gear, which is the wrong gear then.</summary>
    public const double LeadS = 0.12;

    /// <summary>How far below the shift point RPM must fall before the next climb may beep again (after a shift or a stumble).</summary>
    public const double RearmRpm = 400;

    /// <summary>
    /// NaN marks "no previous frame", so the first frame after construction or Reset yields a zero
    /// slope and cannot beep.
    /// </summary>
    private double _prevRpm = double.NaN, _prevTod = double.NaN;
    /// <summary>
    /// int.MinValue matches no real gear, so the first frame always counts as a gear change and
    /// arms the beep.
    /// </summary>
    private int _prevGear = int.MinValue;
    private bool _armed = true;

    /// <summary>
    /// Call between sessions or after a replay jump; otherwise the first slope would span unrelated
    /// frames.
    /// </summary>
    public void Reset() { _prevRpm = double.NaN; _prevTod = double.NaN; _prevGear = int.MinValue; _armed = true; }

    /// <summary>The RPM the engine climbs to: the car's own shift point when it gave one, else its redline a little lower; null when neither is read (the beep then stays silent — a wrong guess is worse).</summary>
    public static double? ShiftPoint(SimFrame f, SimRoster? roster, int offsetRpm)
        => (f.ShiftRpm > 0 ? f.ShiftRpm : roster?.Car.ShiftRpm > 0 ? roster.Car.ShiftRpm : roster?.Car.RedLine > 0 ? roster.Car.RedLine * 0.97 : 0) is var b && b > 0 ? b + offsetRpm : null;

    /// <summary>True exactly when the beep should play for this frame — call it once per frame, in stream order (it is stateful).</summary>
    public bool Observe(SimFrame f, SimRoster? roster, int offsetRpm)
    {
        var rpm = f.Rpm;
        // RPM per second from the last frame; zero when time stood still, ran backwards or jumped
        // a second or more, which blocks a beep on stale deltas.
        var slope = !double.IsNaN(_prevRpm) && f.Tod > _prevTod && f.Tod - _prevTod < 1 ? (rpm - _prevRpm) / (f.Tod - _prevTod) : 0;
        var gearChanged = f.Gear != _prevGear;
        // The history is updated before the early returns, so frames off track or in the pits
        // still keep the slope fresh.
        _prevRpm = rpm; _prevTod = f.Tod; _prevGear = f.Gear;
        if (ShiftPoint(f, roster, offsetRpm) is not { } shift || f.Gear < 1 || !f.OnTrack || f.OnPitRoad) return false;
        if (gearChanged || rpm < shift - RearmRpm) _armed = true;                                                 // a shift, or a fall away, opens the window for the next one
        // Projects RPM LeadS ahead: at 8000 rpm climbing 2000 rpm/s, the projection is 8240, so a
        // 8200 shift point fires now. Disarming makes it once per climb.
        if (_armed && f.Throttle > 0.5 && slope > 0 && rpm + slope * LeadS >= shift) { _armed = false; return true; }
        return false;
    }
}

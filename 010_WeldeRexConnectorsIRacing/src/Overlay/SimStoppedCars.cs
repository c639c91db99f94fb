/*
 * Classifies each frame's cars as stopped on track, off track or gone, remembering per car where
 * and when it last moved a metre and whether it was last seen racing. Observe runs once per frame,
 * and its memory resets when the sim clock goes back or jumps over 5 s.
 */
using WeldeRex.Connectors.Common;
namespace WeldeRex.Connectors.IRacing.Overlay;

public sealed class SimStoppedCars
{
    public const double StillS = 0.8;
    public const double StillMetres = 1.0;

    private const int SurfaceOffTrack = 0;
    private const int SurfaceInPitStall = 1;
    private const int SurfaceApproachingPits = 2;
    private const int SurfaceOnTrack = 3;
    private const int SurfaceNotInWorld = -1;

    private readonly Dictionary<int, (float Pct, double Tod)> _still = new();
    private readonly Dictionary<int, bool> _racing = new();
    private double _lastTod = double.NaN;

    public IReadOnlyDictionary<int, SimStopKind> Observe(SimFrame f, SimRoster? roster)
    {
        if (!double.IsNaN(_lastTod) && (f.Tod < _lastTod - 0.001 || f.Tod - _lastTod > 5.0))
        {
            _still.Clear();
            _racing.Clear();
        }
        _lastTod = f.Tod;

        // With no track length, 4000 m is assumed; at 5.8 km, one metre is about 0.00017 of a lap.
        double trackM = roster?.TrackLengthKm is > 0 ? roster.TrackLengthKm * 1000.0 : 4000.0;
        var result = new Dictionary<int, SimStopKind>();

        foreach (var c in f.Cars)
        {
            if (roster?.CarAt(c.Idx)?.IsPaceCar == true)
                continue;

            // The anchor only moves after at least a metre of travel, so still.Tod is when the car
            // last truly moved.
            if (!_still.TryGetValue(c.Idx, out var still) || Math.Abs(WrapPct(c.Pct - still.Pct)) * trackM >= StillMetres)
            {
                _still[c.Idx] = (c.Pct, f.Tod);
                still = _still[c.Idx];
            }

            bool leftPitbox = c.OnPit || c.Surface == SurfaceInPitStall || c.Surface == SurfaceApproachingPits;

            if (c.Surface == SurfaceNotInWorld)
            {
                // Only cars last seen racing become Gone.
                if (_racing.GetValueOrDefault(c.Idx))
                    result[c.Idx] = SimStopKind.Gone;
                continue;
            }

            _racing[c.Idx] = !leftPitbox && (c.Surface == SurfaceOffTrack || c.Surface == SurfaceOnTrack);

            if (leftPitbox)
                continue;

            if (c.Surface == SurfaceOffTrack)
                result[c.Idx] = SimStopKind.OffTrack;
            else if (c.Surface == SurfaceOnTrack && f.Tod - still.Tod >= StillS)
                result[c.Idx] = SimStopKind.Stopped;
        }

        // Cars missing from the frame entirely also count as Gone if last seen racing.
        foreach (var (idx, wasRacing) in _racing)
        {
            if (wasRacing && !result.ContainsKey(idx) && !f.Cars.Any(c => c.Idx == idx))
                result[idx] = SimStopKind.Gone;
        }

        return result;
    }

    /// <summary>
    /// Maps a lap-fraction difference into roughly ±0.5 so crossing the line stays small: 0.01 −
    /// 0.99 = −0.98 becomes 0.02.
    /// </summary>
    private static double WrapPct(double d)
    {
        d %= 1.0;
        return d >= 0.5 ? d - 1.0 : d < -0.5 ? d + 1.0 : d;
    }
}

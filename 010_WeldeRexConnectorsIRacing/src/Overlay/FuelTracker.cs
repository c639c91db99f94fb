using WeldeRex.Connectors.Common;

namespace WeldeRex.Connectors.IRacing.Overlay;

/// <summary>
/// What a lap used, measured from the fuel gauge: laps that start or end on
/// pit road are excluded, and a refuel (a climb above a small threshold)
/// restarts the count.
/// <para>
/// Before the first full lap, the usage is estimated from the fuel burned
/// over the fraction of the lap covered so far.
/// </para>
/// </summary>
public sealed class FuelTracker
{
    /// <summary>
    /// Laps the averages run over. Short on purpose, so the plan follows a
    /// driver adjusting pace during a stint.
    /// </summary>
    public const int AverageOver = 5;

    /// <summary>
    /// Fraction of a lap that must be covered before the early estimate divides fuel burned by
    /// distance.
    /// </summary>
    private const double EstimateMinFraction = 0.25;
    /// <summary>
    /// A rise in level larger than this counts as a refuel; smaller upward jitter from the gauge is
    /// ignored.
    /// </summary>
    private const double RefuelThreshold = 0.05;

    private int? _lap;
    private double? _previous;
    private double _previousAt;
    private bool _counting;
    private double _peak;
    private double? _cold;
    private double _furthest;
    private double _previousLapPct;

    private readonly List<(double Fuel, double LapTime)> _laps = [];
    private FuelStats _stats = FuelStats.None;

    public FuelStats Stats => _stats;

    /// <summary>
    /// Feeds one telemetry sample and returns the current readout.
    /// </summary>
    public FuelStats Observe(
        bool onTrack, int lap, double lapPct, double level, bool onPitRoad,
        double sessionTime)
    {
        // A level of zero or below is treated like being off track, so no lap is paired across it.
        if (!onTrack || level <= 0d)
        {
            // Off track is a gap, not a lap end: a later read mustn't pair
            // against the fuel level from before it.
            (_lap, _previous, _peak, _cold) = (null, null, level, null);
            return _stats;
        }

        // The peak follows the latest level, so a refuel is judged against the previous sample,
        // not a running maximum.
        bool refuelled = level > _peak + RefuelThreshold;
        _peak = level;

        // A lap counter going backwards or a refuel restarts measurement; the lap now under way is
        // never counted.
        if (_lap is null || lap < _lap.Value || refuelled)
        {
            _lap = lap;
            _previous = null;
            _counting = false;
            _cold = onPitRoad ? null : level;
            _previousLapPct = lapPct;
            _furthest = lapPct;
            return _stats;
        }

        if (lap > _lap.Value)
        {
            // Only a lap that began off pit road, stayed off it and ends exactly one lap later is
            // recorded, so skipped laps never inflate a single entry.
            if (_previous is { } previous && _counting && !onPitRoad && lap == _lap.Value + 1)
            {
                double used = previous - level;
                double lapTime = sessionTime - _previousAt;
                // Zero or negative use means fuel was added or the gauge stalled, so the lap is
                // dropped.
                if (used > 0d)
                {
                    _laps.Add((used, lapTime));
                    AdmitToWindow();
                }
            }

            _lap = lap;
            _previous = level;
            _previousAt = sessionTime;
            // A lap starting on pit road is never counted, even if the car leaves the pits before
            // it ends.
            _counting = !onPitRoad;
            _cold = onPitRoad ? null : level;
            _previousLapPct = lapPct;
            _furthest = lapPct;
            return _stats;
        }

        if (onPitRoad)
        {
            _counting = false;                  // in the pits the lap doesn't count
            _cold = null;
        }
        else if (_cold is null)
        {
            // Leaving the pits mid-lap restarts the estimate from this point and this fraction.
            _cold = level;
            _previousLapPct = lapPct;
            _furthest = lapPct;
        }

        // The estimate only runs until the first full lap lands, and only while the lap fraction
        // moves forward.
        if (_laps.Count == 0 && _cold is { } start && lapPct > _furthest)
        {
            _furthest = lapPct;
            double covered = lapPct - _previousLapPct;
            if (covered >= EstimateMinFraction && start > level)
            {
                // Example: 0.9 burned over 0.3 of a lap gives an estimate of 3.0 per lap.
                double estimate = Round3((start - level) / covered);
                if (_stats.PerLapEst != estimate)
                    _stats = _stats with { PerLapEst = estimate };
            }
        }

        return _stats;
    }

    /// <summary>
    /// Rebuilds the readout from the last <see cref="AverageOver"/> measured laps.
    /// </summary>
    private void AdmitToWindow()
    {
        // Takes the last five laps, or all of them when fewer are recorded.
        var recent = _laps.Skip(Math.Max(0, _laps.Count - AverageOver)).ToList();
        _stats = new FuelStats
        {
            Laps = _laps.Count,
            PerLapAvg = Round3(recent.Average(l => l.Fuel)),
            PerLapLast = Round3(_laps[^1].Fuel),
            PerLapMax = Round3(recent.Max(l => l.Fuel)),
            LapTimeAvg = Math.Round(recent.Average(l => l.LapTime), 3),
        };
    }

    private static double Round3(double value) => Math.Round(value, 3);
}

using WeldeRex.Connectors.IRacing.Overlay;

namespace WeldeRex.Server.Overlays;

/// <summary>
/// The current source for the overlay stream — either the live connector or iRacing replay — with a
/// version counter that ticks whenever the source changes. Replay frames are computed on demand from the shared
/// timeline and a scrub clock the loop supplies.
/// </summary>
public sealed class OverlayFeed
{
    private readonly object _gate = new();
    private string _mode = "none";
    private SimFrame? _frame;
    private SimRoster? _roster;
    private SimTimeline? _timeline;
    private Func<double?>? _tod;
    private long _version;

    public string Mode { get { lock (_gate) return _mode; } }

    /// <summary>Increments when the source changes, so probes know to refresh their entry.</summary>
    public long SourceVersion => Interlocked.Read(ref _version);

    /// <summary>
    /// Switching into live mode drops the replay timeline and clock and bumps the version once.
    /// Later live frames only replace the frame and do not bump it.
    /// </summary>
    public void Live(SimFrame frame, SimRoster? roster)
    {
        lock (_gate)
        {
            // Only a transition from another mode counts as a source change, so a steady live
            // stream keeps SourceVersion fixed.
            if (_mode != "live") { _mode = "live"; _timeline = null; _tod = null; Interlocked.Increment(ref _version); }
            _frame = frame;
            _roster = roster ?? _roster; // per-message slices carry no roster; keep the one from the init chunk
        }
    }

    public void Replay(SimTimeline timeline, Func<double?> tod)
    {
        lock (_gate)
        {
            _mode = "replay"; _timeline = timeline; _tod = tod; _frame = null; _roster = null;
            Interlocked.Increment(ref _version);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _mode = "none"; _timeline = null; _tod = null; _frame = null; _roster = null;
            Interlocked.Increment(ref _version);
        }
    }

    /// <summary>
    /// Returns the frame, roster and mode as one consistent snapshot. In replay mode the frame
    /// comes from the timeline at the scrub clock's current time.
    /// </summary>
    public (SimFrame? Frame, SimRoster? Roster, string Mode) Current()
    {
        SimTimeline? tl; Func<double?>? tod;
        lock (_gate)
        {
            if (_mode != "replay")
                return (_frame, _roster, _mode);
            // The references are copied under the lock. The clock and the timeline lookup then run
            // outside it, so a slow clock callback never blocks Live, Replay or Clear.
            tl = _timeline; tod = _tod;
        }
        double? t = tl is null ? null : tod?.Invoke();
        // If there is no timeline or the clock has no time yet, no frame is returned. The earliest
        // roster is still returned so clients can show the car list.
        if (tl is null || t is null)
            return (null, tl?.RosterAt(double.MinValue), "replay");
        return (tl.At(t.Value), tl.RosterAt(t.Value), "replay");
    }
}

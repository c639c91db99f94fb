namespace WeldeRex.Connectors.Natsoft.Replay;

public sealed partial class NatsoftReplayer
{
    /// <summary>
    /// Waits out a forward TOD step of <paramref name="seconds"/> at the current speed. Each record
    /// is due one step after the previous one was due, so the time spent playing records does not
    /// add up; a step longer than <see cref="MaxGapSeconds"/> is cut to it. A replay that has fallen
    /// more than <see cref="MaxCatchUp"/> behind starts its schedule again from now instead of
    /// racing through the backlog. False when a pause, speed change or seek cut the wait short: the
    /// record is not played and is evaluated again.
    /// </summary>
    private async Task<bool> PaceWaitAsync(double seconds, CancellationToken token)
    {
        double speed;
        bool changed;
        CancellationToken wake;
        lock (_gate)
        {
            // A wake source that has fired is spent; the next wait gets a fresh one.
            if (_paceWake.IsCancellationRequested)
            {
                _paceWake.Dispose();
                _paceWake = new CancellationTokenSource();
            }
            speed = _speed;
            wake = _paceWake.Token;
            changed = _paceChanged;
            _paceChanged = false;
        }

        // Instant play never waits.
        if (speed == 0)
        {
            _paceAnchor = null;
            Interlocked.Exchange(ref _behindTicks, 0);
            return true;
        }

        var now = PaceNow();
        // A pause, speed change or seek starts the schedule again from here.
        if (changed || _paceAnchor is null) _paceAnchor = now;
        var due = _paceAnchor.Value + TimeSpan.FromSeconds(Math.Min(seconds, MaxGapSeconds) / speed);
        var wait = due - now;
        if (wait > TimeSpan.Zero)
        {
            Interlocked.Exchange(ref _behindTicks, 0);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, wake);
            try
            {
                await _delay(wait, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                return false;
            }
        }
        else
        {
            Interlocked.Exchange(ref _behindTicks, (-wait).Ticks);
            if (-wait > MaxCatchUp) due = now;
        }
        _paceAnchor = due;
        return true;
    }
}

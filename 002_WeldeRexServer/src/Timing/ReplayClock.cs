namespace WeldeRex.Server.Timing;

/// <summary>
/// Mockable
/// now-source for replay scheduling so record pacing is testable without sleeps on a desktop
/// recorder. Only the REPLAY pacer uses it (ReplayOptions.Now); unused when production injects
/// nothing. It was created to give connector tests a programmable clock.
/// </summary>
public sealed class ReplayClock(Func<DateTime> now)
{
    /// <summary>
    /// Read on every pacing decision rather than captured once, so a test can move time between
    /// records.
    /// </summary>
    public Func<DateTime> Now { get; } = now;
}

using WeldeRex.Server.Api;

namespace WeldeRex.Server.Licensing;

/// <summary>Keeps the licence fresh on a running laptop, and enforces it.</summary>
/// <remarks>
/// Refreshes the grant whenever the gate says the next refresh is due, and touches the
/// session every hour while it waits, so a working session is never cut off.
/// </remarks>
public sealed class LicenceRefreshService : BackgroundService
{
    /// <summary>
    /// Upper bound on each wait, so Touch runs at least hourly even when the next refresh is days
    /// away.
    /// </summary>
    public static readonly TimeSpan TouchEvery = TimeSpan.FromHours(1);

    private readonly LicenceGate gate;
    private readonly Microsoft.Extensions.Logging.ILogger<LicenceRefreshService> log;

    public LicenceRefreshService(LicenceGate gate, Microsoft.Extensions.Logging.ILogger<LicenceRefreshService> log)
    {
        this.gate = gate;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yield first, so the host's start-up is not held up by the first refresh.
        await Task.Yield();
        while (!stoppingToken.IsCancellationRequested)
        {
            // Runs at once on start and after every wait, so a laptop refreshes as soon as it
            // boots.
            try { await gate.RefreshAsync(stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception e)
            {
                // A failure to reach the server must not take the timing out.
                log.LogWarning("Licence refresh failed: {Message}", e.Message);
            }

            // Wait until the next refresh is due, touching the session at least every hour.
            var remaining = gate.NextRefreshIn();
            // A zero or negative NextRefreshIn skips waiting and refreshes again at once.
            while (!stoppingToken.IsCancellationRequested && remaining > TimeSpan.Zero)
            {
                // For example, 2.5 hours remaining waits 1 h, 1 h, then 0.5 h, touching after
                // each.
                var wait = remaining < TouchEvery ? remaining : TouchEvery;
                try { await Task.Delay(wait, stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                // The time counted down is the time waited, not measured; a change to
                // NextRefreshIn is picked up only on the next round.
                remaining -= wait;
                gate.Touch();
            }
        }
    }
}

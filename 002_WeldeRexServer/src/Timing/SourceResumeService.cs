using WeldeRex.Server.Licensing;

namespace WeldeRex.Server.Timing;

/// Starts the live source the server was last pointed at once it is up, so a restart does not
/// leave the dashboard waiting on someone to find the panel again. Deliberately tolerant: a
/// failure to resume is logged and the source can be started again from the source panel.
public sealed class SourceResumeService(
    TimingService timing,
    IHostApplicationLifetime lifetime,
    ILogger<SourceResumeService> log,
    LicenceRuntime? licence = null) : IHostedService
{
    private readonly TimingService _timing = timing;
    private readonly IHostApplicationLifetime _lifetime = lifetime;
    private readonly ILogger<SourceResumeService> _log = log;
    private readonly LicenceRuntime? _licence = licence;
    private Task _run = Task.CompletedTask;
    private CancellationTokenRegistration _started;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // After the host has finished starting. The resume itself runs off the start path.
        _started = _lifetime.ApplicationStarted.Register(
            () => _run = Task.Run(ResumeAsync));
        return Task.CompletedTask;
    }

    private async Task ResumeAsync()
    {
        try
        {
            // While the licence is not open there is nothing to resume onto: wait until it is,
            // and start the saved source then.
            if (_licence is { Open: false })
            {
                // If the app is stopping, the wait ends with OperationCanceledException, and the
                // catch below swallows it quietly.
                await _licence.WhenOpen.WaitAsync(_lifetime.ApplicationStopping)
                    .ConfigureAwait(false);
            }
            await _timing.ResumeSavedSourceAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetime.ApplicationStopping.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Resuming the live source after a restart failed; start it from the source panel");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Disposing the registration first means no new resume can start once stopping begins.
        await _started.DisposeAsync().ConfigureAwait(false);
        try
        {
            // Waits for a resume already running, but only as long as the host's stop token
            // allows. When that token fires, the stop goes on without it.
            await _run.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }
}

using Microsoft.Extensions.Hosting;

namespace WeldeRex.Server.Hosting;

/// <summary>Stands in the place of a Sim-only hosted service in the other edition; it does nothing.</summary>
public sealed class IdleService : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}

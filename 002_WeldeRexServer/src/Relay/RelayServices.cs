using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using WeldeRex.Server.Hosting;

namespace WeldeRex.Server.Relay;

public static class RelayServices
{
    public static bool RelayBuild =>
#if RELAY_BUILD
            true;
#else
            false;
#endif

    public static bool RelayOff(bool isSim, bool relayBuild) => isSim || !relayBuild;

    public static bool Registered(IServiceProvider services)
        => services.GetRequiredService<IServiceProviderIsService>().IsService(typeof(ReportSender));

    public static IServiceCollection AddRelayUplink(this IServiceCollection services)
    {
        if (services.Any(d => d.ServiceType == typeof(ReportSender)))
        {
            return services;
        }

        services.TryAddSingleton<UplinkStatusBoard>();

        services.AddSingleton(sp => new RelayUplinkOptions
        {
            Off = RelayOff(sp.GetRequiredService<ServerPaths>().Edition.IsSim, RelayBuild),
        });
        services.AddSingleton<Func<Uri, string, CancellationToken, Task<WebSocket>>>(RelayUplink.ConnectAsync);
        services.AddSingleton<RelayUplink>();
        services.AddHostedService(sp => sp.GetRequiredService<RelayUplink>());

        services.AddSingleton(sp => new ReportSenderOptions
        {
            Off = RelayOff(sp.GetRequiredService<ServerPaths>().Edition.IsSim, RelayBuild),
        });
        services.AddSingleton<ReportSender>();
        services.AddHostedService(sp => sp.GetRequiredService<ReportSender>());

        return services;
    }
}

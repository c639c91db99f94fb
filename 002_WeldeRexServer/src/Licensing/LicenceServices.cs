using System.Collections.Generic;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using WeldeRex.Server.Push;

namespace WeldeRex.Server.Licensing;

// The licence wiring: the token store, the server client, the gate, the spot-checks and the timer.
public static class LicenceServices
{
  // "licence_dir" in appsettings.json / the command line; when absent the store lives in
  // %ProgramData%\Allavel\Timing.
  public const string FolderSetting = "licence_dir";

  public static IServiceCollection AddLicenceClient(this IServiceCollection services, IConfiguration config)
  {
    // The store, the server client and the gate are singletons, so the whole process shares one
    // lock and one cache file.
    services.AddSingleton(_ =>
    {
      // An empty setting is treated like a missing one, so the store falls back to its default
      // folder.
      var dir = config[FolderSetting];
      return new LicenceStore(string.IsNullOrEmpty(dir) ? null : dir);
    });

    services.AddSingleton<ILicenceServer>(_ =>
    {
      // An empty "licence_server" falls back to the default server; a value that is not an http(s)
      // address throws when this singleton is first resolved.
      var url = config["licence_server"];
      return new LicenceServerClient(
        string.IsNullOrEmpty(url) ? LicenceLinks.DefaultServer : url);
    });

    services.AddSingleton<LicenceGate>(sp => new LicenceGate(
      sp.GetRequiredService<LicenceStore>(),
      sp.GetRequiredService<ILicenceServer>(),
      sp.GetRequiredService<LicenceRuntime>(),
      new LicenceGateOptions
      {
        TrustedKeys = TrustedKeys(config),
        DeviceId = DeviceIdentity.Current(),
        AppVersion = sp.GetRequiredService<ServerInfo>().Version,
        TestBuild = false
      },
      sp.GetRequiredService<ILogger<LicenceGate>>()));

    // The internal spot-checks that guard the business functions: reports, Excel export, feed start.
    services.AddSingleton<LicenceSpotChecks>(sp => new LicenceSpotChecks(
      sp.GetRequiredService<LicenceStore>(),
      () => TrustedKeys(config),
      DeviceIdentity.Current));

    services.AddHostedService<LicenceRefreshService>();
    return services;
  }

  /// <summary>
  /// The configuration is passed but not read; the keys come from LicenceKeys.Trusted.
  /// </summary>
  private static IReadOnlyList<byte[]> TrustedKeys(IConfiguration config)
    => LicenceKeys.Trusted;
}

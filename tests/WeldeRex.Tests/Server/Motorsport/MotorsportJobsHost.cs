using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WeldeRex.Lan;
using WeldeRex.Server.Api;
using WeldeRex.Server.Branding;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Layouts;
using WeldeRex.Server.Phones;
using WeldeRex.Server.Settings;

namespace WeldeRex.Tests.Server.Motorsport;

/// <summary>
/// The Motorsport edition's own endpoints (layouts, pit options, branding, phones, the timing API with the
/// client error log) mapped as the program maps them, on 127.0.0.1 with a free port and a temporary settings
/// folder. The real server keeps these behind its shut licence gate (see MotorsportGateAnswerTests); here
/// the tests reach the endpoints' own code. Services the tested routes never use are registered so the
/// routes can be built, and throw if asked for.
/// </summary>
public sealed class MotorsportJobsHost : IAsyncLifetime
{
    /// <summary>The laptop's adapters, as data only: a Hyper-V switch, an unplugged wired port and the Wi-Fi
    /// with the gateway. No traffic goes to these addresses.</summary>
    public static readonly IReadOnlyList<LanAdapter> Adapters =
    [
        new("vEthernet (Default Switch)", "Hyper-V Virtual Ethernet Adapter", NetworkInterfaceType.Ethernet,
            [IPAddress.Parse("172.20.16.1")], false, 30),
        new("Ethernet", "Realtek PCIe GbE", NetworkInterfaceType.Ethernet, [IPAddress.Parse("10.1.2.3")], false, 7),
        new("Wi-Fi", "Intel Wi-Fi 6", NetworkInterfaceType.Wireless80211,
            [IPAddress.Parse("fe80::1"), IPAddress.Parse("192.168.1.20")], true, 12),
    ];

    private WebApplication app = null!;

    public string SettingsDir { get; } = ServerProcess.TempDir();
    public HttpClient Http { get; private set; } = null!;
    public ConcurrentQueue<string> Log { get; } = new();

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, 0));
        builder.Logging.ClearProviders().AddProvider(new ListLoggerProvider(Log));
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection([new("data_root", SettingsDir), new("edition", "motorsport")]).Build();
        var paths = ServerPaths.FromConfiguration(config, AppContext.BaseDirectory);
        var services = builder.Services;
        services.AddSingleton(paths);
        services.AddSingleton(new SettingsStore(paths.SettingsFile, paths.Edition, false));
        services.AddSingleton(new BrandingStore(paths.SettingsDir));
        services.AddSingleton(new TemplateStore(Path.Combine(paths.SettingsDir, "templates.json"),
            Path.Combine(paths.SettingsDir, "popouts.json")));
        services.AddSingleton(new PhoneService(paths.SettingsDir, adapters: () => Adapters));
        foreach (var unused in new[]
                 {
                     typeof(WeldeRex.Server.Timing.TimingService), typeof(WeldeRex.Server.Push.IScreenStatePublisher),
                     typeof(FilesCatalog), typeof(WeldeRex.Server.Push.ServerInfo), typeof(ProductLicence),
                 })
            services.AddSingleton(unused, _ => throw new NotSupportedException(unused.Name + " is not part of these tests"));
        app = builder.Build();
        ApiEndpoints.MapTimingApi(app);
        TemplateEndpoints.MapTemplateApi(app);
        BrandingEndpoints.MapBrandingApi(app);
        await app.StartAsync();
        Http = new HttpClient { BaseAddress = new Uri(app.Urls.First() + "/"), Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        await app.StopAsync();
        await app.DisposeAsync();
        try { Directory.Delete(SettingsDir, true); } catch (IOException) { }
    }

    private sealed class ListLoggerProvider(ConcurrentQueue<string> lines) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => lines.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }
}

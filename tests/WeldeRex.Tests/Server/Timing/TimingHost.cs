using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WeldeRex.Server.Api;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Settings;
using WeldeRex.Server.Timing;

namespace WeldeRex.Tests.Server.Timing;

/// <summary>
/// TimingService with the services Program gives it, in process, on a temporary data folder: the
/// way in for the Motorsport jobs, whose HTTP routes the shut licence gate holds back. <see cref="ServeAsync"/>
/// maps the timing routes over it as the program maps them, without the gate, on 127.0.0.1 and a free port.
/// </summary>
public sealed class TimingHost : IAsyncDisposable
{
    public static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");

    private TimingHost(string root, string edition)
    {
        Root = root;
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["edition"] = edition,
            ["data_root"] = Path.Combine(root, "data"),
            ["tracks_dir"] = Path.Combine(root, "tracks"),
        }).Build();
        Paths = ServerPaths.FromConfiguration(config, AppContext.BaseDirectory);
        Directory.CreateDirectory(Paths.DataRoot);
        Directory.CreateDirectory(Paths.TracksDir);
        Settings = new SettingsStore(Paths.SettingsFile, Paths.Edition, false);
        // A finished session writes its reports; these tests print no PDF of them.
        reports = new ReportService(Paths, NullLogger<ReportService>.Instance, null, Settings, new WeldeRex.Tests.Reports.ReportBuildTests.NoPrint());
        Files = new FilesCatalog(Paths, Settings);
        Catalog = new RecordingCatalog(Paths, Files, reports, NullLogger<RecordingCatalog>.Instance);
        Timing = new TimingService(
            new TimingEngineAdapter(new WeldeRex.Engine.EngineOptions
            {
                TeamName = Settings.Current.TeamName,
                TeamCars = Settings.Current.TeamCars,
                PaceFallbackKmh = Paths.Edition.PaceFallbackKmh,
            }),
            Settings, Paths, reports,
            new SourceStateStore(Paths.SourceFile, NullLogger<SourceStateStore>.Instance),
            new TrackService(Paths, NullLogger<TrackService>.Instance),
            NullLogger<TimingService>.Instance);
    }

    private readonly ReportService reports;

    public string Root { get; }
    public ServerPaths Paths { get; }
    public SettingsStore Settings { get; }
    public FilesCatalog Files { get; }
    public RecordingCatalog Catalog { get; }
    public TimingService Timing { get; }

    private WebApplication? app;

    /// <summary>The timing and recordings routes over this TimingService. Services no tested route uses
    /// are registered so the routes can be built, and throw if asked for.</summary>
    public async Task<HttpClient> ServeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, 0));
        builder.Logging.ClearProviders();
        var services = builder.Services;
        services.AddSingleton(Paths);
        services.AddSingleton(Settings);
        services.AddSingleton(Timing);
        services.AddSingleton(Files);
        services.AddSingleton(Catalog);
        services.AddSingleton(WeldeRex.Server.Push.ServerInfo.FromAssembly(Paths.Edition));
        foreach (var unused in new[]
                 {
                     typeof(WeldeRex.Server.Push.IScreenStatePublisher), typeof(ProductLicence),
                     typeof(WeldeRex.Server.Phones.PhoneService), typeof(WeekendReportBuilder),
                 })
            services.AddSingleton(unused, _ => throw new NotSupportedException(unused.Name + " is not part of these tests"));
        app = builder.Build();
        ApiEndpoints.MapTimingApi(app);
        WeekendReportsApi.MapWeekendReportsApi(app);
        await app.StartAsync();
        return new HttpClient { BaseAddress = new Uri(app.Urls.First() + "/"), Timeout = TimeSpan.FromSeconds(10) };
    }

    public static TimingHost Start(string edition = "motorsport", Action<string>? before = null)
    {
        var root = Path.Combine(Path.GetTempPath(), "welderex-timing-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(root);
        before?.Invoke(root);
        return new TimingHost(root, edition);
    }

    /// <summary>A test data file copied into the data folder; its name as the catalogue lists it.</summary>
    public string Copy(string part, string file)
    {
        File.Copy(Path.Combine(Data, part, file), Path.Combine(Paths.DataRoot, file));
        return FilesCatalog.DataPrefix + file;
    }

    public WeldeRex.Contracts.State.SessionSnapshot Snapshot => Timing.Capture(DateTime.UtcNow).Snapshot;
    public ConnectionInfo Connection => Timing.Capture(DateTime.UtcNow).Connection;

    /// <summary>Waits until the condition holds on the state (at most 60 s).</summary>
    public async Task<bool> Until(Func<TimingHost, bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; await Task.Delay(50))
            if (done(this)) return true;
        return done(this);
    }

    public async ValueTask DisposeAsync()
    {
        if (app != null) await app.DisposeAsync();
        await Timing.DisposeAsync();
        await Catalog.DisposeAsync();
        // A finished session's reports are written in the background: let them land first.
        await reports.WhenIdleAsync();
        await reports.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

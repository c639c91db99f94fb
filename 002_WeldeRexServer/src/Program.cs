using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeldeRex.Server.Api;
using WeldeRex.Server.Branding;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Layouts;
using WeldeRex.Server.Licensing;
using WeldeRex.Server.Outputs;
using WeldeRex.Server.Overlays;
using WeldeRex.Server.Phones;
using WeldeRex.Server.Protection;
using WeldeRex.Server.Push;
using WeldeRex.Server.Relay;
using WeldeRex.Server.Settings;
using WeldeRex.Server.Timing;
using WeldeRex.Server.Web;
using WeldeRex.Tracks;

namespace WeldeRex.Server;

public class Program
{
    private static int Main(string[] args)
    {
        var (roots, openBrowser, showVersion) = Launcher.ParseArgs(args);
        // --import-learned is looked for in the raw arguments and runs before the --version check,
        // so a command line with both only imports and returns the import's exit code.
        var finalImport = Array.IndexOf(args, "--import-learned");
        if (finalImport >= 0) return ImportLearned.Run(args, finalImport);
        // Read from the remaining arguments before any configuration is built from them.
        roots = Launcher.Take(roots, "--stop-with-parent", out var stopWithParent);
        if (showVersion)
        {
            var versionConfig = new ConfigurationBuilder()
                .AddCommandLine(roots)
                .AddEnvironmentVariables("ALLAVEL_")
                .Build();
            var version = ServerInfo.FromAssembly(Edition.Resolve(versionConfig, AppContext.BaseDirectory));
            // The commit is shown in brackets only when the build has one.
            Console.WriteLine(version.Commit.Length > 0
                ? $"{version.Product} {version.Version} ({version.Commit})"
                : $"{version.Product} {version.Version}");
            return 0;
        }

        var builder = WebApplication.CreateBuilder(roots);
        // Added after the defaults from CreateBuilder, so a ALLAVEL_ variable outranks the same
        // key given on the command line. --version uses the same prefix, so both paths see the
        // same edition.
        builder.Configuration.AddEnvironmentVariables("ALLAVEL_");

        var serverPaths = ServerPaths.FromConfiguration(builder.Configuration, builder.Environment.ContentRootPath);
        var installed = serverPaths.RepoRoot == null;
        // Move settings.json up out of data either way,
        // so every branch below sees the final folders.
        var configMoves = serverPaths.MoveConfigOutOfData();

        // settings.json is not written yet (the first SettingsStore is built
        // later), so read just the port the same way SettingsStore does.
        var port = installed ? ReadPort(builder.Configuration, serverPaths) : 0;
        // Only installed builds check the range. In repository builds port stays 0 here and
        // Kestrel later reads the port on its own.
        if (installed && (port < 1 || port > 65535))
        {
            Console.Error.WriteLine(
                $"Port {port} is not a port number (1-65535). Change ui_port in {serverPaths.SettingsFile} or --port.");
            return Fail(openBrowser);
        }

        // Installed builds also write every log line to a file and not only
        // to the window.
        FileLoggerProvider? diskLogs = installed ? new FileLoggerProvider(serverPaths.LogsDir) : null;
        if (diskLogs != null) builder.Logging.AddProvider(diskLogs);

        // Choose the real port before Kestrel binds it; whether the port was
        // given explicitly is passed along.
        Launcher.PortChoice portChoice = null!;
        if (installed)
        {
            var saved = ReadPort(builder.Configuration, serverPaths);
            // Any non-empty "port" key counts, whether from --port or the ALLAVEL_ prefix, even
            // when it does not parse as a number.
            var isExplicit = !string.IsNullOrEmpty(builder.Configuration["port"]);
            // Tried in this order: 8765 first, then the Sim edition's default port.
            var candidates = new[] { 8765, Edition.Sim.DefaultUiPort };
            portChoice = Launcher.ChoosePort(saved, isExplicit, candidates, Launcher.Probe);
            // Another copy of this server already answers on the chosen port. This one exits with
            // 0, so the second launch only opens the browser on the first.
            if (portChoice.State == Launcher.PortState.OurServer)
            {
                Console.WriteLine($"WeldeRex is already running on port {portChoice.Port}.");
                if (openBrowser) Launcher.OpenBrowser(Launcher.LocalUrl(portChoice.Port), Console.WriteLine);
                return 0;
            }

            if (portChoice.Failed)
            {
                var message = Launcher.FailureMessage(portChoice, serverPaths.SettingsFile);
                Console.Error.WriteLine(message);
                if (diskLogs != null) diskLogs.CreateLogger("WeldeRex").LogError("{Message}", message);
                return Fail(openBrowser);
            }

            // Added after every other configuration source, so this port overrides --port and
            // ALLAVEL_ variables for Kestrel and for ReadPort in the startup log.
            if (portChoice.Moved)
                builder.Configuration.AddInMemoryCollection(new[]
                    { new KeyValuePair<string, string?>("port", portChoice.Port.ToString(CultureInfo.InvariantCulture)) });
        }

        builder.WebHost.ConfigureKestrel((context, kestrel) =>
        {
            var paths = ServerPaths.FromConfiguration(context.Configuration, context.HostingEnvironment.ContentRootPath);
            // Binds every interface, not only loopback, which is why the startup log names
            // 0.0.0.0.
            kestrel.ListenAnyIP(ReadPort(context.Configuration, paths));
        });

        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        // This factory runs on first resolve and not at registration. The folders, track copies
        // and static DemoRace and TrackBases values are only set once something asks for
        // ServerPaths.
        builder.Services.AddSingleton(sp =>
        {
            var config = sp.GetRequiredService<IConfiguration>();
            var env = sp.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>();
            var paths = ServerPaths.FromConfiguration(config, env.ContentRootPath);
            Directory.CreateDirectory(paths.DataRoot);
            Directory.CreateDirectory(paths.SettingsDir);

            var demo = paths.RepoRoot != null ? new[] { Path.Combine(paths.RepoRoot, "demo") } : Array.Empty<string>();
            // The install folder's demo comes first; a repository build also adds its own demo
            // folder after it.
            DemoRace.Folders =
            [
                Path.Combine(AppContext.BaseDirectory, "demo"),
                .. demo,
            ];

            // Drivers running an installed build get a folder to drop their
            // own recordings into.
            if (paths.RepoRoot == null) Directory.CreateDirectory(paths.RecordingsDropDir);

            // Track definitions are copied into the local data folder.
            var trackCopy = paths.CopyTracksToLocalData();

            var protection = sp.GetRequiredService<ProtectionState>();
            IReadOnlyList<string> trackSeed;

            // A build with no repository behind it reads its track bases from
            // its data pack.
            TrackBases? bases = null;
            // Only builds with no repository that are not Sim read bases from the protection pack.
            // Every other build seeds the track library instead.
            if (paths.RepoRoot == null && !paths.Edition.IsSim)
                bases = protection.Bases(paths.TracksDir, paths.SeedTracksFrom ?? Path.Combine(AppContext.BaseDirectory, "tracks"));

            if (bases != null)
            {
                Directory.CreateDirectory(paths.TracksDir);
                TrackBases.Installed = bases;
                trackSeed = bases.Migrate();
                // The identity and the demo session come from the same pack
                // as the bases.
                paths.UsePack(protection.Pack);
                DemoRace.FromPack = protection.Pack?.Demo;
            }
            else
            {
                paths.SeedTrackLibrary(DateTime.UtcNow, out trackSeed);
            }

            var log = sp.GetRequiredService<ILogger<ServerPaths>>();
            // Log order is track copy notes, then seeding or migration notes, then protection
            // lines.
            var notes = trackCopy.Concat(trackSeed).Concat(protection.LogLines());
            foreach (var note in notes) log.LogInformation("{Note}", note);
            if (paths.Edition.IsSim) Directory.CreateDirectory(paths.TracksDir);

            return paths;
        });

        builder.Services.AddSingleton(sp => new SettingsStore(
            sp.GetRequiredService<ServerPaths>().SettingsFile,
            sp.GetRequiredService<ServerPaths>().Edition,
            RelayServices.Registered(sp)));
        builder.Services.AddSingleton(sp => ServerInfo.FromAssembly(
            sp.GetRequiredService<ServerPaths>().Edition));
        builder.Services.AddSingleton<ProductLicence>(_ => ProductLicence.FromBuild(null));

        // Protection is decided for installed builds and for builds with a
        // protection check compiled in; the licence gate is off in Sim.
        var installProtection = installed
            || ProtectionBuild.DataPack || ProtectionBuild.SelfCheck || ProtectionBuild.DebuggerCheck
            ? ProtectionState.Decide(AppContext.BaseDirectory, installed)
            : ProtectionState.None;
        builder.Services.AddSingleton(installProtection);
        var licenceGate = new LicenceRuntime(gated: !serverPaths.Edition.IsSim);
        if (!serverPaths.Edition.IsSim)
        {
            if (installProtection.GateBlock is { } blocked) licenceGate.Block(blocked);
            licenceGate.BeforeOpen = () => ProtectionState.DebuggerSeen() ? "blocked" : null;
        }
        builder.Services.AddSingleton(licenceGate);
        if (!serverPaths.Edition.IsSim) builder.Services.AddLicenceClient(builder.Configuration);
        builder.Services.AddSingleton<ISessionEngine>(sp =>
        {
            var settings = sp.GetRequiredService<SettingsStore>().Current;
            return new TimingEngineAdapter(new WeldeRex.Engine.EngineOptions
            {
                TeamName = settings.TeamName,
                TeamCars = settings.TeamCars,
                // The pace estimate depends on the edition.
                PaceFallbackKmh = sp.GetRequiredService<ServerPaths>().Edition.PaceFallbackKmh,
            });
        });
        builder.Services.AddSingleton(sp => new OutputRoots(
            sp.GetRequiredService<ServerPaths>(),
            sp.GetRequiredService<SettingsStore>(),
            sp.GetService<OutputRootsOptions>()));
        builder.Services.AddSingleton(sp => new OutputMirror(
            sp.GetRequiredService<ServerPaths>(),
            sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<ILogger<OutputMirror>>(),
            sp.GetService<OutputMirrorOptions>(),
            roots: sp.GetRequiredService<OutputRoots>()));

        builder.Services.AddSingleton<ReportService>();
        builder.Services.AddSingleton<IReportLinkProvider, SessionHtmlReportLinks>();
        builder.Services.AddSingleton<ReportLinks>();
        builder.Services.AddSingleton(sp => new SourceStateStore(
            sp.GetRequiredService<ServerPaths>().SourceFile,
            sp.GetRequiredService<ILogger<SourceStateStore>>()));
        builder.Services.AddSingleton<TrackService>();
        builder.Services.AddSingleton<IRacingTrackMapService>(sp => new IRacingTrackMapService(
            sp.GetRequiredService<ServerPaths>(),
            sp.GetRequiredService<ILogger<IRacingTrackMapService>>(),
            null));
        builder.Services.AddSingleton<OverlayFeed>();
        builder.Services.AddSingleton(sp => new OverlayStore(
            Path.Combine(sp.GetRequiredService<ServerPaths>().SettingsDir, "overlays.json")));
        builder.Services.AddSingleton(sp => new BrandingStore(sp.GetRequiredService<ServerPaths>().SettingsDir));
        builder.Services.AddSingleton(sp =>
        {
            var paths = sp.GetRequiredService<ServerPaths>();
            // Sim keeps no pop-out catalogue.
            string? catalogue = paths.Edition.IsSim ? null : Path.Combine(paths.SettingsDir, "popouts.json");
            return new TemplateStore(Path.Combine(paths.SettingsDir, "templates.json"), catalogue);
        });
        builder.Services.AddSingleton(sp =>
        {
            // ActivatorUtilities resolves the constructor's services from the
            // container.
            var service = ActivatorUtilities.CreateInstance<SpotterService>(sp);
            var paths = sp.GetRequiredService<ServerPaths>();
            service.UseCornerNames(paths.SettingsDir, paths.TrackMapCacheDir);
            return service;
        });
        // Each of these three hosted services is real only in Sim. Other editions get an
        // IdleService in its place, so the registration count stays the same. Registered as plain
        // IHostedService singletons: AddHostedService<BackgroundService> keeps only the first of
        // three registrations sharing that type, so chat and heart rate never started.
        builder.Services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<ServerPaths>().Edition.IsSim
            ? sp.GetRequiredService<SpotterService>()
            : new IdleService());
        builder.Services.AddSingleton<TwitchChat>();
        builder.Services.AddSingleton<PulsoidHeartRate>();
        builder.Services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<ServerPaths>().Edition.IsSim
            ? sp.GetRequiredService<TwitchChat>()
            : new IdleService());
        builder.Services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<ServerPaths>().Edition.IsSim
            ? sp.GetRequiredService<PulsoidHeartRate>()
            : new IdleService());

        builder.Services.AddSingleton<TimingService>();
        builder.Services.AddSingleton(sp => new PhoneService(
            sp.GetRequiredService<ServerPaths>().SettingsDir,
            null, null, null, null,
            sp.GetRequiredService<ILogger<PhoneService>>()));
        builder.Services.AddHostedService<SourceResumeService>();
        builder.Services.AddSingleton(sp => new FilesCatalog(
            sp.GetRequiredService<ServerPaths>(),
            sp.GetRequiredService<SettingsStore>(),
            sp.GetService<FilesCatalogOptions>()));
        builder.Services.AddSingleton<ScreenStateHub>();
        // Forwarded to the single ScreenStateHub, so the publisher and the hosted service are the
        // same object as the hub.
        builder.Services.AddSingleton<IScreenStatePublisher>(sp => sp.GetRequiredService<ScreenStateHub>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ScreenStateHub>());
        builder.Services.AddSingleton<UplinkStatusBoard>();
        builder.Services.AddSingleton<WeekendReportBuilder>();
        builder.Services.AddSingleton<RecordingCatalog>();
        builder.Services.AddPushCompression();

        var app = builder.Build();
        // Every request is aborted the moment the application starts
        // stopping, so a long-running request does not stall the graceful
        // Kestrel stop.
        app.Use(async (context, next) =>
        {
            // The linked source is disposed when the rest of the pipeline returns, so it lives
            // exactly as long as the request.
            using var stopping = CancellationTokenSource.CreateLinkedTokenSource(
                context.RequestAborted, app.Lifetime.ApplicationStopping);
            context.RequestAborted = stopping.Token;
            await next();
        });

        // Builds a fresh ServerPaths from configuration rather than resolving the singleton, so
        // the edition is known without running the factory's folder and track side effects.
        var isSimData = ServerPaths.FromConfiguration(app.Configuration, app.Environment.ContentRootPath)
            .Edition.IsSim;
        // Registered ahead of UseResponseCompression; middleware runs in registration order.
        if (isSimData) OverlayEndpoints.UseUncompressedOverlayStream(app);
        app.UseResponseCompression();
        LicenceGate? license = null;
        if (!serverPaths.Edition.IsSim)
        {
            license = app.Services.GetRequiredService<LicenceGate>();
            license.Start();
            var busyTiming = app.Services.GetRequiredService<TimingService>();
            var busyReports = app.Services.GetRequiredService<ReportService>();
            // The gate treats the server as busy while live timing, a replay or a report build is
            // running.
            license.Busy = () => busyTiming.LiveActive || busyTiming.ReplayActive || busyReports.Building;
            LicenceGateEndpoints.UseLicenceGate(app, license);
        }
        ApiEndpoints.MapTimingApi(app);
        if (isSimData)
        {
            OverlayEndpoints.MapOverlayApi(app);
            SpotterService.MapSpotterApi(app);
        }
        else
        {
            TemplateEndpoints.MapTemplateApi(app);
            BrandingEndpoints.MapBrandingApi(app);
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                var brandingStore = app.Services.GetRequiredService<BrandingStore>();
                // The lambda reads brandingStore.Current on every call, so a changed colour is
                // used without a restart.
                app.Services.GetRequiredService<TimingService>().TeamColour = () => brandingStore.Current.Colour;
            });
            WeekendReportsApi.MapWeekendReportsApi(app);
        }

        WebApp.MapWebApp(app);

        app.Lifetime.ApplicationStarted.Register(() =>
        {
            var log = app.Services.GetRequiredService<ILogger<ServerPaths>>();
            var paths = app.Services.GetRequiredService<ServerPaths>();
            // Re-read from configuration. After a port move this gives the moved port because of
            // the in-memory override.
            var httpPort = ReadPort(app.Configuration, paths);
            var version = app.Services.GetRequiredService<ServerInfo>();
            log.LogInformation(
                "WeldeRex {Version} on http://0.0.0.0:{Port}/ (open http://localhost:{Port}/)",
                version.Version, httpPort, httpPort);
            // portChoice is left null in repository builds; the property pattern is false for
            // null.
            if (portChoice is { Moved: true })
                // The port the driver set was in use, so this server moved to
                // the next free candidate.
                log.LogWarning("{Message}", Launcher.FallbackWarning(portChoice));
            // Sim names its edition and any port it moved from.
            if (paths.Edition.IsSim)
            {
                log.LogInformation("Edition: {Product}", version.Product);
                if (app.Services.GetRequiredService<SettingsStore>().PortMovedFrom is { } priorPort)
                    log.LogInformation(
                        "Allavel Sim now has its own port: moved from {From} (WeldeRex's) to {Port}",
                        priorPort, httpPort);
            }

            log.LogInformation("Data folder: {DataRoot}", paths.DataRoot);
            if (paths.LocalDataDir != null)
                log.LogInformation(
                    "Tracks and logs folder (local_data_dir): {LocalDataDir}", paths.LocalDataDir);
            if (paths.ConfigRoot != null)
                log.LogInformation("Settings folder: {SettingsDir}", paths.SettingsDir);
            foreach (var note in configMoves) log.LogWarning("{Note}", note);
            if (!File.Exists(Path.Combine(paths.WebRoot, "index.html")))
            {
                log.LogWarning(paths.RepoRoot == null
                    ? "Web display missing ({WebRoot}); reinstall WeldeRex"
                    : "Web display not built ({WebRoot}); run launch.bat or npm.cmd run build in src/web",
                    paths.WebRoot);
            }

            if (openBrowser)
            {
                Console.WriteLine("Close this window to stop WeldeRex.");
                Launcher.OpenBrowser(Launcher.LocalUrl(httpPort), warning => log.LogWarning("{Message}", warning));
            }
        });

        // A server started by another program stops when its standard input
        // closes.
        if (stopWithParent)
            app.Lifetime.ApplicationStarted.Register(() => Launcher.StopWhenInputCloses(
                Console.In, () => app.Lifetime.StopApplication()));

        app.Lifetime.ApplicationStopping.Register(() =>
        {
            // Installed builds and servers started by another program force
            // the exit when stopping takes too long, with a longer limit while
            // a race record is being written.
            if (stopWithParent || installed)
            {
                var reports = app.Services.GetRequiredService<ReportService>();
                // The watchdog kills the whole process tree, including any child processes, once
                // the limit passes.
                Launcher.StartExitWatchdog(Launcher.StopLimit, () => Process.GetCurrentProcess().Kill(entireProcessTree: true),
                    // A record already being written is not cut off by the short limit.
                    () => reports.WritingLive, Launcher.ReportStopLimit);
            }

            var timing = app.Services.GetRequiredService<TimingService>();
            // Waits at most five seconds. If disposal has not finished by then, stopping carries
            // on without it.
            Task.Run(() => timing.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(5));
        });

        int Fail(bool holdWindow)
        {
            if (holdWindow) Launcher.HoldWindow();
            return 1;
        }

        try
        {
            app.Run();
        }
        catch (Exception ex) when (installed || openBrowser)
        {
            // An installed or hand-started copy reports why it stopped.
            Console.Error.WriteLine($"WeldeRex stopped: {ex.Message}");
            if (diskLogs != null) diskLogs.CreateLogger("WeldeRex").LogCritical(ex, "WeldeRex stopped: {Message}", ex.Message);
            return Fail(openBrowser);
        }

        // Reached after a normal stop.
        return 0;
    }

    /// The port the server listens on: --port when it is a number, else the
    /// one the settings file gives.
    internal static int ReadPort(IConfiguration config, ServerPaths paths)
    {
        var explicitPort = config["port"];
        // A --port that is blank or not an integer falls back to the settings file. A number
        // outside 1-65535, such as 70000, is returned as it is, and only installed builds reject
        // it before starting.
        return !string.IsNullOrWhiteSpace(explicitPort) && int.TryParse(explicitPort, out var port)
            ? port
            : SettingsStore.UiPortOf(paths.SettingsFile, paths.Edition);
    }

    internal static int Fail(bool holdWindow)
    {
        // A copy the driver opened by hand leaves the reason on screen instead
        // of closing with it.
        if (holdWindow) Launcher.HoldWindow();
        return 1;
    }
}

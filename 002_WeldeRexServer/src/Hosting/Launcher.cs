using System.Diagnostics;
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace WeldeRex.Server.Hosting;

public static class Launcher
{
    public const string OpenBrowserFlag = "--open-browser";

    public const string VersionFlag = "--version";

    public const string StopWithParentFlag = "--stop-with-parent";

    public static readonly TimeSpan StopLimit = TimeSpan.FromSeconds(15);

    public static readonly TimeSpan ReportStopLimit = TimeSpan.FromSeconds(60);

    public static string[] Take(string[] args, string flag, out bool present)
    {
        present = args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        // Every copy of the flag is removed, in any letter case; when absent the same array comes
        // back unchanged.
        return present ? args.Where(a => !string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)).ToArray() : args;
    }

    /// <summary>
    /// Calls <paramref name="stop"/> when the given standard input closes — i.e. when our launcher exits.
    /// The launcher holds it open and writes a line on its way out, so the write happens while this
    /// process still answers; the <c>null</c> read that follows means the pipe closed (graceful), and if
    /// the launcher is killed or crashes its copy closes instead. EOF, never <c>Process.Exited</c>: on
    /// Linux, .NET 10 tracks only children it forked itself, so a child of a <c>setsid</c> launcher never
    /// raises it and the server would run on as the orphan this exists to prevent. A thread, not a
    /// receive loop: what ends here is a parent's exit, not a client's last packet.
    /// </summary>
    public static void StopWhenInputCloses(TextReader input, Action stop)
    {
        new Thread(() =>
        {
            // An IOException on the pipe is treated like end of input, so stop still runs.
            try { while (input.ReadLine() is not null) { } } catch (IOException) { }
            stop();
        }) { IsBackground = true, Name = "stop-with-parent" }.Start();
    }

    /// <summary>
    /// The last-resort exit, on its own thread so nothing can stop it. After <paramref name="after"/> it
    /// waits on only while <paramref name="working"/> still says so and <paramref name="upTo"/> has not
    /// passed since the start, then calls <paramref name="end"/>.
    /// </summary>
    public static void StartExitWatchdog(TimeSpan after, Action end, Func<bool>? working = null, TimeSpan? upTo = null)
    {
        new Thread(() =>
        {
            var lifetime = Stopwatch.StartNew();
            Thread.Sleep(after);
            // A null working or upTo skips the wait entirely; comparing Elapsed with a null upTo
            // is always false, so a missing limit ends the wait rather than making it endless.
            while (working is not null && lifetime.Elapsed < upTo && working())
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(100));
            }
            end();
        })
        { IsBackground = true, Name = "exit-watchdog" }.Start();
    }

    public static (string[] Args, bool OpenBrowser, bool ShowVersion) ParseArgs(string[] args)
    {
        var remaining = new List<string>(args.Length);
        var openBrowser = false;
        var showVersion = false;
        foreach (var arg in args)
        {
            // Matched case-insensitively, and repeats just set the flag again; all other arguments
            // keep their order.
            if (string.Equals(arg, OpenBrowserFlag, StringComparison.OrdinalIgnoreCase))
            {
                openBrowser = true;
            }
            else if (string.Equals(arg, VersionFlag, StringComparison.OrdinalIgnoreCase))
            {
                showVersion = true;
            }
            else
            {
                remaining.Add(arg);
            }
        }
        return (remaining.ToArray(), openBrowser, showVersion);
    }

    /// <summary>What holds a TCP port as we want it. Reserved is different: nothing listening there, but
    /// Windows will not let this account bind it — an Hyper-V/WSL/Docker range, which clears on restart.</summary>
    public enum PortState
    {
        Free,
        OurServer,
        Busy,
        Reserved,
    }

    public sealed record PortChoice(
        int Port,
        PortState State,
        int Configured,
        PortState ConfiguredState,
        bool Searched)
    {
        /// <summary>Started somewhere other than the default — say so, then tell people which address to use. Never set for an explicit --port.</summary>
        public bool Moved => State == PortState.Free && Port != Configured;

        /// <summary>
        /// True for a failed search as well as for an explicit port that was not free.
        /// </summary>
        public bool Failed => State is PortState.Busy or PortState.Reserved;
    }

    /// <param name="configured">The port from settings or --port. The only port we ever search for an alternative to.</param>
    /// <param name="explicitPort">The user asked for that number, so it is used or the start fails — never a different one.</param>
    /// <param name="editionDefaults">Each edition's own default, so a port another edition would take is not offered as a free one.</param>
    public static PortChoice ChoosePort(
        int configured,
        bool explicitPort,
        IReadOnlyCollection<int> editionDefaults,
        Func<int, PortState> probe)
    {
        var first = probe(configured);
        // An explicit port is never swapped for another, so a busy or reserved one returns at once
        // as a failure.
        if (first is PortState.Free or PortState.OurServer || explicitPort)
        {
            return new PortChoice(configured, first, configured, first, Searched: false);
        }

        // Tries at most FallbackRange ports above the configured one and stops at 65535; with 8080
        // that is 8081 to 8120.
        for (var port = configured + 1; port <= Math.Min(65535, configured + FallbackRange); port++)
        {
            // Skipped without probing, so one edition never settles on the port another edition
            // starts on by default.
            if (editionDefaults.Contains(port))
            {
                continue;
            }
            var state = probe(port);
            if (state is PortState.Free or PortState.OurServer)
            {
                return new PortChoice(port, state, configured, first, Searched: true);
            }
        }
        // Nothing found: reports the configured port and its first state, so Failed holds and the
        // message names the original port.
        return new PortChoice(configured, first, configured, first, Searched: true);
    }

    public const int FallbackRange = 40;

    private static string Why(PortState state) => state == PortState.Reserved ? "is reserved by Windows" : "is in use by another program";

    /// <summary>Tells the user the port moved; phones and tablets follow the address shown.</summary>
    public static string FallbackWarning(PortChoice choice) => $"Port {choice.Configured} {Why(choice.ConfiguredState)}, so WeldeRex is using port {choice.Port} this time. Phones and tablets use the address shown in WeldeRex.";

    public static string FailureMessage(PortChoice choice, string settingsFile)
    {
        var port = choice.Configured;
        var reserved = choice.ConfiguredState == PortState.Reserved;
        if (!choice.Searched)
        {
            return reserved
                ? $"Port {port} is reserved by Windows, so WeldeRex cannot start. Start with a different --port <number>."
                : $"Port {port} is in use by another program, so WeldeRex cannot start. Close that program, or start with a different --port <number>.";
        }
        // Same cap as the search, so the message names the last port actually tried.
        var last = Math.Min(65535, port + FallbackRange);
        var remedy = reserved ? "Restart the laptop" : "Close the program using the port or restart the laptop";
        return $"Port {port} {Why(choice.ConfiguredState)} and no port from {port + 1} to {last} is free, so WeldeRex cannot start. {remedy}, or change ui_port in {settingsFile}.";
    }

    public static string LocalUrl(int port) => $"http://localhost:{port}/";

    /// <summary>
    /// Tells ours from someone else's at the port itself: ours answers <c>api/settings</c> with a JSON
    /// object that holds <c>ui_port</c>.
    /// </summary>
    /// <remarks>
    /// Windows will not accept this account on a port out of a Hyper-V/WSL/Docker range, and reports it as
    /// access denied — but only while the listener is absent: one already there is reached through its
    /// socket, so a port "reserved" by a running copy is detected by asking instead.
    /// </remarks>
    public static PortState Probe(int port)
    {
        // Asked first, because a running copy may already hold the port and binding would then
        // fail for a reason unrelated to reservation.
        if (AnswersAsWeldeRex(port, TimeSpan.FromSeconds(2)))
        {
            return PortState.OurServer;
        }
        try
        {
            var listener = Socket.OSSupportsIPv6 ? new TcpListener(System.Net.IPAddress.IPv6Any, port) : new TcpListener(System.Net.IPAddress.Any, port);
            if (Socket.OSSupportsIPv6)
            {
                // Dual mode makes the test bind cover IPv4 as well, so an IPv4-only holder still
                // counts as busy.
                listener.Server.DualMode = true;
            }
            // Exclusive use stops the test bind succeeding alongside another program's shared
            // socket.
            listener.ExclusiveAddressUse = true;
            listener.Start();
            listener.Stop();
            return PortState.Free;
        }
        catch (SocketException ex)
        {
            // Access denied means reserved only when nothing listens there; otherwise it is
            // another program's socket.
            if (ex.SocketErrorCode == SocketError.AccessDenied && !Listening(port))
            {
                return PortState.Reserved;
            }
            // The longer timeout gives a copy that is still starting up time to answer before the
            // port is called busy.
            return AnswersAsWeldeRex(port, TimeSpan.FromSeconds(6)) ? PortState.OurServer : PortState.Busy;
        }
    }

    /// <summary>Whether this machine has a socket bound to the port. A SocketException says nothing by itself:
    /// this account is refused a reserved port with access-denied exactly like one held by another program.</summary>
    private static bool Listening(int port)
    {
        try
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);
        }
        catch (NetworkInformationException)
        {
            // When the listener table cannot be read, assumes something is listening, so the port
            // is reported busy rather than reserved.
            return true;
        }
    }

    private static bool AnswersAsWeldeRex(int port, TimeSpan timeout)
    {
        try
        {
            // No proxy, so the localhost request reaches this machine's port and not a proxy in
            // between.
            using var handler = new HttpClientHandler { UseProxy = false };
            using var http = new HttpClient(handler) { Timeout = timeout };
            using var response = http.GetAsync(LocalUrl(port) + "api/settings").GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var document = JsonDocument.Parse(body);
            // Any other JSON, a non-object or an object without ui_port, counts as another
            // program.
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("ui_port", out _);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // Anything other than these exception types still propagates to the caller.
            return false;
        }
    }

    /// <summary>
    /// Opens the URL in the default browser. Never throws: a failure is handed to
    /// <paramref name="onFailure"/> with the address to open by hand.
    /// </summary>
    public static void OpenBrowser(string url, Action<string>? onFailure = null)
    {
        try
        {
            // UseShellExecute hands the URL to the shell's default handler; the returned process
            // is disposed right away as nothing waits on it.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            // Other exception types are not caught and reach the caller.
            onFailure?.Invoke($"The browser could not be opened ({ex.Message}). Open {url} yourself.");
        }
    }

    /// <summary>
    /// Keeps a console window open so the user can see why the app stopped. Skipped when stdin is redirected
    /// or the process is not interactive — i.e. anywhere a launcher captures output instead. Prompting there
    /// would block forever because nobody presses Enter, and a silent launcher would never return.
    /// </summary>
    public static void HoldWindow()
    {
        // Both checks are needed: a process can be non-interactive while its input is still a
        // console.
        if (Console.IsInputRedirected || !Environment.UserInteractive)
        {
            return;
        }
        Console.WriteLine("Press Enter to close this window.");
        try
        {
            Console.ReadLine();
        }
        catch (IOException)
        {
            // Best-effort hold; if stdin goes away, let the process exit.
        }
    }
}

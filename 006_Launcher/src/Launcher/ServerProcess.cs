using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Launcher;

/// <summary>
/// Launches and supervises the bundled local server.
/// </summary>
internal sealed partial class ServerProcess : IDisposable
{
    /// <summary>
    /// Long enough that a server finishing its own shutdown work is not cut off before the kill in
    /// Shutdown.
    /// </summary>
    public static readonly TimeSpan DefaultExitTimeout = TimeSpan.FromSeconds(65);

    /// <summary>Last stdout/stderr lines kept, so a failed start can be explained.</summary>
    public const int MaxLogLines = 40;

    /// <summary>
    /// The first number after the listen address is the port; the banner is only trusted while no
    /// port is known yet.
    /// </summary>
    private const string BannerPattern =
        @"WeldeRex \S+ on http://0\.0\.0\.0:(\d+)/";
    /// <summary>
    /// This line means another server already owns the port; the port it names becomes ours to use.
    /// </summary>
    private const string OtherServerPattern =
        @"already running on port (\d+)";
    /// <summary>
    /// Group 1 is the port and group 2 tells a Windows reservation from another program;
    /// PortFailure reads both.
    /// </summary>
    private const string PortFailurePattern =
        @"Port (\d+) (is reserved by Windows|is in use by another program).*"
      + @"so WeldeRex cannot start";

    [GeneratedRegex(BannerPattern)]
    private static partial Regex BannerLine();

    [GeneratedRegex(OtherServerPattern)]
    private static partial Regex OtherServerLine();

    [GeneratedRegex(PortFailurePattern)]
    private static partial Regex PortFailureLine();

    /// <summary>
    /// Filled from both output streams on background threads, so every access goes through
    /// _recentLock.
    /// </summary>
    private readonly Queue<string> _recentLines = new();
    private readonly object _recentLock = new();
    private Process? _process;
    /// <summary>
    /// Zero means no port seen yet; Port maps it to null. Volatile because event threads write it
    /// and the UI thread reads it.
    /// </summary>
    private volatile int _port;
    private volatile bool _otherServer;

    /// <summary>Port of the server, or null if none was found.</summary>
    public int? Port => _port > 0 ? _port : null;

    /// <summary>True when the usable server is one we did not start.</summary>
    public bool OtherServer => _otherServer;

    /// <summary>
    /// True once the process we launched has exited, or when none was started.
    /// </summary>
    public bool HasExited => HasExitedCore(_process);

    /// <summary>
    /// True only once our process has exited and its redirected output has
    /// been read to the end.
    /// </summary>
    public bool HasExitedAndDrained
    {
        get
        {
            Process? process = _process;
            if (process is null)
            {
                return true;
            }

            if (!HasExitedCore(process))
            {
                return false;
            }

            try
            {
                // The parameterless WaitForExit also waits for the asynchronous output readers to
                // reach end of stream, so recent output is complete after this.
                process.WaitForExit();
            }
            catch (InvalidOperationException)
            {
                // No process is associated; nothing buffered to wait for.
            }

            return true;
        }
    }

    /// <summary>
    /// Exit code of our process once it has exited, or null while it is alive.
    /// </summary>
    public int? ExitCode
    {
        get
        {
            try
            {
                Process? process = _process;
                // HasExited is checked first because ExitCode throws while the process is still
                // running.
                return (process is not null && process.HasExited) ? process.ExitCode : null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }

    private static bool HasExitedCore(Process? process)
    {
        if (process is null)
        {
            return true;
        }

        try
        {
            // HasExited can throw when the handle was never opened or was lost, which is why both
            // exception types are caught.
            return process.HasExited;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // The handle is gone; treat it as exited.
            return true;
        }
    }

    /// <summary>
    /// Fires when the process we launched exits. Raised off the UI thread;
    /// the caller marshals.
    /// </summary>
    public event Action? Exited;

    /// <summary>
    /// Builds the start info for the bundled server.
    /// </summary>
    public static ProcessStartInfo BuildStartInfo(Paths paths)
    {
        ProcessStartInfo startInfo = new(paths.ServerExe)
        {
            WorkingDirectory = paths.ServerDir,
            UseShellExecute = false,
            CreateNoWindow = true,

            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        // The server is told to exit with its parent, so it does not outlive a launcher that dies
        // without calling Shutdown.
        startInfo.ArgumentList.Add("--stop-with-parent");

        if (paths.IsSim)
        {
            startInfo.ArgumentList.Add("--edition");
            startInfo.ArgumentList.Add("sim");
        }

        return startInfo;
    }

    /// <summary>See <see cref="BuildStartInfo(Paths)"/>.</summary>
    public void StartServer(Paths paths) => StartProcess(BuildStartInfo(paths));

    /// <summary>Starts a server process built by <see cref="BuildStartInfo(Paths)"/>.</summary>
    internal void StartProcess(ProcessStartInfo startInfo)
    {
        // EnableRaisingEvents must be set before Start, or the Exited event never fires.
        Process process = new() { StartInfo = startInfo, EnableRaisingEvents = true };

        process.OutputDataReceived += OutputDataReceived;
        process.ErrorDataReceived += ErrorDataReceived;
        process.Exited += ProcessExited;

        // Handlers are attached before Start so no early output line is missed; the Begin calls
        // must follow Start.
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Published only after a successful Start; if Start throws, _process keeps its previous
        // value.
        _process = process;
    }

    /// <summary>
    /// The exact failure the server reported while starting up, if it reported
    /// one: which port it needed, whether Windows reserved it or another
    /// program holds it, and its own one-line explanation. Null while nothing
    /// has reported trouble.
    /// </summary>
    public (int Port, bool Reserved, string Detail)? PortFailure
    {
        get
        {
            // Searched newest first, so the latest reported failure wins when several are in the
            // buffer.
            foreach (string line in GetRecentOutput().Reverse())
            {
                Match failure = PortFailureLine().Match(line);
                if (failure.Success)
                {
                    return (
                        int.Parse(
                            failure.Groups[1].Value,
                            System.Globalization.CultureInfo.InvariantCulture),
                        failure.Groups[2].Value.StartsWith(
                            "is reserved", StringComparison.Ordinal),
                        line.Trim());
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Up to <see cref="MaxLogLines"/> of the most recent lines the server
    /// wrote to either stream, oldest first.
    /// </summary>
    public IReadOnlyList<string> GetRecentOutput()
    {
        lock (_recentLock)
        {
            return [.. _recentLines];
        }
    }

    /// <summary>Records an output line and captures the listening port from the server's banners.</summary>
    public void AddOutputLine(string? line)
    {
        if (line is null)
        {
            return;
        }

        lock (_recentLock)
        {
            _recentLines.Enqueue(line);
            // Keeps at most MaxLogLines; with 40 lines held, a 41st drops the oldest.
            while (_recentLines.Count > MaxLogLines)
            {
                _recentLines.Dequeue();
            }
        }

        // Once a port is known, later banners are ignored, but an "already running" line can still
        // replace it.
        if (_port == 0)
        {
            Match banner = BannerLine().Match(line);
            if (banner.Success)
            {
                _port = int.Parse(banner.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                // A banner line cannot also be an "already running" line, so checking further is
                // skipped.
                return;
            }
        }

        Match other = OtherServerLine().Match(line);
        if (other.Success)
        {
            _otherServer = true;
            _port = int.Parse(other.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Closes the server's stdin and waits for it to exit, killing its process
    /// tree if it does not exit in time.
    /// </summary>
    public void Shutdown(TimeSpan timeout)
    {
        Process? process = _process;
        if (HasExitedCore(process))
        {
            return;
        }

        try
        {
            // Closing stdin is the signal for the server to stop on its own before any kill.
            process!.StandardInput.Close();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // Already closed.
        }

        try
        {
            // WaitForExit(timeout) returns false on timeout; only then is the tree killed.
            if (!process!.WaitForExit(timeout))
            {
                Kill(process);

                // Kill only signals; give it a moment to actually exit.
                process.WaitForExit(TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // Already gone.
        }
    }

    private static void Kill(Process process)
    {
        try
        {
            // Killing the whole tree also ends child processes the server started.
            process.Kill(entireProcessTree: true);
        }
        catch (AggregateException)
        {
            // Killing the tree failed; fall back to the process alone.
            try
            {
                process.Kill();
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                // Exited in the meantime.
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // Exited in the meantime.
        }
    }

    public void Dispose()
    {
        // Dispose stops the server first, allowing ten seconds before killing it.
        Shutdown(TimeSpan.FromSeconds(10));
        _process?.Dispose();
        _process = null;
    }

    /// <summary>
    /// Running instances of the given executable in the current session,
    /// matched by name and by full path. The caller owns the result and
    /// disposes every process in it.
    /// </summary>
    public static IReadOnlyList<Process> FindServerProcesses(string exePath)
    {
        List<Process> matches = [];
        using Process current = Process.GetCurrentProcess();
        string name = Path.GetFileNameWithoutExtension(exePath);

        foreach (Process candidate in Process.GetProcessesByName(name))
        {
            bool same = false;
            try
            {
                // A process with the same name in another session, or at another path, is left
                // alone.
                same = candidate.SessionId == current.SessionId
                    && string.Equals(
                        candidate.MainModule?.FileName,
                        exePath,
                        StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
            {
                // Not accessible or already gone: leave it be.
            }

            if (same)
            {
                matches.Add(candidate);
            }
            else
            {
                // Processes that do not match are disposed here, since the caller only takes
                // ownership of the matches.
                candidate.Dispose();
            }
        }

        return matches;
    }

    /// <summary>
    /// Waits for each process to finish on its own, kills those that do not,
    /// and disposes all of them. True when every killed process exited within
    /// <paramref name="postKillTimeout"/>.
    /// </summary>
    public static async Task<bool> StopAllAsync(
        IReadOnlyList<Process> processes,
        Func<Process, Task<ProbeResult>> probeFunc,
        TimeSpan timeout,
        TimeSpan gracePeriod,
        TimeSpan postKillTimeout,
        TimeSpan? waitTimeout = null)
    {
        bool allStopped = true;
        try
        {
            foreach (Process process in processes)
            {
                // One process that will not stop is killed and waited for without holding up the
                // others; the result is the AND of all post-kill waits.
                if (await WaitForShutdownAsync(
                        process,
                        probeFunc,
                        timeout,
                        gracePeriod,
                        waitTimeout ?? TimeSpan.FromSeconds(1)).ConfigureAwait(false))
                {
                    continue;
                }

                Kill(process);
                bool exited = await WaitForExitAsync(process, postKillTimeout).ConfigureAwait(false);
                allStopped = allStopped & exited;
            }

            return allStopped;
        }
        finally
        {
            // Disposes every process, even on an exception, keeping the ownership rule from
            // FindServerProcesses.
            foreach (Process process in processes)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Waits until the process exits or its probe reports a responding server.
    /// A probe that finds ports without an answer extends the wait to
    /// <paramref name="gracePeriod"/>. False when the wait ran out.
    /// </summary>
    private static async Task<bool> WaitForShutdownAsync(
        Process process,
        Func<Process, Task<ProbeResult>> probe,
        TimeSpan timeout,
        TimeSpan gracePeriod,
        TimeSpan maxWait)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        TimeSpan limit = timeout;

        while (true)
        {
            if (HasExitedCore(process))
            {
                return true;
            }

            ProbeResult observed = await probe(process).ConfigureAwait(false);
            if (observed == ProbeResult.Responding)
            {
                return true;
            }

            // The deadline can only grow. With a timeout of 5s and a grace period of 30s, ports
            // that stay silent stretch the wait to 30s.
            if (observed == ProbeResult.NoResponse && gracePeriod > limit)
            {
                limit = gracePeriod;
            }

            TimeSpan remaining = limit - stopwatch.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                // Checked once more at the deadline so an exit right at the limit still counts as
                // stopped.
                return HasExitedCore(process);
            }

            // Each wait lasts at most maxWait, so the probe runs again about once per maxWait
            // until the deadline.
            if (await WaitForExitAsync(process, remaining < maxWait ? remaining : maxWait).ConfigureAwait(false))
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Probes the given ports, or <paramref name="startPort"/> alone when none
    /// are given, and reports whether any of them answered.
    /// </summary>
    public static async Task<ProbeResult> ProbePortsAsync(
        IReadOnlyList<int>? ports,
        int startPort,
        Func<int, Task<bool>> probe)
    {
        IReadOnlyList<int> candidates = ports ?? [startPort];
        foreach (int port in candidates)
        {
            if (await probe(port).ConfigureAwait(false))
            {
                return ProbeResult.Responding;
            }
        }

        // None means nothing specific was probed (ports was null or empty); NoResponse means named
        // ports stayed silent.
        return ports is { Count: > 0 } ? ProbeResult.NoResponse : ProbeResult.None;
    }

    private static async Task<bool> WaitForExitAsync(Process process, TimeSpan wait)
    {
        try
        {
            // WaitAsync throws TimeoutException when the limit passes but leaves the process
            // running.
            await process.WaitForExitAsync().WaitAsync(wait).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // A process that can no longer be observed counts as exited.
            return true;
        }
    }

    private void OutputDataReceived(object sender, DataReceivedEventArgs e)
    {
        AddOutputLine(e.Data);
    }

    private void ErrorDataReceived(object sender, DataReceivedEventArgs e)
    {
        AddOutputLine(e.Data);
    }

    private void ProcessExited(object? sender, EventArgs e)
    {
        Exited?.Invoke();
    }
}

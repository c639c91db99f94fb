using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WeldeRex.Tests.Server;

/// <summary>
/// Runs the real server program (WeldeRex.Server.dll beside the tests) as a child process: either to
/// its exit, or as a running server on a free loopback port with its own temporary data folder,
/// stopped by closing its standard input (<c>--stop-with-parent</c>).
/// </summary>
public sealed class ServerProcess : IDisposable
{
    private static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "WeldeRex.Server.dll");
    private readonly Process process;

    private ServerProcess(Process process, string dataRoot, int port)
    {
        this.process = process;
        DataRoot = dataRoot;
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(10) };
    }

    public string DataRoot { get; }
    public HttpClient Http { get; }

    /// <summary>A JSON request body.</summary>
    internal static StringContent Json(string text) => new(text, Encoding.UTF8, "application/json");

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "welderex-server-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs the program to its exit: the exit code and what it wrote.</summary>
    public static (int Exit, string Out, string Err) Run(params string[] args)
    {
        using var p = Process.Start(Start(args))!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(30_000)) { p.Kill(true); throw new TimeoutException("the server did not exit"); }
        return (p.ExitCode, output.Result, error.Result);
    }

    /// <summary>Starts a server and waits until it answers <c>GET /api/settings</c>.</summary>
    public static async Task<ServerProcess> StartAsync(params string[] args)
    {
        var port = FreePort();
        var data = TempDir();
        // The checkout's own track library is left alone: each server gets its own.
        var start = Start(["--port", port.ToString(), "--data_root", data, "--tracks_dir", Path.Combine(data, "tracks"),
            "--stop-with-parent", .. args]);
        start.RedirectStandardInput = true;
        var server = new ServerProcess(Process.Start(start)!, data, port);
        server.process.OutputDataReceived += (_, _) => { };
        server.process.ErrorDataReceived += (_, _) => { };
        server.process.BeginOutputReadLine();
        server.process.BeginErrorReadLine();
        var until = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < until && !server.process.HasExited)
        {
            try
            {
                using var r = await server.Http.GetAsync("api/settings");
                if (r.StatusCode == HttpStatusCode.OK) return server;
            }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        server.Dispose();
        throw new InvalidOperationException("the server did not start");
    }

    private static ProcessStartInfo Start(IEnumerable<string> args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        start.ArgumentList.Add(Dll);
        foreach (var a in args) start.ArgumentList.Add(a);
        return start;
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Http.Dispose();
        try
        {
            if (!process.HasExited)
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(10_000)) process.Kill(true);
            }
        }
        catch (InvalidOperationException) { }
        process.Dispose();
        try { Directory.Delete(DataRoot, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

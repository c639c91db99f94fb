/*
 * Tests ServerProcess. One test starts the built Sim server with a chosen port and a temporary
 * data root, waits for its port to be read, queries /api/state and shuts it down; the other feeds
 * one output line from a server already running.
 */
using System.Diagnostics;
using global::Launcher;

namespace WeldeRex.Tests.Launcher;

/// <summary>Runs only where the server has been built in this checkout (dotnet build 002_WeldeRexServer).</summary>
public sealed class ServerBuiltFactAttribute : FactAttribute
{
    public ServerBuiltFactAttribute()
    {
        // With no arguments, Paths.FromCommandLine locates the server executable; if the file is
        // not there, the test is skipped rather than failed.
        if (!File.Exists(Paths.FromCommandLine([]).ServerExe))
            Skip = "the server is not built in this checkout";
    }
}

public class ServerProcessTests
{
    [ServerBuiltFact]
    public async Task Starts_the_Sim_server_reads_its_port_from_the_banner_and_stops_it_by_closing_stdin()
    {
        // A fresh folder for each run, passed to the server below and deleted in finally, so its
        // data does not outlive the test.
        string data = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        int port = FakeServer.FreePort();
        ProcessStartInfo info = ServerProcess.BuildStartInfo(Paths.FromCommandLine(["--edition", "sim"]));
        info.ArgumentList.Add("--port");
        info.ArgumentList.Add(port.ToString());
        info.EnvironmentVariables["ALLAVEL_data_root"] = data;
        try
        {
            using ServerProcess server = new();
            server.StartProcess(info);
            // Polls every 100 ms for at most 600 tries, about a minute, stopping early once a port
            // is read or the process has exited.
            for (int i = 0; i < 600 && server.Port is null && !server.HasExited; i++)
                await Task.Delay(100);

            // On failure the message carries the server's recent output, which shows why no port
            // was read.
            Assert.True(server.Port == port, string.Join("\n", server.GetRecentOutput()));
            using HttpClient http = new();
            Assert.Contains("\"connection\"", await http.GetStringAsync($"http://127.0.0.1:{port}/api/state"));

            server.Shutdown(TimeSpan.FromSeconds(30));
            Assert.True(server.HasExited);
            Assert.Equal(0, server.ExitCode);
        }
        finally
        {
            if (Directory.Exists(data))
                Directory.Delete(data, true);
        }
    }

    [Fact]
    public void Another_servers_line_names_the_port_to_use()
    {
        ServerProcess server = new();
        // This line names a port another server holds, so ServerProcess is expected to mark
        // OtherServer and take 8766 as the port.
        server.AddOutputLine("WeldeRex is already running on port 8766.");
        Assert.True(server.OtherServer);
        Assert.Equal(8766, server.Port);
    }
}

/*
 * Serves canned JSON bodies to launcher tests over a loopback HttpListener. The constructor
 * registers one path, takes a port from FreePort and starts a background loop that answers each
 * request from the Bodies map, which a test may change between requests to serve a new answer.
 * Unknown paths get 404, and Dispose closes the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WeldeRex.Tests.Launcher;

/// <summary>A loopback HTTP server answering GETs with the JSON body set for each path (404 for others).</summary>
internal sealed class FakeServer : IDisposable
{
    private readonly HttpListener listener = new();

    public FakeServer(string path, string body)
    {
        Bodies[path] = body;
        Port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Prefixes.Add($"http://localhost:{Port}/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }

    public Dictionary<string, string> Bodies { get; } = [];

    /// <summary>
    /// Binding port 0 lets the OS choose an unused loopback port, which is released at once, so
    /// nothing listens there until a caller binds it; QuitGuardTests relies on that for a server
    /// that does not answer.
    /// </summary>
    public static int FreePort()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener in Dispose makes this wait throw, which ends the loop.
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            using HttpListenerResponse response = context.Response;
            // AbsolutePath drops any query string, so "/api/state?x=1" still matches "/api/state".
            if (!Bodies.TryGetValue(context.Request.Url.AbsolutePath, out string? body))
            {
                response.StatusCode = 404;
                // Leaving the iteration still disposes the response through its using declaration,
                // which sends the 404 with an empty body.
                continue;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.ContentType = "application/json";
            // The length is the UTF-8 byte count, not the string's length: "é" is one character
            // but two bytes.
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }

    public void Dispose() => listener.Close();
}

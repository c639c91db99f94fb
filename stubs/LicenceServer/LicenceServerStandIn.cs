// Stands in for the licence server (LicenceServerClient in 002_WeldeRexServer): it answers the
// client's calls (v1/auth/code, v1/auth/login, v1/activate, v1/refresh, v1/deactivate) on loopback
// and always refuses, so no sign-in, activation or refresh ever succeeds against it.
using System.Net;

namespace WeldeRex.Stubs.LicenceServer;

public sealed class LicenceServerStandIn : IAsyncDisposable
{
    private readonly WebApplication app;
    private int calls;

    private LicenceServerStandIn(WebApplication app) => this.app = app;

    /// <summary>The base address to give the server as <c>licence_server</c>.</summary>
    public string Url { get; private set; } = "";

    /// <summary>How many calls were refused.</summary>
    public int Calls => Volatile.Read(ref calls);

    /// <summary>Starts on 127.0.0.1; port 0 takes a free one.</summary>
    public static async Task<LicenceServerStandIn> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, port));
        var standIn = new LicenceServerStandIn(builder.Build());
        standIn.app.MapPost("/{**path}", () =>
        {
            Interlocked.Increment(ref standIn.calls);
            return Results.Json(new { error = "refused" }, statusCode: StatusCodes.Status403Forbidden);
        });
        await standIn.app.StartAsync();
        standIn.Url = standIn.app.Urls.First() + "/";
        return standIn;
    }

    /// <summary>Completes when the host is asked to stop (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}

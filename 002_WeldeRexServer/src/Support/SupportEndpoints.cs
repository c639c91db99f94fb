using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.HttpResults;
using WeldeRex.Contracts;
using WeldeRex.Server.Api;
using WeldeRex.Server.Settings;
using WeldeRex.Server.Timing;

namespace WeldeRex.Server.Support;

/// <summary>
/// The setup actions the status UI offers when it surfaces a problem: test a Natsoft PC connection, find the Natsoft PC, and write the diagnostics zip.
///
/// <para>The two Natsoft actions check the edition before they work. A Allavel Sim server reads no Natsoft PC, so a call to either is answered 409 rather
/// than run against a host it would only time out against.</para>
/// </summary>
public static class SupportEndpoints
{
    public static void MapSupportApi(this WebApplication app)
    {
        app.MapPost("/api/source/test", async (HttpRequest request, TimingService timing, CancellationToken ct) =>
        {
            if (timing.Paths.Edition.IsSim)
            {
                return ApiEndpoints.Error(StatusCodes.Status409Conflict, "Allavel Sim times the sims on this PC; there is no Natsoft PC to test");
            }

            var body = await ReadAsync(request);

            // The host reaches a process argument and a socket, so accept only what names a host: one token, no whitespace.
            var host = (body?["host"] as JsonValue)?.TryGetValue<string>(out var h) == true ? h.Trim() : "";
            // 253 is the longest a DNS name can be written; an empty or whitespace-only host trims
            // to length 0 and is refused here.
            if (host.Length is 0 or > 253 || host.Any(char.IsWhiteSpace))
            {
                return ApiEndpoints.Error(StatusCodes.Status400BadRequest, "host must be the Natsoft PC's address, such as 192.168.1.50");
            }
            // The test requires a port in the body; unlike find, it never falls back to the saved
            // one.
            if (Port(body) is not { } port)
            {
                return ApiEndpoints.Error(StatusCodes.Status400BadRequest, "port must be a port number 1–65535");
            }

            // The timeouts stay at their defaults.
            return Json(await NatsoftTest.RunAsync(host, port, ct: ct));
        });

        // Looks for the Natsoft PC at the saved host. A port in the body replaces the saved port; without one the saved port is used.
        app.MapPost("/api/source/find", async (HttpRequest request, TimingService timing, SettingsStore settings, CancellationToken ct) =>
        {
            if (timing.Paths.Edition.IsSim)
            {
                return ApiEndpoints.Error(StatusCodes.Status409Conflict, "Allavel Sim times the sims on this PC; there is no Natsoft PC to find");
            }

            var body = await ReadAsync(request);
            // Only a missing or null "port" falls back to the saved port. A port that is present
            // but not an integer in range gives 400 rather than the saved value.
            var requestedPort = body?["port"] is null ? settings.Current.NatsoftPort : Port(body);
            if (requestedPort is not { } port)
            {
                return ApiEndpoints.Error(StatusCodes.Status400BadRequest, "port must be a port number 1–65535");
            }

            var host = settings.Current.NatsoftHost;
            return Json(await NatsoftTest.FindAsync(host, port, ct: ct));
        });

        // Gathers the diagnostics into one zip, then has the report launcher open the folder it was written to.
        app.MapPost("/api/diagnostics/zip", (HttpContext context, TimingService timing, ILogger<DiagnosticsResult> log) =>
        {
            DiagnosticsResult written;
            try
            {
                written = DiagnosticsZip.Write(timing.Paths, DateTime.Now);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder can be locked or refuse a read; say so to the caller.
                return ApiEndpoints.Error(StatusCodes.Status500InternalServerError, "The diagnostics file could not be written: " + ex.Message);
            }

            log.LogInformation("Diagnostics written to {Path} ({Count} files)", written.Path, written.Files.Count);

            // A registered launcher takes precedence; without one the shell launcher opens the
            // folder.
            var launcher = context.RequestServices.GetService<IReportLauncher>() ?? ShellReportLauncher.Instance;
            // The zip is already written, so its result is returned whether or not the folder
            // could be opened.
            return Json(written with { Opened = launcher.Open(written.Folder) });
        });
    }

    private static async Task<JsonNode?> ReadAsync(HttpRequest request)
    {
        // An empty or malformed body reads as no body.
        try
        {
            // A request with no declared length (chunked) still gets parsed; only an explicit zero
            // skips it. Only malformed JSON is caught, so other read failures propagate.
            return request.ContentLength is 0 ? null : await JsonNode.ParseAsync(request.Body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Yields null for a missing port, a non-integer such as "80" as a string, or one outside
    /// 1–65535, so each caller turns null into its own 400.
    /// </summary>
    private static int? Port(JsonNode? body)
        => (body?["port"] as JsonValue)?.TryGetValue<int>(out var p) == true && p is >= 1 and <= 65535 ? p : null;

    /// <summary>
    /// Serialising with the contract's options keeps these responses shaped like the rest of the
    /// API.
    /// </summary>
    private static IResult Json<T>(T value) => Results.Bytes(JsonSerializer.SerializeToUtf8Bytes(value, ContractInfo.Json), "application/json; charset=utf-8");
}

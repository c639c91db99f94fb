using System.IO;
using System.Text.Json.Nodes;
using WeldeRex.Server.Api;

namespace WeldeRex.Server.Licensing;

/// <summary>
/// Holds the web surface back while the licence gate is closed, and maps the
/// licence endpoints the sign-in page drives.
/// </summary>
public static class LicenceGateEndpoints
{
    /// <summary>An available update's download page, opened through the same one-link table.</summary>
    public const string UpdatePage = "update";

    /// <summary>
    /// The gate middleware is added here, so it only covers endpoints and static files registered
    /// after this call.
    /// </summary>
    public static WebApplication UseLicenceGate(this WebApplication app, LicenceGate gate, ILinkOpener? opener = null)
    {
        var runtime = gate.Runtime;

        // While the gate is closed only the licence endpoints answer freely; everything
        // else is held back.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            // The licence endpoints always pass, so the sign-in page can work while the gate is
            // shut; the segment match also lets "/api/licence/code" and the others through.
            if (runtime.Open || path.StartsWithSegments("/api/licence", StringComparison.OrdinalIgnoreCase))
            {
                await next();
                return;
            }

            // Nothing that answers may be cached: the sign-in page has to appear as
            // soon as the laptop loses sign-in, not whenever a cached copy expires.
            context.Response.Headers.CacheControl = "no-store";

            // The laptop itself (or an /api/session token) keeps its pages and a few reads.
            var api = path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase);
            // Everything below runs only while the gate is closed; a caller without laptop control
            // never gets past this block.
            if (LaptopControl.HasControl(context))
            {
                // While locked the laptop's browser may still load pages, but not reports.
                var read = HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method);
                // Plain page loads pass, but anything under /reports, any API path and any write
                // is refused.
                if (!api && read && !path.StartsWithSegments("/reports", StringComparison.OrdinalIgnoreCase))
                {
                    await next();
                    return;
                }
                // Of the API, only the reads in LockedReads still answer.
                if (read && LockedReads.Contains(path.Value ?? ""))
                {
                    await next();
                    return;
                }
                await ApiEndpoints.Error(403, "licence").ExecuteAsync(context);
                return;
            }

            // API calls and file requests (anything with an extension, such as scripts or images)
            // get a JSON 403 rather than the HTML page, so a fetch never receives markup.
            if (api || System.IO.Path.HasExtension(path.Value))
            {
                await ApiEndpoints.Error(403, "licence_inactive").ExecuteAsync(context);
                return;
            }

            // A LAN viewer asking for a page gets this fixed notice instead of the console.
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync(
                """
                <!doctype html>
                <html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
                <title>WeldeRex</title>
                <style>
                  body { margin: 0; min-height: 100vh; display: grid; place-items: center; background: #11141C; color: #FFFFFF;
                         font: 16px/1.5 "Inter", "Segoe UI", system-ui, sans-serif; }
                  p { width: min(420px, calc(100% - 32px)); padding: 20px; background: #171B26; border: 1px solid #2A3040; border-radius: 8px; }
                  small { display: block; margin-top: 8px; color: #B0B0B0; }
                </style></head>
                <body><p>This laptop's WeldeRex licence is not active.<small>Timing shows here again once it is open on the laptop.</small></p></body></html>
                """);
        });

        // Anyone may read the status; the flag passed in only changes what the status shows for
        // the laptop itself.
        app.MapGet("/api/licence", (HttpContext context) => Results.Json(gate.Status(LaptopControl.HasControl(context))));

        // A locked LAN viewer may READ the gate but must never act on it: the laptop's
        // operator controls the sign-in. Only the laptop itself (or a /api/session
        // token) gets past this.
        app.MapPost("/api/licence/code", async (HttpContext context) =>
        {
            if (!LaptopControl.HasControl(context)) return ViewOnly();
            var body = await ReadAsync(context.Request);
            return Answer(await gate.RequestCodeAsync(Text(body, "email"), context.RequestAborted), gate, context);
        });

        app.MapPost("/api/licence/sign-in", async (HttpContext context) =>
        {
            if (!LaptopControl.HasControl(context)) return ViewOnly();
            var body = await ReadAsync(context.Request);
            return Answer(await gate.SignInAsync(
                Text(body, "email"), Text(body, "code"), Text(body, "device_name"), context.RequestAborted),
                gate, context);
        });

        app.MapPost("/api/licence/activate", async (HttpContext context) =>
        {
            if (!LaptopControl.HasControl(context)) return ViewOnly();
            var body = await ReadAsync(context.Request);
            return Answer(await gate.ActivateAsync(Text(body, "device_name"), context.RequestAborted),
                gate, context);
        });

        app.MapPost("/api/licence/sign-out", async (HttpContext context) =>
        {
            if (!LaptopControl.HasControl(context)) return ViewOnly();
            return Answer(await gate.SignOutAsync(context.RequestAborted), gate, context);
        });

        app.MapPost("/api/licence/open", async (HttpContext context) =>
        {
            if (!LaptopControl.HasControl(context)) return ViewOnly();
            // A missing or non-JSON body gives a null page, which falls through to the 400 listing
            // the valid names.
            var page = Text(await ReadAsync(context.Request), "page");
            string url;
            if (page == UpdatePage)
            {
                // The address came back from our own licence server, never from the
                // request — taken from the request it would be a remote-code-execution
                // primitive for anyone who can reach /api/licence.
                url = gate.Update?.Url!;
                if (url is null) return ApiEndpoints.Error(404, "no update available");
            }
            else if (page is null || !LicenceLinks.Website.TryGetValue(page, out url))
            {
                return ApiEndpoints.Error(400, "page must be one of: "
                    + string.Join(", ", LicenceLinks.Website.Keys.Append(UpdatePage)));
            }
            // An explicit opener wins, then a registered one, then the shell, so tests can swap in
            // a fake without touching the OS.
            var link = opener
                       ?? context.RequestServices.GetService<ILinkOpener>()
                       ?? ShellLinkOpener.Instance;
            return Results.Json(new { opened = link.Open(url), url });
        });

        return app;
    }

    private static IResult ViewOnly() =>
        ApiEndpoints.Error(403, "view-only: change this on the timing laptop");
    private static IResult Answer(LicenceAction action, LicenceGate gate, HttpContext context)
    {
        // Only callers that passed HasControl reach this, so the full laptop view of the status is
        // returned.
        var status = gate.Status(true);
        status["ok"] = action.Ok;
        status["error"] = action.Error;
        // A status of 0 means no server answered, and it is sent as null rather than as a number.
        status["server_status"] = action.ServerStatus == 0 ? null : action.ServerStatus;
        return Results.Json(status);
    }

    private static async Task<JsonObject?> ReadAsync(HttpRequest request)
    {
        // A body that is empty, malformed or not a JSON object gives null, and each field then
        // reads as null.
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static string? Text(JsonObject? body, string name)
    {
        // Only string values count; a number or object under the name reads as null rather than
        // throwing.
        if (body?[name] is not JsonValue value || !value.TryGetValue<string>(out var text)) return null;
        return text;
    }

    /// <summary>API paths the laptop may still read while the gate is closed.</summary>
    private static readonly HashSet<string> LockedReads = new(StringComparer.OrdinalIgnoreCase)
        { "/api/settings", "/api/state" };
}

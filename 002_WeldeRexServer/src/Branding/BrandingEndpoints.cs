/*
 * Serves team branding over HTTP: reading the combined branding info, fetching, uploading and
 * removing the logo file, and a partial JSON update of colour and header line. Each successful
 * call answers with a fresh BrandingInfo that Info builds from the store and settings, serialized
 * with the shared contract JSON options; validation problems go back as 400 errors.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using WeldeRex.Server.Api;
using WeldeRex.Server.Settings;

namespace WeldeRex.Server.Branding;

/// <summary>
/// Team branding over HTTP: reading and updating the team colour and report header line, and the team logo.
/// </summary>
public static partial class BrandingEndpoints
{
    /// <summary>
    /// Logo responses get a policy that blocks scripts and any loaded resource and allows only
    /// inline styles, so a logo opened directly cannot run code or fetch anything.
    /// </summary>
    public const string LogoCsp = "default-src 'none'; style-src 'unsafe-inline'";

    public static void MapBrandingApi(this WebApplication app)
    {
        app.MapGet("/api/branding", (BrandingStore store, SettingsStore settings) =>
            Json(Info(store, settings)));

        app.MapGet("/api/branding/logo", (HttpContext context, BrandingStore store) =>
        {
            // The positional pattern fails when Logo() gives no (path, type) pair, such as null,
            // which becomes a 404.
            if (store.Logo() is not (var path, var type))
                return ApiEndpoints.Error(404, "no team logo");
            var headers = context.Response.Headers;
            headers["Content-Security-Policy"] = LogoCsp;
            headers["X-Content-Type-Options"] = "nosniff";
            // no-cache makes the browser revalidate, so a replaced logo shows up on the next
            // request.
            headers.CacheControl = "no-cache";
            return Results.File(path, type);
        });

        app.MapPut("/api/branding", async (HttpRequest request, BrandingStore store, SettingsStore settings) =>
        {
            JsonObject? body;
            try { body = await JsonNode.ParseAsync(request.Body) as JsonObject; }
            catch (JsonException) { body = null; }
            if (body is null)
                return ApiEndpoints.Error(400, "a JSON object is needed");

            // A colour key holding JSON null leaves colourGiven true and colour null, which is
            // different from an absent key; any non-string value is rejected.
            var colourGiven = body.ContainsKey("colour");
            string? colour = null;
            if (colourGiven && body["colour"] is { } colourNode
                && (colourNode is not JsonValue colourValue || !colourValue.TryGetValue(out colour)))
                return ApiEndpoints.Error(400, "the team colour is #rrggbb, e.g. #6932ff");
            string? line = null;
            if (body.ContainsKey("header_line"))
            {
                // A null header_line becomes an empty string, while an absent key leaves line null
                // for Update.
                if (body["header_line"] is not { } lineNode) line = "";
                else if (lineNode is not JsonValue lineValue || !lineValue.TryGetValue(out line))
                    return ApiEndpoints.Error(400, "the report header line is text");
            }

            var problem = store.Update(colour, colourGiven, line);
            return problem is null ? Json(Info(store, settings)) : ApiEndpoints.Error(400, problem);
        });

        app.MapPut("/api/branding/logo", async (HttpRequest request, BrandingStore store, SettingsStore settings) =>
        {
            // Only a declared length is checked here (1,048,576 bytes); a request without
            // Content-Length passes on to SaveLogoAsync.
            if (request.ContentLength is { } logoBytes && logoBytes > 1024 * 1024)
                return ApiEndpoints.Error(400, "the logo must be 1 MB or smaller");
            // RequestAborted lets a client disconnect cancel the save.
            var problem = await store.SaveLogoAsync(request.ContentType, request.Body, request.HttpContext.RequestAborted);
            return problem is null ? Json(Info(store, settings)) : ApiEndpoints.Error(400, problem);
        });

        app.MapDelete("/api/branding/logo", (BrandingStore store, SettingsStore settings) =>
        {
            store.RemoveLogo();
            return Json(Info(store, settings));
        });
    }

    private static IResult Json(BrandingInfo info)
        => Results.Bytes(JsonSerializer.SerializeToUtf8Bytes(info, WeldeRex.Contracts.ContractInfo.Json), "application/json; charset=utf-8");
}

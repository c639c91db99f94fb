using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeRex.Contracts;
using WeldeRex.Server.Api;

namespace WeldeRex.Server.Layouts;

/// <summary>The web surface for the layouts ("templates"). <c>GET</c> returns the whole settings. The other routes
/// change the global settings, create, copy, update or delete a template, set the monitors, import boards and ask the
/// monitors to identify themselves. Each of them answers with the whole settings as they then stand.</summary>
public static class TemplateEndpoints
{
    public static void MapTemplateApi(this WebApplication app)
    {
        // The whole of it.
        app.MapGet("/api/templates", (TemplateStore store) => Json(store.Current));

        // The pit option routes are registered alongside, under the same app.
        PitOptionEndpoints.MapPitOptionApi(app);

        // Replaces the global settings with what is sent.
        app.MapPut("/api/templates", async (HttpRequest request, TemplateStore store) =>
        {
            var body = await Body(request);
            if (body is null) return ApiEndpoints.Error(StatusCodes.Status400BadRequest, "a JSON object is needed");
            // A refusal with no fault text is still answered, as "refused".
            return store.SetGlobals(body, out var fault) ? Json(store.Current) : ApiEndpoints.Error(StatusCodes.Status400BadRequest, fault ?? "refused");
        });

        // A new template — empty (with an optional name), or a copy of an existing one given by "from".
        app.MapPost("/api/templates", async (HttpRequest request, TemplateStore store) =>
        {
            // An empty or unreadable body still makes a template, just with no name and no source.
            var body = await Body(request) ?? new JsonObject();
            var from = body["from"] is JsonValue f && f.TryGetValue(out string? fn) ? fn : null;
            var name = body["name"] is JsonValue nm && nm.TryGetValue(out string? nn) ? nn : null;
            var made = from is null ? store.Create(name) : store.Duplicate(from);
            // Without "from" the only refusal is the template limit (400); with "from" a null
            // means the source was not found (404).
            return made is null ? ApiEndpoints.Error(from is null ? StatusCodes.Status400BadRequest : StatusCodes.Status404NotFound, from is null ? "too many templates" : "no such template") : Json(store.Current);
        });

        // The monitors: name, position, size and whether it is the primary one. Names are cut to 64 characters.
        app.MapPut("/api/templates/screens", async (HttpRequest request, TemplateStore store) =>
        {
            System.Text.Json.Nodes.JsonNode? body;
            // Parsed directly rather than through Body, because a bare array must be accepted here
            // and Body keeps only objects.
            try { body = await JsonNode.ParseAsync(request.Body); } catch (JsonException) { return ApiEndpoints.Error(StatusCodes.Status400BadRequest, "a list of screens is needed"); }
            // Take the array as sent, or from inside a {"screens": [...]} object.
            if (body is not JsonArray arr)
            {
                if (body is not JsonObject top || top["screens"] is not JsonArray arr2) return ApiEndpoints.Error(StatusCodes.Status400BadRequest, "a list of screens is needed");
                arr = arr2;
            }
            // Entries that are not objects are dropped without error, so a list of them clears the
            // monitors.
            var screens = arr.OfType<JsonObject>().Select(o => new ScreenInfo
            {
                Name = o["name"] is JsonValue n && n.TryGetValue(out string? name) ? name[..Math.Min(64, name.Length)] : "",
                X = Int(o["x"]), Y = Int(o["y"]), W = Int(o["w"]), H = Int(o["h"]),
                Primary = o["primary"] is JsonValue p && p.TryGetValue(out bool pr) && pr,
            }).ToList();
            store.SetScreens(screens);
            return Json(store.Current);
        });

        // Imports the boards from the "layouts" list that is sent.
        app.MapPost("/api/templates/boards", async (HttpRequest request, TemplateStore store) =>
        {
            var body = await Body(request);
            if (body?["layouts"] is not JsonArray list) return ApiEndpoints.Error(StatusCodes.Status400BadRequest, "a list of layouts is needed");
            store.ImportBoards(list);
            return Json(store.Current);
        });

        app.MapPost("/api/templates/identify", (TemplateStore store) => { store.IdentifyScreens(); return Json(store.Current); });

        app.MapPut("/api/templates/{id}", async (string id, HttpRequest request, TemplateStore store) =>
        {
            var body = await Body(request);
            if (body is null) return ApiEndpoints.Error(StatusCodes.Status400BadRequest, "a JSON object is needed");
            // The 404 depends on the store's fault text matching "no such template" exactly; any
            // other text is answered with 400.
            return !store.Update(id, body, out var fault)
                ? ApiEndpoints.Error(fault == "no such template" ? StatusCodes.Status404NotFound : StatusCodes.Status400BadRequest, fault ?? "refused")
                : Json(store.Current);
        });
        app.MapDelete("/api/templates/{id}", (string id, TemplateStore store) =>
            store.Delete(id) ? Json(store.Current) : ApiEndpoints.Error(StatusCodes.Status404NotFound, "no such template"));
    }

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    /// <summary>
    /// Any non-numeric, missing or non-finite value gives 0; a number is rounded to the nearest
    /// integer, so 12.6 becomes 13 and 12.5 becomes 12 (to even).
    /// </summary>
    private static int Int(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? (int)Math.Round(d) : 0;

    private static async Task<JsonObject?> Body(HttpRequest request)
    {
        // Valid JSON that is not an object (an array, a number, null) also comes back as null, the
        // same as unparsable input.
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Serialized with the shared contract options so every route answers in the same JSON shape.
    /// </summary>
    private static IResult Json(TemplateSettings s) => Results.Bytes(JsonSerializer.SerializeToUtf8Bytes(s, ContractInfo.Json), "application/json; charset=utf-8");
}

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using WeldeRex.Server.Api;
using WeldeRex.Server.Hosting;

namespace WeldeRex.Server.Layouts;

/// <summary>
/// The per-car and per-lane options of the pit displays: GET to read them, PUT to change them.
/// </summary>
/// <remarks>
/// A GET from a caller without <see cref="LaptopControl"/> is answered with an empty set.
/// </remarks>
public static class PitOptionEndpoints
{
    /// <summary>
    /// Registers the endpoints onto the app.
    /// </summary>
    public static void MapPitOptionApi(this WebApplication app)
    {
        app.MapGet("/api/pit-options", (HttpContext context, ServerPaths paths) =>
            Json(LaptopControl.HasControl(context) ? PitOptionStore.For(paths.SettingsDir).Current : PitOptionStore.Empty));

        app.MapPut("/api/pit-options", async (HttpRequest request, ServerPaths paths) =>
        {
            System.Text.Json.Nodes.JsonObject? body;
            try
            {
                body = await System.Text.Json.Nodes.JsonNode.ParseAsync(request.Body) as System.Text.Json.Nodes.JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                body = null;
            }
            if (body is null)
                return ApiEndpoints.Error(400, "a JSON object is needed");
            var store = PitOptionStore.For(paths.SettingsDir);
            return store.Patch(body, out var error) ? Json(store.Current) : ApiEndpoints.Error(400, error ?? "refused");
        });
    }

    private static IResult Json(System.Text.Json.Nodes.JsonObject o) => Results.Text(o.ToJsonString(), "application/json; charset=utf-8");
}

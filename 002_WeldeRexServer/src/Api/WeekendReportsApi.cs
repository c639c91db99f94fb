using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeRex.Contracts;
using WeldeRex.Server.Licensing;
using WeldeRex.Server.Relay;
using WeldeRex.Server.Timing;

namespace WeldeRex.Server.Api;

/// <summary>
/// The report endpoints: <c>GET /api/reports/build-all/folders</c>,
/// <c>GET /api/reports/build-all</c>, <c>POST /api/reports/build-all</c> (body
/// <c>{"paths":[…]}</c>, or <c>{"folders":[…]}</c> with the replay folders of a recorded weekend) and
/// <c>POST /api/reports/build-all/cancel</c>, plus <c>GET /api/recordings</c>, <c>GET /api/folders</c>,
/// <c>POST /api/folders/open</c> (body <c>{"path":…}</c>) and, when the phone relay is built in, <c>GET /api/reports/phone</c>.
/// </summary>
public static class WeekendReportsApi
{
    public static void MapWeekendReportsApi(this WebApplication app)
    {
        app.MapGet("/api/reports/build-all/folders", async (HttpContext context, WeekendReportBuilder builder) =>
        {
            if (!LaptopControl.HasControl(context)) return ViewOnly();
            return Json(await builder.FoldersAsync());
        });

        app.MapGet("/api/reports/build-all", (HttpContext context, WeekendReportBuilder builder) =>
            LaptopControl.HasControl(context) ? Json(builder.Status()) : ViewOnly());

        app.MapPost("/api/reports/build-all", async (HttpRequest request, WeekendReportBuilder builder) =>
        {
            var guard = LicenceSpotChecks.ReportGuard(request.HttpContext);
            if (guard is not null) return guard;
            JsonNode? body;
            try
            {
                body = await JsonNode.ParseAsync(request.Body);
            }
            catch (JsonException)
            {
                body = null;
            }
            if (body?["paths"] is JsonArray paths)
            {
                // one report each; whatever the builder refuses is answered with 404
                var files = paths.OfType<JsonValue>()
                    .Select(v => v.TryGetValue<string>(out var text) ? text : null).OfType<string>().Where(s => s.Length > 0).ToList();
                var filesBusy = builder.StartFiles(files);
                return filesBusy is null
                    ? Json(builder.Status())
                    : ApiEndpoints.Error(404, filesBusy);
            }
            var folders = (body?["folders"] as JsonArray)?.OfType<JsonValue>()
                .Select(v => v.TryGetValue<string>(out var text) ? text : null).OfType<string>().Where(s => s.Length > 0).ToList() ?? [];
            if (folders.Count == 0) return ApiEndpoints.Error(400, "folders (the replay folders of a recorded weekend) are needed");
            var busy = await builder.StartAsync(folders);
            // 409 while a build is working; 404 for anything else the builder refuses
            return busy is null
                ? Json(builder.Status())
                : ApiEndpoints.Error(busy.StartsWith("a build", StringComparison.Ordinal) ? 409 : 404, busy);
        });

        app.MapPost("/api/reports/build-all/cancel", (WeekendReportBuilder builder) =>
            builder.Cancel() ? Json(builder.Status()) : ApiEndpoints.Error(409, "no build is running"));

        // every recording the app knows about, as the catalog lays it out
        app.MapGet("/api/recordings", async (HttpContext context, RecordingCatalog catalog) =>
        {
            if (!LaptopControl.HasControl(context)) return ViewOnly();
            return Json(await catalog.ViewAsync());
        });

        // GET /api/folders — the app's working folders and whether the copy target is reachable.
        app.MapGet("/api/folders", async (HttpContext context, TimingService timing, FilesCatalog files) =>
        {
            if (!LaptopControl.HasControl(context)) return ViewOnly();
            var settings = timing.Settings.Current;
            var copyDir = settings.ReportsDir.Length > 0 ? settings.ReportsDir : settings.RecordingsDir;
            var view = new FoldersView { DataDir = timing.Paths.DataRoot, CopyDir = copyDir };
            view.CopyOk = copyDir.Length > 0 && await files.ReachableAsync(copyDir);
            return Json(view);
        });

        // POST /api/folders/open — open one of those working folders in Windows Explorer.
        app.MapPost("/api/folders/open", async (HttpContext context, TimingService timing) =>
        {
            JsonNode? body;
            try
            {
                body = await JsonNode.ParseAsync(context.Request.Body);
            }
            catch (JsonException)
            {
                body = null;
            }
            var path = body?["path"] is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : "";
            var settings = timing.Settings.Current;
            string[] known = [timing.Paths.DataRoot, settings.NatsoftRecordingDir, settings.RecordingsDir, settings.ReportsDir, .. settings.ReplayDirs];
            if (path.Length == 0 || !known.Any(dir => dir.Length > 0
                    && string.Equals(dir.TrimEnd('\\', '/'), path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                || !Directory.Exists(path))
                return ApiEndpoints.Error(404, "not one of the app's folders, or it is not there");
            var launcher = context.RequestServices.GetService<IReportLauncher>() ?? ShellReportLauncher.Instance;
            return launcher.Open(path) ? Json(new FoldersOpened()) : ApiEndpoints.Error(500, "could not open the folder on this PC");
        });

        // the phone's report status, only when the relay is built in
        if (RelayServices.Registered(app.Services))
        {
            app.MapGet("/api/reports/phone", (HttpContext context, ReportSender sender) =>
                LaptopControl.HasControl(context) ? Json(sender.PhoneStatus()) : ViewOnly());
        }
    }

    /// <summary>What a view-only device sees on a laptop-local report endpoint.</summary>
    private static IResult ViewOnly() => ApiEndpoints.Error(403, "view-only: change this on the timing laptop");

    private static IResult Json<T>(T value) => Results.Bytes(
        JsonSerializer.SerializeToUtf8Bytes(value, ContractInfo.Json),
        "application/json; charset=utf-8");
}

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using WeldeRex.Reports.Export;
using WeldeRex.Server.Licensing;
using WeldeRex.Server.Timing;

namespace WeldeRex.Server.Api;

/// <summary>
/// Exporting a report as an Excel workbook ("/api/reports/export-xlsx"),
/// and listing the grouping report templates - both behind "Export Data"
/// in the report viewer, reached from the Analysis page.
/// </summary>
public static class ExportApi
{
    /// <summary>The explanation shown when an export lands on a finished
    /// trial on a machine that has never held a licence.</summary>
    public const string TrialMessage = "Export to Excel needs a full licence";

    /// <summary>
    /// Exports a finished session report as an Excel workbook
    /// ("/api/reports/export-xlsx"). The answer:
    ///   {"ok":true,"file":"…xlsx"} - written beside the report
    ///   {"error":"…"}              - 400/403/404/409/500
    ///
    /// The request is refused by <see cref="Refusal"/> below or by the
    /// licence's own Excel check.
    /// </summary>
    public static void MapExportApi(this WebApplication app)
    {
        app.MapPost("/api/reports/export-xlsx",
            async (HttpContext context, TimingService timing) =>
            {
                // The edition and trial checks run before the licence's Excel guard and before the
                // body is read, so those refusals are answered with their own error codes.
                IResult? refused = ExportApi.Refusal(context, timing);
                if (refused != null)
                {
                    return refused;
                }

                IResult? blocked = LicenceSpotChecks.ExcelGuard(context);
                if (blocked != null)
                {
                    return blocked;
                }

                JsonNode? body;
                try
                {
                    // Malformed JSON is treated like a missing path and answered with 400 rather
                    // than an exception.
                    body = await JsonNode.ParseAsync(context.Request.Body);
                }
                catch (JsonException)
                {
                    body = null;
                }

                // Only a string "path" on a JSON object counts; a number, array or absent field
                // all give null.
                string? path = body is not JsonObject o ? null : o["path"] is JsonValue v &&
                               v.TryGetValue<string>(out string? p)
                    ? p
                    : null;
                if (string.IsNullOrWhiteSpace(path))
                {
                    return ExportApi.Problem(400, "bad_request",
                        "path (a session report of the list, \"<meeting>/<session>/report.html\") is needed");
                }

                (ExportResult Export, string? Name)? exported = timing.Reports.ExportWorkbook(path);
                // A null from ExportWorkbook means the path matched no report in the list.
                if (exported is not var (result, name))
                {
                    return ExportApi.Problem(404, "not_found", "no such session report");
                }

                if (name == null || result.Files.Count == 0)
                {
                    string reason = result.Error ?? "the workbook was not written";
                    // The status is chosen by the error text: a file that could not be replaced is
                    // 409, the exact trial message is 403, anything else is 500.
                    return reason.Contains("could not be replaced", StringComparison.Ordinal)
                        ? ExportApi.Problem(409, "locked", reason)
                        : reason == ExportApi.TrialMessage
                            ? ExportApi.Problem(403, "trial", ExportApi.TrialMessage)
                            : ExportApi.Problem(500, "failed", reason);
                }

                return ExportApi.Json(new JsonObject { ["ok"] = true, ["file"] = name });
            });
    }

    /// <summary>
    /// The grouping report templates as JSON, together with whether this
    /// server would build an Excel workbook:
    /// {"templates":…,"excel":true}.
    /// </summary>
    public static IResult Templates(HttpContext context, TimingService timing)
    {
        return ExportApi.Json(new JsonObject
        {
            ["templates"] = ReportOptionsFile.CatalogueJson(),
            ["excel"] = ExportApi.Allowed(context, timing)
        });
    }

    /// <summary>
    /// Whether this server would actually build an Excel workbook - the
    /// motorsport edition, and not a finished trial on a machine that
    /// has never held a licence - the same answer <see cref="Refusal"/>
    /// gives for an export request, so the page can stop offering an Excel
    /// export that this server would refuse.
    /// </summary>
    public static bool Allowed(HttpContext context, TimingService timing)
    {
        // Must match Refusal: a missing LicenceRuntime does not block, only NoRawExport set to
        // true does.
        return timing.Reports.ExcelEdition && context.RequestServices.GetService<LicenceRuntime>()?.NoRawExport != true;
    }

    // The two ways an export request can be refused, told apart by 'error'
    // - the edition the server was built for, and a licence that is out
    // but has never been in (WeldeRex.Server.Licensing.LicenceRuntime.NoRawExport) - so the
    // page can word why rather than show one reason for both.
    private static IResult? Refusal(HttpContext context, TimingService timing)
    {
        if (!timing.Reports.ExcelEdition)
        {
            return Problem(403, "edition", "Export to Excel is in the motorsport edition");
        }

        // Compared with true so that an absent LicenceRuntime service counts as allowed.
        bool raw = context.RequestServices.GetService<LicenceRuntime>()?.NoRawExport == true;
        return !raw ? null : Problem(403, "trial", TrialMessage);
    }

    private static IResult Problem(int statusCode, string error, string message) => Results.Content(
        new JsonObject { ["error"] = error, ["message"] = message }.ToJsonString(),
        "application/json; charset=utf-8",
        Encoding.UTF8,
        statusCode);

    private static IResult Json(JsonNode node) => Results.Content(
        node.ToJsonString(),
        "application/json; charset=utf-8",
        Encoding.UTF8);
}

/*
 * Serves the phones API by reading a PhoneService and turning its state into JSON through Describe
 * or DescribeRemote. The `/api/phones` route picks which picture to send with
 * LaptopControl.HasControl, so a loopback caller gets candidates, fixes and clients, while anyone
 * else gets only the link, count and status. The PUT and POST handlers change state through Pick
 * or Fix and then answer with a fresh Describe built on the connection's local port.
 */
using WeldeRex.Contracts;
using WeldeRex.Server.Phones;
using WeldeRex.Server.Timing;
using System.Text.Json;

namespace WeldeRex.Server.Api;

/// <summary>The phones API: the address phones reach the laptop on, choosing
/// among the laptop's addresses, and fixing what keeps phones from reaching it.</summary>
public static class PhoneEndpoints
{
    /// <summary>
    /// Extension on WebApplication that registers every route below; the port in each answer is the
    /// local port of the connection, not a configured value.
    /// </summary>
    public static void MapPhoneApi(this WebApplication app)
    {
        // The laptop gets the whole picture; a phone gets only the link, the
        // number of connected devices and the access status.
        app.MapGet("/api/phones", (HttpContext context, PhoneService phones) =>
            LaptopControl.HasControl(context)
                ? Json(Describe(phones, context.Connection.LocalPort))
                : Json(DescribeRemote(phones, context.Connection.LocalPort)));

        // A GET, so LaptopControl.IsApiWrite does not count it as a write and a phone may call it;
        // the display text comes from the query string and is stored against the caller's remote
        // address, answering 204.
        app.MapGet("/api/phones/here", (HttpContext context, PhoneService phones, string? display) =>
        {
            phones.ReportDisplay(context.Connection.RemoteIpAddress, display);
            return Results.NoContent();
        });

        app.MapPut("/api/phones/address", async (HttpRequest request, PhoneService phones) =>
        {
            // Declared outside the try so the parsed value can be checked after the JSON shape
            // test; only string or null passes, and anything else is a 400.
            JsonElement address;
            string? which;
            try
            {
                using var doc = await JsonDocument.ParseAsync(request.Body);
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("address", out address)
                    || address.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                    return ApiEndpoints.Error(400, "the body must be {\"address\": \"<one of the candidates>\"} or {\"address\": null}");
                // GetString returns a new string, so which stays usable after the JsonDocument is
                // disposed at the end of the try.
                which = address.ValueKind == JsonValueKind.Null ? null : address.GetString();
            }
            catch (JsonException) { return ApiEndpoints.Error(400, "the body must be JSON"); }
            // Pick reports false when the value is refused; a null which is passed through
            // unchanged.
            if (!phones.Pick(which))
                return ApiEndpoints.Error(400, which + " is not one of this laptop's addresses now");
            return Json(Describe(phones, request.HttpContext.Connection.LocalPort));
        });

        // Runs one of the offered fixes and answers with the refreshed picture,
        // or with why the fix could not be made.
        app.MapPost("/api/phones/fix", async (HttpRequest request, PhoneService phones) =>
        {
            // Unparseable JSON, a missing key or a non-string value all leave action null, so they
            // end in the same 400 as an unknown action.
            string? action = null;
            try
            {
                using var doc = await JsonDocument.ParseAsync(request.Body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.String)
                    action = a.GetString();
            }
            catch (JsonException) { }
            // These three names are exactly the Fix and AltFix values that Describe can offer.
            if (action != "network" && action != "firewall" && action != "public_rule")
                return ApiEndpoints.Error(400, "the body must be {\"action\": \"network\"}, {\"action\": \"firewall\"} or {\"action\": \"public_rule\"}");
            // Fix returns null on success, or a reason that becomes a 409.
            var error = phones.Fix(action, request.HttpContext.Connection.LocalPort);
            return error == null ? Json(Describe(phones, request.HttpContext.Connection.LocalPort)) : ApiEndpoints.Error(409, error);
        });

        // What the timing feed reports about itself.
        app.MapGet("/api/diagnostics/feed", (TimingService timing) =>
            Json(timing.FeedDiagnostics()));
    }

    /// <summary>What a phone on the timing network is shown — no access notes,
    /// no rows it might act on.</summary>
    public static PhonesRemoteInfo DescribeRemote(PhoneService phones, int port)
    {
        var chosen = phones.Chosen();
        // Passes false where Describe passes true, then drops network and category, so Words gets
        // a null network.
        var (status, _, _) = phones.Access(false, port);
        return new PhonesRemoteInfo
        {
            Url = chosen == null ? null : $"http://{chosen.Address}:{port}/",
            Connected = phones.Connected,
            Access = new PhoneAccessStatusInfo { Status = status, Words = PhoneAccess.Words(status, null) },
        };
    }

    public static PhonesInfo Describe(PhoneService phones, int port)
    {
        var chosen = phones.Chosen();
        var (status, network, category) = phones.Access(true, port);
        return new PhonesInfo
        {
            Url = chosen == null ? null : $"http://{chosen.Address}:{port}/",
            Address = chosen?.Address.ToString(),
            Port = port,
            ChosenBy = phones.PickedByUser ? "you" : "auto",
            Candidates = phones.Candidates().Select(c => new PhoneCandidateInfo
            {
                Address = c.Address.ToString(), Adapter = c.Adapter, Description = c.Description,
                Kind = c.Type == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 ? "wifi"
                     : c.Type is System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                       or System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet ? "wired" : "other",
                Gateway = c.HasGateway,
            }).ToList(),
            Access = new PhoneAccessInfo
            {
                Status = status,
                Words = PhoneAccess.Words(status, network),
                Network = network,
                Category = category,
                Fix = status switch { "public" => "network", "rule_missing" or "blocked" => "firewall", _ => null },
                AltFix = status == "public" ? "public_rule" : null,
                Watching = phones.Watching,
                FixNote = phones.FixNote,
            },
            Connected = phones.Connected,
            Clients = phones.Clients(),
            NetworkVersion = phones.NetworkVersion,
        };
    }

    /// <summary>
    /// Every response here goes through ContractInfo.Json options as UTF-8 bytes with an explicit
    /// charset.
    /// </summary>
    private static IResult Json<T>(T value)
        => Results.Bytes(JsonSerializer.SerializeToUtf8Bytes(value, ContractInfo.Json), "application/json; charset=utf-8");
}

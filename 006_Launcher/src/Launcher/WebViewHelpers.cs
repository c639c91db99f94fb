using System.Drawing;
using System.Text.Json;

namespace Launcher;

internal static class WebViewHelpers
{
    public const string ViewTypeName = "web-view";
    public const string StateTypeName = "web-view-state";
    public const string KeyTypeName = "web-view-key";

    /// <summary>
    /// Urls longer than this are refused before Uri parsing, so an oversized payload never reaches
    /// Uri.TryCreate.
    /// </summary>
    public const int MaxUrlLength = 2000;
    // How many embedded pages one window may have up at once.
    public const int MaxWindowCount = 12;
    // The largest width or height a rect may describe.
    public const int MaxRectSize = 16384;
    // Zoom factors are clamped to this range.
    public const double MinZoom = 0.25;
    public const double MaxZoom = 5.0;

    // The single place a payload becomes a command. Null for anything that is
    // not a well-formed web-view message with a valid id; a refused url in
    // show leaves Url null so the caller can report it as blocked.
    public static WebPageCommand? ParseCommand(string message, int allowedPort)
    {
        // Malformed JSON ends in JsonException and becomes null, the same result as an unknown op
        // or a bad id.
        try
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                Field(root, "type") != "web-view") return null;

            var id = Field(root, "id");
            // The id is checked before the op, so no state message, not even "blocked", is ever
            // sent under a malformed id.
            if (id is null || !IsValidId(id)) return null;

            switch (Field(root, "op"))
            {
                case "show":
                    // Not null-checked here: a show with a refused url still yields a command, and
                    // the pool turns it into a "blocked" state.
                    var url = ToSafeUri(Field(root, "url"), allowedPort);
                    var showRect = ParseRect(root);
                    // A show without a usable rect is refused outright, unlike a bad url, which is
                    // reported.
                    if (showRect is null) return null;
                    // A missing, non-numeric or non-finite zoom falls back to 1.0; out-of-range
                    // values are clamped, e.g. 8 becomes 5.0 and 0.1 becomes 0.25.
                    var zoom = root.TryGetProperty("zoom", out var z) &&
                               z.ValueKind == JsonValueKind.Number &&
                               z.TryGetDouble(out var d) && double.IsFinite(d)
                        ? Math.Clamp(d, MinZoom, MaxZoom)
                        : 1.0;
                    return new WebPageCommand(CommandOp.Show, id, url, zoom, showRect);
                case "move":
                    // The pool dereferences Rect for move as it does for show, so a move without
                    // one must not become a command.
                    if (ParseRect(root) is not { } moveRect) return null;
                    return new WebPageCommand(CommandOp.Move, id, null, 1.0, moveRect);
                // Hide, remove and reload carry only the id; any url, rect or zoom sent with them
                // is ignored.
                case "hide": return new WebPageCommand(CommandOp.Hide, id, null, 1.0, null);
                case "remove": return new WebPageCommand(CommandOp.Remove, id, null, 1.0, null);
                case "reload": return new WebPageCommand(CommandOp.Reload, id, null, 1.0, null);
                default: return null;
            }
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // True when a message is one of our web-view control messages, valid or
    // not, so junk of that type is still swallowed and never echoed.
    public static bool IsWebViewCommand(string message)
    {
        try
        {
            using var doc = JsonDocument.Parse(message);
            // Only the type is looked at, so every message ParseCommand refuses for its content is
            // still recognised here and consumed.
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   Field(doc.RootElement, "type") == "web-view";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // An instance id must be short and tame: it becomes a dictionary key and
    // a message field, so no markup, path separators or control characters
    // are allowed in it.
    public static bool IsValidId(string? id) =>
        id is not null && id.Length is > 0 and <= 64 &&
        id.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or
                       >= '0' and <= '9' or '_' or '-');

    // Build a url to navigate to, or null to refuse it. Only http/https pages
    // may be embedded: no file:, data:, blob: or javascript: page, no
    // userinfo trick such as "http://trusted-site.example@localhost:8765/",
    // and never the timing app's own server on this machine.
    public static Uri? ToSafeUri(string? value, int allowedPort)
    {
        // Empty and over-long strings are refused before parsing; relative urls fail TryCreate.
        if (value is null || value.Length > MaxUrlLength || value.Length == 0 ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri)) return null;
        // Any userinfo refuses the url, even when the host after the "@" would pass on its own.
        if (!IsWebScheme(uri) || uri.Host.Length == 0 || uri.UserInfo.Length != 0) return null;
        return IsLoopbackOnPort(uri, allowedPort) ? null : uri;
    }

    // A url the embedded page may navigate ITSELF to: an http(s) page that is
    // not the timing app's own server, or a blank page (WebView2 falls back
    // to it during error handling).
    public static bool IsAllowedUrl(string url, int allowedPort)
    {
        // about:blank is matched as text because it has no host and would fail the checks below.
        if (url.Equals("about:blank", StringComparison.OrdinalIgnoreCase)) return true;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               IsWebScheme(uri) && uri.Host.Length > 0 && !IsLoopbackOnPort(uri, allowedPort);
    }

    // The same check for a url we only knew as text, e.g. one a target="_blank"
    // link asked to open; null when it is not allowed.
    public static Uri? ToNavigableUri(string? url, int allowedPort)
    {
        // Parsed a second time because IsAllowedUrl only answers yes or no; about:blank passes and
        // is returned as a Uri too.
        if (url is null || !IsAllowedUrl(url, allowedPort) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        return uri;
    }

    // A uri that points back at this machine's own timing server: loopback,
    // the named localhost hosts, or 0.0.0.0, on the port it serves.
    public static bool IsLoopbackOnPort(Uri uri, int allowedPort) =>
        allowedPort > 0 &&
        uri.Port == allowedPort &&
        (uri.IsLoopback ||
         uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
         uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
         uri.Host == "0.0.0.0");

    // The request patterns WebResourceRequested is filtered on for one port:
    // every http or websocket address under which an embedded page could
    // reach this machine's own server.
    public static IReadOnlyList<string> GetAllowedUrlPatterns(int port) =>
        port <= 0
            ? Array.Empty<string>()
            : Array.AsReadOnly(
                new[] { "http", "https", "ws", "wss" }
                    .SelectMany(scheme => new[]
                    {
                        $"{scheme}://localhost:{port}/*",
                        $"{scheme}://127.0.0.1:{port}/*",
                        $"{scheme}://[::1]:{port}/*",
                        $"{scheme}://*.localhost:{port}/*",
                        // The server listens on 0.0.0.0 as well.
                        $"{scheme}://0.0.0.0:{port}/*",
                    })
                    .ToArray());

    // A display rect moved with the window, clipped to the window. Null when
    // nothing is left worth drawing: no overlap, or less than 2x2.
    public static Rectangle? IntersectBounds(Rectangle rect, Rectangle window)
    {
        // rect is relative to the window's top-left. With the window at (100,50,400,240), rect
        // (350,20,300,200) moves to (450,70) and clips to width 50, height 200.
        var moved = new Rectangle(window.X + rect.X, window.Y + rect.Y,
                                  rect.Width, rect.Height);
        moved.Intersect(window);
        // Intersect leaves an empty rectangle when there is no overlap, so that case also lands
        // here as a width or height of 0.
        return moved.Width < 2 || moved.Height < 2 ? null : moved;
    }

    // ---- messages sent back over the bridge ----------------------------

    // "loading" | "loaded" | "failed" | "blocked" | "download" | "unavailable",
    // with an optional detail.
    public static string SerializeStateMessage(string id, string state, string? detail = null)
    {
        // With no detail the key is left out entirely rather than sent as null.
        if (detail is not null)
            return JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["type"] = "web-view-state",
                ["id"] = id,
                ["state"] = state,
                ["detail"] = detail,
            });

        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "web-view-state",
            ["id"] = id,
            ["state"] = state,
        });
    }

    // A key the embedded page's control caught (Escape).
    public static string SerializeKeyMessage(string id, string key) =>
        JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "web-view-key",
            ["id"] = id,
            ["key"] = key,
        });

    // The reason shown against a failed page, from WebView2's own error
    // status names (see COREWEBVIEW2_WEB_ERROR_STATUS in the WebView2 docs).
    public static string DescribeLoadError(string? status) => status switch
    {
        "HostNameNotResolved" or "Disconnected" or "ConnectionAborted" or
            "ConnectionReset" or "CannotConnect"
            => "the site could not be reached (is the laptop on the internet?)",
        "Timeout" => "the site did not answer in time",
        "CertificateCommonNameIsIncorrect" or "CertificateExpired" or
            "CertificateRevoked" or "ClientCertificateContainsErrors" or
            "CertificateIsInvalid"
            => "the site's security certificate is not valid",
        "ServerUnreachable" => "the site's server could not be reached",
        "ErrorHttpInvalidServerResponse"
            => "the site sent an answer that is not a web page",
        _ => "the page did not load",
    };

    private static bool IsWebScheme(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// A non-string value reads as null, so a numeric id or type counts as absent.
    /// </summary>
    private static string? Field(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    // All four rect fields must be present, finite and within range; anything
    // else refuses the whole message rather than drawing a garbage rectangle.
    private static Rectangle? ParseRect(JsonElement root)
    {
        if (!root.TryGetProperty("rect", out var r) || r.ValueKind != JsonValueKind.Object)
            return null;
        var x = Num(r, "x");
        var y = Num(r, "y");
        var w = Num(r, "w");
        var h = Num(r, "h");
        if (x is not { } rx || y is not { } ry || w is not { } rw || h is not { } rh)
            return null;
        // Negative sizes are refused, but x and y may be negative so a page can start off the top
        // or left edge and be clipped.
        if (rw < 0 || rh < 0 || rw > MaxRectSize || rh > MaxRectSize) return null;
        return new Rectangle(rx, ry, rw, rh);
    }

    // A JSON number rounded to a whole pixel, but only if it is finite and
    // small enough that the rect arithmetic downstream cannot overflow.
    private static int? Num(JsonElement r, string name)
    {
        // 1 << 16 is 65536; with the 16384 size cap, position plus size stays far inside int
        // range.
        if (!r.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number ||
            !v.TryGetDouble(out var n) || !double.IsFinite(n) || Math.Abs(n) > 1 << 16)
            return null;
        // Halves round outward: 2.5 becomes 3 and -2.5 becomes -3.
        return (int)Math.Round(n, MidpointRounding.AwayFromZero);
    }
}

using System.Net;
using Microsoft.Extensions.Primitives;

namespace WeldeRex.Server.Api;

/// <summary>Who may change things here. The laptop is the desk and a phone is a
/// guest, however the guest happens to be connected.
///
/// Decided on the connection, never backed up by a header or a cookie: a browser
/// sends them too, and the request that started them is the one we are judging.
/// Same-origin writes pass the origin probe below; alien browser origins do not.</summary>
public static class LaptopControl
{
    /// <summary>Why a phone is refused — one string, so every page says the same thing.</summary>
    public const string ViewOnlyMessage = "view-only: change this on the timing laptop";

    /// <summary>
    /// Judged only on the connection's remote address; nothing from the request can grant it.
    /// </summary>
    public static bool HasControl(HttpContext context)
        => IsLocal(context.Connection.RemoteIpAddress);

    /// <summary>True for the laptop itself: a loopback address, also when it comes
    /// IPv4-mapped to IPv6. No address at all means an in-process caller.</summary>
    public static bool IsLocal(IPAddress? remote)
    {
        if (remote == null) return true;          // in-process (UseTestServer)
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        return IPAddress.IsLoopback(remote);
    }

    /// <summary>API writes must either omit Origin entirely or send a bare http(s)
    /// origin on our displayed port: either our own scheme and host, or plain http
    /// on localhost or 127.0.0.1.</summary>
    public static bool IsSameOrigin(HttpRequest request)
    {
        // A request without Origin passes, since the write check runs only after HasControl has
        // already required loopback.
        if (!request.Headers.TryGetValue("Origin", out StringValues raw)) return true;
        if (!Uri.TryCreate(raw.ToString().Trim(), UriKind.Absolute, out Uri? origin)
            || (origin.Scheme != Uri.UriSchemeHttp && origin.Scheme != Uri.UriSchemeHttps)
            || origin.AbsolutePath != "/" || origin.UserInfo.Length != 0
            || origin.Query.Length != 0 || origin.Fragment.Length != 0)
            return false;

        int displayedPort = request.Host.Port ?? (string.Equals(request.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? 443 : 80);
        if (origin.Port != displayedPort) return false;
        // Brackets are trimmed from both hosts so an IPv6 literal compares equal whether or not
        // one side keeps them.
        if (string.Equals(origin.Scheme, request.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(origin.Host.Trim('[', ']'), request.Host.Host.Trim('[', ']'), StringComparison.OrdinalIgnoreCase))
            return true;
        return origin.Scheme == Uri.UriSchemeHttp
            && (string.Equals(origin.Host, "localhost", StringComparison.OrdinalIgnoreCase) || origin.Host == "127.0.0.1");
    }

    /// <summary>Any request on /api except the ones that only look.</summary>
    public static bool IsApiWrite(HttpRequest request)
        => request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase)
        && !HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method)
        && !HttpMethods.IsOptions(request.Method);

    /// <summary>Every API write that does not come from the laptop itself is refused
    /// as view-only; a write from the laptop must also come from our own origin.</summary>
    public static void UseLaptopOnlyWrites(this WebApplication app)
        => app.Use(async (HttpContext context, RequestDelegate next) =>
        {
            // Loopback is checked first, so a phone always gets the view-only message, never the
            // cross-site one.
            if (IsApiWrite(context.Request) && !HasControl(context))
                await ApiEndpoints.Error(403, ViewOnlyMessage).ExecuteAsync(context).ConfigureAwait(false);
            else if (IsApiWrite(context.Request) && !IsSameOrigin(context.Request))
                await ApiEndpoints.Error(403, CrossSiteMessage).ExecuteAsync(context).ConfigureAwait(false);
            else
                await next(context).ConfigureAwait(false);
        });

    /// <summary>
    /// Kept beside ViewOnlyMessage so each refusal reads the same everywhere.
    /// </summary>
    public const string CrossSiteMessage = "cross-site request refused";
}

using System.IO;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using WeldeRex.Server.Api;
using WeldeRex.Server.Hosting;

namespace WeldeRex.Server.Web;

/// <summary>
/// Serves an extracted production web display from the same Kestrel origin as the API.
/// index.html and unknown non-asset routes fall through to it (a hash-router SPA);
/// /api/* and the replay report folder are never masked by the fallback.
/// </summary>
public static class WebApp
{
    private static readonly FileExtensionContentTypeProvider Types = CreateTypes();

    // The meta tag the server stamps with its product, so the web app asks this server who
    // it is instead of guessing from the address or the port.
    private const string ProductMark = "<meta name=\"allavel-product\" content=\"WeldeRex\"";

    // The icons the Sim edition serves from its own sim/ folder instead of the default ones.
    private static readonly HashSet<string> SimBrandedIcons = new(StringComparer.OrdinalIgnoreCase)
    {
        "favicon.svg", "favicon.ico", "favicon-16.png", "favicon-32.png", "favicon-48.png",
        "apple-touch-icon.png", "manifest.webmanifest", "pwa/icon-192.png", "pwa/icon-512.png",
        "pwa/icon-maskable-192.png", "pwa/icon-maskable-512.png",
        "logo/allavel-compact-colour-dark.svg", "logo/allavel-compact-colour-light.svg",
        "logo/allavel-primary-colour-dark.svg", "logo/allavel-primary-colour-light.svg",
        "logo/allavel-emblem-white.svg", "logo/allavel-emblem-purple.svg"
    };

    // Mime types on top of the defaults.
    private static FileExtensionContentTypeProvider CreateTypes()
    {
        var provider = new FileExtensionContentTypeProvider();
        // These entries replace or add to the defaults, so the served type matches the file for
        // browsers that check it, such as module scripts and the manifest.
        provider.Mappings[".webmanifest"] = "application/manifest+json";
        provider.Mappings[".ttf"] = "font/ttf";
        provider.Mappings[".otf"] = "font/otf";
        provider.Mappings[".woff"] = "font/woff";
        provider.Mappings[".woff2"] = "font/woff2";
        provider.Mappings[".ico"] = "image/x-icon";
        provider.Mappings[".js"] = "text/javascript";
        provider.Mappings[".mjs"] = "text/javascript";
        provider.Mappings[".map"] = "application/json";
        return provider;
    }

    /// <summary>Content type for a trusted server-side path, independent of any supplied file name.</summary>
    public static string ContentTypeOf(string path) =>
        Types.TryGetContentType(path, out var type) ? type : "application/octet-stream";

    public static void MapWebApp(this WebApplication app) => app.MapFallback("{**path}", async (HttpContext context, ServerPaths paths) =>
    {
        var webRoot = paths.WebRoot;
        var urlPath = context.Request.Path.Value ?? "/";

        // Only GET and HEAD may reach the display; any other method, and every path under /api or
        // /reports, gets the API's JSON 404 so an unmatched API route never comes back as the page
        // with a 200.
        if (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method) ||
            urlPath.Equals("/api", StringComparison.OrdinalIgnoreCase) ||
            urlPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) ||
            urlPath.Equals("/reports", StringComparison.OrdinalIgnoreCase) ||
            urlPath.StartsWith("/reports/", StringComparison.OrdinalIgnoreCase))
        {
            await ApiEndpoints.Error(404, "not found").ExecuteAsync(context);
            return;
        }

        // Checked before any file lookup: with no built index.html, every non-API route shows the
        // build instructions, even for a path that names a file.
        var index = Path.Combine(webRoot, "index.html");
        if (!File.Exists(index))
        {
            // no-store keeps the browser from keeping this page once the build exists.
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.Headers.CacheControl = "no-store";
            await context.Response.WriteAsync(NotBuiltPage(webRoot));
            return;
        }

        // The path is unescaped before the containment check below, so an encoded "..%2F" is
        // resolved by GetFullPath and then rejected by IsInside rather than slipping past as
        // literal text.
        var relative = Uri.UnescapeDataString(urlPath.TrimStart('/'));
        if (paths.Edition.IsSim)
        {
            // See SimBrandPath: the Sim serves its own icons in place of the default ones.
            relative = SimBrandPath(relative);
        }
        // An empty path is the root and goes straight to the page.
        if (relative.Length > 0)
        {
            // GetFullPath collapses any ".." segments; only a result that stays under the web root
            // and names an existing file is served.
            var full = Path.GetFullPath(Path.Combine(webRoot, relative));
            if (ServerPaths.IsInside(webRoot, full) && File.Exists(full))
            {
                // Only files under assets/ are cached as immutable for a year, which holds only
                // while those names change with their content; everything else is revalidated.
                await SendFile(context, full, relative.StartsWith("assets/", StringComparison.Ordinal));
                return;
            }
            // A missing path with an extension is a missing asset and gets a bare 404; handing it
            // the page instead would feed HTML to a script or image request.
            if (Path.HasExtension(relative))
            {
                context.Response.StatusCode = 404;
                return;
            }
        }

        // The Sim edition stamps its product into a copy of the page, so it is read and written as
        // text instead of sent straight from disk.
        if (paths.Edition.IsSim)
        {
            context.Response.ContentType = ContentTypeOf(index);
            context.Response.Headers.CacheControl = "no-cache";
            var page = await File.ReadAllTextAsync(index, context.RequestAborted);
            await context.Response.WriteAsync(ProductInPage(page, paths.Edition.Product), context.RequestAborted);
            return;
        }

        // Without a Sim rebrand the page is sent unchanged and revalidated on each load, so a new
        // build shows up at once.
        await SendFile(context, index, false);
    });

    /// <summary>
    /// Writes the product this server serves into a copy of the display's index.html, so
    /// the web app reads it from the page rather than deriving it from the address or the
    /// port. Only the served copy is changed; the file in the build folder is not.
    /// </summary>
    public static string ProductInPage(string html, string product) =>
        html.Replace(ProductMark, "<meta name=\"allavel-product\" content=\"" + WebUtility.HtmlEncode(product) + "\"", StringComparison.Ordinal);

    /// <summary>
    /// The branded icon files give way to their `sim/` twin: the same name with the Sim's
    /// folder put in front.
    /// </summary>
    public static string SimBrandPath(string relative) => SimBrandedIcons.Contains(relative) ? "sim/" + relative : relative;

    private static async Task SendFile(HttpContext context, string path, bool immutable)
    {
        context.Response.ContentType = ContentTypeOf(path);
        context.Response.Headers.CacheControl = immutable ? "public, max-age=31536000, immutable" : "no-cache";
        await context.Response.SendFileAsync(path);
    }

    public static string NotBuiltPage(string webRoot) => """
        <!doctype html>
        <html lang="en">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>WeldeRex</title>
        <style>
          :root { --SurfaceCanvas:#11141C; --SurfacePanel:#171B26; --BorderDefault:#2A3040; --TextPrimary:#FFFFFF; --TextSecondary:#B0B0B0; --StateWarning:#E0A030; }
          body { margin:0; background:var(--SurfaceCanvas); color:var(--TextPrimary); font-family:Inter, "Segoe UI", system-ui, sans-serif; }
          main { max-width:720px; margin:64px auto; padding:0 16px; }
          .card { background:var(--SurfacePanel); border:1px solid var(--BorderDefault); border-radius:8px; padding:24px; }
          h1 { font-weight:600; margin:0 0 8px; }
          p { color:var(--TextSecondary); line-height:1.5; }
          code { background:#0B0D13; padding:2px 6px; border-radius:4px; color:var(--TextPrimary); }
          .warn { color:var(--StateWarning); }
          ul { color:var(--TextSecondary); line-height:1.8; }
        </style>
        </head>
        <body>
        <main>
          <div class="card">
            <h1>WeldeRex</h1>
            <p class="warn">The timing server is running, but the web display has not been built yet.</p>
            <p>Build it once, then reload this page:</p>
            <ul>
              <li>Double-click <code>launch.bat</code> in the WeldeRex folder (it builds what is missing), or</li>
              <li>in <code>src/web</code>, run <code>npm.cmd ci</code> then <code>npm.cmd run build</code>.</li>
            </ul>
            <p>Expected web build folder: <code>
        """ + WebUtility.HtmlEncode(webRoot) + """
        </code></p>
            <p>The API is up: <a href="/api/state" style="color:var(--TextPrimary)">/api/state</a>.</p>
          </div>
        </main>
        </body>
        </html>
        """;
}

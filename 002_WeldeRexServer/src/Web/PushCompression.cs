/*
 * Registers ASP.NET Core response compression with Brotli and gzip providers. Compression is
 * limited to JSON and server-sent event responses, and each codec gets its own level.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection;

namespace WeldeRex.Server.Web;

/// <summary>
/// Response compression for the telemetry/SSE push.
/// </summary>
public static class PushCompression
{
    public static readonly string[] MimeTypes =
    [
        "application/json",
        "text/event-stream"
    ];

    public const CompressionLevel BrotliLevel = CompressionLevel.Optimal;
    /// <summary>
    /// Gzip favours speed while Brotli uses the Optimal level.
    /// </summary>
    public const CompressionLevel GzipLevel = CompressionLevel.Fastest;

    public static IServiceCollection AddPushCompression(this IServiceCollection services)
    {
        services.AddResponseCompression(o =>
        {
            // Response compression over HTTPS is off by default in ASP.NET Core and is switched on
            // here.
            o.EnableForHttps = true;
            o.Providers.Add<BrotliCompressionProvider>();
            o.Providers.Add<GzipCompressionProvider>();
            // This assignment replaces the MIME list, so only these two content types are
            // compressed.
            o.MimeTypes = MimeTypes;
        });
        services.Configure<BrotliCompressionProviderOptions>(o => o.Level = BrotliLevel);
        services.Configure<GzipCompressionProviderOptions>(o => o.Level = GzipLevel);
        return services;
    }
}

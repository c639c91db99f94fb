using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using WeldeRex.Server.Push;

namespace WeldeRex.Server.Api;

public static partial class ApiEndpoints
{
    /// <summary>
    /// The push stream (<c>/api/stream</c>): the subscription's first message is the snapshot of this
    /// moment, then one SSE frame per update as the hub broadcasts them, and a comment heartbeat after
    /// <see cref="SseHeartbeat"/> of quiet. A subscriber that falls behind is cut off by the hub; its
    /// page reconnects and starts again from a snapshot.
    /// </summary>
    private static async Task StreamAsync(HttpContext context, IScreenStatePublisher hub)
    {
        var ct = context.RequestAborted;
        var response = context.Response;
        response.Headers.ContentType = "text/event-stream; charset=utf-8";
        response.Headers.CacheControl = "no-store";
        response.Headers["X-Accel-Buffering"] = "no";
        context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

        using var subscription = hub.Subscribe();
        // A page held open from another device counts as a phone watching (PhoneService.Connected, /api/phones/here).
        using var watcher = context.RequestServices.GetService<Phones.PhoneService>()?.TrackClient(context.Connection.RemoteIpAddress, context.Request.Headers.UserAgent);
        var reader = subscription.Reader;
        try
        {
            await response.Body.FlushAsync(ct);
            while (true)
            {
                using var quiet = CancellationTokenSource.CreateLinkedTokenSource(ct);
                quiet.CancelAfter(SseHeartbeat);
                bool more;
                try
                {
                    more = await reader.WaitToReadAsync(quiet.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    await response.Body.WriteAsync(": heartbeat\n\n"u8.ToArray(), ct);
                    await response.Body.FlushAsync(ct);
                    continue;
                }
                // The hub completed the channel: it is stopping, or this subscriber fell behind.
                if (!more) break;
                while (reader.TryRead(out var message))
                    await response.Body.WriteAsync(message.SseFrame, ct);
                await response.Body.FlushAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
    }
}

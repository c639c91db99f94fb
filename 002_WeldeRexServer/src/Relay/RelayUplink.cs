/*
 * Keeps one WebSocket connection to the relay at a time and streams screen-state messages to it.
 * ExecuteAsync loops: it idles on the semaphore while the settings leave the relay off or
 * malformed, otherwise it calls RunAsync, then picks the pause before the next try. RunAsync reads
 * the relay's hello, checks its contract, sends this side's hello, then forwards each published
 * message and sends heartbeats until the socket closes or the settings version moves on. The
 * status board is updated at each step, so it always shows the current phase and the last error.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeldeRex.Contracts;
using WeldeRex.Server.Push;
using WeldeRex.Server.Settings;

namespace WeldeRex.Server.Relay;

/// <summary>
/// Streams the screen state to the relay (<c>relay_url</c>, ws or wss, with <c>relay_token</c>): waits
/// for the relay's hello naming its version and contract, refuses a relay too old for this laptop,
/// then sends every push message as one text frame, with a heartbeat while nothing changes.
/// Reconnects with a growing pause; idle while the relay is off in settings or in this build.
/// </summary>
public sealed class RelayUplink : BackgroundService
{
    private readonly RelayUplinkOptions options;
    private readonly Func<Uri, string, CancellationToken, Task<WebSocket>> connect;
    private readonly SettingsStore settings;
    private readonly IScreenStatePublisher hub;
    private readonly UplinkStatusBoard status;
    private readonly ILogger<RelayUplink> log;
    /// <summary>
    /// Capacity one: settings changes that arrive while nobody waits collapse into a single wake-up
    /// for the idle wait in ExecuteAsync.
    /// </summary>
    private readonly SemaphoreSlim changed = new(0, 1);

    public RelayUplink(RelayUplinkOptions options, Func<Uri, string, CancellationToken, Task<WebSocket>> connect,
        SettingsStore settings, IScreenStatePublisher hub, UplinkStatusBoard status, ILogger<RelayUplink> log)
    {
        this.options = options;
        this.connect = connect;
        this.settings = settings;
        this.hub = hub;
        this.status = status;
        this.log = log;
        // Release is skipped when the count is already one, because releasing past the maximum of
        // one would throw.
        settings.Changed += _ => { if (changed.CurrentCount == 0) changed.Release(); };
    }

    /// <summary>Opens the WebSocket to the relay with the token as a bearer credential.</summary>
    public static async Task<WebSocket> ConnectAsync(Uri url, string token, CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        try { await socket.ConnectAsync(url, ct).ConfigureAwait(false); }
        catch { socket.Dispose(); throw; }
        return socket;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (options.Off) return;
        var backoff = options.InitialBackoff;
        var quickTries = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            var s = settings.Current;
            // The relay counts as off when it is disabled, the token is empty, or the URL is not
            // absolute ws/wss; the loop then sleeps until a settings change.
            if (!s.RelayEnabled || s.RelayToken.Length == 0 || !Uri.TryCreate(s.RelayUrl, UriKind.Absolute, out var url)
                || url.Scheme is not ("ws" or "wss"))
            {
                status.Update(x => x with { Enabled = s.RelayEnabled, State = UplinkStates.Off, Url = s.RelayUrl, ConnectedSinceUtc = null });
                try { await changed.WaitAsync(stoppingToken).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                continue;
            }

            var started = DateTime.UtcNow;
            // RunAsync returns null for an ordinary end, so the current backoff is kept; only an
            // incompatible relay supplies its own pause.
            var retry = backoff;
            status.Update(x => x with { Enabled = true, State = UplinkStates.Connecting, Url = s.RelayUrl });
            try
            {
                retry = await RunAsync(url, s, stoppingToken).ConfigureAwait(false) ?? retry;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException or HttpRequestException)
            {
                log.LogInformation("Relay uplink: {Message}", e.Message);
                status.Update(x => x with { State = UplinkStates.Reconnecting, LastError = e.Message, ConnectedSinceUtc = null, Reconnects = x.Reconnects + 1 });
            }

            // A connection that held for a while starts the pauses over.
            if (DateTime.UtcNow - started > options.BackoffResetAfter) { backoff = options.InitialBackoff; quickTries = 0; }
            // quickTries is incremented even when the condition fails. The first
            // MaxImmediateReconnects failures reconnect at once, unless the pause came from
            // Incompatible and differs from the backoff.
            if (++quickTries <= options.MaxImmediateReconnects && retry == backoff) continue;
            try { await Task.Delay(retry, stoppingToken).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            // Example: with an initial backoff of 1 s and a maximum of 30 s, the pauses run 1, 2,
            // 4, 8, 16, 30, 30 s until a long-lived connection resets them.
            backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, options.MaxBackoff.Ticks));
        }
    }

    /// <summary>One connection; returns the pause before the next when the relay is too old.</summary>
    private async Task<TimeSpan?> RunAsync(Uri url, ServerSettings s, CancellationToken ct)
    {
        using var connecting = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The connect timeout covers only the handshake; later receives and sends use their own
        // timeouts.
        connecting.CancelAfter(options.ConnectTimeout);
        using var socket = await connect(url, s.RelayToken, connecting.Token).ConfigureAwait(false);

        // The relay speaks first: its version and the contract it understands.
        var hello = await ReceiveAsync(socket, options.HelloTimeout, ct).ConfigureAwait(false);
        if (hello is null)
            return Incompatible(RelayCompatibility.NoHello(options.HelloTimeout));
        if (hello.CloseStatus is { } closed)
            return (int)closed == RelayCompatibility.CloseIncompatible ? Incompatible(RelayCompatibility.Refused(hello.Text)) : null;
        var body = JsonNode.Parse(hello.Text) as JsonObject;
        // Missing fields or a hello that is not a JSON object leave version and contract empty,
        // and RelayTooOld then decides on the empty contract.
        var version = (string?)body?["version"] ?? "";
        var contract = (string?)body?["contract"] ?? "";
        if (RelayCompatibility.RelayTooOld(contract))
            return Incompatible(RelayCompatibility.TooOld(version, contract));

        status.Update(x => x with { State = UplinkStates.Connected, ConnectedSinceUtc = DateTime.UtcNow, LastError = null, RelayVersion = version, RelayContract = contract });
        log.LogInformation("Relay uplink connected to {Url} (relay {Version}, contract {Contract})", url, version, contract);
        await SendAsync(socket, new JsonObject { ["type"] = "hello", ["contract"] = ContractInfo.Version }.ToJsonString(), ct).ConfigureAwait(false);

        using var subscription = hub.Subscribe();
        var since = settings.Version;
        // The settings version is only compared between iterations, so a change made while nothing
        // is published is seen at the next heartbeat at the latest.
        while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open && settings.Version == since)
        {
            using var quiet = CancellationTokenSource.CreateLinkedTokenSource(ct);
            quiet.CancelAfter(options.HeartbeatInterval);
            try
            {
                // False means the subscription channel was completed, which ends this connection.
                if (!await subscription.Reader.WaitToReadAsync(quiet.Token).ConfigureAwait(false)) break;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                await SendAsync(socket, """{"type":"heartbeat"}""", ct).ConfigureAwait(false);
                continue;
            }
            // All messages already queued are sent in order before the next wait, so a burst
            // becomes several frames but only one MarkSent.
            while (subscription.Reader.TryRead(out var message))
                await SendAsync(socket, Encoding.UTF8.GetString(message.Json), ct).ConfigureAwait(false);
            status.MarkSent(DateTime.UtcNow);
        }
        // A changed setting reconnects with the new address or token.
        status.Update(x => x with { State = UplinkStates.Reconnecting, ConnectedSinceUtc = null, Reconnects = x.Reconnects + 1 });
        return null;
    }

    private TimeSpan Incompatible(string why)
    {
        log.LogWarning("Relay uplink: {Why}", why);
        status.Update(x => x with { State = UplinkStates.Incompatible, LastError = why, ConnectedSinceUtc = null });
        // This pause is used as the retry in ExecuteAsync, and because it normally differs from
        // the backoff, it skips the immediate reconnects.
        return options.IncompatibleRetry;
    }

    private async Task SendAsync(WebSocket socket, string text, CancellationToken ct)
    {
        using var sending = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A send that exceeds SendTimeout throws OperationCanceledException, which ends the
        // connection as a failure in ExecuteAsync.
        sending.CancelAfter(options.SendTimeout);
        await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, sending.Token).ConfigureAwait(false);
    }

    private sealed record Received(string Text, WebSocketCloseStatus? CloseStatus);

    /// <summary>One whole text message, or the close the relay sent; null when nothing came in time.</summary>
    private static async Task<Received?> ReceiveAsync(WebSocket socket, TimeSpan timeout, CancellationToken ct)
    {
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(ct);
        waiting.CancelAfter(timeout);
        // Messages longer than 16 KiB arrive as several frames. They are collected in the stream
        // until EndOfMessage, so the hello is always decoded whole.
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await socket.ReceiveAsync(buffer, waiting.Token).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close)
                    return new Received(socket.CloseStatusDescription ?? "", r.CloseStatus);
                text.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) return new Received(Encoding.UTF8.GetString(text.ToArray()), null);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the hello timeout returns null here; cancelling the outer token still throws,
            // so shutdown is not mistaken for a missing hello.
            return null;
        }
    }
}

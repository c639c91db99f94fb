/*
 * Keeps a rolling two-minute record of heart-rate readings received over a WebSocket from Pulsoid
 * and hands them to the overlay as a JSON snapshot. A hosted loop connects only while the overlay
 * is wanted and a token is stored. Otherwise it rechecks every second. After failures it retries
 * with a backoff that doubles from 5 up to 60 seconds, or waits a minute when the token is
 * refused. While connected, a watcher task rechecks the settings each second and cancels the
 * receive loop once the overlay is off or the token has changed. The token, readings and status
 * are shared under one lock between that loop, the watcher, SetToken and Snapshot. The token is
 * also kept in a text file in the settings directory.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeldeRex.Server.Hosting;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WeldeRex.Server.Overlays;

/// <summary>
/// The runner’s heart rate from Pulsoid’s live feed, with the readings of the
/// last two minutes for the overlay.
/// </summary>
public sealed partial class PulsoidHeartRate: BackgroundService
{
    public const string OverlayId = "heartrate";
    public const string Host = "dev.pulsoid.net";
    public const string FeedPath = "/api/v1/data/real_time";
    /// <summary>
    /// Interval for rechecking settings, both while idle and while connected, so it bounds how long
    /// a stale token stays on the socket.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Take trims readings older than this, measured from the newest one. Snapshot drops those
    /// older than this, measured from now.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(2);

    readonly OverlayStore _store;
    readonly string _file;
    readonly ILogger<PulsoidHeartRate> _log;

    readonly object _lock = new();
    /// <summary>
    /// Readings are appended in arrival order, oldest first, which lets Take trim from the front.
    /// </summary>
    readonly LinkedList<(DateTimeOffset at, int bpm)> _readings = new();
    string? _token;
    /// <summary>
    /// Set once the socket opens; the retry loop uses it to restart the backoff at 5 s after a
    /// connection that did succeed.
    /// </summary>
    bool _connected;
    string _status = "off";

    public PulsoidHeartRate(OverlayStore store, ServerPaths paths, ILogger<PulsoidHeartRate> log)
    {
        _store = store;
        _file = Path.Combine(paths.SettingsDir, "pulsoid-token.txt");
        _log = log;
        // An unreadable file or one that isn't token-shaped leaves no token.
        _token = ReadToken(_file);
    }

    /// Whether a token is on this machine — the rest of it never goes out again.
    public bool HasToken
    { get { lock (_lock) return _token is not null; } }

    /// <summary>
    /// The whole string must be 16 to 128 ASCII letters, digits or hyphens, so a token pasted with
    /// an inner space is rejected.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9-]{16,128}$")]
    private static partial Regex TokenShape();

    /// The pasted text, trimmed, when it has the shape of a token; otherwise null.
    public static string? TokenOf(string pasted)
    {
        var token = (pasted ?? "").Trim();
        return TokenShape().IsMatch(token) ? token : null;
    }

    /// The new token (rejected when it doesn't look like one); none clears it.
    public bool SetToken(string? pasted)
    {
        if (string.IsNullOrWhiteSpace(pasted))
        {
            lock (_lock)
            {
                _token = null;
                _readings.Clear();
            }
            // The in-memory token is cleared first, so a running connection's watcher lets go on
            // its next poll.
            File.Delete(_file);
            return true;
        }
        var token = TokenOf(pasted);
        if (token is null) return false;
        // The file is written before the in-memory token changes.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, token);
        lock (_lock)
        {
            _token = token;
            _readings.Clear();                 // the last connection's are not this one's
        }
        return true;
    }

    private static string? ReadToken(string file)
    {
        try { return File.Exists(file) ? TokenOf(File.ReadAllText(file)) : null; }
        catch (IOException) { return null; }      // a token that can't be read is a missing one
    }

    /// <summary>
    /// The heart-rate overlay counts as wanted when it is enabled in the overlay list or named
    /// among the VR overlays.
    /// </summary>
    public static bool Wanted(OverlaySettings settings) =>
        settings.Overlays.Any(o => o.Id == OverlayId && o.Enabled) || settings.Vr.Overlays.Contains(OverlayId);

    /// The beats per minute in a Pulsoid message (<c>{"data":{"heart_rate":…}}</c>),
    /// when there is one.
    public static int? Parse(string json)
    {
        try
        {
            // A missing field, or a value that is not a JSON integer (a string or 72.5), gives
            // null.
            if (JsonNode.Parse(json)?["data"]?["heart_rate"] is not JsonValue v || !v.TryGetValue(out int bpm))
                return null;
            // Only 21 to 259 are kept; exactly 20 or 260 count as no reading.
            return bpm is > 20 and < 260 ? bpm : null;    // a strap off the skin
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    public void Take(int bpm, DateTimeOffset at)
    {
        lock (_lock)
        {
            // Trimming is measured from the new reading: one at 130 s removes a reading at 9 s
            // (121 s older) but keeps one at 10 s (exactly 120 s).
            _readings.AddLast((at, bpm));
            while (_readings.First is { } r && at - r.Value.at > Window) _readings.RemoveFirst();
        }
    }

    public JsonObject Snapshot(DateTimeOffset now)
    {
        lock (_lock)
        {
            // The current bpm shows only when the last reading is under 10 s old; at 12 s it is
            // null while min and max still come from the window.
            var last = _readings.Last?.Value;
            // Filtered again against now, because Take trims only when a reading arrives and a
            // silent feed leaves old ones in the list.
            var window = _readings.Where(r => now - r.at <= Window).ToList();
            return new JsonObject
            {
                ["status"] = _status,
                ["token_set"] = _token is not null,
                ["bpm"] = last is { } l && now - l.at < TimeSpan.FromSeconds(10) ? l.bpm : null,
                ["min"] = window.Count > 0 ? window.Min(r => r.bpm) : null,
                ["max"] = window.Count > 0 ? window.Max(r => r.bpm) : null,
                ["history"] = new JsonArray(window
                    .Select(r => (JsonNode)new JsonArray(Math.Round((r.at - now).TotalSeconds, 1), r.bpm)).ToArray()),
            };
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Retry wait for dropped connections: 5, 10, 20, 40, then 60 s, restarting at 5 whenever a
        // connection had opened.
        var backoff = TimeSpan.FromSeconds(5);
        while (!stoppingToken.IsCancellationRequested)
        {
            string? token = null;
            try
            {
                lock (_lock) token = _token;
                // When idle, the readings are cleared and the status says whether a token is
                // missing or the overlay is off.
                if (!Wanted(_store.Current) || token is null)
                {
                    SetStatus(token is null ? "no_token" : "off", clear: true);
                    await Delay(Poll, stoppingToken);
                    continue;
                }
                SetStatus("connecting");
                // Reset before connecting, so a failure during connect does not restart the
                // backoff.
                _connected = false;
                await RunAsync(token, stoppingToken);
                // RunAsync returns normally when the watcher let go of the feed or the socket
                // stopped being open.
                backoff = TimeSpan.FromSeconds(5);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception e)
            {
                // A token Pulsoid refuses says so for a minute rather than every five seconds.
                var unauthorised = e is Unauthorised;
                if (_connected) backoff = TimeSpan.FromSeconds(5);
                var wait = unauthorised ? TimeSpan.FromMinutes(1) : backoff;
                _log.LogInformation("Heart rate: the connection to Pulsoid {What}; trying again in {Seconds} s",
                    unauthorised ? "refused the token" : $"dropped ({e.GetType().Name})", (int)wait.TotalSeconds);
                SetStatus(unauthorised ? "refused" : "error");
                var used = token;
                // The wait is given a condition on the overlay still being wanted and the token
                // used being the current one.
                await TwitchChat.DelayWhile(wait, () => Wanted(_store.Current) && used is not null && SameToken(used), stoppingToken);
                backoff = TimeSpan.FromSeconds(Math.Min(60, backoff.TotalSeconds * 2));
            }
        }
    }

    /// <summary>
    /// Marks a connect answered with 401 or 403, which the loop waits a minute after.
    /// </summary>
    private sealed class Unauthorised() : InvalidOperationException("token refused");

    /// One WebSocket to Pulsoid: every reading goes into the rolling window, and the
    /// connection goes on re-reading the settings, so switching the overlay off or
    /// pasting a new token lets go of the Bearer header within a second.
    private async Task RunAsync(string token, CancellationToken ct)
    {
        using var feed = new ClientWebSocket();
        feed.Options.Proxy = null;
        // Needed so HttpStatusCode is available when ConnectAsync fails.
        feed.Options.CollectHttpResponseDetails = true;
        feed.Options.SetRequestHeader("Authorization", $"Bearer {token}");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 15 s limit covers only the connect, since this source is used for nothing else.
        linked.CancelAfter(TimeSpan.FromSeconds(15));
        try { await feed.ConnectAsync(new Uri($"wss://{Host}{FeedPath}"), linked.Token); }
        catch (WebSocketException)
            when (feed.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        { throw new Unauthorised(); }
        SetStatus("on");
        _connected = true;
        var buffer = new byte[4096];
        using var message = new MemoryStream();
        // Kept apart from the connect timeout; cancelled by the watcher, by shutdown, or in the
        // finally block.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Run with no token of its own so it always ends by cancelling stop, which unblocks
        // ReceiveAsync.
        var watch = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested && Wanted(_store.Current) && SameToken(token))
                await Delay(Poll, stop.Token);
            stop.Cancel();
        }, CancellationToken.None);
        try
        {
            while (feed.State == WebSocketState.Open)
            {
                var chunk = await feed.ReceiveAsync(buffer, stop.Token);
                if (chunk.MessageType == WebSocketMessageType.Close)
                    throw new WebSocketException("closed by Pulsoid");
                // Fragments build up in message until EndOfMessage; the assembled message may not
                // exceed 16 KB.
                if (message.Length + chunk.Count > 16 * 1024)
                    throw new WebSocketException("a message from Pulsoid over 16 KB");
                message.Write(buffer, 0, chunk.Count);
                if (!chunk.EndOfMessage) continue;
                // GetBuffer avoids a copy, so only the first Length bytes are decoded.
                var bpm = Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                if (bpm is { } b) Take(b, DateTimeOffset.UtcNow);
                message.SetLength(0);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }   // the settings let go of the feed
        finally
        {
            // The watcher is stopped and awaited before the socket and sources are disposed.
            stop.Cancel();
            await watch;
            if (feed.State == WebSocketState.Open)
            {
                // The close is best-effort; its WebSocketException is ignored so it does not
                // replace the exception that ended the loop.
                try { await feed.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
                catch (WebSocketException) { }
            }
        }
    }

    private bool SameToken(string token)
    { lock (_lock) return _token == token; }

    private void SetStatus(string status, bool clear = false)
    {
        // With clear, the readings go too, so an idle overlay shows no leftover history.
        lock (_lock) { _status = status; if (clear) _readings.Clear(); }
    }

    private static async Task Delay(TimeSpan t, CancellationToken ct)
    {
        // Cancellation is swallowed, and callers check their own token afterwards.
        try { await Task.Delay(t, ct); }
        catch (OperationCanceledException) { }
    }
}

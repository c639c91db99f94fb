/*
 * Keeps a rolling copy of one Twitch channel's chat by reading it anonymously over IRC on a
 * WebSocket. ExecuteAsync loops for the life of the service. Each pass it asks Wanted which
 * channel the current settings call for, and RunAsync connects, signs in with the lines from
 * SignIn, answers PINGs and passes every other line through Parse into Take. Take and SetState
 * change the shared messages and status under _gate, and Snapshot reads them under the same lock.
 * A Watch task ends a connection early once the wanted channel changes, and failed connections are
 * retried after a wait that doubles from 5 s up to 60 s.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WeldeRex.Server.Overlays;

public sealed partial class TwitchChat : BackgroundService
{
    public const string OverlayId = "chat";
    public const string Host = "irc-ws.chat.twitch.tv";
    /// <summary>
    /// Upper bound on held messages; Take drops the oldest once a new one pushes the count past it.
    /// </summary>
    public const int Kept = 50;

    /// <summary>
    /// Largest reassembled WebSocket message accepted, in bytes; anything larger ends the
    /// connection.
    /// </summary>
    private const int MaxMessage = 64 * 1024;

    private readonly OverlayStore _store;
    private readonly ILogger<TwitchChat> _log;
    /// <summary>
    /// Guards _messages, _status, _channel, _invalid and _seq, which the service loop writes and
    /// Snapshot reads from other threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly LinkedList<ChatMessage> _messages = new();

    /// <summary>
    /// Takes one of "off", "connecting", "on" or "error", as set by ExecuteAsync and RunAsync.
    /// </summary>
    private string _status = "off";
    private string? _channel;
    private bool _invalid;
    /// <summary>
    /// Numbers messages in arrival order and is never reset, so clearing the list does not reuse a
    /// number.
    /// </summary>
    private long _seq;

    public TwitchChat(OverlayStore store, ILogger<TwitchChat> log)
    {
        _store = store;
        _log = log;
    }

    /// <summary>The login to join for what the operator typed, or null for nothing usable.</summary>
    public static string? ChannelOf(string? typed)
    {
        var value = (typed ?? "").Trim();
        var at = value.LastIndexOf("twitch.tv/", StringComparison.OrdinalIgnoreCase);
        if (at >= 0) value = value[(at + "twitch.tv/".Length)..];
        value = value.TrimStart('#').Split('/', '?')[0].ToLowerInvariant();
        return ChannelName().IsMatch(value) ? value : null;
    }

    /// <summary>
    /// 3 to 25 lowercase letters, digits or underscores; an empty or blank input fails here and
    /// yields null.
    /// </summary>
    [GeneratedRegex("^[a-z0-9_]{3,25}$")]
    private static partial Regex ChannelName();

    /// <summary>The channel to be in right now, or null for none.</summary>
    public static string? Wanted(OverlaySettings settings)
    {
        var config = settings.Overlays.FirstOrDefault(x => x.Id == OverlayId);
        // The channel counts if the overlay is enabled or listed among the VR overlays, but the
        // name itself still comes only from the overlay's own options.
        if (!(config is { Enabled: true } || settings.Vr.Overlays.Contains(OverlayId))) return null;
        if (config?.Options["channel"] is not JsonValue v || !v.TryGetValue<string>(out var name)) return null;
        return ChannelOf(name);
    }

    public JsonObject Snapshot()
    {
        lock (_gate)
            return new JsonObject
            {
                ["status"] = _status,
                ["channel"] = _channel,
                ["invalid_channel"] = _invalid,
                ["messages"] = new JsonArray([.. _messages.Select(m => (JsonNode)new JsonObject
                {
                    ["seq"] = m.Seq, ["name"] = m.Name, ["colour"] = m.Colour, ["text"] = m.Text,
                })]),
            };
    }

    /// <summary>
    /// True only when a non-blank channel was typed and ChannelOf rejects it, so the "off" state
    /// can tell a bad name apart from no name.
    /// </summary>
    private static bool InvalidChannel(OverlaySettings settings)
    {
        var config = settings.Overlays.FirstOrDefault(x => x.Id == OverlayId);
        return config is not null
            && config.Options["channel"] is JsonValue v
            && v.TryGetValue<string>(out var name) && name.Trim().Length > 0
            && ChannelOf(name) is null;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Backoff for failed connections, distinct from the fixed one-second Wait used for
        // polling.
        var wait = TimeSpan.FromSeconds(5);
        while (!stoppingToken.IsCancellationRequested)
        {
            string? waitingFor = null;
            try
            {
                var settings = _store.Current;
                waitingFor = Wanted(settings);
                if (waitingFor is null)
                {
                    // Nothing wanted: report off and poll again every second.
                    SetState("off", null, clear: true, invalid: InvalidChannel(settings));
                    await Delay(Wait, stoppingToken);
                    continue;
                }
                // Messages are kept when reconnecting to the same channel and cleared when
                // switching.
                SetState("connecting", waitingFor, clear: waitingFor != CurrentChannel, invalid: false);
                _stable = false;
                await RunAsync(waitingFor, stoppingToken);
                wait = TimeSpan.FromSeconds(5);   // a clean stop means asked to, not in trouble
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                if (_stable) wait = TimeSpan.FromSeconds(5);  // that was a drop, not a refusal
                _log.LogInformation("Stream chat: the connection to Twitch dropped ({Kind}); trying again in {Seconds} s",
                    e.GetType().Name, (int)wait.TotalSeconds);
                SetState("error", waitingFor, false, false);
                // Cut the backoff short if the wanted channel changes, so a new choice is tried at
                // once.
                await DelayWhile(wait, () => Wanted(_store.Current) == waitingFor, stoppingToken);
                // Doubles up to 60 s: 5, 10, 20, 40, 60, 60; it only grows through failures that
                // never reached sign-in.
                wait = TimeSpan.FromSeconds(Math.Min(60, wait.TotalSeconds * 2));
            }
        }
    }

    private string? CurrentChannel { get { lock (_gate) return _channel; } }

    /// <summary>Wait without letting the channel change go unnoticed for as long as the wait.</summary>
    public static async Task DelayWhile(TimeSpan total, Func<bool> still, CancellationToken ct)
    {
        // Sleeps in slices of at most one second and rechecks still() between them, e.g. 5 s
        // becomes about five one-second waits.
        var until = DateTime.UtcNow + total;
        while (!ct.IsCancellationRequested && DateTime.UtcNow < until && still())
            await Delay(Wait < until - DateTime.UtcNow ? Wait : until - DateTime.UtcNow, ct);
    }

    private async Task RunAsync(string channel, CancellationToken ct)
    {
        var leaving = new Watch { Owner = this, Channel = channel };
        using var socket = new ClientWebSocket();
        // Connects directly, not through any default proxy.
        socket.Options.Proxy = null;

        using var link = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 15-second limit applies only to ConnectAsync, since this linked token is used
        // nowhere else.
        link.CancelAfter(TimeSpan.FromSeconds(15));
        await socket.ConnectAsync(new Uri($"wss://{Host}:443"), link.Token);

        // Guest number is drawn from 10000 to 99998, as Random.Next excludes its upper bound.
        foreach (var line in SignIn(channel, Random.Shared.Next(10_000, 99_999)))
            await SendAsync(socket, line, ct);

        SetState("on", channel, clear: false, invalid: false);
        _stable = true;

        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        leaving.Stop = stop;
        // Started with CancellationToken.None so the task always runs and can be awaited during
        // cleanup.
        var watch = Task.Run(leaving.Run, CancellationToken.None);
        Exception? failed = null;
        try
        {
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token);

                    // A close from the server is treated as a failure, so ExecuteAsync backs off
                    // before reconnecting.
                    if (result.MessageType == WebSocketMessageType.Close)
                        throw new WebSocketException("closed by Twitch");

                    // Checked before writing, so exactly 64 KB is still accepted but one byte more
                    // is not.
                    if (message.Length + result.Count > MaxMessage)
                        throw new WebSocketException("a message from Twitch over 64 KB");
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;

                    // GetBuffer avoids a copy but holds stale bytes beyond Length, hence the
                    // explicit length.
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    // One WebSocket message may carry several CRLF-terminated IRC lines.
                    foreach (var line in text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                    {
                        var reply = Answer(line);
                        if (reply is not null) await SendAsync(socket, reply, ct);
                        else Take(Parse(line));
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        }
        catch (Exception e) { failed = e; }

        // Stops the watch task too when the loop ended by failure or socket state rather than by
        // the watch itself.
        stop.Cancel();
        await watch;
        if (socket.State == WebSocketState.Open)
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
            catch (WebSocketException) { }
        // Rethrown only after cleanup, keeping the original stack trace, so ExecuteAsync sees the
        // real cause.
        if (failed is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failed).Throw();
    }

    public static IReadOnlyList<string> SignIn(string channel, int guest) =>
    [
        // Tags on, and COMMANDS so CLEARMSG and CLEARCHAT arrive at all.
        "CAP REQ :twitch.tv/tags twitch.tv/commands",
        // Required by the protocol, ignored for the login that follows.
        "PASS SCHMOOPIIE",
        // justinfan takes no password, which makes a read-only client possible.
        $"NICK justinfan{guest}",
        $"JOIN #{channel}",
    ];

    /// <summary>
    /// E.g. "PING :x" becomes "PONG :x"; any other line yields null and goes to Parse.
    /// </summary>
    public static string? Answer(string line) =>
        line.StartsWith("PING ", StringComparison.Ordinal) ? "PONG " + line[5..] : null;

    private static Task SendAsync(ClientWebSocket socket, string line, CancellationToken ct) =>
        socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(line + "\r\n")), WebSocketMessageType.Text, true, ct);

    public sealed record ChatMessage(long Seq, string Id, string Name, string Colour, string Text, string User);

    /// <summary>
    /// Splits one IRC line into optional "@" tags, optional ":" prefix, command words and trailing
    /// text, and returns null for lines it does not use or cannot split.
    /// </summary>
    public static ChatEvent? Parse(string line)
    {
        var tags = new Dictionary<string, string>(StringComparer.Ordinal);
        var rest = line;

        if (rest.StartsWith('@'))
        {
            var space = rest.IndexOf(' ');
            if (space < 0) return null;
            foreach (var pair in rest[1..space].Split(';'))
            {
                var equals = pair.IndexOf('=');
                if (equals > 0) tags[pair[..equals]] = Unescape(pair[(equals + 1)..]);
            }
            rest = rest[(space + 1)..];
        }

        string? user = null;
        if (rest.StartsWith(':'))
        {
            var space = rest.IndexOf(' ');
            if (space < 0) return null;
            var prefix = rest[1..space];
            var bang = prefix.IndexOf('!');
            // Only the login before '!' is kept; a prefix without '!' leaves user null, so PRIVMSG
            // is dropped.
            user = bang > 0 ? prefix[..bang] : null;
            rest = rest[(space + 1)..];
        }

        // The first " :" starts the trailing text, which may itself contain " :".
        var colon = rest.IndexOf(" :", StringComparison.Ordinal);
        var words = (colon >= 0 ? rest[..colon] : rest).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var text = colon >= 0 ? rest[(colon + 2)..] : null;
        if (words.Length == 0) return null;

        switch (words[0])
        {
            case "PRIVMSG":
                if (text is null || user is null) return null;
                var body = text;
                if (body.StartsWith("\u0001ACTION ", StringComparison.Ordinal))
                    body = body[8..].TrimEnd('\u0001');
                var name = tags.TryGetValue("display-name", out var d) && d.Length > 0 ? d : user;
                // Id may be null when the tag is absent, and Colour is null unless it is exactly
                // "#" plus six hex digits.
                return new Said(tags.GetValueOrDefault("id"), Trim(name, 25),
                    tags.TryGetValue("color", out var c) && HexColour().IsMatch(c) ? c : null,
                    Trim(body, 500), user);
            case "CLEARMSG":
                return tags.TryGetValue("target-msg-id", out var id) ? new Removed(id) : null;
            case "CLEARCHAT":
                // Trailing text names one user whose messages go; without it the whole chat is
                // cleared.
                return text is { Length: > 0 } gone ? new UserCleared(gone.ToLowerInvariant()) : new Cleared();
            default:
                return null;
        }
    }

    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(1);

    /// <summary>Whether the last connection reached the point of being joined.</summary>
    private bool _stable;
    public sealed record Removed(string Id) : ChatEvent;
    public sealed record UserCleared(string User) : ChatEvent;
    public abstract record ChatEvent;
    public sealed record Said(string Id, string Name, string Colour, string Text, string User) : ChatEvent;
    public sealed record Cleared : ChatEvent;

    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex HexColour();

    /// <summary>
    /// Cuts by UTF-16 code units, so a surrogate pair can be split at the limit.
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// Reverses IRCv3 tag escaping: "\s" to space, "\:" to ';', "\r" and "\n" to CR and LF, any
    /// other escaped character to itself, and a lone trailing backslash is dropped.
    /// </summary>
    private static string Unescape(string v)
    {
        if (!v.Contains('\\')) return v;
        var sb = new StringBuilder(v.Length);
        for (var i = 0; i < v.Length; i++)
        {
            if (v[i] == '\\' && i + 1 < v.Length)
            {
                i++;
                sb.Append(v[i] switch { 's' => ' ', ':' => ';', 'r' => '\r', 'n' => '\n', var o => o });
            }
            else if (v[i] != '\\') sb.Append(v[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Applies one parsed event to the held messages under the lock; null or unknown events change
    /// nothing.
    /// </summary>
    public void Take(ChatEvent? e)
    {
        lock (_gate)
            switch (e)
            {
                case Said s:
                    _messages.AddLast(new ChatMessage(++_seq, s.Id, s.Name, s.Colour, s.Text, s.User));
                    while (_messages.Count > Kept) _messages.RemoveFirst();
                    break;
                case Removed r:
                    RemoveWhere(m => m.Id == r.Id);
                    break;
                case UserCleared c:
                    RemoveWhere(m => m.User == c.User);
                    break;
                case Cleared:
                    _messages.Clear();
                    break;
            }
    }

    private void RemoveWhere(Func<ChatMessage, bool> match)
    {
        // Next is read before removal because removing the node unlinks it from the list.
        for (var node = _messages.First; node is not null;)
        {
            var next = node.Next;
            if (match(node.Value)) _messages.Remove(node);
            node = next;
        }
    }

    /// <summary>
    /// Sets all fields in one lock so Snapshot never sees a status paired with another channel.
    /// </summary>
    private void SetState(string status, string? channel, bool clear, bool invalid)
    {
        lock (_gate)
        {
            _status = status;
            _channel = channel;
            _invalid = invalid;
            if (clear) _messages.Clear();
        }
    }

    /// <summary>
    /// Swallows cancellation so callers decide from their own checks whether to stop.
    /// </summary>
    private static async Task Delay(TimeSpan t, CancellationToken ct)
    {
        try { await Task.Delay(t, ct); } catch (OperationCanceledException) { }
    }

    /// <summary>Stops the connection when the channel the operator wants stops being it, so that
    /// picking another one answers quickly instead of after the connection that was up runs out.</summary>
    private sealed class Watch
    {
        /// <summary>
        /// Owner, Channel and Stop must all be set before Run starts.
        /// </summary>
        public TwitchChat Owner = null!;
        public string Channel = null!;
        public CancellationTokenSource Stop = null!;

        public async Task Run()
        {
            // Polls once a second while the wanted channel is unchanged and Stop has not fired.
            while (!Stop.IsCancellationRequested && Wanted(Owner._store.Current) == Channel)
                await Delay(Wait, Stop.Token);
            // Cancelling Stop ends the pending ReceiveAsync, which RunAsync treats as a clean stop
            // unless the service itself is stopping.
            Stop.Cancel();
        }
    }
}

/*
 * Copies finished session reports to a relay over HTTP and keeps a queue of them that outlasts a
 * restart. The constructor loads the saved queue and subscribes to the report service's Written
 * event. Each finished report is then queued by its path, the queue is saved to a JSON state file,
 * and a semaphore wakes the background loop. The loop builds an HttpClient for the current relay
 * address and token and sends pending entries, then sleeps until woken or until the next timed
 * check. Files the relay has taken are remembered by length and write time so unchanged files are
 * not sent again. PhoneStatus reads the same collections under one lock to report each file's
 * state.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeldeRex.Contracts;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Settings;
using WeldeRex.Server.Timing;

namespace WeldeRex.Server.Relay;

/// <summary>Sends the session reports to the relay.
/// The timing server writes them where it always has. Every file it writes, once the write is over, is
/// copied to the relay's report folder under its report-folder path.</summary>
public sealed partial class ReportSender : BackgroundService
{
    private readonly ReportService reports;
    private readonly SettingsStore settings;
    private readonly UplinkStatusBoard status;
    private readonly ServerPaths paths;
    private readonly ReportSenderOptions options;
    private readonly ILogger<ReportSender> log;

    /// <summary>
    /// Guards queue, order, sent, rejects and the phone fields. Save copies the collections under
    /// it and writes the file outside it.
    /// </summary>
    private readonly object gate = new();

    /// <summary>Files not yet confirmed, by name. The most recently seen state of each.</summary>
    private readonly Dictionary<string, ReportEntry> queue = new(StringComparer.Ordinal);

    /// <summary>Files not yet confirmed, by name, in the order they were queued.</summary>
    private readonly List<string> order = new();

    /// <summary>Files taken: the length and the time of the bytes the relay has taken.</summary>
    private readonly Dictionary<string, SentFile> sent = new(StringComparer.Ordinal);

    /// <summary>The relay's reason for not taking what has been sent.</summary>
    private readonly Dictionary<string, string> rejects = new(StringComparer.Ordinal);

    /// <summary>
    /// Starts at zero and is released by Wake. A wait on it ends as soon as something is queued or
    /// the settings change.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0);

    /// <summary>The file the queue outlasts the restart in.</summary>
    public const string StateFileName = "relay-reports.json";

    /// <summary>
    /// Serializes state file writes, so two Save calls never interleave on the same temporary file.
    /// </summary>
    private readonly object save = new();
    /// <summary>
    /// Stays null when the sender is off, and Save then does nothing.
    /// </summary>
    private readonly string? file;
    /// <summary>
    /// Changed with Interlocked, so SentFiles can read it without taking gate.
    /// </summary>
    private long total;
    /// <summary>
    /// PhoneStatus compares each queued path with this to show it as "sending" rather than
    /// "waiting".
    /// </summary>
    private string? sending;
    private string? waitReason;
    /// <summary>
    /// Reset to "unknown" whenever a new client is built. While it is "held", PhoneStatus shows
    /// sent files as "on_phone".
    /// </summary>
    private string phone = "unknown";
    private DateTime? phoneChecked;
    /// <summary>
    /// MinValue makes the loop run the held check on its next pass.
    /// </summary>
    private DateTime holds = DateTime.MinValue;

    public ReportSender(
        ReportService reports,
        SettingsStore settings,
        UplinkStatusBoard status,
        ServerPaths paths,
        ReportSenderOptions options,
        ILogger<ReportSender> log)
    {
        this.reports = reports;
        this.settings = settings;
        this.status = status;
        this.paths = paths;
        this.options = options;
        this.log = log;
        // When off, no state file is used, nothing is loaded and no events are subscribed, so
        // nothing is queued by writes.
        if (!options.Off)
        {
            // An explicit StateFile takes precedence over relay-reports.json under the data root.
            file = options.StateFile ?? Path.Combine(paths.DataRoot, StateFileName);
            Load();
            this.reports.Written += OnWritten;
            // A settings change wakes the loop, so a new relay address or token is picked up
            // without waiting out the current delay.
            this.settings.Changed += _ => Wake();
        }
    }

    private void Load()
    {
        SavedState? state = null;
        try
        {
            // A missing file leaves state null, so the sender starts empty without a warning.
            if (file != null && File.Exists(file))
                state = JsonSerializer.Deserialize<SavedState>((ReadOnlySpan<byte>)File.ReadAllBytes(file), ContractInfo.Json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or corrupt file is logged and dropped rather than stopping startup.
            log.LogWarning("The saved report send queue could not be read ({Reason}); starting empty", e.Message);
        }
        if (state == null) return;
        // Reports still being written are left out, so a saved path is requeued only if its report
        // is finished now.
        var ready = reports.All.Where(r => r.Status != "writing").ToDictionary(r => r.Path, StringComparer.Ordinal);
        lock (gate)
        {
            // Null collections in the JSON are treated as empty.
            foreach (var (rel, saved) in state.Sent ?? new Dictionary<string, SavedFile>())
                sent[rel] = new SentFile(saved.Length, saved.WrittenUtc, saved.SentUtc);
            foreach (var (rel, why) in state.Failed ?? new Dictionary<string, string>())
                rejects[rel] = why;
            // Saved order is kept. Paths with no finished report, and repeats of a path, are
            // dropped.
            foreach (var path in state.Queue ?? new List<string>())
            {
                if (ready.TryGetValue(path, out var row) && !queue.ContainsKey(path))
                {
                    queue[path] = row;
                    order.Add(path);
                }
            }
        }
        if (Pending > 0)
            log.LogInformation("Reports to the relay: {Count} waiting from before the restart", Pending);
    }

    private void Save()
    {
        if (file == null) return;
        SavedState state;
        var dir = Path.GetDirectoryName(file)!;
        // The snapshot is taken under gate and the disk work is done under save, so a slow write
        // never holds up senders or PhoneStatus.
        lock (gate)
        {
            state = new SavedState
            {
                Queue = order.ToList(),
                Sent = sent.ToDictionary(kv => kv.Key, kv => new SavedFile(kv.Value.Length, kv.Value.Written, kv.Value.SentUtc), StringComparer.Ordinal),
                Failed = new Dictionary<string, string>(rejects, StringComparer.Ordinal),
            };
        }
        lock (save)
        {
            try
            {
                Directory.CreateDirectory(dir);
                // The write goes to a temporary file that is then moved over the real one, so a
                // failure mid-write leaves the previous state intact.
                var tmp = file + ".tmp";
                File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(state, ContractInfo.Json));
                File.Move(tmp, file, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A failed save is only logged. The in-memory queue carries on, and the next Save
                // writes it all again.
                log.LogWarning("The report send queue could not be saved ({Reason})", e.Message);
            }
        }
    }

    public ReportPhoneStatus PhoneStatus()
    {
        var current = settings.Current;
        // Uses the same test as the loop (enabled, non-empty token, an address BaseFor accepts),
        // plus the Off option.
        var on = !options.Off && current.RelayEnabled && (current.RelayToken ?? "").Length > 0
            && BaseFor(current.RelayUrl ?? "") != null;
        if (!on)
            return new ReportPhoneStatus { Relay = "off" };
        lock (gate)
        {
            var files = new Dictionary<string, ReportPhoneFile>(StringComparer.Ordinal);
            var done = phone == "held" ? "on_phone" : "sent";
            foreach (var (rel, _) in sent)
                files[rel] = new ReportPhoneFile { State = done };
            // Rejections are applied after sent entries, so a rejected file overrides its sent
            // state.
            foreach (var (rel, why) in rejects)
                files[rel] = new ReportPhoneFile { State = "failed", Why = why };
            // Queued rows override both. A row's HTML path always shows as waiting or sending. Its
            // weekend file keeps its done state only if it already had it and is still the same
            // bytes on disk; once the file is rewritten, it shows as waiting.
            foreach (var path in order)
            {
                var row = queue[path];
                var busy = path == sending;
                foreach (var rel in FilesOf(row))
                {
                    if (rel == row.Path || !files.TryGetValue(rel, out var had) || had.State != done || !Unchanged(rel))
                        files[rel] = new ReportPhoneFile { State = busy ? "sending" : "waiting", Why = busy ? null : waitReason };
                }
            }
            return new ReportPhoneStatus { Relay = phone, CheckedUtc = phoneChecked, Reports = files };
        }
    }

    /// <summary>
    /// Reads sent, so callers must hold gate. Returns true only if the file still exists with the
    /// length and write time recorded when the relay took it. A path that does not resolve, or any
    /// I/O or argument error, counts as changed.
    /// </summary>
    private bool Unchanged(string rel)
    {
        if (!sent.TryGetValue(rel, out var had)) return false;
        try
        {
            var full = reports.ResolveFile(rel);
            if (full == null) return false;
            var info = new FileInfo(full);
            return info.Exists && info.Length == had.Length && info.LastWriteTimeUtc == had.Written;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the HTML path and, if set, the weekend path. OfType drops a null weekend path and
    /// Distinct drops a weekend path equal to the main one.
    /// </summary>
    private static IEnumerable<string> FilesOf(ReportEntry row) =>
        new[] { row.Path, row.WeekendPath }.OfType<string>().Distinct();

    /// <summary>Everything since start that the relay was taken.</summary>
    public long SentFiles => Interlocked.Read(ref total);
    /// <summary>Reports queued not yet confirmed taken.</summary>
    public int Pending { get { lock (gate) return queue.Count; } }

    /// <summary>
    /// Forgets which of the meeting's files were taken, so SendRowAsync uploads them again, then
    /// queues every finished row of the meeting. Returns the number queued. The "/" suffix means
    /// meeting "m1" clears "m1/…" but not "m10/…".
    /// </summary>
    public int SendMeeting(string meeting)
    {
        if (options.Off) return 0;
        var rows = reports.All.Where(r => r.Meeting == meeting && r.Status != "writing").ToList();
        lock (gate)
        {
            foreach (var rel in sent.Keys.Where(k => k.StartsWith(meeting + "/", StringComparison.Ordinal)).ToList())
                sent.Remove(rel);
        }
        foreach (var row in rows)
            Queue(row);
        // Queue saves once per row. With no rows, the cleared sent entries are saved here instead.
        if (rows.Count == 0)
            Save();
        return rows.Count;
    }

    private void OnWritten(string folder)
    {
        // Only the folder's report.html entry is queued, and only once it is no longer writing.
        var row = reports.All.FirstOrDefault(r => r.Path == folder + "/report.html" && r.Status != "writing");
        if (row != null)
            Queue(row);
    }

    private void Queue(ReportEntry row)
    {
        lock (gate)
        {
            // A path joins order only the first time, but the newest entry always replaces the
            // stored one. A requeued report keeps its place and sends its latest state.
            if (!queue.ContainsKey(row.Path))
                order.Add(row.Path);
            queue[row.Path] = row;
            // Clearing old rejections lets a rewritten file be tried again.
            foreach (var rel in FilesOf(row))
                rejects.Remove(rel);
        }
        Save();
        Status();
        Wake();
    }

    private void Wake()
    {
        // Releasing only at zero keeps repeated wakes from stacking up extra passes of the loop.
        if (wake.CurrentCount == 0)
            wake.Release();
    }

    /// <summary>Where the relay keeps its folder, from its address. The
    /// ws and wss addresses only: the server's uplink never takes any other.</summary>
    public static Uri? BaseFor(string relayUrl)
    {
        // Anything but an absolute ws or wss address yields null.
        if (!Uri.TryCreate(relayUrl, UriKind.Absolute, out var u) || u.Scheme is not ("ws" or "wss")) return null;
        var path = u.AbsolutePath.TrimEnd('/');
        // For example, wss with path /a becomes https with path /a/uplink/reports/. An address
        // already ending in /uplink only gains /reports/.
        if (!path.EndsWith("/uplink", StringComparison.OrdinalIgnoreCase)) path += "/uplink";
        var r = new UriBuilder(u) { Scheme = u.Scheme == "wss" ? "https" : "http", Path = path + "/reports/", Query = "", Fragment = "" };
        // Port -1 makes UriBuilder write no explicit port, so the http or https default applies.
        if (u.IsDefaultPort) r.Port = -1;
        return r.Uri;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (options.Off) return;
        // Yielding lets host startup continue instead of running the loop's first pass
        // synchronously.
        await Task.Yield();
        HttpClient? client = null;
        string? tag = null;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Infinite means sleep until woken, and each branch below may shorten it. With no
                // usable relay but reports pending, the loop polls every 5 s.
                var wait = Timeout.InfiniteTimeSpan;
                var current = settings.Current;
                var relayUrl = current.RelayEnabled && (current.RelayToken ?? "").Length > 0
                    ? BaseFor(current.RelayUrl ?? "") : null;
                if (relayUrl != null)
                {
                    // One connection while the relay does not change, a fresh one when it does:
                    // a connection only goes to the address it was made for.
                    var key = relayUrl + "\n" + current.RelayToken;
                    // The key pairs base address with token, so a change to either disposes the
                    // old client and builds a new one.
                    if (client == null || tag != key)
                    {
                        client?.Dispose();
                        client = new HttpClient(options.Handler?.Invoke() ?? new SocketsHttpHandler
                            { UseProxy = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
                        {
                            BaseAddress = relayUrl,
                            Timeout = TimeSpan.FromSeconds(60),
                        };
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", current.RelayToken);
                        tag = key;
                        // Earlier held state belongs to the old relay or token, so it is reset and
                        // checked again at once.
                        lock (gate) { phone = "unknown"; holds = DateTime.MinValue; }
                    }
                    if (DateTime.UtcNow >= holds)
                    {
                        var read = DateTime.UtcNow;
                        var delay = await CheckHeldAsync(client, stoppingToken).ConfigureAwait(false);
                        // Measured from the start of the check, so the schedule does not drift by
                        // however long the check took.
                        holds = read + delay;
                    }
                    if (Pending > 0)
                        wait = await SendPendingAsync(client, stoppingToken).ConfigureAwait(false);
                    var due = holds - DateTime.UtcNow;
                    if (due < TimeSpan.FromMilliseconds(50)) due = TimeSpan.FromMilliseconds(50);
                    // The loop sleeps until the sooner of the send wait and the next held check,
                    // but at least 50 ms. For example, a check due in 20 ms with a 15 s wait gives
                    // 50 ms.
                    if (wait == Timeout.InfiniteTimeSpan || due < wait) wait = due;
                }
                else if (Pending > 0)
                    wait = TimeSpan.FromSeconds(5);
                // A Wake ends the wait early, and cancellation ends the loop.
                try { await wake.WaitAsync(wait, stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
            // The client lives across passes and is disposed only when the loop ends.
            client?.Dispose();
        }
    }

    /// <summary>
    /// Uploads each of the row's files not already taken in its current form, then PUTs the row as
    /// a one-element JSON array to "entries". Any failure on the HTML file, or any non-Skip
    /// failure, stops the row and is returned. A Skip on the weekend file is recorded in rejects
    /// and the row continues.
    /// </summary>
    private async Task<Outcome?> SendRowAsync(HttpClient client, ReportEntry row, CancellationToken ct)
    {
        // Only HTML is relayed, so the PDF fields are stripped first.
        row = HtmlOnly(row);
        foreach (var rel in FilesOf(row).ToList())
        {
            var full = reports.ResolveFile(rel);
            // A file that does not resolve is skipped without an error.
            if (full == null) continue;
            var info = new FileInfo(full);
            lock (gate)
            {
                // A matching length and write time mean these bytes are already on the relay.
                if (sent.TryGetValue(rel, out var had) && had.Length == info.Length && had.Written == info.LastWriteTimeUtc)
                    continue;
            }
            byte[] bytes;
            try
            {
                bytes = await File.ReadAllBytesAsync(full, ct).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // A read error is taken as a write in progress and reported as retryable.
                return Outcome.Retry("a report was being written");
            }
            var one = await SendFileAsync(client, rel, bytes, ct).ConfigureAwait(false);
            if (one != null)
            {
                if (rel == row.Path || one.Kind != OutcomeKind.Skip)
                    return one;
                lock (gate) rejects[rel] = one.Error ?? "the relay could not take it";
                continue;
            }
            lock (gate)
            {
                // Marks the file as taken and clears any earlier rejection, so PhoneStatus no
                // longer shows it as failed.
                sent[rel] = new SentFile(info.Length, info.LastWriteTimeUtc, DateTime.UtcNow);
                rejects.Remove(rel);
            }
            Interlocked.Increment(ref total);
        }
        using var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(new[] { row }, ContractInfo.Json));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await client.PutAsync("entries", content, ct).ConfigureAwait(false);
        return Check(response) ?? Outcome.Done();
    }

    /// <summary>
    /// Returns a copy with the PDF fields cleared. "pdf_failed" becomes "ready", so the relay sees
    /// no failure about a PDF it never gets.
    /// </summary>
    public static ReportEntry HtmlOnly(ReportEntry row) =>
        row with { PdfPath = null, WeekendPdfPath = null, PdfError = null, Status = row.Status == "pdf_failed" ? "ready" : row.Status };

    private async Task<Outcome?> SendFileAsync(HttpClient client, string rel, byte[] bytes, CancellationToken ct)
    {
        // Each segment is escaped on its own so slashes stay separators. For example, "m
        // 1/report.html" becomes files/m%201/report.html.
        var url = "files/" + string.Join('/', rel.Split('/').Select(Uri.EscapeDataString));
        long offset = 0;
        // A do-while means an empty file still sends one zero-length chunk with X-Total 0.
        do
        {
            // For example, 614400 bytes in 262144-byte chunks go at offsets 0, 262144 and 524288,
            // and the last chunk is 90112 bytes.
            var count = (int)Math.Min(options.ChunkBytes, bytes.Length - offset);
            using var content = new ByteArrayContent(bytes, (int)offset, count);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
            request.Headers.Add("X-Offset", offset.ToString(CultureInfo.InvariantCulture));
            request.Headers.Add("X-Total", bytes.Length.ToString(CultureInfo.InvariantCulture));
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            var failed = Check(response);
            if (failed != null)
            {
                // A 413 that carries the relay's own error text becomes a Skip with that text.
                // Otherwise Check's generic Skip is returned.
                if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge
                    && await RelayError(response, ct).ConfigureAwait(false) is { } why)
                    return Outcome.Skip(why);
                return failed;
            }
            if (offset == 0)
                await Evicted(response, ct).ConfigureAwait(false);
            offset += count;
            // The pause comes only between chunks, never after the last one.
            if (offset < bytes.Length && options.ChunkPause > TimeSpan.Zero)
                await Task.Delay(options.ChunkPause, ct).ConfigureAwait(false);
        }
        while (offset < bytes.Length);
        return null;
    }

    /// <summary>What the relay said back: its own words when it said them.</summary>
    private static async Task<string?> RelayError(HttpResponseMessage r, CancellationToken ct)
    {
        try
        {
            // Empty, missing, non-string or unparsable error text yields null. Longer text is cut
            // to 160 characters.
            var node = JsonNode.Parse(await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false))?["error"] as JsonValue;
            return node != null && node.TryGetValue<string>(out var text) && text.Length > 0 ? Short(text) : null;
        }
        catch (Exception e) when (e is JsonException or IOException or HttpRequestException) { return null; }
    }

    private static Outcome? Check(HttpResponseMessage r)
    {
        // Any 2xx yields null. Otherwise the status becomes Retry for refusals that may pass, Skip
        // for a file the relay will not take, or OldRelay when the relay has no usable report
        // store. Any other code retries.
        if (r.IsSuccessStatusCode) return null;
        return r.StatusCode switch
        {
            HttpStatusCode.Unauthorized => Outcome.Retry("the relay refused the token"),
            HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed =>
                Outcome.OldRelay("the relay keeps no reports (it is older than 0.3.9): update it"),
            HttpStatusCode.Conflict => Outcome.Retry("the relay asked for a report again"),
            HttpStatusCode.RequestEntityTooLarge => Outcome.Skip("a report is too big for the relay's report store"),
            HttpStatusCode.UnprocessableEntity =>
                Outcome.Skip("the relay could not take a report (not a report file, or its disk refused it)"),
            HttpStatusCode.ServiceUnavailable =>
                Outcome.OldRelay("the relay's report folder cannot be used (RELAY_INSTALL, reports)"),
            _ => Outcome.Retry($"the relay answered {(int)r.StatusCode}"),
        };
    }

    /// <summary>
    /// The error is replaced on every call, so calling without one clears an earlier error.
    /// Exceptions from the board are swallowed.
    /// </summary>
    private void Status(DateTime? sentUtc = null, string? error = null)
    {
        try
        {
            var pending = Pending;
            status.Update(s => s with
            {
                ReportsPending = pending,
                ReportsSentUtc = sentUtc ?? s.ReportsSentUtc,
                ReportsError = error,
            });
        }
        catch (Exception) { }
    }

    private static string Short(string s) => s.Length <= 160 ? s : s.Substring(0, 160);

    public override void Dispose()
    {
        // Stops the report service from calling into this instance after disposal.
        reports.Written -= OnWritten;
        wake.Dispose();
        base.Dispose();
    }

    /// <summary>A file the relay has confirmed: the length and time of the server's copy.</summary>
    private sealed record SentFile(long Length, DateTime Written, DateTime SentUtc);

    /// <summary>What the restart keeps: the queue, the confirmed, and the rejected.</summary>
    private sealed record SavedState
    {
        /// <summary>
        /// These start empty, but a JSON null can still set them to null, which Load allows for.
        /// </summary>
        public List<string> Queue { get; init; } = new();
        public Dictionary<string, SavedFile> Sent { get; init; } = new();
        public Dictionary<string, string> Failed { get; init; } = new();
    }

    /// <summary>
    /// The stored form of SentFile, with its write time named WrittenUtc.
    /// </summary>
    private sealed record SavedFile(long Length, DateTime WrittenUtc, DateTime SentUtc);

    /// <summary>
    /// Error is null only for Done.
    /// </summary>
    private sealed record Outcome(OutcomeKind Kind, string? Error)
    {
        public static Outcome Done() => new(OutcomeKind.Done, null);
        public static Outcome Skip(string why) => new(OutcomeKind.Skip, why);
        public static Outcome Retry(string why) => new(OutcomeKind.Retry, why);
        public static Outcome OldRelay(string why) => new(OutcomeKind.OldRelay, why);
    }

    private enum OutcomeKind
    {
        Done = 0,
        Skip = 1,
        Retry = 2,
        OldRelay = 3,
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using WeldeRex.Server.Timing;

namespace WeldeRex.Server.Relay;

public sealed partial class ReportSender
{
    /// <summary>
    /// Asks the relay whether the phone holds the reports (<c>GET held</c>, <c>{"held": bool}</c>);
    /// the answer shows as on_phone or sent. Returns when to ask again.
    /// </summary>
    private async Task<TimeSpan> CheckHeldAsync(HttpClient client, CancellationToken ct)
    {
        string state;
        try
        {
            using var response = await client.GetAsync("held", ct).ConfigureAwait(false);
            var body = response.IsSuccessStatusCode
                ? JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) as JsonObject
                : null;
            state = body?["held"] is JsonValue v && v.TryGetValue<bool>(out var held) ? (held ? "held" : "not_held") : "unknown";
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or IOException
                                      || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            state = "unknown";
        }
        lock (gate)
        {
            phone = state;
            phoneChecked = DateTime.UtcNow;
        }
        return options.HeldEvery;
    }

    /// <summary>
    /// Sends the queued rows in order. Returns at once how long to wait when the relay cannot take
    /// them now, and an infinite wait when the queue is empty.
    /// </summary>
    private async Task<TimeSpan> SendPendingAsync(HttpClient client, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            ReportEntry row;
            lock (gate)
            {
                if (order.Count == 0) break;
                row = queue[order[0]];
                sending = row.Path;
            }
            Outcome? outcome;
            try
            {
                outcome = await SendRowAsync(client, row, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpRequestException or IOException
                                          || (e is TaskCanceledException && !ct.IsCancellationRequested))
            {
                outcome = Outcome.Retry("the relay could not be reached");
            }
            lock (gate) sending = null;
            if (outcome is { Kind: OutcomeKind.Retry or OutcomeKind.OldRelay })
            {
                lock (gate) waitReason = outcome.Error;
                Status(error: outcome.Error);
                return outcome.Kind == OutcomeKind.OldRelay ? options.OldRelayRetry : options.RetryDelay;
            }
            lock (gate)
            {
                // Done, or skipped with its reason kept: either way the row leaves the queue.
                if (outcome is { Kind: OutcomeKind.Skip })
                    rejects[row.Path] = outcome.Error ?? "the relay could not take it";
                if (queue.TryGetValue(row.Path, out var now) && ReferenceEquals(now, row))
                {
                    queue.Remove(row.Path);
                    order.Remove(row.Path);
                }
                waitReason = null;
            }
            Save();
            Status(sentUtc: DateTime.UtcNow);
        }
        return Timeout.InfiniteTimeSpan;
    }

    /// <summary>
    /// Files the relay dropped from its store to make room (<c>{"evicted": [path, ...]}</c> in its answer)
    /// lose their sent mark, so they are sent again when their row is.
    /// </summary>
    private async Task Evicted(HttpResponseMessage response, CancellationToken ct)
    {
        JsonArray? evicted;
        try
        {
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            evicted = text.Length == 0 ? null : (JsonNode.Parse(text) as JsonObject)?["evicted"] as JsonArray;
        }
        catch (Exception e) when (e is JsonException or IOException or HttpRequestException) { return; }
        if (evicted is null || evicted.Count == 0) return;
        var removed = 0;
        lock (gate)
            foreach (var rel in evicted.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var s) ? s : null).OfType<string>())
                if (sent.Remove(rel)) removed++;
        if (removed == 0) return;
        log.LogInformation("The relay dropped {Count} older report files from its store", removed);
        Save();
    }
}

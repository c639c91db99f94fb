/*
 * Holds the relay uplink's status as an immutable record behind a lock, with a version that moves
 * only on real changes. Send timestamps live outside the record, so MarkSent never bumps the
 * version, and readers get them merged back in.
 */
using System.Text.Json.Serialization;
namespace WeldeRex.Server.Relay;
public sealed record UplinkStatus
{
    public bool Enabled { get; init; }
    public string State { get; init; } = "off";
    public string Url { get; init; } = "";
    public DateTime? ConnectedSinceUtc { get; init; }
    public DateTime? LastSentUtc { get; init; }
    public long Reconnects { get; init; }
    public string? LastError { get; init; }
    public string? RelayVersion { get; init; }
    public string? RelayContract { get; init; }
    public int ReportsPending { get; init; }
    public DateTime? ReportsSentUtc { get; init; }
    public string? ReportsError { get; init; }
}
public sealed class UplinkStatusBoard
{
    private readonly object gate = new();
    private UplinkStatus current = new();
    private DateTime? lastSentUtc;
    private long version;
    public long Version { get { lock (gate) return version; } }
    public UplinkStatus Current { get { lock (gate) return current with { LastSentUtc = lastSentUtc }; } }
    public UplinkStatus Update(Func<UplinkStatus, UplinkStatus> change)
    {
        lock (gate)
        {
            var prev = current;
            // Clearing LastSentUtc keeps stored records timestamp-free, so the record equality
            // check below ignores it.
            var next = change(prev) with { LastSentUtc = null };
            if (next != prev) { current = next; version++; }
            return prev;
        }
    }
    public void MarkSent(DateTime utc) { lock (gate) lastSentUtc = utc; }
}

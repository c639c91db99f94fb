using System.Text.Json;
using WeldeRex.Connectors.Sims.Capture;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Model;

namespace WeldeRex.Connectors.Sims.Readers;

/// <summary>
/// Reads a .simcap capture and turns the stream back into time-ordered snapshots. The file may
/// still be open while a capture is recording, so this reads tolerantly and returns whatever whole
/// records exist.
/// </summary>
public sealed class SimCapStream
{
    private readonly Dictionary<int, (string Key, string Kind)> channels = new();

    public SimId? Sim { get; private set; }
    public int UtcOffsetMinutes { get; private set; }
    public bool NamesRemoved { get; private set; }
    public string Tool { get; private set; } = "";


    private static class Readers
    {
        public static Func<SimId, SimReader>? Factory;
    }
    /// <summary>
    /// Parks the memory images at each region record and reads once per frame boundary, at the
    /// time of the last record, so a driven file moves forward at a pace set by its own records
    /// rather than the tick rate. Skipping a boundary skips a read rather than merging two moments.
    /// </summary>
    public IEnumerable<(DateTime Utc, SimSnapshot Snapshot)> Run(IEnumerable<SimRecord> records,
        Func<SimId, SimReader>? readerFor = null)
    {
        // This is held in a static, so it is shared by every stream in the process.
        Readers.Factory = readerFor;
        SimReader? reader = null;
        Dictionary<int, byte[]> state = [];
        DateTime? open = null;
        DateTime last = default;
        bool streamPackets = false;

        foreach (SimRecord r in records)
        {
            if (r.Type == RecordType.Header && r.Payload.Length > 0)
            {
                ReadHeader(r.Payload);
                // A second header replaces the reader, and the previous one's state is discarded.
                reader = Sim is { } s ? Readers.Factory?.Invoke(s) : null;
                continue;
            }
            // Records before a usable header, or for a sim with no reader, are dropped.
            if (reader == null) continue;

            if (r.Type == RecordType.Frame)
            {
                // A frame record closes the previous frame, so the read happens at the earlier
                // frame's time with the regions parked since then.
                if (open != null && state.Count > 0)
                {
                    // Only packet streams and these sims are read at frame boundaries. Others read
                    // per region record below.
                    bool complete = streamPackets || (Sim is null or SimId.Ams2 or SimId.PCars3 or SimId.Ams1);
                    if (complete)
                    {
                        // The lowest channel number comes first, so all[0] is the lowest parked
                        // region, which is not necessarily channel 0.
                        byte[][] all = state.Keys.Order().ToDictionary(k => k, k => state[k]).Values.ToArray();
                        var snap = reader.Region(channels.TryGetValue(0, out var pk) ? pk.Key : "_data", all[0], open.Value);
                        if (snap != null) yield return (open.Value, snap);
                    }
                }
                // A "void" frame drops all parked regions and emits a void snapshot with no open
                // frame after it.
                if (r.Payload.Length > 0 && System.Text.Encoding.UTF8.GetString(r.Payload) == "void")
                {
                    state.Clear();
                    yield return (r.Utc, new SimSnapshot { Utc = r.Utc, Void = true,
                        Session = new SimSession { Sim = reader.Sim } });
                    open = null;
                    continue;
                }
                // The stream flag covers one frame only and is set again by Register records.
                streamPackets = false;
                open = r.Utc;
                continue;
            }
            if (r.Type == RecordType.Register && r.Payload.Length > 0)
            {
                state.Remove(r.Number);     // cleared, not skipped, or a dead channel shows the last frame
                if (System.Text.Encoding.UTF8.GetString(r.Payload) != "void") streamPackets |= channels.TryGetValue(r.Number, out var pk) && pk.Kind == "stream";
                continue;
            }
            if (r.Type is RecordType.Payload or RecordType.RegionCopy or RecordType.Chunk)
            {
                if (channels.TryGetValue(r.Kind, out var ch))
                {
                    // The last payload per channel wins within a frame.
                    state[r.Kind] = r.Payload;
                    if (reader.Packet(ch.Key, r.Payload, r.Utc) is { } packet) yield return (r.Utc, packet);
                }
                continue;
            }
            if (r.Type == RecordType.File && r.Name != null)
            {
                reader.File(r.Name, r.Payload);
                continue;
            }
            if (r.Type == RecordType.Packet && channels.TryGetValue(r.Number, out var inBand))
            {
                // Void channels emit an empty void snapshot. Other packets are emitted only when
                // the reader produces one.
                SimSnapshot? packet = inBand.Kind == "void" ? null : reader.Packet(inBand.Key, r.Payload, r.Utc);
                if (inBand.Kind == "void" || packet != null)
                    yield return (r.Utc, packet ?? new SimSnapshot { Utc = r.Utc, Void = true,
                        Session = new SimSession { Sim = reader.Sim } });
                continue;
            }

            // Region records outside an open frame, or before any payload, are ignored.
            if (open == null || state.Count == 0) continue;

            if (tick(r.Type == RecordType.Region ? r.Number : -1, r.Payload, open.Value) is { } ticked)
                yield return (open.Value, ticked);
            if (channels.TryGetValue(r.Number, out var reg) && reg.Kind == "void")
            {
                state.Clear();
                yield return (open.Value, new SimSnapshot { Utc = open.Value, Void = true,
                    Session = new SimSession { Sim = reader.Sim } });
                open = null;
                continue;
            }
            // state[0] is indexed directly and assumes channel 0 has been parked by this point.
            if (reader.Region(channels.TryGetValue(0, out var pr) ? pr.Key : "_data", state[0], open.Value)
                is { } regionSnap)
                yield return (open.Value, regionSnap);
            continue;

            SimSnapshot? tick(int number, byte[] payload, DateTime t)
            {
                // A copy is stored so the caller may reuse its buffer.
                state[number] = payload.ToArray();
                if (number != 0 && r.Type == RecordType.Region && channels.TryGetValue(number, out var chan) &&
                    reader.Packet(chan.Key, payload, t) is { } packet)
                    return packet;
                return null;
            }
        }
    }

    private void ReadHeader(byte[] payload)
    {
        using JsonDocument doc = JsonDocument.Parse(payload);
        JsonElement root = doc.RootElement;
        if (root.TryGetProperty("sim", out var sim) && sim.GetString() is { } code) Sim = SimReader.FromCode(code);
        // A missing or non-integer offset defaults to 0.
        UtcOffsetMinutes = root.TryGetProperty("utc_offset_min", out var off) && off.TryGetInt32(out int o) ? o : 0;
        NamesRemoved = root.TryGetProperty("names_removed", out var nr) && nr.ValueKind == JsonValueKind.True;
        Tool = root.TryGetProperty("tool", out var tool) ? tool.GetString() ?? "" : "";

        // The channel table is replaced on every header, not merged.
        channels.Clear();
        if (root.TryGetProperty("channels", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in arr.EnumerateArray())
            {
                // Entries without an integer index or a key are skipped. A missing kind becomes
                // "".
                if (c.TryGetProperty("index", out var i) && i.TryGetInt32(out int idx) &&
                    c.TryGetProperty("key", out var k))
                    channels[idx] = (k.GetString() ?? "", c.TryGetProperty("kind", out var kind) ? kind.GetString() ?? "" : "");
            }
        }
    }
}

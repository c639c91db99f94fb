using System.Buffers.Binary;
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


    /// <summary>
    /// Replays the records the way the live loop read them: each Region record (a key frame, or an
    /// XOR delta against the channel's previous image) goes to the reader under its channel's key,
    /// each Packet datagram to the reader's packet side, each File to its file side. A snapshot is
    /// yielded whenever the reader produces one, at the time of its record.
    /// </summary>
    public IEnumerable<(DateTime Utc, SimSnapshot Snapshot)> Run(IEnumerable<SimRecord> records,
        Func<SimId, SimReader>? readerFor = null)
    {
        readerFor ??= SimReader.For;
        SimReader? reader = null;
        // The last rebuilt image per channel, the base the next delta applies to.
        Dictionary<int, byte[]> images = [];

        foreach (SimRecord r in records)
        {
            if (r.Type == SimRecordType.Header && r.Payload.Length > 0)
            {
                ReadHeader(r.Payload);
                // A second header replaces the reader, and the previous one's state is discarded.
                reader = Sim is { } s ? readerFor(s) : null;
                images.Clear();
                continue;
            }
            // Records before a usable header, or for a sim with no reader, are dropped.
            if (reader == null) continue;

            SimSnapshot? snap = null;
            if (r.Type == SimRecordType.Region && r.Payload.Length >= 3)
            {
                int ch = BinaryPrimitives.ReadUInt16LittleEndian(r.Payload);
                var data = r.Payload.AsSpan(3);
                byte[] image;
                if (r.Payload[2] == (byte)FrameKind.Key)
                    image = data.ToArray();
                else if (images.TryGetValue(ch, out var prev) && prev.Length == data.Length)
                {
                    // A fresh array per frame: the readers keep the buffers they are given.
                    image = new byte[data.Length];
                    for (var i = 0; i < image.Length; i++) image[i] = (byte)(data[i] ^ prev[i]);
                }
                else
                    continue;   // a delta with no key to apply it to
                images[ch] = image;
                if (channels.TryGetValue(ch, out var region))
                    snap = reader.Region(region.Key, image, r.Utc);
            }
            else if (r.Type == SimRecordType.Packet && r.Payload.Length >= 2
                && channels.TryGetValue(BinaryPrimitives.ReadUInt16LittleEndian(r.Payload), out var udp))
            {
                snap = reader.Packet(udp.Key, r.Payload[2..], r.Utc);
            }
            else if (r.Type == SimRecordType.File && r.Payload.Length >= 2)
            {
                int len = BinaryPrimitives.ReadUInt16LittleEndian(r.Payload);
                if (2 + len <= r.Payload.Length)
                    reader.File(System.Text.Encoding.UTF8.GetString(r.Payload, 2, len), r.Payload[(2 + len)..]);
            }

            if (snap != null) yield return (r.Utc, snap);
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

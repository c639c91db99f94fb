using System.Buffers.Binary;
using System.IO.Compression;

namespace WeldeRex.Connectors.Sims.Capture;

/// <summary>
/// The capture format: 8-byte magic, then a gzip stream of timestamped records
/// (1-byte type, 8-byte UTC millis, 4-byte payload length, payload). Region records
/// delta-against-last-seen with a periodic full keyframe — XORing a re-mapping's
/// churn against the previous frame compresses to near nothing, and the key frames
/// let a mid-stream reader join without replaying from the start. The magic lives
/// in <see cref="SimCapFile"/>.
/// </summary>
public sealed class SimCapWriter : IDisposable
{
    private readonly FileStream _file;
    private readonly GZipStream _gz;
    private readonly string _path;
    /// <summary>
    /// One reused header buffer means Write must not run on two threads at once.
    /// </summary>
    private readonly byte[] _header = new byte[1 + 8 + 4];
    private readonly Dictionary<int, byte[]> _last = [];
    private readonly Dictionary<int, DateTime> _lastKeyUtc = [];
    /// <summary>
    /// Grows to the largest region seen and never shrinks, so delta frames don't allocate.
    /// </summary>
    private byte[] _xorScratch = [];

    public SimCapWriter(string path)
    {
        _path = path;
        // CreateNew: a same-second duplicate (rare, e.g. two sims at once) must
        // fail loudly rather than silently stack into one interleaved stream.
        _file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        _file.Write(SimCapFile.Magic);
        _gz = new GZipStream(_file, CompressionLevel.Fastest, leaveOpen: true);
    }

    public string Path => _path;
    /// <summary>
    /// Counts only bytes gzip has already passed to the file, so it lags until Flush.
    /// </summary>
    public long CompressedBytes => _file.Position;
    public TimeSpan KeyEvery { get; init; } = TimeSpan.FromSeconds(10);

    public void Write(SimRecordType type, DateTime utc, ReadOnlySpan<byte> prefix, ReadOnlySpan<byte> payload)
    {
        _header[0] = (byte)type;
        // Timestamps are whole Unix milliseconds; sub-millisecond precision is lost. The
        // DateTimeOffset constructor reads the value by its Kind, so a Local time is converted to
        // UTC.
        BinaryPrimitives.WriteInt64LittleEndian(_header.AsSpan(1), new DateTimeOffset(utc).ToUnixTimeMilliseconds());
        // The length covers prefix and payload together, so a reader splits them by the record
        // type's prefix layout.
        BinaryPrimitives.WriteInt32LittleEndian(_header.AsSpan(9), prefix.Length + payload.Length);
        _gz.Write(_header);
        _gz.Write(prefix);
        _gz.Write(payload);
    }

    public void WriteText(SimRecordType type, DateTime utc, string text) =>
        Write(type, utc, [], System.Text.Encoding.UTF8.GetBytes(text));

    public void WriteRegion(int channel, DateTime utc, ReadOnlySpan<byte> data)
    {
        Span<byte> prefix = stackalloc byte[3];
        // The channel is stored as 16 bits; values above 65535 wrap silently.
        BinaryPrimitives.WriteUInt16LittleEndian(prefix[..2], (ushort)channel);

        // A key frame is forced on a channel's first frame, on any size change (XOR needs equal
        // lengths), and once KeyEvery has passed since the last key, e.g. 10 s by default.
        if (!_last.TryGetValue(channel, out var prev) || prev.Length != data.Length
            || !_lastKeyUtc.TryGetValue(channel, out var keyUtc) || utc - keyUtc >= KeyEvery)
        {
            prefix[2] = 0; // key frame: the full region
            Write(SimRecordType.Region, utc, prefix, data);
            _lastKeyUtc[channel] = utc;
            // Copied because the caller's span may be reused; this copy is later overwritten in
            // place by delta frames.
            _last[channel] = data.ToArray();
            return;
        }

        if (_xorScratch.Length < data.Length) _xorScratch = new byte[data.Length];
        var xor = _xorScratch.AsSpan(0, data.Length);
        // A reader gets the new frame back by XORing this delta with its own previous frame, so
        // frames can't be skipped between keys.
        for (var i = 0; i < data.Length; i++) xor[i] = (byte)(data[i] ^ prev[i]);
        prefix[2] = 1;
        Write(SimRecordType.Region, utc, prefix, xor);
        data.CopyTo(prev); // mutate in place — no per-frame allocation of the previous snapshot
    }

    /// <summary>
    /// A raw network datagram (e.g. rF2's UDP remote-API port), as received — see
    /// protocol/capture-format.md's channel/framing table. No per-channel delta state:
    /// a datagram is self-describing and arrives once, not re-polled.
    /// </summary>
    public void WritePacket(int channel, DateTime utc, ReadOnlySpan<byte> datagram)
    {
        Span<byte> prefix = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(prefix, (ushort)channel);
        Write(SimRecordType.Packet, utc, prefix, datagram);
    }

    /// <summary>
    /// A URL-keyed HTTP GET exchange (e.g. ASSETTO_CORSA_COMPETIZIONE's Broadcasting API) —
    /// prefix: channel 2, status 4, url-length 2, then the UTF-8 URL bytes; payload is the
    /// raw body. No delta compression: a body is a point-in-time poll of a different URL
    /// keyed by channel, not a re-mapped region — see <see cref="WriteRegion"/> for why the
    /// delta scheme exists and doesn't apply here. See protocol/capture-format.md.
    /// </summary>
    public void WriteHttp(int channel, DateTime utc, int status, string url, ReadOnlySpan<byte> body)
    {
        var urlBytes = System.Text.Encoding.UTF8.GetBytes(url);
        // The URL length is stored in 16 bits, so a URL over 65535 UTF-8 bytes would record a
        // wrong length.
        var prefix = new byte[2 + 4 + 2 + urlBytes.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(prefix, (ushort)channel);
        BinaryPrimitives.WriteInt32LittleEndian(prefix.AsSpan(2), status);
        BinaryPrimitives.WriteUInt16LittleEndian(prefix.AsSpan(6), (ushort)urlBytes.Length);
        urlBytes.CopyTo(prefix, 8);
        Write(SimRecordType.Http, utc, prefix, body);
    }

    /// <summary>
    /// A whole-file snapshot (e.g. the Assetto Corsa family's ini config) — prefix:
    /// name-length 2, then the UTF-8 logical name (matching
    /// <see cref="FileRegionSource"/>'s naming); payload is the raw bytes. No delta
    /// compression: one read per recorded key change, not polled continuously. See
    /// protocol/capture-format.md.
    /// </summary>
    public void WriteFile(DateTime utc, string name, ReadOnlySpan<byte> bytes)
    {
        var nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
        var prefix = new byte[2 + nameBytes.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(prefix, (ushort)nameBytes.Length);
        nameBytes.CopyTo(prefix, 2);
        Write(SimRecordType.File, utc, prefix, bytes);
    }

    public void Flush()
    {
        _gz.Flush();
        // Only reaches the OS; without flushToDisk a power loss can still drop buffered data.
        _file.Flush(flushToDisk: false);
    }

    public void Dispose()
    {
        // The gzip stream must be disposed before the file, or the trailer is written to a closed
        // stream and the capture can't be read to the end.
        _gz.Dispose(); // writes the gzip trailer and flushes to _file
        _file.Dispose();
    }
}

using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;

namespace WeldeRex.Connectors.Sims.Capture;

/// Streams a capture back out: readers get a delta applied to the previous snapshot for them.
public static class SimCapReader
{
    public static IEnumerable<SimRecord> Read(string path)
    {
        using var file = File.OpenRead(path);
        foreach (var record in Read(file, path))
            yield return record;
    }

    /// <summary>
    /// The file is an 8-byte magic followed by a gzip stream of records, each with a 13-byte
    /// prefix: type (1 byte), Unix milliseconds (i64 LE) and payload length (i32 LE).
    /// </summary>
    public static IEnumerable<SimRecord> Read(Stream file, string label = "the stream")
    {
        var head = new byte[8];
        if (file.ReadAtLeast(head, 8, throwOnEndOfStream: false) != 8 || !head.AsSpan().SequenceEqual(SimCapFile.Magic))
            throw new InvalidDataException($"{label} is not a Allavel sim capture");

        // leaveOpen keeps the caller's stream alive after enumeration, since the stream is owned
        // by whoever passed it in.
        using var gz = new GZipStream(file, CompressionMode.Decompress, leaveOpen: true);
        var prefix = new byte[13];
        while (true)
        {
            SimRecord record;
            try
            {
                // A short read here means the writer stopped mid-record, so the partial record is
                // dropped rather than reported.
                if (gz.ReadAtLeast(prefix, 13, throwOnEndOfStream: false) != 13)
                    yield break;
                var length = BinaryPrimitives.ReadInt32LittleEndian(prefix.AsSpan(9));
                // A negative length or one above 64 MiB is treated as the end of the capture, so a
                // corrupt prefix cannot force a huge allocation.
                if (length < 0 || length > 64 * 1024 * 1024)
                    yield break;
                var payload = new byte[length];
                if (gz.ReadAtLeast(payload, length, throwOnEndOfStream: false) != length)
                    yield break;

                // Unknown type bytes are still cast and passed through; callers filter on the type
                // they want.
                record = new SimRecord(
                    (SimRecordType)prefix[0],
                    DateTimeOffset.FromUnixTimeMilliseconds(BinaryPrimitives.ReadInt64LittleEndian(prefix.AsSpan(1))).UtcDateTime,
                    payload);
            }
            catch (InvalidDataException)   // truncated gzip: record nothing, just stop
            {
                yield break;
            }
            catch (EndOfStreamException)
            {
                yield break;
            }

            yield return record;
        }
    }

    /// Region records arrive delta-coded against the previous snapshot of that region; out the other
    /// end comes the payload that was originally there. Any reader has to know this to use
    /// Region records at all, which is why it lives here and not in each tool that wants bytes.
    public static IEnumerable<RegionFrame> Regions(IEnumerable<SimRecord> records)
    {
        // Keyed by region offset, holding the last rebuilt image of that region, so several
        // regions can interleave in one capture.
        var last = new Dictionary<int, byte[]>();
        foreach (var r in records)
        {
            // Fewer than 3 bytes cannot hold the u16 offset and the kind byte.
            if (r.Type != SimRecordType.Region || r.Payload.Length < 3)
                continue;
            var offset = BinaryPrimitives.ReadUInt16LittleEndian(r.Payload);
            var data = r.Payload.AsSpan(3);

            if (r.Payload[2] == (byte)FrameKind.Key)
            {
                // A key frame replaces the stored image outright, so a capture can recover from
                // any earlier gap at its next key.
                last[offset] = data.ToArray();
                yield return new RegionFrame(offset, r.Utc, true, last[offset]);
                continue;
            }

            // A delta is skipped if no key was seen for that offset or the region changed size;
            // XOR only works byte for byte on equal lengths.
            if (!last.TryGetValue(offset, out var key) || key.Length != data.Length)
                continue;   // a delta with no key to apply it to
            // Each byte of the delta is XORed with the previous image, e.g. previous 0x0F and
            // delta 0x03 give 0x0C; unchanged bytes have a delta of zero.
            var image = new byte[data.Length];
            for (var i = 0; i < image.Length; i++)
                image[i] = (byte)(data[i] ^ key[i]);
            // The rebuilt image becomes the base for the next delta, so one dropped delta corrupts
            // every later frame until the next key.
            last[offset] = image;
            yield return new RegionFrame(offset, r.Utc, false, image);
        }
    }
}

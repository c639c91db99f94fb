using System.Buffers.Binary;
using System.Collections;
using System.IO.Compression;

namespace WeldeRex.Connectors.IRacing.Sdk;

/// <summary>The capture file's extension and the magic bytes that open it.</summary>
public static class CaptureFile
{
    public const string Extension = ".ircap";

    public static ReadOnlySpan<byte> Magic => "RVIRCAP1"u8;
}

/// <summary>
/// Writes a capture: the eight magic bytes open the file, the rest is gzip. Each record is a
/// thirteen-byte header (the record type, the UTC timestamp in Unix milliseconds and the
/// little-endian int32 length of what follows), then the prefix, then the payload.
/// </summary>
public sealed class CaptureWriter : IDisposable
{
    private readonly FileStream _raw;
    private readonly GZipStream _gz;
    private readonly byte[] _header = new byte[13];
    private readonly string _path;

    /// <param name="path">Created fresh; the file must not exist yet.</param>
    public CaptureWriter(string path)
    {
        _path = path;
        // CreateNew throws if the file exists, so an earlier capture is never overwritten.
        // FileShare.Read lets a reader open it while recording goes on.
        _raw = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        // The magic is written raw, before gzip wraps the stream, so a reader can check it without
        // decompressing anything.
        _raw.Write(CaptureFile.Magic);
        // leaveOpen lets Dispose close gzip first and the file afterwards.
        _gz = new GZipStream(_raw, CompressionLevel.Fastest, leaveOpen: true);
    }

    public string Path => _path;

    /// <summary>
    /// The bytes written to the file so far, magic and compressed records included.
    /// </summary>
    public long CompressedBytes => _raw.Position;

    /// <summary>Appends one record; <paramref name="prefix"/> rides between the header and the payload
    /// and is counted in the record's length together with the payload.</summary>
    public void Write(RecordType type, DateTime utc, ReadOnlySpan<byte> prefix, ReadOnlySpan<byte> payload)
    {
        _header[0] = (byte)type;
        // A Local or Unspecified utc is shifted by the local offset here, so callers should pass a
        // value of Kind Utc.
        BinaryPrimitives.WriteInt64LittleEndian(_header.AsSpan(1), new DateTimeOffset(utc).ToUnixTimeMilliseconds());
        // A 4-byte prefix with a 100-byte payload gives a length of 104.
        BinaryPrimitives.WriteInt32LittleEndian(_header.AsSpan(9), prefix.Length + payload.Length);

        _gz.Write(_header);
        _gz.Write(prefix);
        _gz.Write(payload);
    }

    /// <summary>Appends one record whose prefix is a single little-endian int32.</summary>
    public void WriteInt32Prefixed(RecordType type, DateTime utc, int value, ReadOnlySpan<byte> payload)
    {
        // The prefix lives on the stack, so no array is allocated per record.
        Span<byte> prefix = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, value);
        Write(type, utc, prefix, payload);
    }

    /// <summary>Appends one record carrying a UTF-8 string (a session-info snapshot).</summary>
    public void WriteText(RecordType type, DateTime utc, string text)
        => Write(type, utc, [], System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>Pushes the compressed bytes written so far out to the file.</summary>
    public void Flush()
    {
        _gz.Flush();
        _raw.Flush();
    }

    public void Dispose()
    {
        // gzip is disposed first so its final block and trailer land in _raw before the file
        // closes.
        _gz.Dispose();
        _raw.Dispose();
    }
}

/// <summary>One record read back from a capture.</summary>
public sealed record CaptureRecord(RecordType Type, DateTime Utc, byte[] Payload);

/// <summary>
/// Reads a capture back, decompressing as it goes, one record at a time; a file cut short ends at the last
/// whole record it holds. A length field above 64 MiB ends the read, so a corrupt length can't ask for gigabytes.
/// </summary>
public static class CaptureReader
{
    public static IEnumerable<CaptureRecord> Read(string path)
    {
        using FileStream file = File.OpenRead(path);
        // Reading is lazy, and the file stays open until enumeration finishes or the enumerator is
        // disposed.
        foreach (CaptureRecord record in Read(file, path))
            yield return record;
    }

    /// <summary>The same records off a stream already open; the label names the thing read in a failure.</summary>
    public static IEnumerable<CaptureRecord> Read(System.IO.Stream file, string label = "the stream")
    {
        byte[] magic = new byte[8];
        // A file too short for the magic, or one starting with other bytes, is rejected before any
        // decompression.
        if (file.ReadAtLeast(magic, magic.Length, throwOnEndOfStream: false) != magic.Length || !magic.AsSpan().SequenceEqual(CaptureFile.Magic))
            throw new InvalidDataException($"{label} is not a Allavel iRacing capture");

        using GZipStream gz = new(file, CompressionMode.Decompress, leaveOpen: true);
        byte[] header = new byte[13];
        while (true)
        {
            byte[] payload;
            DateTime utc;
            int length;
            try
            {
                // A clean end and a partial header both end the read, and every record already
                // yielded stands.
                if (gz.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) != header.Length) yield break;

                length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(9));
                // 64 MiB is 67,108,864 bytes. A negative length stops the read too.
                if (length is < 0 or > 64 * 1024 * 1024) yield break;

                payload = new byte[length];
                if (gz.ReadAtLeast(payload, length, throwOnEndOfStream: false) != length) yield break;
            }
            catch (InvalidDataException) { yield break; }
            catch (EndOfStreamException) { yield break; }

            // The stored milliseconds count from the Unix epoch in UTC.
            DateTimeOffset u = DateTimeOffset.FromUnixTimeMilliseconds(BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(1)));
            utc = u.UtcDateTime;
            yield return new CaptureRecord((RecordType)header[0], utc, payload);
        }
    }
}

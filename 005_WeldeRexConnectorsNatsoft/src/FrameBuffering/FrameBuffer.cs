using WeldeRex.Connectors.Natsoft.Framing;

namespace FrameBuffering;

/// <summary>
/// Cuts the raw byte stream into <c>!@#</c>-headed blocks: a three-byte marker, a
/// five-digit payload length and a two-byte packet id, then the payload. Each block is
/// checked against the packet-ID chain as it is taken.
/// </summary>
internal sealed class FrameBuffer
{
    /// <summary>
    /// 3 marker bytes, 5 length digits and 2 packet-ID bytes make 10.
    /// </summary>
    private const int HeaderLength = 10;

    private static readonly byte[] Marker = "!@#"u8.ToArray();

    private byte[] _buffer = new byte[65536];
    private int _start;
    private int _end;
    private long _totalBytes;
    private readonly PacketIdChain _chain = new();

    public PacketIdChain Chain => _chain;

    /// <summary>The break found by the last block taken, or null.</summary>
    public PacketChainBreak? LastBreak { get; private set; }

    /// <summary>Bytes written but not yet taken as a block.</summary>
    public ReadOnlySpan<byte> Pending => _buffer.AsSpan(_start, _end - _start);

    public void Write(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return;
        }

        if (_end + data.Length > _buffer.Length)
        {
            Compact();
            if (_end + data.Length > _buffer.Length)
            {
                // Growth at least doubles the buffer, so repeated large writes are amortised, and
                // it never grows less than the data needs.
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _end + data.Length));
            }
        }

        data.CopyTo(_buffer.AsSpan(_end));
        _end += data.Length;
        _totalBytes += data.Length;
    }

    /// <summary>The next whole block, header included, or null when none is complete yet.</summary>
    public byte[]? ReadRecord()
    {
        int available;
        Span<byte> window;
        int length;
        while (true)
        {
            available = _end - _start;
            if (available == 0)
            {
                return null;
            }

            window = _buffer.AsSpan(_start, available);
            // With fewer than three bytes, only the part present is compared, so a marker split
            // across writes is kept and not skipped.
            int prefix = Math.Min(available, Marker.Length);
            if (!window[..prefix].SequenceEqual(Marker.AsSpan(0, prefix)))
            {
                SkipToNextMarker();
                continue;
            }

            if (available < HeaderLength)
            {
                return null;
            }

            // Bytes 3 to 7 hold the length. Five decimal digits cap the payload at 99999, so the
            // value cannot overflow an int.
            if (TryParseDigits(window.Slice(3, 5), out length))
            {
                break;
            }

            // A marker without a readable length is not a header.
            _start++;
            SkipToNextMarker();
        }

        if (available < HeaderLength + length)
        {
            return null;
        }

        byte[] block = window[..(HeaderLength + length)].ToArray();
        // Bytes 8 and 9 are the packet ID. The offset is the stream position where this block
        // started, counted from the last Reset.
        LastBreak = _chain.Check(block[8], block[9], _totalBytes - available);
        _start += block.Length;
        if (_start == _end)
        {
            // Rewinding when the buffer is drained keeps later writes from needing to compact.
            _start = 0;
            _end = 0;
        }
        return block;
    }

    public void Reset()
    {
        _start = 0;
        _end = 0;
        _totalBytes = 0;
        LastBreak = null;
        _chain.Reset();
    }

    private void SkipToNextMarker()
    {
        int from = _start + 1;
        if (from >= _end)
        {
            KeepMarkerTail();
            return;
        }

        int index = _buffer.AsSpan(from, _end - from).IndexOf(Marker);
        if (index < 0)
        {
            KeepMarkerTail();
            return;
        }

        _start = from + index;
    }

    // Keeps only a trailing partial marker, which the next write may complete.
    private void KeepMarkerTail()
    {
        int kept = 0;
        // Only up to two bytes are kept, since three would be a whole marker, and a whole marker
        // is found by the search instead.
        for (int length = Math.Min(2, _end - _start); length > 0; length--)
        {
            if (_buffer.AsSpan(_end - length, length).SequenceEqual(Marker.AsSpan(0, length)))
            {
                kept = length;
                break;
            }
        }

        _start = _end - kept;
        if (kept == 0)
        {
            // With no partial marker left, the junk is discarded and the buffer restarts at zero.
            _start = 0;
            _end = 0;
        }
    }

    private void Compact()
    {
        if (_start == 0)
        {
            return;
        }

        int remaining = _end - _start;
        if (remaining > 0)
        {
            Buffer.BlockCopy(_buffer, _start, _buffer, 0, remaining);
        }

        _start = 0;
        _end = remaining;
    }

    private static bool TryParseDigits(ReadOnlySpan<byte> digits, out int value)
    {
        value = 0;
        foreach (byte digit in digits)
        {
            if (digit < (byte)'0' || digit > (byte)'9')
            {
                return false;
            }
            // The digits were checked to be 0 to 9 just above, so subtracting '0' gives the
            // digit's value.
            value = value * 10 + (digit - '0');
        }
        return true;
    }
}

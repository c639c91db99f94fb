namespace WeldeRex.Connectors.Natsoft.Framing;

using System.Text;

/// <summary>
/// Splits a Natsoft byte stream into records.
///
/// `!@#` followed by five ASCII digits of payload length, the two packet-ID
/// bytes and the payload.
/// </summary>
public sealed class NatsoftFramer
{
    /// <summary>
    /// Three magic bytes, five length digits and two packet-ID bytes: 3 + 5 + 2 = 10.
    /// </summary>
    public const int HeaderLength = 10;

    private static readonly byte[] Magic = "!@#"u8.ToArray();

    private byte[] buffer = new byte[64 * 1024];
    /// <summary>
    /// Unconsumed bytes lie in buffer[from, used). Compact moves them back to offset 0.
    /// </summary>
    private int from, used;
    /// <summary>
    /// Counts every byte fed since the last Reset, so absolute offsets can be worked out from it.
    /// </summary>
    private long fedBytes;
    private readonly PacketIdChain chain = new();

    /// <summary>Records handed out so far.</summary>
    public long Records { get; private set; }

    /// <summary>The packet-ID chain the records' headers are checked against.</summary>
    public PacketIdChain Chain => chain;

    /// <summary>The breaks found in the last Feed call.</summary>
    public IReadOnlyList<PacketChainBreak> LastFeedBreaks => lastFeedBreaks ?? [];

    private List<PacketChainBreak>? lastFeedBreaks;
    /// <summary>
    /// Restores the lifetime counters without touching the buffer or the chain.
    /// </summary>
    internal void SetCounters(long records, long resyncs) => (Records, Resyncs) = (records, resyncs);

    /// <summary>
    /// Number of times the framer lost its place and scanned ahead for the
    /// next `!@#`.
    /// </summary>
    public long Resyncs { get; private set; }

    /// <summary>Bytes held waiting for the rest of a record.</summary>
    public int Pending => used - from;

    public IReadOnlyList<string> Feed(ReadOnlySpan<byte> data)
    {
        Append(data);
        // The breaks list only describes this call. It stays null unless a break occurs, and the
        // property then reports it as empty.
        lastFeedBreaks = null;

        var payloads = new List<string>();
        while (true)
        {
            var available = used - from;
            if (available < HeaderLength)
            {
                // a partial match of the magic may be a record's header
                // split across reads
                if (available <= 0 || HoldsMagicPrefix())
                {
                    break;
                }

                // A short tail that cannot begin the magic is given up. The framer resyncs to any
                // later `!@#`, or else keeps only a possible magic prefix.
                var keep = ResyncFrom(from + 1);
                Resyncs++;
                if (keep < 0)
                {
                    KeepTail();
                    break;
                }

                from = keep;
                continue;
            }

            var header = buffer.AsSpan(from, available);
            if (!header[..Magic.Length].SequenceEqual(Magic))
            {
                // not at a record: skip ahead to the next magic
                var keep = ResyncFrom(from + 1);
                Resyncs++;
                if (keep < 0)
                {
                    KeepTail();
                    break;
                }

                from = keep;
                continue;
            }

            // The five digits allow lengths from 0 to 99999, so the int cannot overflow.
            if (!TryParseLength(header.Slice(3, 5), out var length))
            {
                // magic followed by a non-digit length; step past it
                from++;
                Resyncs++;
                continue;
            }

            // The record is incomplete. The framer waits for more bytes, keeping the header in
            // place so the chain is not checked twice.
            if (available < HeaderLength + length)
            {
                break;
            }

            // bytes 8-9 carry the packet IDs
            if (chain.Check(header[8], header[9], fedBytes - available) is { } chainBreak)
            {
                (lastFeedBreaks ??= []).Add(chainBreak);
            }

            payloads.Add(Encoding.UTF8.GetString(header.Slice(HeaderLength, length)));
            from += HeaderLength + length;
            Records++;
        }

        // Consumed bytes are dropped at the end of every call, so the next Append has room at the
        // tail.
        Compact();
        return payloads;
    }

    /// <summary>
    /// Clears the stream buffer and the packet-ID chain - which holds the
    /// previous byte across feeds - but keeps the lifetime counters.
    /// </summary>
    public void Reset()
    {
        from = 0;
        used = 0;
        fedBytes = 0;
        lastFeedBreaks = null;
        chain.Reset();
    }

    /// <summary>Wraps one payload in a header of exactly ten bytes.</summary>
    public static byte[] Frame(string payload)
    {
        var body = Encoding.UTF8.GetBytes(payload);
        // The length field has only five digits.
        if (body.Length > 99_999)
        {
            throw new ArgumentException("Natsoft payloads are at most 99999 bytes.", nameof(payload));
        }

        var record = new byte[HeaderLength + body.Length];
        Magic.CopyTo(record, 0);
        Encoding.ASCII.GetBytes(body.Length.ToString("D5", System.Globalization.CultureInfo.InvariantCulture)).CopyTo(record, 3);
        // Frames are written with both IDs absent, so the chain sees them as records outside any
        // chain.
        record[8] = (byte)'=';
        record[9] = (byte)'=';
        body.CopyTo(record, HeaderLength);
        return record;
    }

    /// <summary>
    /// Cuts a record dump into its records as slices of the memory handed in.
    /// Bytes that do not start a record are skipped; an incomplete last
    /// record is dropped.
    /// </summary>
    public static IEnumerable<ReadOnlyMemory<byte>> SplitFrames(ReadOnlyMemory<byte> file)
    {
        var at = 0;
        while (at + HeaderLength <= file.Length)
        {
            // The span is fetched inside the loop because a Span cannot be held across a yield.
            var bytes = file.Span;
            if (!bytes[at..(at + 3)].SequenceEqual(Magic) || !TryParseLength(bytes.Slice(at + 3, 5), out var length))
            {
                // A magic with a bad length is stepped past by one byte, the same as in Feed.
                var next = bytes[(at + 1)..].IndexOf(Magic);
                if (next < 0)
                {
                    break;
                }

                at += 1 + next;
                continue;
            }

            if (at + HeaderLength + length > bytes.Length)
            {
                // the last record is incomplete
                break;
            }

            yield return file.Slice(at, HeaderLength + length);
            at += HeaderLength + length;
        }
    }

    private static bool TryParseLength(ReadOnlySpan<byte> digits, out int value)
    {
        value = 0;
        foreach (var b in digits)
        {
            if (b is < (byte)'0' or > (byte)'9')
            {
                return false;
            }

            value = value * 10 + (b - '0');
        }

        return true;
    }

    private bool HoldsMagicPrefix()
    {
        var held = Math.Min(used - from, Magic.Length);
        return buffer.AsSpan(from, held).SequenceEqual(Magic.AsSpan(0, held));
    }

    private int ResyncFrom(int start)
    {
        if (start >= used)
        {
            return -1;
        }

        var idx = buffer.AsSpan(start, used - start).IndexOf(Magic);
        return idx < 0 ? -1 : start + idx;
    }

    private void KeepTail()
    {
        // keep up to two trailing bytes: they may be the first part of a `!@#`
        // whose remainder is still in flight
        var keep = 0;
        // At most two bytes are kept: a whole `!@#` at the tail would already have been found by
        // the resync scan.
        for (var n = Math.Min(Magic.Length - 1, used - from); n > 0; n--)
        {
            if (buffer.AsSpan(used - n, n).SequenceEqual(Magic.AsSpan(0, n)))
            {
                keep = n;
                break;
            }
        }

        from = used - keep;
    }

    private void Append(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return;
        }

        if (used + data.Length > buffer.Length)
        {
            Compact();
            if (used + data.Length > buffer.Length)
            {
                // The buffer at least doubles, so repeated large feeds cost amortised linear
                // copying.
                Array.Resize(ref buffer, Math.Max(buffer.Length * 2, used + data.Length));
            }
        }

        data.CopyTo(buffer.AsSpan(used));
        used += data.Length;
        fedBytes += data.Length;
    }

    private void Compact()
    {
        if (from == 0)
        {
            return;
        }

        var len = used - from;
        if (len > 0)
        {
            Buffer.BlockCopy(buffer, from, buffer, 0, len);
        }

        from = 0;
        used = len;
    }
}

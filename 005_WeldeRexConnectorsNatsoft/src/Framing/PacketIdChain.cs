namespace WeldeRex.Connectors.Natsoft.Framing;

/// <summary>
/// Packet IDs as carried in bytes 8-9 of a Natsoft record.
/// </summary>
public static class PacketId
{
    /// <summary>The absent-ID marker.</summary>
    public const char None = '=';

    /// <summary>The IDs in order: capitals, then small letters.</summary>
    public const string Order = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    public static bool IsId(char c) => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z');

    /// <summary>The next ID, wrapping z back to A.</summary>
    public static char Next(char id) => id switch
    {
        'Z' => 'a',
        'z' => 'A',
        _ when IsId(id) => (char)(id + 1),
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, "not a packet ID"),
    };

    /// <summary>The previous ID, wrapping A back to z.</summary>
    public static char Previous(char id) => id switch
    {
        'A' => 'z',
        'a' => 'Z',
        _ when IsId(id) => (char)(id - 1),
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, "not a packet ID"),
    };
}

/// <summary>A place where the packet-ID chain of a feed broke.</summary>
public sealed record PacketChainBreak
{
    /// <summary>1-based record number in the fed bytes.</summary>
    public long Packet { get; init; }

    /// <summary>Byte offset of the record's `!` in the fed bytes.</summary>
    public long Offset { get; init; }

    /// <summary>What the chain expected - one character, or `=`.</summary>
    public string Expected { get; init; } = "";

    /// <summary>What the record's header carried.</summary>
    public string Seen { get; init; } = "";

    /// <summary>The record's bytes 8-9, unprintable ones shown as `?`.</summary>
    public string Header { get; init; } = "";

    public string Description { get; init; } = "";
}

/// <summary>
/// Follows the packet IDs of a Natsoft feed record by record and reports
/// where the chain breaks.
/// </summary>
public sealed class PacketIdChain
{
    private char? previous;

    /// <summary>
    /// Whether a chain is currently in progress - a record carrying an ID has
    /// been seen since the last reset.
    /// </summary>
    private bool inChain;

    /// <summary>
    /// Records examined since the last reset; a break names its record by
    /// this count.
    /// </summary>
    private long examined;

    public long Packets { get; private set; }
    public long Breaks { get; private set; }

    /// <summary>Chains joined part-way: an ID seen with no chain before it.</summary>
    public long Joins { get; private set; }

    public PacketChainBreak? LastBreak { get; private set; }

    /// <summary>
    /// Checks one record's two header bytes - <c>previous</c> at byte 8,
    /// <c>next</c> at byte 9.
    /// </summary>
    public PacketChainBreak? Check(byte previous, byte next, long offset)
    {
        Packets++;
        examined++;

        var p = (char)previous;
        var n = (char)next;
        var header = new string(new[] { Printable(p), Printable(n) });

        // A bad header byte also drops the expected ID, so the next record starts without a chain
        // to continue.
        if ((p != PacketId.None && !PacketId.IsId(p)) || (n != PacketId.None && !PacketId.IsId(n)))
        {
            // a header byte that is neither an ID nor `=`
            var expectedId = this.previous?.ToString() ?? PacketId.None.ToString();
            this.previous = null;
            return Break(offset, expectedId, "?", header, $"unreadable packet ID header '{header}'");
        }

        var header0 = p == PacketId.None && n == PacketId.None;
        // The ID this record carries is the one after its first header byte. A first byte of `=`
        // means a fresh chain that starts at A.
        var sent = p == PacketId.None ? 'A' : PacketId.Next(p);
        var seen = header0 ? PacketId.None.ToString() : sent.ToString();

        PacketChainBreak? fault = null;
        if (this.previous is { } expected)
        {
            if (p == PacketId.None)
            {
                // a record outside any chain between two chained ones
                fault = Break(offset, expected.ToString(), header0 ? PacketId.None.ToString() : "A", header
                    , $"packet-ID chain broken: expected {expected}, saw {(header0 ? "a packet outside any chain" : "a new chain (A)")}");
            }
            else if (sent != expected)
            {
                fault = Break(offset, expected.ToString(), seen, header
                    , $"packet-ID chain broken: expected {expected}, saw {sent}");
            }
        }
        else if (p != PacketId.None)
        {
            // an ID with no chain to continue: before any chain it joins the
            // feed part-way, afterwards it is a break
            if (!inChain)
            {
                Joins++;
            }
            else
            {
                fault = Break(offset, PacketId.None.ToString(), seen, header, $"packet-ID chain broken: saw {sent} (previous {p}) with no chain open");
            }
        }

        // the record's second ID must follow its first
        if (fault is null && n != PacketId.None && n != PacketId.Next(sent))
        {
            fault = Break(offset, PacketId.Next(sent).ToString(), n.ToString(), header
                , $"packet-ID header '{header}' does not link: after {sent} comes {PacketId.Next(sent)}, not {n}");
        }

        if (!header0)
        {
            inChain = true;
        }

        // The second ID becomes the expectation for the next record. An `=` closes the chain.
        this.previous = n == PacketId.None ? null : n;
        return fault;
    }

    public void Reset()
    {
        previous = null;
        inChain = false;
        // Packets, Breaks and Joins are lifetime totals and survive a Reset. Only the per-feed
        // record count restarts.
        examined = 0;
    }

    private PacketChainBreak Break(long offset, string expected, string seen, string header, string description)
    {
        Breaks++;
        var b = new PacketChainBreak
        {
            Packet = examined,
            Offset = offset,
            Expected = expected,
            Seen = seen,
            Header = header,
            Description = $"{description} at packet {examined} (byte {offset})",
        };
        LastBreak = b;
        return b;
    }

    /// <summary>
    /// Only printable ASCII is kept as it is, so the description and header text stay readable.
    /// </summary>
    private static char Printable(char c) => c is >= (char)0x20 and <= (char)0x7E ? c : '?';
}

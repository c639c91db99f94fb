using System.Buffers.Binary;
using System.Text;

namespace WeldeRex.Connectors.Sims.Live;

/// <summary>Builds and reads the messages of ACC's broadcasting protocol: registration, the
/// connection-scoped requests, and the car indexes in inbound packets.</summary>
public static class AccRequests
{
    public const byte ProtocolVersion = 4;
    public const byte Register = 1, Unregister = 9, RequestEntryList = 10, RequestTrackData = 11;

    /// <summary>Outbound 1: type byte, protocol byte, then the strings (u16 LE byte length + UTF-8) and
    /// the update interval as an LE int.</summary>
    public static byte[] RegisterRequest(string displayName, string connectionPassword, int msUpdateInterval, string commandPassword)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(Register); ms.WriteByte(ProtocolVersion);
        // Field order matters: name, connection password, interval, then command password.
        Put(displayName); Put(connectionPassword);
        Span<byte> four = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(four, msUpdateInterval); ms.Write(four);
        Put(commandPassword);
        return ms.ToArray();

        // The length is cast to ushort, so a string over 65535 UTF-8 bytes would get a wrapped
        // length prefix.
        void Put(string s) { var b = Encoding.UTF8.GetBytes(s); Span<byte> two = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(two, (ushort)b.Length); ms.Write(two); ms.Write(b); }
    }

    /// <summary>Outbounds 10/11/9: one type byte + the LE connectionId.</summary>
    public static byte[] Request(byte type, int connectionId)
    {
        // One byte of type followed by four bytes of connection id, five bytes in all.
        var frame = new byte[] { type, 0, 0, 0, 0 };
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1), connectionId);
        return frame;
    }

    /// <summary>Inbound 1 → (connectionId, success, isReadonly, errorMessage). A message that does not fit the
    /// packet reads as empty.</summary>
    public static (int ConnectionId, bool Success, bool IsReadonly, string Message)? ReadRegistration(ReadOnlySpan<byte> p)
    {
        // Nine bytes are needed: type, 4-byte id, success flag, readonly flag, then the u16
        // message length.
        if (p.Length < 9 || p[0] != 1) return null;
        int id = BinaryPrimitives.ReadInt32LittleEndian(p[1..]);
        bool ok = p[5] > 0;
        bool ro = p[6] > 0;
        int len = BinaryPrimitives.ReadUInt16LittleEndian(p[7..]);
        // A length that runs past the packet yields an empty message instead of throwing.
        return (id, ok, ro, 9 + len <= p.Length ? Encoding.UTF8.GetString(p.Slice(9, len)) : "");
    }

    /// <summary>Inbound 3: the u16 car index at bytes 1-2.</summary>
    public static int? CarIndex(ReadOnlySpan<byte> p) => p.Length >= 3 && p[0] == 3 ? BinaryPrimitives.ReadUInt16LittleEndian(p[1..]) : null;

    /// <summary>Inbound 4: u16 count at bytes 5-6, then that many u16 car indexes, as far as the packet
    /// holds them.</summary>
    public static IEnumerable<int> EntryListCars(byte[] p)
    {
        if (p.Length < 7 || p[0] != 4) yield break;
        int n = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(5));
        // Stops at the packet's end even when the stated count is larger, so a truncated packet
        // gives only the indexes it holds.
        for (int i = 0; i < n && 7 + i * 2 + 2 <= p.Length; i++)
            yield return BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(7 + i * 2));
    }
}

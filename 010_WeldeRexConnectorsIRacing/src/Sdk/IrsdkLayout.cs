/*
 * Turns raw bytes copied out of the iRacing shared memory into typed values. ReadHeader yields the
 * header with its four swap slots, Latest picks the freshest slot among them, and ReadVarHeaders
 * slices the fixed-size variable records. All integers are read little-endian, and all text is
 * NUL-terminated Latin-1.
 */
using System.Buffers.Binary;
using System.Text;

namespace WeldeRex.Connectors.IRacing.Sdk;

/// <summary>The iRacing SDK's shared memory layout: the names of its memory map and data-valid event, its struct sizes, and readers for the header, the variable headers and the session info.</summary>
public static class IrsdkLayout
{
    public const string MemMapName = @"Local\IRSDKMemMapFileName";
    public const string DataValidEventName = @"Local\IRSDKDataValidEvent";

    public const int HeaderSize = 112;
    public const int VarHeaderSize = 144;
    public const int MaxBufs = 4;

    public const int StatusConnected = 1;

    public static IrsdkHeader ReadHeader(ReadOnlySpan<byte> b)
    {
        if (b.Length < HeaderSize) throw new ArgumentException($"header needs {HeaderSize} bytes, got {b.Length}");

        // The header is copied into an array because the local I32 function cannot capture a span.
        byte[] bytes = b[..HeaderSize].ToArray();
        int I32(int off) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(off));

        IrsdkVarBuf[] bufs = new IrsdkVarBuf[MaxBufs];
        // Each slot takes 16 bytes from offset 48, tick count first, then offset: slot 2 reads its
        // ticks at 80 and its offset at 84.
        for (int i = 0; i < MaxBufs; i++)
            bufs[i] = new IrsdkVarBuf(I32(48 + i * 16), I32(52 + i * 16));

        return new IrsdkHeader(
            I32(0),
            I32(4),
            I32(8),
            I32(12),
            I32(16),
            I32(20),
            I32(24),
            I32(28),
            I32(32),
            I32(36),
            bufs);
    }

    public static IReadOnlyList<IrsdkVar> ReadVarHeaders(ReadOnlySpan<byte> b, int numVars)
    {
        List<IrsdkVar> list = new(numVars);
        for (int i = 0; i < numVars; i++)
        {
            // Slice throws when b holds fewer than numVars times 144 bytes.
            ReadOnlySpan<byte> v = b.Slice(i * VarHeaderSize, VarHeaderSize);
            list.Add(new IrsdkVar(
                Type: (IrsdkVarType)BinaryPrimitives.ReadInt32LittleEndian(v),
                Offset: BinaryPrimitives.ReadInt32LittleEndian(v[4..]),
                Count: BinaryPrimitives.ReadInt32LittleEndian(v[8..]),
                CountAsTime: v[12] != 0,
                Name: CString(v.Slice(16, 32)),
                Unit: CString(v.Slice(112, 32)),
                Desc: CString(v.Slice(48, 64))));
        }
        return list;
    }

    public static string SessionInfo(ReadOnlySpan<byte> slot) => CString(slot);

    public static IrsdkVarBuf Latest(IrsdkHeader h)
    {
        IrsdkVarBuf best = h.VarBufs[0];
        // The clamp keeps a NumBuf of zero or below on slot 0 and never reads past four slots; on
        // equal ticks the earlier slot wins.
        for (int i = 1; i < Math.Clamp(h.NumBuf, 1, MaxBufs); i++)
            if (h.VarBufs[i].TickCount > best.TickCount) best = h.VarBufs[i];
        return best;
    }

    public static int Size(IrsdkVarType t) => t switch
    {
        IrsdkVarType.Char or IrsdkVarType.Bool => 1,
        IrsdkVarType.Double => 8,
        _ => 4,      // int, bitField, float
    };

    private static string CString(ReadOnlySpan<byte> b)
    {
        // With no NUL, the whole span becomes the string.
        int nul = b.IndexOf((byte)0);
        return Encoding.Latin1.GetString(nul < 0 ? b : b[..nul]);
    }
}

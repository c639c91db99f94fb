// Stands in for the iRacing sim's shared memory (the SDK's memory map and data-valid event), which
// exists only while the sim runs on Windows. It serves the header, the variables, the session info
// and each telemetry frame of an .ircap capture from a byte image laid out as the sim lays its
// memory, one frame per WaitForData.
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using WeldeRex.Connectors.IRacing.Decoding;
using WeldeRex.Connectors.IRacing.Sdk;

namespace WeldeRex.Stubs.IRacingSdk;

public sealed class CaptureSdkSource : ISdkSource
{
    private const int SessionInfoRoom = 128 * 1024;

    private readonly IEnumerator<CaptureRecord> records;
    private byte[] image = new byte[IrsdkLayout.HeaderSize];
    private int sessionInfoUpdate;
    private bool open;

    public CaptureSdkSource(string capturePath) => records = CaptureReader.Read(capturePath).GetEnumerator();

    /// <summary>Set once every frame of the capture has been served.</summary>
    public ManualResetEventSlim Drained { get; } = new();

    public bool IsOpen => open;
    public bool TryOpen() => open = true;
    public void Close() => open = false;

    /// <summary>Moves the memory on to the capture's next telemetry frame, taking in any header
    /// and session info before it; false (after the wait) once the capture is spent.</summary>
    public bool WaitForData(int timeoutMs)
    {
        while (records.MoveNext())
        {
            CaptureRecord r = records.Current;
            switch (r.Type)
            {
                case RecordType.Header: LayOut(r.Payload); break;
                case RecordType.SessionInfo: PutSessionInfo(Encoding.UTF8.GetString(r.Payload.AsSpan(4))); break;
                case RecordType.Telemetry: PutFrame(BinaryPrimitives.ReadInt32LittleEndian(r.Payload), r.Payload.AsSpan(4)); return true;
            }
        }
        Drained.Set();
        Thread.Sleep(timeoutMs);
        return false;
    }

    public IrsdkHeader ReadHeader() => IrsdkLayout.ReadHeader(image);

    public IReadOnlyList<IrsdkVar> ReadVars(IrsdkHeader h) =>
        IrsdkLayout.ReadVarHeaders(image.AsSpan(h.VarHeaderOffset), h.NumVars);

    public string ReadSessionInfo(IrsdkHeader h) =>
        IrsdkLayout.SessionInfo(image.AsSpan(h.SessionInfoOffset, h.SessionInfoLen));

    public bool TryReadLatest(IrsdkHeader h, byte[] dest, out int tick)
    {
        IrsdkVarBuf latest = IrsdkLayout.Latest(h);
        tick = latest.TickCount;
        image.AsSpan(latest.BufOffset, Math.Min(dest.Length, h.BufLen)).CopyTo(dest);
        return true;
    }

    public void Dispose() => open = false;

    /// <summary>Header, then the var headers, the session-info room and one telemetry slot.</summary>
    private void LayOut(byte[] headerJson)
    {
        IReadOnlyList<IrsdkVar> vars = TelemetryLayout.FromHeaderJson(headerJson).Vars;
        using JsonDocument doc = JsonDocument.Parse(headerJson);
        JsonElement irsdk = doc.RootElement.GetProperty("irsdk");
        int bufLen = irsdk.GetProperty("buf_len").GetInt32();
        int varsAt = IrsdkLayout.HeaderSize;
        int infoAt = varsAt + vars.Count * IrsdkLayout.VarHeaderSize;
        int bufAt = infoAt + SessionInfoRoom;
        image = new byte[bufAt + bufLen];
        Span<byte> m = image;
        I32(m, 0, irsdk.GetProperty("ver").GetInt32());
        I32(m, 4, IrsdkLayout.StatusConnected);
        I32(m, 8, irsdk.GetProperty("tick_rate").GetInt32());
        I32(m, 12, sessionInfoUpdate);
        I32(m, 16, SessionInfoRoom);
        I32(m, 20, infoAt);
        I32(m, 24, vars.Count);
        I32(m, 28, varsAt);
        I32(m, 32, 1);
        I32(m, 36, bufLen);
        I32(m, 52, bufAt);
        for (int i = 0; i < vars.Count; i++)
        {
            Span<byte> v = m.Slice(varsAt + i * IrsdkLayout.VarHeaderSize, IrsdkLayout.VarHeaderSize);
            I32(v, 0, (int)vars[i].Type);
            I32(v, 4, vars[i].Offset);
            I32(v, 8, vars[i].Count);
            v[12] = vars[i].CountAsTime ? (byte)1 : (byte)0;
            Encoding.Latin1.GetBytes(vars[i].Name, v.Slice(16, 31));
            Encoding.Latin1.GetBytes(vars[i].Desc, v.Slice(48, 63));
            Encoding.Latin1.GetBytes(vars[i].Unit, v.Slice(112, 31));
        }
    }

    private void PutSessionInfo(string yaml)
    {
        IrsdkHeader h = ReadHeader();
        Span<byte> room = image.AsSpan(h.SessionInfoOffset, h.SessionInfoLen);
        room.Clear();
        Encoding.Latin1.GetBytes(yaml, room[..^1]);
        I32(image, 12, ++sessionInfoUpdate);
    }

    private void PutFrame(int tick, ReadOnlySpan<byte> frame)
    {
        IrsdkHeader h = ReadHeader();
        frame[..Math.Min(frame.Length, h.BufLen)].CopyTo(image.AsSpan(h.VarBufs[0].BufOffset));
        I32(image, 48, tick);
    }

    private static void I32(Span<byte> b, int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(b[at..], value);
}

using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;

namespace WeldeRex.Connectors.IRacing.Sdk;

/// <summary>
/// The SDK's memory on Windows: iRacing's named memory map and its data-valid event, read in the
/// irsdk layout (<see cref="IrsdkLayout"/>). Named maps and events exist only on Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SharedMemorySource : ISdkSource
{
    private MemoryMappedFile? map;
    private MemoryMappedViewAccessor? view;
    private EventWaitHandle? dataValid;

    public bool IsOpen => view is not null;

    /// <summary>Opens the map and the event; false while iRacing is not running.</summary>
    public bool TryOpen()
    {
        if (IsOpen) return true;
        try
        {
            map = MemoryMappedFile.OpenExisting(IrsdkLayout.MemMapName, MemoryMappedFileRights.Read);
            view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            dataValid = EventWaitHandle.OpenExisting(IrsdkLayout.DataValidEventName);
            return true;
        }
        catch (Exception e) when (e is FileNotFoundException or WaitHandleCannotBeOpenedException or IOException or UnauthorizedAccessException)
        {
            Close();
            return false;
        }
    }

    public void Close()
    {
        view?.Dispose();
        view = null;
        map?.Dispose();
        map = null;
        dataValid?.Dispose();
        dataValid = null;
    }

    /// <summary>iRacing sets the event each time it finishes writing a telemetry pass.</summary>
    public bool WaitForData(int timeoutMs) => dataValid?.WaitOne(timeoutMs) == true;

    public IrsdkHeader ReadHeader() => IrsdkLayout.ReadHeader(Read(0, IrsdkLayout.HeaderSize));

    public IReadOnlyList<IrsdkVar> ReadVars(IrsdkHeader h) =>
        IrsdkLayout.ReadVarHeaders(Read(h.VarHeaderOffset, h.NumVars * IrsdkLayout.VarHeaderSize), h.NumVars);

    public string ReadSessionInfo(IrsdkHeader h) =>
        IrsdkLayout.SessionInfo(Read(h.SessionInfoOffset, h.SessionInfoLen));

    /// <summary>Copies the slot with the highest tick; false when iRacing wrote the slot again
    /// while it was being copied, so a torn buffer is never handed on.</summary>
    public bool TryReadLatest(IrsdkHeader h, byte[] dest, out int tick)
    {
        IrsdkVarBuf latest = IrsdkLayout.Latest(h);
        tick = latest.TickCount;
        if (view is null) return false;
        view.ReadArray(latest.BufOffset, dest, 0, Math.Min(dest.Length, h.BufLen));
        // The slot's tick is read again after the copy; a changed tick means the copy may be torn.
        IrsdkHeader after = ReadHeader();
        foreach (IrsdkVarBuf slot in after.VarBufs)
            if (slot.BufOffset == latest.BufOffset)
                return slot.TickCount == tick;
        return false;
    }

    public void Dispose() => Close();

    private byte[] Read(long offset, int count)
    {
        if (view is null) throw new InvalidOperationException("iRacing's memory is not open");
        byte[] bytes = new byte[count];
        view.ReadArray(offset, bytes, 0, count);
        return bytes;
    }
}

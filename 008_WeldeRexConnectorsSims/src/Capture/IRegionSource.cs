using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;

namespace WeldeRex.Connectors.Sims.Capture;

/// <summary>
/// Where mapped-file snapshots come from at capture time. <see cref="SharedRegionSource"/>
/// reads live memory (Windows); <see cref="FileRegionSource"/> reads files mirroring the
/// same mappings, so one capture format serves both Windows and Linux capture machines.
/// </summary>
public interface IRegionSource
{
    /// <summary>The region's current bytes, or null if it doesn't exist yet.</summary>
    byte[]? TryRead(string name);

    /// <summary>Release anything held between reads — mappings stay valid for re-opening.</summary>
    public void CloseAll() { }
}

/// <summary>
/// Reads our own memory-mapped sections by name — works from any process running
/// under the same user, which is exactly how SimHub reads them. Windows-only by
/// nature (the named-section namespace doesn't exist elsewhere).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SharedRegionSource : IRegionSource, IDisposable
{
    /// <summary>
    /// Mappings stay open across reads so each poll copies from an existing view instead of
    /// reopening by name; CloseAll releases them.
    /// </summary>
    private readonly Dictionary<string, (MemoryMappedFile File, MemoryMappedViewAccessor Accessor)> _open = [];

    public byte[]? TryRead(string name)
    {
        // A name that failed to open is not cached, so every later read retries and picks the
        // region up once it appears.
        if (!_open.TryGetValue(name, out var m))
        {
            try
            {
                var mmf = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
                // Offset 0 with size 0 maps the view to the section's full extent.
                m = (mmf, mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read));
                _open[name] = m;
            }
            catch (FileNotFoundException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
        // Capacity can exceed the section's logical size because views are rounded to page size,
        // so a snapshot may carry trailing bytes.
        var buf = new byte[m.Accessor.Capacity];
        m.Accessor.ReadArray(0, buf, 0, buf.Length);
        return buf;
    }

    public void CloseAll()
    {
        // Each accessor is disposed before its file, because the view belongs to that mapping.
        foreach (var (mmf, accessor) in _open.Values)
        {
            accessor.Dispose();
            mmf.Dispose();
        }
        // Clearing lets the next TryRead reopen by name rather than reuse a disposed view.
        _open.Clear();
    }

    public void Dispose() => CloseAll();
}

/// <summary>
/// Fixed-offset decoding for mapped snapshots: ANSI strings are UTF-8, UTF-16 otherwise.
/// </summary>
public static class Fields
{
    public static string Ansi(ReadOnlySpan<byte> region, int offset, int length)
    {
        // An out-of-range field yields an empty string instead of throwing, so a short or
        // truncated region still decodes.
        if (offset < 0 || offset + length > region.Length) return "";
        var b = region.Slice(offset, length);
        // Without a NUL the whole field is taken as the string.
        var nul = b.IndexOf((byte)0);
        // Capture-side is UTF-8.
        return System.Text.Encoding.UTF8.GetString(nul < 0 ? b : b[..nul]);
    }

    /// <summary>
    /// Writes a string into a fixed ANSI field: the field is zeroed, the value
    /// truncated to leave the terminating NUL, encoded the same way <see cref="Ansi"/> reads
    /// it (UTF-8 on the capture side). An out-of-range offset is ignored, mirroring
    /// the other accessors rather than throwing.
    /// </summary>
    public static void SetAnsi(Span<byte> region, int offset, int length, string value)
    {
        if (offset < 0 || offset + length > region.Length) return;
        var dst = region.Slice(offset, length);
        dst.Clear();
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        // One byte is always left for the NUL, e.g. a 10-byte field holds at most 9 value bytes.
        // Truncation counts bytes, so it can split a multi-byte UTF-8 character.
        bytes.AsSpan(0, Math.Min(bytes.Length, length - 1)).CopyTo(dst);
    }

    public static string Wide(ReadOnlySpan<byte> region, int offset, int chars)
    {
        // The bound is in bytes, two per UTF-16 unit, so 32 chars need 64 bytes from offset.
        if (offset < 0 || offset + chars * 2 > region.Length) return "";
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < chars; i++)
        {
            var c = (char)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(region[(offset + i * 2)..]);
            if (c == 0) break;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes a string into a fixed UTF-16 field: the field is zeroed, the value truncated
    /// to leave the terminating NUL. An out-of-range offset is ignored, mirroring
    /// the other accessors and <see cref="SetAnsi"/>.
    /// </summary>
    public static void SetWide(Span<byte> region, int offset, int chars, string value)
    {
        if (offset < 0 || offset + chars * 2 > region.Length) return;
        region.Slice(offset, chars * 2).Clear();
        // Writing stops at chars - 1 units, so the last unit keeps the zero from the Clear above
        // as terminator.
        for (var i = 0; i < Math.Min(value.Length, chars - 1); i++)
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(region[(offset + i * 2)..], value[i]);
    }

    public static void Zero(Span<byte> region, int offset, int length)
    {
        // Unlike the readers, a length running past the end is clipped rather than rejected.
        if (offset < 0 || offset >= region.Length) return;
        region.Slice(offset, Math.Min(length, region.Length - offset)).Clear();
    }

    public static int Int(ReadOnlySpan<byte> region, int offset)
    {
        // Out-of-range reads return 0, which can't be told apart from a stored zero.
        if (offset < 0 || offset + 4 > region.Length) return 0;
        return System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(region[offset..]);
    }

    public static uint UInt(ReadOnlySpan<byte> region, int offset)
    {
        if (offset < 0 || offset + 4 > region.Length) return 0;
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(region[offset..]);
    }

    public static float Float(ReadOnlySpan<byte> region, int offset) =>
        offset < 0 || offset + 4 > region.Length
            ? 0
            : System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(region[offset..]);
}

using System.Buffers.Binary;
using System.IO.Compression;

namespace WeldeRex.Connectors.Sims.Capture;

/// Whether a Region record carries a whole snapshot or a delta against the previous one.
public enum FrameKind : byte
{
    /// <summary>
    /// Key and Delta are written as the third payload byte of a Region record, so these values are
    /// part of the file format.
    /// </summary>
    Key = 0,
    Delta = 1,
}

/// The common structure across game engines.
public enum SimRecordType : byte
{
    /// Shared-memory mapping header.
    Header = 1,
    /// One shared-memory update. Payload = byte offset (u16 LE) + delta/key byte.
    Region = 2,

    /// Opaque wire payload from the game.
    Packet = 3,
    /// rF2 rest API response. Payload = request path in UTF-8 NUL, then the response verbatim.
    Http = 4,
    /// An arbitrary text file the connector reads but never shares memory with. The AC lap-time cache
    /// players.json, the rF2 results XML, the LMU save file. Payload = the path in UTF-8 NUL, then
    /// the bytes verbatim, so a replay receives exactly what was written under that path.
    File = 5,

    /// UTF-8 line.
    Note = 6,
}

namespace WeldeRex.Connectors.Sims.Capture;

/// <summary>
/// One capture record: a send/receive of a protocol stream, tagged so a replayer
/// can demultiplex. The plugin boundary (protocol/sim-contract.md) is exactly what
/// gets recorded — swap the source, keep the format.
/// </summary>
public enum SimRecordType : byte
{
    /// <summary>A raw snapshot of one mapped section (our own or a game's).</summary>
    Region = 1,
    /// <summary>A JSON message crossing a plugin channel.</summary>
    Json = 2,
    /// <summary>The simulator's session-dump JSON (BeamNG): session root + latest updates root.</summary>
    Dump = 3,
    /// <summary>A raw network datagram as received (e.g. rF2's UDP remote-API port).</summary>
    Packet = 4,
    /// <summary>A whole file (e.g. Assetto Corsa's ini config on change).</summary>
    File = 5,
    /// <summary>A URL-keyed HTTP GET exchange (e.g. ACC's Broadcasting API); see WriteHttp for the prefix layout.</summary>
    Http = 6,
}

/// <summary>
/// The payload holds prefix and body together, exactly as counted in the record's length field.
/// </summary>
public sealed record SimRecord(SimRecordType Type, DateTime Utc, byte[] Payload);

/// <summary>
/// A decoded step of <see cref="Sims.Decoding.SimCapReader.ReadRegions"/>: the file's own
/// build of one channel — equals what was recorded once replay catches up.
/// </summary>
public sealed record RegionFrame(int Channel, DateTime Utc, bool Key, byte[] Data);

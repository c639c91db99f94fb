namespace WeldeRex.Connectors.Sims.Capture;

/// <summary>
/// One capture record, tagged with its <see cref="SimRecordType"/> (SimCapRecordTypes.cs) so a replayer
/// can demultiplex. The payload holds prefix and body together, exactly as counted in the record's length field.
/// </summary>
public sealed record SimRecord(SimRecordType Type, DateTime Utc, byte[] Payload);

/// <summary>
/// A decoded step of <see cref="SimCapReader.Regions"/>: the file's own
/// build of one channel — equals what was recorded once replay catches up.
/// </summary>
public sealed record RegionFrame(int Channel, DateTime Utc, bool Key, byte[] Data);

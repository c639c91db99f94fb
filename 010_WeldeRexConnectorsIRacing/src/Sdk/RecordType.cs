/*
 * Byte tags naming each kind of record: header, session info, telemetry or note.
 */
namespace WeldeRex.Connectors.IRacing.Sdk;

public enum RecordType : byte
{
    Header = 1,
    SessionInfo = 2,
    Telemetry = 3,
    Note = 4,
}

/*
 * Lists the value kinds for export: text, integer, seconds, lap time.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace WeldeRex.Reports.Export;

public enum ExportKind
{
    Text,
    Int,
    Seconds,
    LapTime
}

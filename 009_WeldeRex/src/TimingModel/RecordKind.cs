/*
 * Separates lap records from sector records, with fixed values 0 and 1.
 */
namespace TimingModel;

internal enum RecordKind
{
    Lap = 0,
    Sector = 1,
}

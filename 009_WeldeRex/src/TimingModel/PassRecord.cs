/*
 * One lap or sector passing record; only Used can change after initialization.
 */
namespace TimingModel;

internal sealed class PassRecord
{
    public required RecordKind Kind { get; init; }

    public required int Id { get; init; }
    public required string PassType { get; init; }

    public required double Time { get; init; }

    public bool Used { get; set; }
}

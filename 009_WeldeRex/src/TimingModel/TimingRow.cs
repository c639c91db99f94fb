/*
 * Mutable timing row for one car; Kind and Car are fixed at initialization, while every other
 * property can be reassigned afterwards.
 */
namespace TimingModel;

internal sealed class TimingRow
{
    public required RecordKind Kind { get; init; }

    public required string Car { get; init; }
    public string Driver { get; set; }
    public int Lap { get; set; }

    public double RowTod { get; set; }
    public double Tod { get; set; }

    public int AnchorLoop { get; set; }

    public int? LoopId { get; set; }
    public string? PassType { get; set; }
    public int? CountedLoop { get; set; }
    public bool Provisional { get; set; }

    public int Count { get; set; }
    public int? Limit { get; set; }

    public double Elapsed { get; set; }
}

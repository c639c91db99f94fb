namespace TimingModel;

internal sealed class TimingRow
{
    public required RecordKind Kind { get; init; }

    public required string Car { get; init; }
    public required string Driver { get; init; }
    public required int Lap { get; init; }

    public required double RowTod { get; init; }
    public double Tod { get; set; }

    public required int AnchorLoop { get; init; }

    public int? LoopId { get; set; }
    public string? PassType { get; set; }
    public int? CountedLoop { get; set; }
    public bool Provisional { get; set; }

    public required int Count { get; init; }
    public int? Limit { get; init; }

    public required double Elapsed { get; init; }
}

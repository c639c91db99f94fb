/*
 * Immutable merge results: per-file part statistics, byte buffers grouped per connection, notes
 * and a skipped-record count, all set only through init.
 */
namespace WeldeRex.Server.Timing;

public sealed record MergePart
{
    public string File { get; init; } = "";
    public int Passings { get; init; }
    public int NewPassings { get; init; }
    public double? FirstTod { get; init; }
    public double? LastTod { get; init; }
    public string Treatment { get; init; } = "";
}

public sealed class MergePlan
{
    /// <summary>
    /// One inner list of byte buffers per connection; empty by default.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<ReadOnlyMemory<byte>>> Connections { get; init; } = [];
    public IReadOnlyList<MergePart> Parts { get; init; } = [];
    public IReadOnlyList<string> Notes { get; init; } = [];
    public int RecordsSkipped { get; init; }
}

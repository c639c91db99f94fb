namespace WeldeRex.Connectors.Natsoft.CatchUp;

/// <summary>
/// What a CatchUp copy records about itself.
/// </summary>
public sealed record CatchUpCopy
{
    /// <summary>The contract floor. Bumping it is a breaking change for the reader.</summary>
    public string ContractVersion { get; init; } = "1.19";

    /// <summary>The CatchUp file copied through, by name.</summary>
    public string SourceFile { get; init; } = "";

    /// <summary>Bytes copied.</summary>
    public long Bytes { get; init; }

    /// <summary>The last Natsoft sequence number copied.</summary>
    public long LastNatsoftSeq { get; init; }

    /// <summary>Records seen in the phase.</summary>
    public long Records { get; init; }

    /// <summary>
    /// Free text that defaults to empty, so it is never null.
    /// </summary>
    public string Note { get; init; } = "";

    /// <summary>The recording the copy was taken from.</summary>
    public string Recording { get; init; } = "";

    public DateTime WrittenUtc { get; init; }
}

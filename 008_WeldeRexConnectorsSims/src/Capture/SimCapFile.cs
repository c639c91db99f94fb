namespace WeldeRex.Connectors.Sims.Capture;

/// <summary>The capture format's file-level constants.</summary>
public static class SimCapFile
{
    public const string Extension = ".simcap";

    /// <summary>
    /// Written uncompressed ahead of the gzip stream, so a reader checks these 8 bytes before
    /// decompressing.
    /// </summary>
    public static ReadOnlySpan<byte> Magic => "RVSIMCP1"u8;
}

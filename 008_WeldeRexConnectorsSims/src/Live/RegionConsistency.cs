namespace WeldeRex.Connectors.Sims.Live;

/// <summary>
/// How a captured region is checked for a torn read before it is recorded.
/// </summary>
public enum RegionConsistency
{
    /// Tear-checked externally: Kunos' VersionUpdateBegin/End, LMU's per-buffer version pair.
    None,
    /// SmMemoryHeader.VersionBlocks against the variable name and size.
    VersionBlock,
    /// The sequence numbers of the mapping's header.
    AllavelSeq,
}

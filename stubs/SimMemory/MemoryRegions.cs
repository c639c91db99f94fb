// Stands in for the sims' named shared-memory mappings (Local\acpmf_static/physics/graphics,
// Local\AllavelAC, the $rFactor2SMMP_...$ maps, LMU_Data): each mapping's bytes are served from
// memory under the name the readers ask for, the way SharedRegionSource reads a live game.
using System.Collections.Concurrent;
using WeldeRex.Connectors.Sims.Capture;

namespace WeldeRex.Stubs.SimMemory;

public sealed class MemoryRegions : IRegionSource
{
    private readonly ConcurrentDictionary<string, byte[]> regions = new();

    /// <summary>Puts a mapping up (or replaces its bytes).</summary>
    public void Set(string name, byte[] bytes) => regions[name] = bytes;

    /// <summary>A copy of the mapping's bytes, as a fresh read of a live section would be; null when it is not up.</summary>
    public byte[]? TryRead(string name) => regions.TryGetValue(name, out var bytes) ? bytes.ToArray() : null;
}

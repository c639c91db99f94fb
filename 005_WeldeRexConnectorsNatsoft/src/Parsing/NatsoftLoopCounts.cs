using System.Collections.Generic;
using System.Linq;

namespace WeldeRex.Connectors.Natsoft.Parsing;

/// <summary>
/// Loop count statistics from 'R'/loop_count input.
/// </summary>
public sealed record NatsoftLoopCounts
{
    /// <summary>
    /// Computer ID (compid) from the message.
    /// </summary>
    public required string CompId { get; init; } = "";

    /// <summary>
    /// Total curb hops count, if provided.
    /// </summary>
    public int? CurbHopCount { get; init; }

    /// <summary>
    /// Total short cuts count, if provided.
    /// </summary>
    public int? ShortCutCount { get; init; }

    /// <summary>
    /// Curb hops count by loop number, parsed from .N suffixes.
    /// </summary>
    public IReadOnlyDictionary<int, int> CurbHopsByLoop { get; init; } = new Dictionary<int, int>();

    /// <summary>
    /// Short cuts count by loop number, parsed from .N suffixes.
    /// </summary>
    public IReadOnlyDictionary<int, int> ShortCutsByLoop { get; init; } = new Dictionary<int, int>();
}

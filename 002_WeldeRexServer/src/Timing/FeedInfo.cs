using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using WeldeRex.Connectors.Common.Feed;
using WeldeRex.Connectors.Natsoft.CatchUp;
using WeldeRex.Contracts.State;
using WeldeRex.Server.Outputs;
using WeldeRex.Server.Settings;

namespace WeldeRex.Server.Timing;

/// <summary>
/// Server-side feed metrics, ridden on every broadcast, plus the
/// order-discrepancy counters.
/// </summary>
public sealed record FeedInfo
{
    /// <summary>Records received from the feed.</summary>
    public long Records { get; init; }

    /// <summary>Bytes read from the transport.</summary>
    public long Bytes { get; init; }

    /// <summary>Counter/sequence gaps observed on consecutive records (protocol-dependent).</summary>
    public long SeqGaps { get; init; }

    /// <summary>Transport reconnect cycles since source construction.</summary>
    public long Reconnects { get; init; }

    /// <summary>Age in seconds of the most recent record; null until the first record.</summary>
    public double? LastRecordAgeS { get; init; }

    /// <summary>One entry per detected feed gap. Empty before any gaps are detected.</summary>
    public IReadOnlyList<FeedGapEntry> Gaps { get; init; } = Array.Empty<FeedGapEntry>();

    /// <summary>
    /// Order-discrepancy view state. <c>null</c> for protocols that don't produce
    /// classification, or during the warm-up window where too few
    /// classifications are known. Otherwise carries the per-bucket counts.
    /// </summary>
    public OrderDiscrepanciesView? OrderDiscrepancies { get; init; }
}

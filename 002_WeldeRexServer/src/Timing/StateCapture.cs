/*
 * Bundles the session snapshot, connection and feed status, settings and version counters into one
 * immutable record, which an object initializer must fill completely except for the optional
 * outputs.
 */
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
/// Everything one broadcast carries, captured at a single point in time.
/// </summary>
public sealed record StateCapture
{
    public required SessionSnapshot Snapshot { get; init; }

    public required ConnectionInfo Connection { get; init; }

    public required FeedInfo Feed { get; init; }

    public required ServerSettings Settings { get; init; }

    public required long EngineVersion { get; init; }

    public required long Epoch { get; init; }

    public required long StateVersion { get; init; }

    public required string SessionKey { get; init; }

    public required bool SourceActive { get; init; }

    /// <summary>
    /// The only member not marked required, so it stays null when the initializer leaves it out.
    /// </summary>
    public OutputsInfo? Outputs { get; init; }
}

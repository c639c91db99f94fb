using System.IO;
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
/// Server-side feed/connection status, ridden on every broadcast. Reports the
/// active replay's status; stays at its defaults for live.
/// </summary>
public sealed record ConnectionInfo
{
    /// <summary>"replay" for a replay source, else "idle".</summary>
    public string Mode { get; init; } = "idle";

    /// <summary>Position phase: "idle" | "playing" | "caught-up" | "lost" | "seeking".</summary>
    public string State { get; init; } = "idle";

    /// <summary>Stream/session label — the replay file name, or empty.</summary>
    public string Label { get; init; } = "";

    /// <summary>"replaying" | "catch-up" | "no stream".</summary>
    public string Note { get; init; } = "no stream";

    /// <summary>Effective speed; null when no replay.</summary>
    public double? Speed { get; init; }

    /// <summary>Wall-clock fraction of the source elapsed; null when no replay.</summary>
    public double? Progress { get; init; }

    /// <summary>Active capture file name; "" when not capturing.</summary>
    public string Recording { get; init; } = "";

    /// <summary>Set when the last capture attempt failed; "" otherwise.</summary>
    public string RecordingError { get; init; } = "";

    /// <summary>UTC time the current connection was established; null when no active connection.</summary>
    public DateTime? ConnectedSinceUtc { get; init; }

    /// <summary>Player's car name; "" when unknown.</summary>
    public string PlayerCar { get; init; } = "";

    /// <summary>Connection source label, e.g. "replay" or "live". Distinct from <c>Mode</c>, which is the UI banner discriminator.</summary>
    public string? Source { get; init; }

    /// <summary>UTC time playback last resumed after a seek.</summary>
    public string? ResumedUtc { get; init; }

    /// <summary>Catch-up status; null when not catching up.</summary>
    public CatchUpStatus? CatchUp { get; init; }

    /// <summary>Current frame's record counter, or null if no frame has been consumed yet.</summary>
    public int? PositionRecord { get; init; }

    /// <summary>Current frame's time of day in seconds, or null if no frame has been consumed yet.</summary>
    public double? PositionTod { get; init; }

    /// <summary>True while a replay seek is in progress.</summary>
    public bool? Seeking { get; init; }

    /// <summary>State of a session file being indexed on the server's behalf: null (nothing in progress), "indexing" (building the timeline), "opening" (starting playback).</summary>
    public string? IndexState { get; init; }
}

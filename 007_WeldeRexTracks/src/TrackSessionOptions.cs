namespace WeldeRex.Tracks;

/// <summary>Host settings for a shared track session; call-specific inputs stay per request.</summary>
public sealed record TrackSessionOptions
{
    /// <summary>Bundled-track gate 3 for this caller's deployment.</summary>
    public required string TracksDir { get; init; }
    /// <summary>Gate 4 for this caller's installation.</summary>
    public bool WriteBack { get; init; } = true;
    /// <summary>Clock used by the session; injected for deterministic tests.</summary>
    public Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;
    /// <summary>Optional ordinary diagnostics.</summary>
    public Action<string>? Log { get; init; }
    /// <summary>Optional expected refusal/failure diagnostics.</summary>
    public Action<string>? Warn { get; init; }
    /// <summary>Caller-owned immutable source universe; no ambient tracks directory.</summary>
    public TrackBases Bases { get; init; } = TrackBases.Empty;
}

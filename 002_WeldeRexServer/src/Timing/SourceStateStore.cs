using System.Text.Json;
using Microsoft.Extensions.Logging;
using WeldeRex.Contracts;

namespace WeldeRex.Server.Timing;

/// What the server was last pointed at, kept across a restart. It records the choice and the
/// point, never the connection: a restart followed by a resume is the same start the panel makes.
public sealed record SourceState
{
    public const string Live = "live";
    public const string Replay = "replay";
    public const string Idle = "idle";
    public const string IRacing = "iracing";
    public const string Sims = "sims";

    /// <summary><see cref="Live"/>, <see cref="Replay"/> or <see cref="Idle"/>.</summary>
    public string Mode { get; init; } = Idle;

    /// The host of the live feed.
    public string? Host { get; init; }

    /// The port of that host.
    public int? Port { get; init; }

    /// When the server was last pointed at a source, if ever.
    public DateTime? ChangedUtc { get; init; }

    /// Whether this state names a live feed the server can be pointed back at: a host and a
    /// plausible port. A state that cannot describe one resumes as idle.
    public bool ResumesLive =>
        Mode == Live
        && !string.IsNullOrWhiteSpace(Host)
        && Port is >= 1 and <= 65535;

    /// Whether this state names the game's own IRSDK sharing. Needs no host: the memory is on
    /// this machine, and the connector finds it when the game runs.
    public bool ResumesIRacing => Mode == IRacing;

    /// Whether this state names a simulator shared-memory connector. Needs no host either,
    /// for the same reason as <see cref="ResumesIRacing"/>.
    public bool ResumesSims => Mode == Sims;
}

/// Reads and writes <see cref="SourceState"/>. One file, small, human-readable. It is the
/// server's own state, so it lives with the timing data rather than behind a configuration key.
public sealed class SourceStateStore(string path, ILogger<SourceStateStore> log)
{
    /// <summary>
    /// Lock object for the store's reads and writes.
    /// </summary>
    private readonly object _gate = new();
    private readonly ILogger<SourceStateStore> _log = log;
    /// <summary>
    /// Not readonly, so the path may change after construction. FilePath always reports the current
    /// value.
    /// </summary>
    private string _path = path;

    /// The path the store reads from and writes to.
    public string FilePath => _path;

    /// The state last saved; idle when there is none or it cannot be read.
    public SourceState Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path)) return new SourceState();
                return JsonSerializer.Deserialize<SourceState>(File.ReadAllText(_path), ContractInfo.Json) ?? new SourceState();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                _log.LogWarning("Could not read {File} ({Message}); starting idle", _path, e.Message);
                return new SourceState();
            }
        }
    }

    /// Writes the state through a temporary file; a failed write is logged and the old file kept.
    public void Save(SourceState state)
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(state, ContractInfo.JsonIndented));
                File.Move(tmp, _path, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning("Could not save {File}: {Message}", _path, e.Message);
            }
        }
    }
}

namespace WeldeRex.Server.Timing;

/// <summary>
/// Outcome of a REPLAY seek
/// (POST /api/seek): the record the engine is now positioned at (at a record boundary), the
/// session time there, and how: keyframe restore + forward replay of FromKeyframe → Replayed
/// records (clamped to the checkpoint cadence + length), or a linear walk from the start
/// when there are no checkpoints. Millions of records in a few hundred ms is the invariant
/// this exists to guarantee; the server SEEK log line + this DTO together are the evidence.
/// </summary>
public sealed record SeekResult
{
    /// <summary>
    /// True by default; a failed seek is reported by SeekFailedException rather than by Ok set to
    /// false.
    /// </summary>
    public bool Ok { get; init; } = true;
    public int Record { get; init; }
    /// <summary>
    /// Null when no session time is known at the landed record.
    /// </summary>
    public double? Tod { get; init; }

    /// <summary>"keyframe" | "linear".</summary>
    public string Method { get; init; } = "keyframe";

    /// <summary>
    /// Replayed counts the records replayed forward from this keyframe to reach Record.
    /// </summary>
    public int FromKeyframe { get; init; }
    public int Replayed { get; init; }
    /// <summary>
    /// Wall time the seek took, the figure used to check the seek speed target.
    /// </summary>
    public long Ms { get; init; }
}

/// <summary>
/// A seek that failed mid-way
/// (keyframe restore threw, deadline hit, rebuilder faulted). The session is left mid-mutation —
/// the ENDPOINT must reset() before the next (re)attach, exactly like a failed attach. Map to
/// 409 with the exception message.
/// </summary>
public sealed class SeekFailedException(string message, int record, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// The record the seek was aiming for when it failed.
    /// </summary>
    public int Record { get; } = record;
}

using WeldeRex.Engine.State;

namespace WeldeRex.Engine;

/// <summary>
/// A recorded state: the immutable, internal form of a <see cref="WeldeRex.Contracts.State.SessionSnapshot"/> and
/// everything a fork needs beyond the snapshot's portable copy — the version, the sharing
/// accounting, and the token of the session that produced it.
/// </summary>
/// <remarks>
/// <para>
/// Evaluation results carry this record rather than a snapshot: the snapshot is the stable
/// curated subset for telemetry and the save format and may exclude keys this state holds,
/// while a fork must restore all of them.
/// </para>
/// <para>
/// The <see cref="SessionKey"/> is the monotonically increasing identifier of the session
/// whose registered objects the values graph shares. A fork compares it with its own and
/// rejects a foreign state with an <see cref="InvalidOperationException"/>: loading it would
/// corrupt the fork's registered state, because the handlers read and write through the
/// object references the session registered with.
/// </para>
/// <para>
/// The values graph, the audit and the statistics are shared with the snapshot and must not
/// be changed by a consumer (see <see cref="WeldeRex.Contracts.State.SessionSnapshot"/>).
/// </para>
/// </remarks>
public sealed class EngineState
{
    /// <summary>
    /// Stores the values array as passed, without copying; the graph is shared with the snapshot,
    /// so changing it afterwards changes what a fork restores.
    /// </summary>
    internal EngineState(object[] values, long version, string sessionKey)
    {
        Values = values;
        // Kept as given; a fork compares states by this count, so it must be the snapshot's
        // version at recording time.
        Version = version;
        // Compared by a fork against its own key; a state from another session is rejected rather
        // than loaded.
        SessionKey = sessionKey;
    }

    /// <summary>
    /// Holds every value the fork restores, including keys the snapshot may leave out, so this
    /// array, not the snapshot, is what a reload reads.
    /// </summary>
    internal object[] Values { get; }

    /// <summary>
    /// The running snapshot's version at the moment this state was recorded — the count
    /// operations applied to the session producing it, across forks.
    /// </summary>
    public long Version { get; }

    /// <summary>
    /// The identifier of the session whose registered objects the values graph shares — a
    /// fork loads only states of its own session.
    /// </summary>
    public string SessionKey { get; }
}

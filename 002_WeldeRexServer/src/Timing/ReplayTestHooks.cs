/*
 * Bundles settable, nullable replay hooks: a callback per seek step, an async
 * snapshot-to-qualifying-sources provider, and a qualifying wait.
 */
using WeldeRex.Connectors.Natsoft.Replay;
using WeldeRex.Engine;

namespace WeldeRex.Server.Timing;

public sealed class ReplayTestHooks
{
    public Action<ReplaySeekStep>? SeekStep { get; set; }

    public Func<
        WeldeRex.Contracts.State.SessionSnapshot,
        Task<List<QualifyingSource>>
    >? StoredQualifying { get; set; }

    public TimeSpan? QualifyingWait { get; set; }
}

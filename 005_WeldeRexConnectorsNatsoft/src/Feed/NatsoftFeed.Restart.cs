using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Natsoft.Feed;

public sealed partial class NatsoftFeed
{
    /// <summary>
    /// An event that restarts the Natsoft numbering: a New session header, after which the
    /// Display counts its Seq afresh.
    /// </summary>
    private static bool RestartPredicate(TimingEvent e) => e is SessionHeader { Kind: HeaderKind.New };
}

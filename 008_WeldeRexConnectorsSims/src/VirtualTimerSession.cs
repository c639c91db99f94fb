/*
 * Holds mutable timing state for one simulator session run through virtual loops, as plain
 * settable properties with no logic of its own beyond two derived getters.
 */
using WeldeRex.Connectors.IRacing.Decoding;
using WeldeRex.Connectors.Sims.Decoding;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Model;

namespace WeldeRex.Connectors.Sims;

/// <summary>
/// Per-session timing state for one simulator session driven through virtual loops.
/// </summary>
internal sealed class VirtualTimerSession
{
    public string Id { get; init; } = "";
    public int Number { get; init; }
    public SimId Sim { get; init; }
    public string Code { get; init; } = "";
    /// <summary>
    /// Recomputed on every read: the series of Sim, then a hyphen, then Code.
    /// </summary>
    public string Key => SimDecoder.Series(Sim) + "-" + Code;

    public required SimSession Session { get; set; }
    public double Base { get; set; }
    public required VirtualLoops Loops { get; init; }
    public double JoinedAt { get; init; }
    public double LastTod { get; set; }
    public HashSet<int> JoinDecided { get; } = new();
    /// <summary>
    /// Reads through Session, so it follows whichever session was last assigned.
    /// </summary>
    public bool IsRace => Session.IsRace;

    public string Status { get; set; } = "";
    public string Sub { get; set; } = "";
    public double? GreenTod { get; set; }
    /// <summary>
    /// Starts at long.MinValue, below any real second count.
    /// </summary>
    public long LastClockSecond { get; set; } = long.MinValue;
    public double LastClassificationT { get; set; } = double.MinValue;
    public double SessionBest { get; set; }
    public List<(int, double)> RaceCrossings { get; } = new();
}

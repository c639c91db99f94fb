/*
 * Immutable records describe one snapshot of session state. SessionSnapshot nests session, flag,
 * message, team, car, counter, history, order-discrepancy, track-limits and safety-car views, each
 * set through init-only properties. Members that are not nullable default to empty collections or
 * new instances, so a consumer only needs to null-check ToGo and SafetyCar.
 */
namespace WeldeRex.Contracts.State;

public sealed record SessionSnapshot
{
    public string ContractVersion { get; init; } = "1.19";
    public long Version { get; init; }
    public SessionInfo Session { get; init; } = new();
    public IReadOnlyList<FlagEntry> Flags { get; init; } = Array.Empty<FlagEntry>();
    public IReadOnlyList<FlagPeriod> ScPeriods { get; init; } = Array.Empty<FlagPeriod>();
    public IReadOnlyList<FlagPeriod> RedPeriods { get; init; } = Array.Empty<FlagPeriod>();
    public IReadOnlyList<MessageEntry> Messages { get; init; } = Array.Empty<MessageEntry>();
    public TeamInfo Team { get; init; } = new();
    /// <summary>
    /// Record equality compares this dictionary and the lists by reference, not by contents, so two
    /// snapshots built from equal data in separate collections are not equal.
    /// </summary>
    public IReadOnlyDictionary<string, CarView> Cars { get; init; } = new Dictionary<string, CarView>();
    public IReadOnlyList<CarView> Field { get; init; } = Array.Empty<CarView>();
    public IReadOnlyList<string> AllNumbers { get; init; } = Array.Empty<string>();
    public EngineCounters Counters { get; init; } = new();
    public ToGoSessionView? ToGo { get; init; }
    public IReadOnlyList<SessionHistoryEntry> History { get; init; } = Array.Empty<SessionHistoryEntry>();
    public OrderDiscrepanciesView OrderDiscrepancies { get; init; } = new();
    public TrackLimitsSessionView TrackLimits { get; init; } = new();
    public SafetyCarView? SafetyCar { get; init; }
}

public sealed record SafetyCarView
{
    public double Tod { get; init; }
    public int LoopId { get; init; }
    public bool InPit { get; init; }
    /// <summary>
    /// Nullable fractions and pace let a snapshot leave a value unset instead of reporting zero.
    /// </summary>
    public double? LapFraction { get; init; }
    public double? LapFractionNow { get; init; }
    public double? PaceMps { get; init; }
}

public sealed record OrderDiscrepanciesView
{
    public long Checked { get; init; }
    public long Count { get; init; }
    public IReadOnlyList<OrderDiscrepancyView> Recent { get; init; } = Array.Empty<OrderDiscrepancyView>();
}

public sealed record OrderDiscrepancyView
{
    public double Tod { get; init; }
    public string Car { get; init; } = "";
    public int Lap { get; init; }
    public string Field { get; init; } = "";
    /// <summary>
    /// Both compared values are nullable, so an entry can record a field that one side lacks.
    /// </summary>
    public double? Ours { get; init; }
    public double? Natsoft { get; init; }
}

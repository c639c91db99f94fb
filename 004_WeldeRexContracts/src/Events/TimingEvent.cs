namespace WeldeRex.Contracts.Events;

/// <summary>Where an event came from.</summary>
public enum TimingSource { Natsoft, NatsoftDisplay, Replay, SimCap, SimShm, IRacing }

/// <summary>
/// Base of every timing event. The envelope is settable because parsers stamp it on a copy.
/// </summary>
public abstract record TimingEvent
{
    public long Seq { get; set; }
    public TimingSource Source { get; set; }
    public DateTime ReceivedUtc { get; set; }
    public double? Tod { get; set; }
    public long? NatsoftSeq { get; set; }
    public string SessionKey { get; set; } = "";
}

/// <summary>The running order, whole (<see cref="Full"/>) or the lines that changed.</summary>
public sealed record ClassificationUpdated : TimingEvent
{
    public bool Full { get; init; }
    public int? Lines { get; init; }
    public IReadOnlyList<ClassificationRow> Rows { get; init; } = Array.Empty<ClassificationRow>();
}

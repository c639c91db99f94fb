namespace WeldeRex.Contracts.Events;

/// <summary>
/// The race-running flag changed (Green, FCY, SC, Red, Finish, etc.).
/// v1 populates <see cref="Status"/> from TR2 <c>FlagStatus</c> with
/// <see cref="EventCode"/> as null; v2 may add LAP FlagR D4/D5 as a second
/// origin without breaking the contract. <see cref="Status"/> is nullable
/// by design — TR2 occasionally drops flag POSTs.
/// </summary>
public sealed record FlagChanged : TimingEvent
{
    /// <summary>
    /// Origin is required even though Status may be null, so a consumer can always tell which
    /// source produced the change.
    /// </summary>
    public required FlagOrigin Origin { get; init; }
    public string? Status { get; init; }
    public string? SubStatus { get; init; }
    /// <summary>
    /// Null when the source gave no time; consumers must not treat it as zero.
    /// </summary>
    public double? Time { get; init; }
    public string? EventCode { get; init; }
}

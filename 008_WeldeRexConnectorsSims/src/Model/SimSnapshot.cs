namespace WeldeRex.Connectors.Sims.Model;

/// <summary>
/// One continuously-updated snapshot of a sim session: the session envelope, every car
/// (in a deliberately stable <c>Slot</c> order — see <see cref="SimCarState.Slot"/>), and
/// the player-only entities gated by <see cref="SimSession.PlayerSlot"/>.
/// </summary>
public sealed record SimSnapshot
{
    /// <summary>Wall clock of this poll (UTC).</summary>
    public DateTime Utc { get; init; }
    /// <summary>
    /// Required because every derived field starts from the session envelope.
    /// </summary>
    public required SimSession Session { get; init; }
    /// <summary>
    /// Defaults to empty, so a snapshot without cars yields empty rosters and frames.
    /// </summary>
    public IReadOnlyList<SimCarState> Cars { get; init; } = [];
    /// <summary>Player-only telemetry; null when the sim doesn't expose this player.</summary>
    public SimPlayer? Player { get; init; }
}

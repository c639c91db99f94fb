namespace WeldeRex.Connectors.Sims.Live;

#region options

/// <summary>
/// What recording several sims at once needs that is not the socket or the log.
/// </summary>
public sealed record MultiSimLiveOptions
{
    /// <summary>
    /// Where each sim's log goes.
    /// </summary>
    public string? RecordDir { get; init; }

    /// <summary>
    /// The rate the data goes out at.
    /// </summary>
    public int Hz { get; init; } = 20;

    /// <summary>
    /// The update interval asked of ACC, in milliseconds.
    /// </summary>
    public int AccIntervalMs { get; init; } = 100;

    /// <summary>
    /// How long to keep trying before giving up on a sim.
    /// </summary>
    public TimeSpan EndAfter { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// ACC's <c>broadcasting.json</c> is read from under the Documents folder.
    /// </summary>
    public string? Documents { get; init; }

    /// <summary>
    /// The clock every timestamp in the log is measured by.
    /// </summary>
    public Func<DateTime> UtcNow { get; init; } =
        static () => DateTime.UtcNow;

    /// <summary>
    /// The UTC offset, in minutes at the given instant.
    /// </summary>
    public Func<DateTime, int> UtcOffsetMinutes { get; init; } =
        static utc => (int)TimeZoneInfo.Local.GetUtcOffset(utc).TotalMinutes;

    /// <summary>
    /// The name the tool goes by; its default is the same as the client's default display name.
    /// </summary>
    public string Tool { get; init; } = "Allavel Sim";

    /// <summary>
    /// Whether to wait between reads, which a test turns off.
    /// </summary>
    public bool Sleep { get; init; } = true;
}

#endregion options

namespace WeldeRex.Connectors.IRacing.Live;

/// <summary>
/// What the iRacing link needs that is not the SDK source or the log.
/// </summary>
public sealed record IRacingLiveOptions
{
    /// <summary>
    /// Where each session's <c>.ircap</c> goes; null records nothing.
    /// </summary>
    public string? RecordDir { get; init; }

    /// <summary>
    /// The name written as the capture's tool.
    /// </summary>
    public string Tool { get; init; } = "WeldeRex Sim";
}

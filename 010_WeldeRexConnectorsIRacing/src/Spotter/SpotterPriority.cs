namespace WeldeRex.Connectors.IRacing.Spotter;

/// <summary>
/// Con qué peso compite un mensaje del spotter.
/// </summary>
public enum SpotterPriority
{
    /// <summary>
    /// Safety outranks Info when messages compete.
    /// </summary>
    Info = 0,
    Safety = 1,
}

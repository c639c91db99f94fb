namespace WeldeRex.Connectors.IRacing.Spotter;

/// <summary>
/// Qué avisos da el spotter.
/// </summary>
public enum SpotterLevel
{
    /// <summary>
    /// Ordered levels: a higher value enables more kinds of notices.
    /// </summary>
    Essential = 0,
    Normal = 1,
    Everything = 2,
}

namespace WeldeRex.Connectors.IRacing.Overlay;

/// <summary>Clase de la parada detectada.</summary>
public enum SimStopKind
{
    /// <summary>
    /// Kinds of stop that the detector reports.
    /// </summary>
    OffTrack,
    Stopped,
    Gone,
}

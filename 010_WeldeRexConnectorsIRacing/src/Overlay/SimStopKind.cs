namespace WeldeRex.Connectors.IRacing.Overlay;

/// <summary>
/// How a tracked car left the race, as reported per frame by SimStoppedCars.
/// </summary>
public enum SimStopKind
{
    Stopped, // standing still on the racing surface — fell silent, wounded, awaiting assistance
    OffTrack, // on the grass / run-off — spun well clear, still gathering himself
    Gone, // off the model before he stopped — retired to the pits or cleared off track
}

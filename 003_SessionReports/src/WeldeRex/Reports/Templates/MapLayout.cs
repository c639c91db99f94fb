namespace WeldeRex.Reports.Templates;

/// <summary>A laid-out track map: the outline points, every sector label box and the start/finish marker.</summary>
public sealed record MapLayout(IReadOnlyList<(double X, double Y)> Outline, IReadOnlyList<PlacedMapLabel> Labels,
    PlacedMapLabel StartFinish, double Width, double Height);

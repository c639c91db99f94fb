namespace WeldeRex.Connectors.Sims.Maps;

/// <summary>.ai centerline point: world X/Y/Z + length along the line [m].</summary>
public readonly record struct AiPoint(double X, double Y, double Z, double Length);

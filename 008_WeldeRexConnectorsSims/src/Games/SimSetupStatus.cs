namespace WeldeRex.Connectors.Sims.Games;

/// <summary>
/// One sim's state against the folder its window scanned, with the steps that would set it up.
/// </summary>
public sealed record SimSetupStatus(
    SimId Sim,
    SimReadiness Readiness,
    string Summary,
    IReadOnlyList<string> Steps,
    bool CanFix)
{
    /// <summary>True once the sim's install was found.</summary>
    public bool Found => Readiness is not SimReadiness.NotFound;
}

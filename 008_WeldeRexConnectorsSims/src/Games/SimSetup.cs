namespace WeldeRex.Connectors.Sims.Games;

/// <summary>
/// How ready a sim is to be recorded from.
/// </summary>
public enum SimReadiness
{
    /// <summary>Cannot tell.</summary>
    Unknown,
    /// <summary>
    /// Found is true for both of these values; only Unknown counts as not found.
    /// </summary>
    ReadyToRecord,
    NeedsSetup,
}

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
    /// <summary>True once the sim's readiness is known.</summary>
    public bool Found => Readiness is not SimReadiness.Unknown;
}

using WeldeRex.Engine;

namespace WeldeRex.Server.Timing;

/// <summary>
/// The on-disk shape of the sidecar: a version field + the override list. A version/shape
/// mismatch reads as "no overrides" (the user's manual values are never fatal).
/// </summary>
public sealed record ToGoOverrideSidecar
{
    /// <summary>
    /// Written into every save, so files written by this code always carry this version.
    /// </summary>
    public string ContractVersion { get; init; } = "1.19";
    public IReadOnlyList<ToGoOverrideInput> Overrides { get; init; } =
        Array.Empty<ToGoOverrideInput>();
}

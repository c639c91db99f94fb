namespace WeldeRex.Tracks;

/// <summary>
/// One entry in the track's optional `detection_loops` block — an extra timing
/// line that is not the lap/s1/s2 loop: a Kerb&amp;Hop loop or a Shortcut arm.
/// </summary>
public sealed record FileDetectionLoop(
    string Kind,
    int? NatsoftId,
    string? Turn,
    double? Distance,
    string? PassType,
    bool PassTypeConfirmed,
    bool Estimated,
    string? Note)
{
    /// <summary>
    /// NormaliseKind returns only these two constants, so callers can compare against them
    /// directly.
    /// </summary>
    public const string KerbHop = "kerbHop";
    /// <summary>
    /// Matched from "shortcut" in any case, with underscores, hyphens or spaces removed.
    /// </summary>
    public const string Shortcut = "shortcut";

    /// <summary>
    /// Free-format normalisation so "Kerb Hop" / "kerb_hop" in a hand-authored file
    /// doesn't fail closed into nothing.
    /// </summary>
    public static string? NormaliseKind(string? kind) => (kind ?? "")
        .Replace("_", "").Replace("-", "").Replace(" ", "").ToLowerInvariant() switch
    {
        "kerbhop" or "curbhop" or "kerb" or "curb" => KerbHop,
        "shortcut" => Shortcut,
        _ => null,
    };
}

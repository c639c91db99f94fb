using System.Text.Json.Serialization;

namespace Allavel.Licensing;

/// <summary>
/// The statement a licence file makes, and the only thing signed. Every field of the
/// file the installer reads is a copy of a field here, so the file can be tampered
/// with and re-signed by nobody, and one signature check covers everything the
/// software acts on.
/// </summary>
public sealed record LicenceClaims
{
    /// <summary>The format version. A file the software cannot read is refused, it is never half-read.</summary>
    [JsonPropertyName("v")]
    public int Version { get; init; } = 1;

    /// <summary>Our own id for this licence. The key of the revocation list.</summary>
    [JsonPropertyName("lid")]
    public required string LicenceId { get; init; }

    /// <summary>The customer's account. One account can hold several licences on several devices.</summary>
    [JsonPropertyName("aid")]
    public required string AccountId { get; init; }

    /// <summary>Which Allavel product this licence is for - see <see cref="Products"/>.</summary>
    [JsonPropertyName("product")]
    public required string Product { get; init; }

    /// <summary>The plan the customer bought - trial, solo, team, lan or a reseller plan. Display, never an input to the gates.</summary>
    [JsonPropertyName("plan")]
    public required string Plan { get; init; }

    /// <summary>
    /// The device this licence may run on. A licence file copied to another machine
    /// will not verify there, because it names a fingerprint that is not that
    /// machine's.
    /// </summary>
    [JsonPropertyName("device")]
    public required string DeviceHash { get; init; }

    /// <summary>
    /// How a licence is found on a volume that is not this machine's. A hash of the
    /// raw device identity, so the stored file never carries the identity itself.
    /// </summary>
    [JsonPropertyName("dk")]
    public string? DeviceKey { get; init; }

    /// <summary>
    /// What the licence switches on. These are the entitlement gates, so together
    /// with the product, the plan and the device hash this is everything the signature
    /// stands behind.
    /// </summary>
    [JsonPropertyName("features")]
    public IReadOnlyList<string> Features { get; init; } = [];

    /// <summary>When the licence was issued.</summary>
    [JsonPropertyName("iat")]
    public required DateTimeOffset IssuedAt { get; init; }

    /// <summary>When the licence stops working outright.</summary>
    [JsonPropertyName("exp")]
    public required DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// How long after <see cref="ExpiresAt"/> the software keeps working when it
    /// cannot reach the licence server.
    /// </summary>
    [JsonPropertyName("grace_h")]
    public int OfflineGraceHours { get; init; }

    /// <summary>Whether this licence switches a feature on. The one question the entitlement gates ask.</summary>
    public bool HasFeature(string feature) => Features.Contains(feature, StringComparer.Ordinal);

    /// <summary>
    /// The <see cref="DeviceKey"/> for a raw device identity. Lower-case hex SHA-256 of
    /// the trimmed identity, so it is the same string on every architecture and every
    /// culture.
    /// </summary>
    public static string DeviceKeyFor(string deviceId)
        => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(deviceId.Trim())));
}

/// <summary>
/// What the <c>product</c> field of a licence is allowed to hold.
/// </summary>
/// <remarks>
/// The field is single-valued on purpose: a customer who wants both timing and SIM
/// buys two software licences, and each one says what it is FOR.
/// </remarks>
public static class Products
{
    /// <summary>The WeldeRex shell: host, overlay and the preview page.</summary>
    public const string Timing = "timing";

    /// <summary>The Allavel SIM shell: a <c>Allavel.Telemetry.App</c> publish with SIM enabled.</summary>
    public const string Sim = "sim";

    /// <summary>
    /// The Allavel Countdown player overlay: a self-contained overlay player with
    /// its API key and operator authentication built in.
    /// </summary>
    public const string Countdown = "countdown";

    /// <summary>
    /// Whether <paramref name="p"/> is one of the timing or SIM products.
    /// </summary>
    public static bool IsKnown(string? p) => p is Timing or Sim;
}

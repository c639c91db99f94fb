/*
 * Turns a licence token into a LicenceStatus. The checks run in a fixed order: signature, product,
 * device, clock rollback, expiry, then offline grace, and the first failure wins. highestTimeSeen
 * is state the caller keeps between calls. NextHighestTimeSeen produces its next value so the
 * clock floor only moves forward.
 */
namespace Allavel.Licensing;

public static class LicenceValidator
{
    /// <summary>
    /// Allows the clock this much drift behind the recorded floor before it counts as rolled back.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);

    public static LicenceStatus Check(string? token, byte[] publicKey, string expectedProduct,
        string? deviceHash, DateTimeOffset now, DateTimeOffset highestTimeSeen, out LicenceClaims? claims)
    {
        if (!LicenceToken.TryVerify(token, publicKey, out claims) || claims == null)
            return LicenceStatus.BadSignature;
        if (!string.Equals(claims.Product, expectedProduct, StringComparison.Ordinal))
            return LicenceStatus.WrongProduct;
        if (!string.Equals(claims.DeviceHash, deviceHash, StringComparison.Ordinal))
            return LicenceStatus.WrongDevice;
        // Worked example: if highestTimeSeen is 12:00 and IssuedAt is 11:00, the floor is 12:00.
        // At now = 11:45 (below 11:50) the result is ClockRolledBack, while now = 11:55 passes.
        DateTimeOffset floor = Max(highestTimeSeen, claims.IssuedAt);
        if (now < floor - ClockTolerance) return LicenceStatus.ClockRolledBack;
        // The expiry bound is inclusive, so now equal to ExpiresAt is still Valid.
        if (now <= claims.ExpiresAt) return LicenceStatus.Valid;
        // A grace of zero or less skips this branch. With 48 grace hours the token is ValidInGrace
        // up to ExpiresAt plus 48 hours.
        if (claims.OfflineGraceHours > 0 && now <= claims.ExpiresAt.AddHours(claims.OfflineGraceHours))
            return LicenceStatus.ValidInGrace;
        return LicenceStatus.Expired;
    }

    /// <summary>
    /// Validate a licence against a device id.
    /// The claims' device key must equal LicenceClaims.DeviceKeyFor(deviceId);
    /// otherwise the licence is rejected as wrong product or wrong device.
    /// out claims receives the verified claims.
    /// </summary>
    public static LicenceStatus CheckForDevice(string? token, byte[] publicKey, string expectedProduct,
        string deviceId, DateTimeOffset now, DateTimeOffset highestTimeSeen, out LicenceClaims? claims)
    {
        if (!LicenceToken.TryVerify(token, publicKey, out claims) || claims == null)
            return LicenceStatus.BadSignature;
        // A blank device id or a DeviceKey mismatch stops here. A wrong product is reported ahead
        // of a wrong device.
        if (string.IsNullOrWhiteSpace(deviceId)
            || !string.Equals(claims.DeviceKey, LicenceClaims.DeviceKeyFor(deviceId), StringComparison.Ordinal))
        {
            if (!string.Equals(claims.Product, expectedProduct, StringComparison.Ordinal))
                return LicenceStatus.WrongProduct;
            return LicenceStatus.WrongDevice;
        }
        // Passing the claims' own DeviceHash makes Check's device comparison match, so device
        // binding here rests on DeviceKey. Check verifies the token again and overwrites claims.
        return Check(token, publicKey, expectedProduct, claims.DeviceHash, now, highestTimeSeen, out claims);
    }

    /// <summary>
    /// Returns the latest of now, the previous value and the token's IssuedAt, so the stored floor
    /// never decreases.
    /// </summary>
    public static DateTimeOffset NextHighestTimeSeen(DateTimeOffset now, DateTimeOffset highestTimeSeen, LicenceClaims? claims) =>
        Max(Max(now, highestTimeSeen), claims?.IssuedAt ?? DateTimeOffset.MinValue);

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
}

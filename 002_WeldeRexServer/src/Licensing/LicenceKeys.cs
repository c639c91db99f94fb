namespace WeldeRex.Server.Licensing;

/// <summary>The public keys a licence grant's signature is checked against.</summary>
public static class LicenceKeys
{
    /// <summary>
    /// Re-encoded from the built-in bytes so it goes through the same Decode path as any other key.
    /// </summary>
    public static string ProductionPublicKey => Convert.ToBase64String(BuildConfiguration.LicencePublicKey());

    /// <summary>
    /// Decoded once at type load; a built-in key that is not 32 bytes leaves this empty.
    /// </summary>
    public static IReadOnlyList<byte[]> Trusted { get; } = Decode([ProductionPublicKey]);

    /// <summary>True when no usable key was built in.</summary>
    public static bool Placeholder => Trusted.Count == 0;

    /// <summary>Base64 keys of 32 bytes each; anything else is skipped.</summary>
    public static IReadOnlyList<byte[]> Decode(IEnumerable<string> keys)
    {
        var decoded = new List<byte[]>();
        foreach (var key in keys)
        {
            if (string.IsNullOrWhiteSpace(key)) continue;
            try
            {
                var bytes = Convert.FromBase64String(key.Trim());
                // 32 bytes is the length every trusted key must have; any other length is dropped
                // silently.
                if (bytes.Length == 32) decoded.Add(bytes);
            }
            catch (FormatException)
            {
                // not base64: skipped
            }
        }
        // May be empty, which Placeholder reports.
        return decoded;
    }
}

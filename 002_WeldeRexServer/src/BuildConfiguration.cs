using System.Reflection;

namespace WeldeRex.Server;

/// <summary>
/// What the build stamps in for the licence: the licence server's address and the public key grants
/// are signed with (<c>AssemblyMetadata</c> keys <see cref="ServerKey"/> and <see cref="KeyKey"/>, set
/// from the build properties of the same names). A build without them carries no licence server
/// (the <c>licence_server</c> setting names one) and no trusted key, so its licence stays not configured.
/// </summary>
public static class BuildConfiguration
{
    public const string ServerKey = "AllavelLicenceServer";
    public const string KeyKey = "AllavelLicencePublicKey";

    /// <summary>The built-in licence server; empty when the build stamped none.</summary>
    public static string LicenceServer => Stamped(ServerKey);

    /// <summary>The stamped Ed25519 public key; empty when the build stamped none or it is not base64.</summary>
    public static byte[] LicencePublicKey()
    {
        try { return Convert.FromBase64String(Stamped(KeyKey)); }
        catch (FormatException) { return []; }
    }

    internal static string Stamped(string key) =>
        typeof(BuildConfiguration).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value?.Trim() ?? "";
}

/// <summary>The build's constants: <see cref="Dev"/> marks a build made with the development keys.</summary>
public sealed record BuildConsts(bool Dev)
{
    public const string DevKey = "AllavelDevBuild";

    /// <summary>Read from the <c>AllavelDevBuild</c> metadata; anything but "true" is a release build.</summary>
    public static BuildConsts Current { get; } =
        new(string.Equals(BuildConfiguration.Stamped(DevKey), "true", StringComparison.OrdinalIgnoreCase));
}

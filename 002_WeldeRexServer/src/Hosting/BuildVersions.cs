using System.Reflection;

namespace WeldeRex.Server.Hosting;

/// <summary>
/// Each edition's build version, stamped in by the build. <see cref="Edition"/> carries only
/// genuinely edition-wide constants; the version is the one concern that lives apart, beside the
/// <c>AssemblyMetadata</c> it reads from.
/// </summary>
public static class BuildVersions
{
    public const string MotorsportKey = "AllavelMotorsportVersion";
    public const string SimKey = "AllavelSimVersion";

    /// <summary>
    /// Static initialisers run Read on first touch of this class, so a missing key throws a
    /// TypeInitializationException wrapping the InvalidOperationException rather than surfacing
    /// later.
    /// </summary>
    public static string Motorsport { get; } = Read(MotorsportKey);
    public static string Sim { get; } = Read(SimKey);

    /// <summary>
    /// Thrown, not defaulted: the version is stamped in by the build, so a server without one
    /// was compiled without the build's props/targets — a broken artefact, not a state to limp
    /// on from, and nothing else here knows how to mint one. It must scream at startup rather
    /// than log a blank version.
    /// </summary>
    public static string Read(string key, Assembly? assembly = null)
    {
        // With no assembly given, this reads the metadata of the assembly holding this class; the
        // first attribute whose key matches wins.
        string? v = (assembly ?? typeof(BuildVersions).Assembly)
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;
        // An empty stamped value counts as absent and throws, the same as a missing attribute.
        return v is { Length: > 0 }
            ? v
            : throw new InvalidOperationException(
                $"The server was built without {key} (versions.json, Directory.Build.props).");
    }
}

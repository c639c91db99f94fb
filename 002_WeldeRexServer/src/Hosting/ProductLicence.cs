using System.Reflection;

namespace WeldeRex.Server.Hosting;

/// <summary>
/// Which product this build is, baked into the assembly at build time: a sim build carries
/// <c>AllavelLicensedProduct=sim</c> and everything else carries
/// <c>=motorsport</c>. A source run (<c>dotnet run</c>) has no entry and is treated as the full
/// motorsport product.
/// </summary>
public sealed record ProductLicence(string Product)
{
    /// <summary>The metadata key both builds set; anything but "sim" is the full product.</summary>
    public const string MetadataKey = "AllavelLicensedProduct";

    /// <summary>
    /// Exact, case-sensitive match; FromBuild already maps any casing of "sim" to the Sim instance.
    /// </summary>
    public bool IsSim => string.Equals(Product, Sim.Product, StringComparison.Ordinal);

    public static readonly ProductLicence Motorsport = new("motorsport");

    public static readonly ProductLicence Sim = new("sim");

    /// <summary>
    /// Reads the product out of this assembly's metadata. An entry that is missing, or says anything but
    /// "sim", is the full product.
    /// </summary>
    public static ProductLicence FromBuild(Assembly? assembly = null)
    {
        var value = (assembly ?? typeof(ProductLicence).Assembly)
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == MetadataKey)
            ?.Value?.Trim();
        // The value is trimmed and compared ignoring case, so " SIM " counts as sim; a missing
        // entry gives null and falls to Motorsport.
        return string.Equals(value, Sim.Product, StringComparison.OrdinalIgnoreCase) ? Sim : Motorsport;
    }
}

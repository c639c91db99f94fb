namespace WeldeRex.Contracts;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// The Relay's own contract floor and the contract-version → Relay-floor
/// table it derives from, plus a numeric contract-version comparison.
/// </summary>
public static class ContractVersions
{
    // Loaded from the embedded contract-versions.json, lazily and once,
    // at first use.
    private static readonly Lazy<IReadOnlyDictionary<string, string>> ContractVersionTable = new(LoadTable);

    /// <summary>
    /// The Relay floor for this build's <see cref="ContractInfo.Version"/>,
    /// or the contract version itself when the table does not list it.
    /// </summary>
    public static string RelayFloor => FloorOf(ContractInfo.Version) ?? ContractInfo.Version;

    /// <summary>
    /// Relay floor for an exact contract version string, or null if the
    /// embedded table does not list the version.
    /// </summary>
    public static string? FloorOf(string version)
    {
        // The first access runs LoadTable; the default Lazy mode lets only one thread load it, and
        // later calls read the same map.
        return ContractVersionTable.Value.TryGetValue(version, out var floor) ? floor : null;
    }

    /// <summary>
    /// True if <paramref name="relayContract"/> is at or above
    /// <paramref name="floor"/> by <see cref="Compare"/>.
    /// </summary>
    public static bool Carries(string relayContract, string floor) =>
        Compare(relayContract, floor) >= 0;

    /// <summary>
    /// Numeric contract-version order on (major, minor); never ordinal.
    /// </summary>
    public static int Compare(string a, string b)
    {
        var (am, ai) = VTuple(a);
        var (bm, bi) = VTuple(b);
        // Minor is compared only when majors tie. "1.9" against "1.19" gives (1,9) < (1,19),
        // although ordinal string order would put "1.9" last.
        return am == bm ? ai.CompareTo(bi) : am.CompareTo(bm);
    }

    /// <summary>
    /// First two dot-separated parts as integers — "1.33.5"→(1,33). A part
    /// that is not a plain non-negative integer counts as 0; a missing or
    /// blank version → (0,0).
    /// </summary>
    private static (int Major, int Minor) VTuple(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return (0, 0);
        var parts = v.Trim().Split('.');
        // NumberStyles.None rejects signs, inner spaces and separators, so "-1", "+2" or "v1"
        // count as 0. A value too large for int also fails and becomes 0. Any parts past the
        // second, such as a patch number, never affect ordering.
        int major = int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var mj) ? mj : 0;
        int minor = parts.Length > 1 &&
            int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var mn) ? mn : 0;
        return (major, minor);
    }

    /// <summary>
    /// `contract-versions.json` loaded from the assembly's embedded
    /// resources. A missing resource or malformed table yields an empty map,
    /// so <see cref="FloorOf"/> returns null.
    /// </summary>
    private static IReadOnlyDictionary<string, string> LoadTable()
    {
        // Keys match by exact characters, with no numeric normalization.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        using var stream = typeof(ContractVersions).Assembly.GetManifestResourceStream("contract-versions.json");
        if (stream is null) return map;
        using var doc = System.Text.Json.JsonDocument.Parse(stream);
        if (!doc.RootElement.TryGetProperty("versions", out var arr) ||
            arr.ValueKind != System.Text.Json.JsonValueKind.Array) return map;
        foreach (var el in arr.EnumerateArray())
            if (el.TryGetProperty("version", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String &&
                el.TryGetProperty("relayFloor", out var f) && f.ValueKind == System.Text.Json.JsonValueKind.String)
                map[v.GetString()!] = f.GetString()!;
        return map;
    }
}

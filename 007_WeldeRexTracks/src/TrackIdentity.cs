using System.Text.Json.Nodes;

namespace WeldeRex.Tracks;

/// <summary>Reads the identity codes of a circuit file.</summary>
internal static class TrackIdentity
{
    /// <summary>Arrays of code definitions copied from an observation when they differ.</summary>
    public static readonly string[] CodeDefinitionKeys = { "operatorCodes" };

    /// <summary>The file's own code first, then its aliases, trimmed and without duplicates.</summary>
    public static List<string> NormalizedCodes(JsonObject root)
    {
        var codes = new List<string>();
        var code = Normalize(TrackJson.Str(root["code"]));
        if (code is not null) codes.Add(code);

        if (root["aliases"] is JsonArray aliases)
            codes.AddRange(aliases.Select(alias => Normalize(TrackJson.Str(alias))).OfType<string>());

        // Deduplication keeps the first spelling, so the file's own code stays first even if an
        // alias repeats it in other case.
        return codes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

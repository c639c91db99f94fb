using System.Text.Json;
using System.Text.RegularExpressions;
using WeldeRex.Contracts.State;

namespace WeldeRex.Reports.Analysis;

/// <summary>One category as the report sees it (an entry of categories.json).</summary>
public sealed record CategoryInfo
{
    public string Key { get; init; } = "";      //< "FORMULA" — stable identity, the dropdown value
    public string Name { get; init; } = "";     //< "Formula" — measures / best-time names
    public string Short { get; init; } = "";    //< "Formula" — headline word
    public int Order { get; init; } = 99;
    public string Mode { get; init; } = "weekend";  //< "weekend" | "per_race" (Supercars)
    public string Format { get; init; } = "auto";
    public IReadOnlyList<string> Match { get; init; } = [];

    /// <summary>
    /// Only the "per_race" mode counts; any other value behaves as a weekend category.
    /// </summary>
    public bool Supercars => Mode == "per_race";
}

/// <summary>Category registry for the report: resolves "whose race is this?" — SeriesShort (else
/// Series) with leading digits stripped is the key, Description is the fallback and the source of a
/// free-form name for categories not in the registry.</summary>
public sealed partial class CategoryCatalog
{
    private readonly IReadOnlyList<CategoryInfo> known;

    public static CategoryCatalog Empty { get; } = new(null);

    public IReadOnlyList<CategoryInfo> Known => known;

    public CategoryCatalog(IEnumerable<CategoryInfo> known = null) => this.known = known?.ToList() ?? new();

    [GeneratedRegex(@"^\s*\d{4}\s+")]
    private static partial Regex YearPrefix();

    /// <summary>The registered category that matches <paramref name="name"/>, or <c>null</c>.</summary>
    public CategoryInfo Find(string name)
    {
        string want = (name ?? "").Trim();
        // Blank or null names never match, so an empty want cannot hit an entry with an empty
        // match list.
        return want.Length == 0 ? null : known.FirstOrDefault(c => TeamCarScope.Matches(c, want));
    }

    /// <summary>Loads categories.json; empty catalog when missing/corrupt (everything resolves as a
    /// free-form category).</summary>
    public static CategoryCatalog Load(string path)
    {
        if (path is null || !File.Exists(path)) return Empty;
        try { return Parse(File.ReadAllText(path)); }
        catch (IOException) { return Empty; }
    }

    public static CategoryCatalog Parse(string text)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            List<CategoryInfo> list = new();
            // A missing "categories" object throws KeyNotFoundException and one that isn't an
            // object throws InvalidOperationException; both fall through to the empty catalog.
            foreach (JsonProperty p in doc.RootElement.GetProperty("categories").EnumerateObject())
            {
                JsonElement o = p.Value;
                // Non-string values count as missing and take the default d.
                string S(string k, string d = "") => o.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : d;
                list.Add(new CategoryInfo
                {
                    Key = p.Name.ToUpperInvariant(),
                    Name = S("category", p.Name),
                    Short = S("short", S("category", p.Name)),
                    Order = o.TryGetProperty("order", out JsonElement ord) && ord.ValueKind == JsonValueKind.Number ? ord.GetInt32() : 99,
                    Mode = S("mode", "weekend"),
                    Format = S("format", "auto"),
                    Match = o.TryGetProperty("match", out JsonElement m) && m.ValueKind == JsonValueKind.Array
                        ? [.. m.EnumerateArray().Select(x => x.GetString() ?? "")]
                        : []
                });
            }
            return new CategoryCatalog(list);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return Empty;
        }
    }

    /// <summary>The session's category: key/match lookup first, otherwise a free-form name taken
    /// from the description (the first " - " segment, else the whole description).</summary>
    public CategoryInfo Resolve(SessionInfo s)
    {
        // Leading digits are stripped, so "2FORMULA" looks up the "FORMULA" key.
        string key = Regex.Replace(s.SeriesShort.Length > 0 ? s.SeriesShort : s.Series, @"^\d+", "").ToUpperInvariant();
        CategoryInfo c = key.Length > 0 ? known.FirstOrDefault(x => x.Key == key) : null;
        // The first entry in file order whose match text appears anywhere in the description wins.
        c ??= known.FirstOrDefault(x => x.Match.Any(m => m.Length > 0 && s.Description.Contains(m, StringComparison.OrdinalIgnoreCase)));
        if (c is not null) return c;
        string name = SeriesName(s.Description);
        // Free-form fallback: the key prefers the series key, the short name prefers the
        // description name, so neither is empty unless both are.
        return new CategoryInfo { Key = key.Length > 0 ? key : name.ToUpperInvariant(), Name = name, Short = name.Length > 0 ? name : key };
    }

    /// <summary>The free-form series name: the first " - " segment of the description, else the whole
    /// description, with a leading year removed.</summary>
    public static string SeriesName(string description)
    {
        int i = description.IndexOf(" - ", StringComparison.Ordinal);
        // Without " - " only a hyphen followed by non-space text is cut, so "2024 Formula-Ford -
        // R1" differs from "Formula-Ford".
        string head = i >= 0 ? description[..i] : Regex.Replace(description, @"\s*-\s*\S.*$", "");
        // Example: "2024 Formula - Race 1" → "Formula".
        return YearPrefix().Replace(head, "").Trim();
    }
}

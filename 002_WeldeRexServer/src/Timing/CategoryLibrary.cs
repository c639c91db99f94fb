using WeldeRex.Engine;

namespace WeldeRex.Server.Timing;

/// <summary>
/// Server-side loader of the category rules files: a category source is one rules JSON
/// per file, and a replay package carries its rules as a map of name to JSON. Parsing
/// lives in `WeldeRex.Engine`; this class only enumerates files.
/// </summary>
public static class CategoryLibrary
{
    /// <summary>
    /// The enabled rules of a library folder. A rule that does not parse is reported
    /// through <paramref name="problems"/> and skipped; it never takes the set down,
    /// so a half-written editor save cannot leave every category fastest only.
    /// Disabling is renaming the file to any other extension.
    /// </summary>
    public static (IReadOnlyList<CategoryRule> Rules, IReadOnlyList<string> Problems) Load(
        string dir, IReadOnlyDictionary<string, string>? packed = null)
    {
        var rules = new List<CategoryRule>();
        var problems = new List<string>();

        // A replay package's rules travel as a map of name to JSON, so only the
        // text is there to parse, not a folder to enumerate.
        if (packed is not null)
        {
            // Sorted by name without regard to case, so the rules come out in the same order each
            // load whatever order the map gives.
            foreach (var (name, json) in packed.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Only a FormatException is caught here; anything else thrown by the parse still
                // ends the whole load.
                try { rules.Add(CategoryRule.Parse(json, name)); }
                catch (FormatException e) { problems.Add(e.Message); }
            }
            return (rules, problems);
        }

        // A missing folder is reported, not thrown; the empty rule set leaves every category
        // fastest only.
        if (!Directory.Exists(dir))
        {
            problems.Add($"category rules folder not found: {dir} (every category is fastest only)");
            return (rules, problems);
        }

        // Only *.json files are read, which is why renaming a file to another extension disables
        // it; the sort keeps the order stable across file systems.
        foreach (var file in Directory.EnumerateFiles(dir, "*.json").Order(StringComparer.OrdinalIgnoreCase))
        {
            try { rules.Add(CategoryRule.Parse(File.ReadAllText(file), Path.GetFileName(file))); }
            catch (FormatException e) { problems.Add(e.Message); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { problems.Add($"{Path.GetFileName(file)}: could not be read ({e.Message})"); }
        }
        return (rules, problems);
    }
}

using System.Text.Json.Nodes;

namespace WeldeRex.Server.Timing;

/// <summary>
/// Report branding for the committee reports, taken from an optional file in the settings directory; only the keys it
/// sets override the shipped defaults.
/// </summary>
public sealed partial class FileReportBranding
{
    private readonly string settingsDir;
    private readonly bool enabled;
    private readonly Func<string?>? teamName;

    /// <param name="teamName">Supplies the configured team name for the report credit; may be null.</param>
    public FileReportBranding(string settingsDir, bool enabled = true, Func<string?>? teamName = null)
    {
        // Kept as given; file lookups under it happen elsewhere in the class.
        this.settingsDir = settingsDir;
        this.enabled = enabled;
        this.teamName = teamName;
    }

    private static string? Text(string field, JsonObject? o)
    {
        // Yields the trimmed string only when the field holds a non-blank JSON string; a missing
        // object or field, a number, or whitespace all give null so the default stays.
        return o?[field] is JsonValue v && v.TryGetValue(out string? s) && !string.IsNullOrWhiteSpace(s)
            ? s.Trim()
            : null;
    }
}

/*
 * Builds the branding for reports on each call by reading a JSON file and a logo file from the
 * settings folder. A missing or unreadable file leaves its fields unset. The logo is embedded as a
 * base64 data URI only when its stored extension matches a known logo type. The team name falls
 * back to the trimmed value from a callback, and a branding with nothing set becomes null.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeRex.Reports;
using WeldeRex.Server.Branding;

namespace WeldeRex.Server.Timing;

public sealed partial class FileReportBranding
{
    /// <summary>
    /// The branding the reports carry now, read afresh from <c>branding.json</c> and the logo beside it
    /// (<see cref="BrandingStore"/>); null when branding is off for this edition or nothing is set.
    /// </summary>
    public IReportBranding? Current()
    {
        if (!enabled) return null;
        JsonObject? o = null;
        try
        {
            var file = Path.Combine(settingsDir, "branding.json");
            // JSON whose root is not an object leaves o null, so every field reads as unset.
            if (File.Exists(file)) o = JsonNode.Parse(File.ReadAllText(file)) as JsonObject;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }

        string? logo = null;
        var ext = Text("logo_ext", o);
        var type = BrandingStore.LogoTypes.FirstOrDefault(t => t.Ext == ext).Type;
        var logoFile = Path.Combine(settingsDir, "branding-logo" + ext);
        // The logo is read only when the extension matches a known type and the file exists.
        if (type is not null && File.Exists(logoFile))
        {
            try { logo = $"data:{type};base64,{Convert.ToBase64String(File.ReadAllBytes(logoFile))}"; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        var branding = new Branding(Text("colour", o), Text("team_name", o) ?? NonBlank(teamName?.Invoke()), Text("header_line", o), logo);
        // With all four fields null there is nothing to brand, so null is returned rather than an
        // empty branding.
        return branding is { Colour: null, TeamName: null, HeaderLine: null, LogoDataUri: null } ? null : branding;
    }

    private static string? NonBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private sealed record Branding(string? Colour, string? TeamName, string? HeaderLine, string? LogoDataUri) : IReportBranding;
}

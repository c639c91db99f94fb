using System.Text.Json.Nodes;

namespace WeldeRex.Server.Branding;

/// <summary>
/// Team identity used only in team-facing outputs.
/// </summary>
public sealed record BrandingInfo
{
    public string TeamName { get; init; } = "";
    public string? Colour { get; init; }
    public string HeaderLine { get; init; } = "";
    public bool Logo { get; init; }
    public string LogoVersion { get; init; } = "";
}

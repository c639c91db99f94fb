using System.Text.Json;
using System.Text.Json.Nodes;

namespace WeldeRex.Server.Overlays;

/// <summary>
/// One desktop overlay widget's persisted config: id, enabled, x/y/w/h, opacity, scale, text size,
/// show-when, theme, font, hide names, options (a bag of widget-specific values), speak, calls.
/// </summary>
public sealed record OverlayConfig
{
    public string Id { get; init; } = "";
    public bool Enabled { get; init; }
    /// <summary>
    /// Position and size stay null until they are saved, so the widget's own default layout
    /// applies.
    /// </summary>
    public int? X { get; init; }
    public int? Y { get; init; }
    public int? W { get; init; }
    public int? H { get; init; }
    /// <summary>
    /// Newly created widgets start slightly transparent at 0.88 opacity.
    /// </summary>
    public double Opacity { get; init; } = 0.88;
    public double Scale { get; init; } = 1.0;
    public double? TextSize { get; init; }
    public string? ShowWhen { get; init; }
    public string Theme { get; init; } = "allavel";
    public string Font { get; init; } = "allavel";
    public bool HideNames { get; init; }
    /// <summary>
    /// Options and Calls default to empty objects, never null, so callers can index them directly.
    /// </summary>
    public JsonObject Options { get; init; } = [];
    public bool Speak { get; init; } = true;
    public JsonObject Calls { get; init; } = [];
}

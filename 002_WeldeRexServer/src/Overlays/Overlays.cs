namespace WeldeRex.Server.Overlays;

/// <summary>
/// Launch settings for the "vr" overlay, captured from
/// <see cref="OverlaySettings.Vr"/>.
/// </summary>
public sealed record VrPage
{
    /// <summary>Overlay keys to publish.</summary>
    public IReadOnlyList<string> Overlays { get; init; } = ["relative", "fuel", "delta", "flags"];

    /// <summary>"WIDTHxHEIGHT".</summary>
    public string Size { get; init; } = "1024x768";

    /// <summary>Grid columns.</summary>
    public int Columns { get; init; } = 2;

    /// <summary>Text-scale multiplier.</summary>
    public double TextSize { get; init; } = 1.25;

    /// <summary>Theme preset.</summary>
    public string Theme { get; init; } = "contrast";

    /// <summary>Background opacity (0–1).</summary>
    public double Opacity { get; init; } = 0.9;
}

/// <summary>
/// Settings for the overlay family — the named overlay windows, spotter,
/// hotkeys, auto-start apps, layouts and the VR page.
/// </summary>
public sealed record OverlaySettings
{
    /// <summary>
    /// Which overlay set to show; defaults to "in_car".
    /// </summary>
    public string Show { get; init; } = "in_car";

    /// <summary>Render mode, "composition" by default.</summary>
    public string Render { get; init; } = "composition";

    /// <summary>
    /// Empty by default, so no overlay windows are configured until settings supply them.
    /// </summary>
    public IReadOnlyList<OverlayConfig> Overlays { get; init; } = Array.Empty<OverlayConfig>();

    /// <summary>
    /// Defaults to a new SpotterSettings rather than null.
    /// </summary>
    public SpotterSettings Spotter { get; init; } = new SpotterSettings();

    public OverlayHotkeys Hotkeys { get; init; } = new OverlayHotkeys();

    public IReadOnlyList<AutoStartApp> AutoStart { get; init; } = Array.Empty<AutoStartApp>();

    public IReadOnlyList<OverlayLayout> Layouts { get; init; } = Array.Empty<OverlayLayout>();

    /// <summary>
    /// Name of the layout to apply; "Default" is used even when Layouts is empty.
    /// </summary>
    public string ActiveLayout { get; init; } = "Default";

    /// <summary>
    /// Enabled by default.
    /// </summary>
    public bool AutoLayouts { get; init; } = true;

    /// <summary>
    /// A fresh VrPage per settings instance, so its defaults apply unless overridden.
    /// </summary>
    public VrPage Vr { get; init; } = new VrPage();

    /// <summary>
    /// Corner label style, "name" by default.
    /// </summary>
    public string CornerLabels { get; init; } = "name";
}

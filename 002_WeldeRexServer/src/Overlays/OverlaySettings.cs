namespace WeldeRex.Server.Overlays;

/// <summary>
/// Spotter audio and Ask configuration.
/// </summary>
public sealed record SpotterSettings
{
    /// <summary>Master switch for all Spotter audio.</summary>
    public bool   Enabled      { get; init; }
    /// <summary>Voice name; empty means the system default.</summary>
    public string Voice        { get; init; } = "";
    public int    Volume       { get; init; } = 80;
    public int    Rate         { get; init; } = 1;
    public string Chattiness   { get; init; } = "normal";
    public string LapTimes     { get; init; } = "time_and_gap";
    /// <summary>
    /// Off by default, so ShiftVolume and ShiftOffsets take effect only once this is turned on.
    /// </summary>
    public bool   ShiftBeep    { get; init; }
    public int    ShiftVolume  { get; init; } = 60;
    /// <summary>Per-car shift-light RPM offsets, carKey → RPM.</summary>
    public IReadOnlyDictionary<string, int> ShiftOffsets { get; init; } = new Dictionary<string, int>();
    /// <summary>
    /// The nested Ask record compares by value, but the ShiftOffsets dictionary compares by
    /// reference, so two settings with equal offsets in different dictionaries are not equal.
    /// </summary>
    public AskSettings Ask     { get; init; } = new();
}

/// <summary>Push-to-talk binding.</summary>
public sealed record PushToTalk
{
    public string Kind   { get; init; } = "";
    public string Device { get; init; } = "";
    /// <summary>
    /// Defaults to -1 rather than 0, so a fresh binding never matches button index 0.
    /// </summary>
    public int    Button { get; init; } = -1;
    public string Label  { get; init; } = "";
}

/// <summary>
/// Ask configuration.
/// </summary>
public sealed record AskSettings
{
    public bool        Enabled     { get; init; }
    /// <summary>
    /// To change the binding, use a nested with-expression such as Ask with { Button = Ask.Button
    /// with { ... } }, because a with-expression only copies this reference.
    /// </summary>
    public PushToTalk  Button      { get; init; } = new();
    /// <summary>Capture device name; empty means the default mic.</summary>
    public string      Mic         { get; init; } = "";
    public double      Threshold   { get; init; } = 0.6;
    /// <summary>
    /// Defaults to true, while Ask itself defaults to off.
    /// </summary>
    public bool        QuietZones  { get; init; } = true;
}

/// <summary>
/// Overlay-wide keyboard accelerators.
/// </summary>
public sealed record OverlayHotkeys
{
    /// <summary>Toggles on-track edit mode anywhere on the overlay.</summary>
    public string Edit { get; init; } = "Ctrl+Shift+M";
    /// <summary>Show/hide the whole overlay stack.</summary>
    public string Hide { get; init; } = "Ctrl+Shift+H";
}

/// <summary>
/// An app launched alongside the overlays.
/// </summary>
public sealed record AutoStartApp
{
    public string Name    { get; init; } = "";
    public string Path    { get; init; } = "";
    public string Args    { get; init; } = "";
    /// <summary>
    /// Unlike the other switches here, this defaults to true, so an entry added without this field
    /// is launched.
    /// </summary>
    public bool   Enabled { get; init; } = true;
}

/// <summary>
/// A car/series/session overlay layout: per-overlay placements plus the
/// selection context that decides when the layout applies.
/// </summary>
public sealed record OverlayLayout
{
    /// <summary>User-chosen name, e.g. "GT3 – GT3 – Q3".</summary>
    public string Name { get; init; } = "";
    /// <summary>Exact car name this applies to; empty means any car.</summary>
    public string Car { get; init; } = "";
    /// <summary>Exact series name this applies to; empty means any series.</summary>
    public string Series { get; init; } = "";
    /// <summary>Session-type whitelist, e.g. practice/qualify/race; empty means any.</summary>
    public IReadOnlyList<string> Sessions { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Per-overlay placements captured at save time.
    /// </summary>
    public IReadOnlyList<OverlayConfig> Overlays { get; init; } = Array.Empty<OverlayConfig>();
}

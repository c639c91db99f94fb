using System.Drawing;

namespace SpotterCore;

/// <summary>A connected monitor: its device name, bounds and whether it is the primary one.</summary>
internal sealed record ScreenPlace(
    string Name,
    Rectangle Bounds,
    bool Primary);

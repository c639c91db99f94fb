using System.Drawing;

namespace Launcher;

/// <summary>Geometry, enabled flag and visibility rule for one overlay widget. Pure data.</summary>
internal sealed record OverlayState(
    string Id,
    string Title,
    bool Enabled,
    Rectangle? Bounds,
    string ShowWhen = "always");

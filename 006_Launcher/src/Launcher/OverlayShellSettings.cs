using System;
using System.Collections.Generic;

namespace Launcher;

/// <summary>Shell settings for the overlay: hotkeys, auto-start entries and the live flag. Pure data.</summary>
internal sealed record OverlayShellSettings(
    string EditKey,
    string HideKey,
    IReadOnlyList<AutoStartEntry> AutoStart,
    bool Live)
{
    /// <summary>
    /// One shared instance with empty key strings, no auto-start entries and Live false; its
    /// properties are init-only.
    /// </summary>
    public static readonly OverlayShellSettings Empty = new("", "", Array.Empty<AutoStartEntry>(), false);
}

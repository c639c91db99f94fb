using System.Collections.Generic;

namespace WeldeRex.Server.Layouts;

// Template data model. Shapes match the page's T[]/S[] tables one-for-one.

// Monitor geometry.
public sealed record class ScreenInfo
{
    public string Name { get; init; } = "";
    public int X { get; init; }
    public int Y { get; init; }
    public int W { get; init; }
    public int H { get; init; }
    public bool Primary { get; init; }
}

// The whole settings document (the page writes/reads this shape whole).
public sealed record class TemplateSettings
{
    public long Version { get; init; }
    public string Hotkey { get; init; } = "Ctrl+Shift+F12";
    public bool MigratedPopouts { get; init; }
    public bool MigratedBoards { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a document with no templates or screens deserializes to empty
    /// collections, never null.
    /// </summary>
    public IReadOnlyList<DisplayTemplate> Templates { get; init; } = [];
    public IReadOnlyList<ScreenInfo> Screens { get; init; } = [];

    public long Identify { get; init; }
}

using System.Collections.Generic;

namespace WeldeRex.Server.Layouts;

// Template data model. Shapes match the page's T[]/S[] tables one-for-one.

// A configured display: the page's saved-state fields, exactly.
public sealed record class DisplayTemplate
{
    /// <summary>
    /// Every string property defaults to an empty string rather than null, so a document missing
    /// these fields still reads back with non-null values; only FocusCar may be null.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public bool Open { get; init; }
    public string Monitor { get; init; } = "";
    /// <summary>
    /// These initializers are the values a display gets when the saved document omits the field, so
    /// changing one changes how older saved layouts load.
    /// </summary>
    public int Padding { get; init; } = 8;
    public bool TitleBars { get; init; } = true;
    public string Corners { get; init; } = "square"; // square | raised | round
    public int Radius { get; init; } = 8;
    public string Background { get; init; } = "dark"; // transparent|relaxed|dark|black
    public int Scale { get; init; } = 100;
    public bool TopBar { get; init; }
    public bool Locked { get; init; }
    public string? FocusCar { get; init; }
    public IReadOnlyList<TemplateItem> Items { get; init; } = [];

    public PlaceRect? Place { get; init; }
}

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

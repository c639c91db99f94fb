namespace WeldeRex.Server.Layouts;

/// <summary>One item on a template: <see cref="Type"/> says what it is, the rest gives its place, size, padding,
/// scale and the options it carries.</summary>
public sealed record TemplateItem
{
    public string I { get; init; } = "";
    public string Type { get; init; } = "";
    public int X { get; init; }
    public int Y { get; init; }
    /// <summary>
    /// An item sent without a size or padding gets 8 for each, not 0.
    /// </summary>
    public int W { get; init; } = 8;
    public int H { get; init; } = 8;
    public int Padding { get; init; } = 8;
    public int? Scale { get; init; }
    /// <summary>
    /// True unless set, so an item follows by default.
    /// </summary>
    public bool Follow { get; init; } = true;
    public string? Car { get; init; }
    public string? Class { get; init; }
    /// <summary>
    /// Never null by default; an item with no options holds an empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> Options { get; init; } = new Dictionary<string, string>();
}

namespace WeldeRex.Connectors.IRacing.Session;

/// <summary>
/// One node of the session YAML: a mapping, a list or a scalar.
/// </summary>
public sealed class YamlNode
{
    /// <summary>
    /// This shared node is returned for missing keys, so lookups can be chained and end in empty
    /// text, not null.
    /// </summary>
    public static readonly YamlNode Empty = new();

    public IReadOnlyDictionary<string, YamlNode> Map { get; init; }
        = new Dictionary<string, YamlNode>(StringComparer.Ordinal);

    public IReadOnlyList<YamlNode> Items { get; init; } = Array.Empty<YamlNode>();

    public string Text { get; init; } = "";

    public YamlNode this[string key]
        => Map.TryGetValue(key, out var c) ? c : Empty;

    public string Str(string key) => this[key].Text;

    public double? Num(string key) => IrYaml.LeadingNumber(this[key].Text);

    /// <summary>
    /// Rounded, or null when the value is missing or outside the range
    /// of an int.
    /// </summary>
    public int? Int(string key) =>
        Num(key) is double n && n is >= int.MinValue and <= int.MaxValue
            ? (int)Math.Round(n)
            : null;
}

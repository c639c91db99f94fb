using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace WeldeRex.Connectors.Natsoft.Parsing;

/// <summary>
/// The <c>Name="value"</c> attributes of one XML-like Natsoft element, read from its attribute
/// text (the element name and a closing <c>/</c> may ride along and are ignored).
/// </summary>
public sealed partial class AttributeSet
{
    /// <summary>The feed's "no value" marker for a field it knows but cannot fill.</summary>
    public const string None = "-";

    private readonly Dictionary<string, string> values;
    private readonly List<string> names;

    private AttributeSet(Dictionary<string, string> values, List<string> names)
    {
        this.values = values;
        this.names = names;
    }

    /// <summary>One attribute: a name, '=', and a double- or single-quoted value.</summary>
    [GeneratedRegex(@"([A-Za-z_][A-Za-z0-9_]*)\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.CultureInvariant)]
    private static partial Regex PairRegex();

    /// <summary>The attribute names in document order; a repeated name counts once.</summary>
    public IEnumerable<string> Names => names;

    public static AttributeSet Parse(string text)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        List<string> names = [];
        foreach (Match m in PairRegex().Matches(text)) {
            string name = m.Groups[1].Value;
            // The first occurrence of a name wins.
            if (values.ContainsKey(name)) {
                continue;
            }
            string raw = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            values[name] = raw.Contains('&') ? WebUtility.HtmlDecode(raw) : raw;
            names.Add(name);
        }
        return new AttributeSet(values, names);
    }

    /// <summary>The value as sent, or null when the attribute is absent.</summary>
    public string? Raw(string name) => values.TryGetValue(name, out string? value) ? value : null;

    /// <summary>The value as sent, or "" when the attribute is absent.</summary>
    public string Text(string name) => Raw(name) ?? "";

    public int? Int(string name) => ParseInt(Raw(name));

    public double? Double(string name) => ParseDouble(Raw(name));

    /// <summary>
    /// A time in seconds: plain seconds ("83.456") or clock form ("1:23.456", "10:01:23.456").
    /// </summary>
    public double? Time(string name)
    {
        string? raw = Raw(name)?.Trim();
        if (string.IsNullOrEmpty(raw) || IsNone(raw)) {
            return null;
        }
        if (!raw.Contains(':')) {
            return ParseDouble(raw);
        }
        double seconds = 0;
        foreach (string part in raw.Split(':')) {
            if (ParseDouble(part) is not { } value) {
                return null;
            }
            seconds = seconds * 60 + value;
        }
        return seconds;
    }

    /// <summary>A yes/no attribute: Y/N, 1/0 or true/false; null when absent or anything else.</summary>
    public bool? Flag(string name) => Raw(name)?.Trim().ToUpperInvariant() switch
    {
        "Y" or "YES" or "1" or "TRUE" => true,
        "N" or "NO" or "0" or "FALSE" => false,
        _ => null,
    };

    public static int? ParseInt(string? value)
        => int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : null;

    public static long? ParseLong(string? value)
        => long.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : null;

    public static double? ParseDouble(string? value)
        => double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;

    /// <summary>True when the feed sent its "no value" marker; an absent attribute is not one.</summary>
    public static bool IsNone(string? value) => value is not null && value.Trim() == None;
}

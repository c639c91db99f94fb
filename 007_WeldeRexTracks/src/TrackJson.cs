using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WeldeRex.Tracks;

/// <summary>
/// Reading and writing track-file JSON: typed reads of single values that give null for anything
/// absent or of another kind, and a writer that renders a tree in a given <see cref="TrackJsonLayout"/>.
/// </summary>
public static class TrackJson
{
    private static readonly JsonSerializerOptions Leaf = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>A string value; null for anything else.</summary>
    public static string? Str(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>A number value; null for anything else.</summary>
    public static double? Num(JsonNode? node)
    {
        if (node is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return null;
        if (v.TryGetValue(out double d)) return d;
        if (v.TryGetValue(out int i)) return i;
        if (v.TryGetValue(out long l)) return l;
        if (v.TryGetValue(out decimal m)) return (double)m;
        if (v.TryGetValue(out float f)) return f;
        return double.Parse(v.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A whole number that fits an int; null for anything else.</summary>
    public static int? Int(JsonNode? node) =>
        Num(node) is { } d && d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue ? (int)d : null;

    /// <summary>true or false; null for anything else.</summary>
    public static bool? Bool(JsonNode? node) =>
        node is JsonValue v ? v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        } : null;

    /// <summary>A point [lat, lon(, d…)]: the array's leading numbers, or null when fewer than <paramref name="minCount"/>.</summary>
    public static double[]? Point(JsonNode? node, int minCount)
    {
        if (node is not JsonArray a) return null;
        var values = new List<double>(a.Count);
        foreach (var item in a)
        {
            if (Num(item) is not { } n) break;
            values.Add(n);
        }
        return values.Count >= minCount ? values.ToArray() : null;
    }

    /// <exception cref="JsonException">The text is not JSON.</exception>
    public static JsonNode? Parse(string text) => JsonNode.Parse(text);

    /// <summary>A number for the file: a whole value is written without a fraction.</summary>
    public static JsonNode Number(double value) =>
        value == Math.Floor(value) && Math.Abs(value) < 1e15 ? JsonValue.Create((long)value) : JsonValue.Create(value);

    /// <summary>Whether the node is a number equal to <paramref name="value"/>.</summary>
    public static bool SameNumber(JsonNode? node, double value) => Num(node) is { } n && n == value;

    /// <summary>The tree as text in the given layout.</summary>
    public static string Write(JsonNode node, TrackJsonLayout layout)
    {
        var text = new StringBuilder();
        WriteNode(text, node, layout, 0);
        if (layout.FinalNewline) text.Append(layout.Newline);
        return text.ToString();
    }

    /// <summary>Writes the text as UTF-8 without a byte order mark.</summary>
    public static void WriteFile(string path, string text) =>
        File.WriteAllText(path, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

    private static void WriteNode(StringBuilder text, JsonNode? node, TrackJsonLayout layout, int depth)
    {
        switch (node)
        {
            case JsonObject o when o.Count == 0:
                text.Append("{}");
                break;
            case JsonObject o:
                text.Append('{');
                var first = true;
                foreach (var (key, value) in o)
                {
                    text.Append(first ? "" : ",").Append(layout.Newline).Append(layout.IndentChar, layout.Indent * (depth + 1));
                    text.Append(JsonSerializer.Serialize(key, Leaf)).Append(": ");
                    WriteNode(text, value, layout, depth + 1);
                    first = false;
                }
                text.Append(layout.Newline).Append(layout.IndentChar, layout.Indent * depth).Append('}');
                break;
            case JsonArray a when a.Count == 0:
                text.Append("[]");
                break;
            case JsonArray a when layout.InlineNumberArrays && a.All(item => item is JsonValue v && v.GetValueKind() == JsonValueKind.Number):
                text.Append('[').AppendJoin(", ", a.Select(item => item!.ToJsonString(Leaf))).Append(']');
                break;
            case JsonArray a:
                text.Append('[');
                for (var i = 0; i < a.Count; i++)
                {
                    text.Append(i == 0 ? "" : ",").Append(layout.Newline).Append(layout.IndentChar, layout.Indent * (depth + 1));
                    WriteNode(text, a[i], layout, depth + 1);
                }
                text.Append(layout.Newline).Append(layout.IndentChar, layout.Indent * depth).Append(']');
                break;
            case null:
                text.Append("null");
                break;
            default:
                text.Append(node.ToJsonString(Leaf));
                break;
        }
    }
}

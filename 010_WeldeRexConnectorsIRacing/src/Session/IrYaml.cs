/*
 * Replaces UserID, DriverUserID and TeamID values in session YAML with small sequential numbers
 * and parses that YAML into a YamlNode tree. MemberIds keeps one dictionary for its lifetime, so
 * an ID seen in an earlier Redact call gets the same number again. RedactPayload keeps the 4-byte
 * prefix and redacts only the text after it. Parse first flattens the text into indent/content
 * pairs, then ParseBlock, ParseMap and ParseSeq walk that list recursively, sharing one cursor
 * passed by ref.
 */
using System.Globalization;

namespace WeldeRex.Connectors.IRacing.Session;

/// <summary>
/// Extracts numeric IDs from iRacing's session YAML and assigns stable, anonymous
/// per-session member IDs (1, 2, ...).
/// </summary>
public sealed partial class MemberIds
{
    /// <summary>
    /// Keyed on the raw value text for all three keys, so a TeamID and a UserID with the same
    /// digits get the same number.
    /// </summary>
    private readonly Dictionary<string, int> _ids = new(StringComparer.Ordinal);
    public int Seen => _ids.Count;

    public string Redact(string yaml)
    {
        var lines = yaml.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var match = LineRegex().Match(lines[i]);
            if (!match.Success) continue;

            // Group 1 is the indentation plus any "- " marker. For example, "  - UserID: 123456"
            // rewrites to "  - UserID: 1" when it is the first ID seen.
            var key = match.Groups[2].Value;
            var raw = match.Groups[3].Value.Trim();
            // Zero, negative, empty or non-integer values leave the line untouched and use up no
            // number.
            if (key is "UserID" or "DriverUserID" or "TeamID" && LooksNumeric(raw))
            {
                var replaced = new System.Text.StringBuilder(match.Groups[1].Value)
                    .Append(key).Append(": ").Append(MemberId(raw).ToString(CultureInfo.InvariantCulture));
                if (lines[i].EndsWith('\r')) replaced.Append('\r');
                lines[i] = replaced.ToString();
            }
        }
        return string.Join('\n', lines);
    }

    /// <summary>Redacts a captured session-info payload (4-byte prefix + YAML).</summary>
    public byte[] RedactPayload(byte[] payload)
    {
        // Returns the input array itself when it is this short; otherwise it builds a new array
        // with the prefix bytes copied verbatim.
        if (payload.Length < 4) return payload;     // too short to hold the prefix
        var yaml = Redact(System.Text.Encoding.UTF8.GetString(payload.AsSpan(4)));
        var body = System.Text.Encoding.UTF8.GetBytes(yaml);
        var result = new byte[4 + body.Length];
        payload.AsSpan(0, 4).CopyTo(result);
        body.CopyTo(result, 4);
        return result;
    }

    /// <summary>
    /// Count + 1 is read before the insert, so the first new ID gets 1 and the second gets 2. "007"
    /// and "7" are different keys.
    /// </summary>
    private int MemberId(string raw) =>
        _ids.TryGetValue(raw, out var id) ? id : _ids[raw] = _ids.Count + 1;

    /// <summary>
    /// Values outside the long range fail TryParse and stay unreplaced.
    /// </summary>
    private static bool LooksNumeric(string v) =>
        long.TryParse(v, System.Globalization.NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var n) && n > 0;

    [System.Text.RegularExpressions.GeneratedRegex(
        @"^(\s*(?:- )?)([A-Za-z0-9_]+):[ ]?(.*?)\r?$")]
    private static partial System.Text.RegularExpressions.Regex LineRegex();
}

/// <summary>
/// Minimal iRacing-YAML reader. iRacing's session-info uses a constrained YAML shape,
/// so a small indentation-based parser is enough.
/// </summary>
public static class IrYaml
{
    /// <summary>
    /// Indent counts leading spaces only, so tabs stay in Content.
    /// </summary>
    private readonly record struct YamlLine(int Indent, string Content);

    public static YamlNode Parse(string text)
    {
        var lines = new List<YamlLine>();
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var trimmed = line.TrimStart(' ');
            // A '#' later in a line is kept as part of the value.
            if (trimmed.Length == 0 || trimmed == "---" || trimmed == "..." ||
                trimmed.StartsWith('#')) continue;
            lines.Add(new YamlLine(line.Length - trimmed.Length, trimmed.TrimEnd()));
        }
        var i = 0;
        return ParseBlock(lines, ref i, 0) ?? YamlNode.Empty;
    }

    private static YamlNode? ParseBlock(List<YamlLine> ls, ref int i, int indent)
    {
        if (i >= ls.Count || ls[i].Indent < indent) return null;
        // The block takes its indent from its first line, so children may sit at any deeper
        // indent.
        return IsSeqItem(ls[i].Content) ? ParseSeq(ls, ref i, ls[i].Indent) : ParseMap(ls, ref i, ls[i].Indent);
    }

    private static bool IsSeqItem(string c) => c == "-" || c.StartsWith("- ", StringComparison.Ordinal);

    private static YamlNode ParseMap(List<YamlLine> ls, ref int i, int indent)
    {
        var dict = new Dictionary<string, YamlNode>(StringComparer.Ordinal);
        while (i < ls.Count)
        {
            var l = ls[i];
            // A sequence item at the map's own indent belongs to the parent key, as in "Drivers:"
            // followed by "- CarIdx: 0".
            if (l.Indent < indent || (l.Indent == indent && IsSeqItem(l.Content))) break;
            if (l.Indent > indent) { i++; continue; }

            var (key, rest) = SplitKeyValue(l.Content);
            i++;
            if (key is null) continue;

            // For a duplicate key, the later entry wins.
            if (rest.Length > 0)
            {
                dict[key] = new YamlNode { Text = Unquote(rest) };
            }
            else if (i < ls.Count && (ls[i].Indent > indent || (ls[i].Indent == indent && IsSeqItem(ls[i].Content))))
            {
                dict[key] = ParseBlock(ls, ref i, ls[i].Indent) ?? YamlNode.Empty;
            }
            else
            {
                dict[key] = YamlNode.Empty;
            }
        }
        return new YamlNode { Map = dict };
    }

    private static YamlNode ParseSeq(List<YamlLine> ls, ref int i, int indent)
    {
        var items = new List<YamlNode>();
        while (i < ls.Count && ls[i].Indent == indent && IsSeqItem(ls[i].Content))
        {
            var rest = ls[i].Content.Length > 1 ? ls[i].Content[2..].TrimStart() : "";
            if (rest.Length == 0)
            {
                i++;
                // Passing indent + 1 demands deeper lines; the item then takes the actual indent
                // of those lines.
                items.Add(ParseBlock(ls, ref i, indent + 1) ?? YamlNode.Empty);
            }
            else if (SplitKeyValue(rest).Key is null)
            {
                items.Add(new YamlNode { Text = Unquote(rest) });
                i++;
            }
            else
            {
                // An inline map item of a block sequence: rewrite it in place.
                var itemIndent = indent + (ls[i].Content.Length - rest.Length);
                ls[i] = new YamlLine(itemIndent, rest);
                items.Add(ParseMap(ls, ref i, itemIndent));
            }
        }
        return new YamlNode { Items = items };
    }

    private static (string? Key, string Value) SplitKeyValue(string c)
    {
        // Only the first ": " splits, so "a: b: c" gives key "a" and value "b: c". A line starting
        // with ": " has no key.
        var colon = c.IndexOf(": ", StringComparison.Ordinal);
        if (colon > 0) return (c[..colon].Trim(), c[(colon + 2)..].Trim());
        if (c.EndsWith(':')) return (c[..^1].Trim(), "");
        return (null, c);
    }

    /// <summary>
    /// Strips one matching outer pair and does no escape processing.
    /// </summary>
    private static string Unquote(string v) =>
        v.Length >= 2 && ((v[0] == '"' && v[^1] == '"') || (v[0] == '\'' && v[^1] == '\''))
            ? v[1..^1] : v;

    /// <summary>
    /// A number carrying the iRacing YAML trailing-unit convention:
    /// the leading numeric literal (a "0x" value is read as hex), otherwise null.
    /// </summary>
    public static double? LeadingNumber(string? text)
    {
        var raw = (text ?? "").Trim();
        var i = 0;
        while (i < raw.Length &&
               (char.IsDigit(raw[i]) || raw[i] is '-' or '+' or '.' or 'E' or 'e'))
        {
            // E or e counts only right after a digit, so "1.5 km" stops at index 3 and yields 1.5.
            if (raw[i] is 'E' or 'e' && (i == 0 || !char.IsDigit(raw[i - 1]))) break;
            i++;
        }
        if (i == 0) return null;
        // For "0x1F" the scan stops at 'x' with i = 1, then the whole remainder "1F" parses as 31.
        if (raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return long.TryParse(raw[2..], System.Globalization.NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out var hex) ? hex : null;
        // An overflow such as "1e999" parses as infinity and is rejected.
        return double.TryParse(raw[..i], System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out var num) && double.IsFinite(num) ? num : null;
    }
}

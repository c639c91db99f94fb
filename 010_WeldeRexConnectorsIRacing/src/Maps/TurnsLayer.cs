namespace WeldeRex.Connectors.IRacing.Maps;

using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

/// <summary>A piece of text from a layer, with an estimate of its centre and
/// its font size. A wrapped name is several positioned lines and becomes
/// several labels.</summary>
public sealed record LayerLabel(string Text, Point2D At, double Size);

/// <summary>A turn number mapped to its place on this track's lap: the fraction
/// of the lap at which you cross it, and its name where the layer names it.</summary>
public sealed record LayerTurn(int Turn, double LapFraction, string? Name);

/// <summary>
/// Reads the turn numbers and names from a track's turns layer and places them
/// along the lap.
/// </summary>
public static partial class TurnsLayer
{
    /// <summary>
    /// Used when a text element has no class or none of its classes has a font-size rule; also the
    /// fallback when a rule's size fails to parse.
    /// </summary>
    const double DefaultSize = 36;

    /// <summary>
    /// Lazy match with Singleline so each element stops at its own closing tag, even when it spans
    /// lines or wraps tspans.
    /// </summary>
    [GeneratedRegex("<text\\b([^>]*)>(.*?)</text>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex TextRegex();
    /// <summary>
    /// Groups 5 and 6 are the translation part of the matrix, used as the text's start point.
    /// </summary>
    [GeneratedRegex("matrix\\(\\s*([-\\d.eE]+)[\\s,]+([-\\d.eE]+)[\\s,]+([-\\d.eE]+)[\\s,]+([-\\d.eE]+)[\\s,]+([-\\d.eE]+)[\\s,]+([-\\d.eE]+)\\s*\\)")]
    private static partial Regex MatrixRegex();
    [GeneratedRegex("\\b(x|y)\\s*=\\s*\"([-\\d.eE]+)\"")]
    private static partial Regex AttrRegex();
    /// <summary>
    /// ToDictionary below throws if the same class name has two font-size rules.
    /// </summary>
    [GeneratedRegex(@"\.([\w-]+)\s*\{[^}]*font-size\s*:\s*([\d.]+)px", RegexOptions.IgnoreCase)]
    private static partial Regex StyleRegex();
    [GeneratedRegex("class\\s*=\\s*\"([^\"]*)\"")]
    private static partial Regex ClassRegex();
    [GeneratedRegex("\\s*(?:<[^>]+>\\s*)+")]
    private static partial Regex TagRegex();

    /// <summary>Every text element in a layer, inner markup stripped, entities
    /// decoded and surrounding whitespace trimmed.</summary>
    public static IReadOnlyList<LayerLabel> Labels(string svg)
    {
        // .cccc-... { font-size: 36px; } — labels point at it from class="..."
        var sizeOf = StyleRegex().Matches(svg).ToDictionary(
            m => m.Groups[1].Value,
            m => double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var size) ? size : DefaultSize);

        var labels = new List<LayerLabel>();
        foreach (Match match in TextRegex().Matches(svg))
        {
            var attrs = match.Groups[1].Value;
            // Tags inside the element are dropped before decoding, so "&lt;" in text never turns
            // into a tag that gets stripped. A run of tags becomes one space, so the tspan lines of a
            // wrapped name stay separate words.
            var text = WebUtility.HtmlDecode(TagRegex().Replace(match.Groups[2].Value, " ")).Trim();
            if (text.Length == 0)
            {
                continue;
            }

            // Position from the matrix() when there is one, otherwise the
            // x=/y= attributes.
            double? x = null, y = null;
            var tr = MatrixRegex().Match(attrs);
            if (tr.Success)
            {
                x = Num(tr.Groups[5].Value);
                y = Num(tr.Groups[6].Value);
            }
            foreach (Match attr in AttrRegex().Matches(attrs))
            {
                if (attr.Groups[1].Value == "x")
                {
                    // ??= keeps the matrix position; the attributes only fill what the matrix did
                    // not give. A repeated x or y keeps its first value.
                    x ??= Num(attr.Groups[2].Value);
                }
                else
                {
                    y ??= Num(attr.Groups[2].Value);
                }
            }
            // Text with no usable position cannot be placed and is skipped.
            if (x is null || y is null)
            {
                continue;
            }

            var size = DefaultSize;
            var cls = ClassRegex().Match(attrs);
            if (cls.Success)
            {
                foreach (var name in cls.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    // No break: when several classes carry a size, the last one in the class list
                    // wins.
                    if (sizeOf.TryGetValue(name, out var s))
                    {
                        size = s;
                    }
                }
            }

            // Estimate the centre of the text from its start and baseline.
            labels.Add(new LayerLabel(text, new Point2D(x.Value + text.Length * size * 0.28, y.Value - size * 0.35), size));
        }
        return labels;
    }

    /// <summary>
    /// Every turn number, placed at the lap progress of the centreline point
    /// nearest it and ordered along the lap, with the name of the nearest
    /// label when one is close enough.
    /// </summary>
    public static IReadOnlyList<LayerTurn> Place(string turnsSvg, TrackOutline outline)
    {
        var labels = Labels(turnsSvg);
        // Only whole numbers 1 to 99 count as turn numbers; "T1", "1a" or 0 stay as name labels.
        var numbers = labels.Where(l => int.TryParse(l.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 99).ToList();

        var fraction = outline.Metres;
        var total = fraction[^1];
        // A lap of zero length would make every fraction divide by zero.
        if (numbers.Count == 0 || total <= 0)
        {
            return [];
        }

        // First occurrence of each number wins.
        var post = new Dictionary<int, (double Frac, Point2D At)>();
        foreach (var n in numbers)
        {
            var value = int.Parse(n.Text, CultureInfo.InvariantCulture);
            if (!post.ContainsKey(value))
            {
                post[value] = (FractionAt(outline, n.At) / total, n.At);
            }
        }

        // Wrapped names are merged first; each name then goes to the nearest
        // number, and a number keeps only its closest name.
        var named = new Dictionary<int, (string Name, double Dist)>();
        foreach (var (name, at) in MergeNearbyLabels(labels.Where(l => !numbers.Contains(l)).ToList()))
        {
            // post is never empty here, since numbers is non-empty and each number adds an entry,
            // so First cannot throw.
            var (nearest, _) = post.OrderBy(t => Point2D.Dist(t.Value.At, at)).First();
            var dist = Point2D.Dist(post[nearest].At, at);

            // Names of straights never name a turn.
            if (dist <= 220 && !name.EndsWith("Straight", StringComparison.OrdinalIgnoreCase)
                && (!named.TryGetValue(nearest, out var best) || dist < best.Dist))
            {
                // A closer name replaces an earlier one, so the result does not depend on document
                // order.
                named[nearest] = (name, dist);
            }
        }

        return
        [
            .. post
                .OrderBy(t => t.Value.Frac)
                .Select(t => new LayerTurn(t.Key, Math.Round(t.Value.Frac, 5), named.TryGetValue(t.Key, out var n) ? n.Name : null)),
        ];
    }

    /// <summary>Adjacent lines of the same wrapped name, merged.</summary>
    internal static List<(string Name, Point2D At)> MergeNearbyLabels(List<LayerLabel> labels)
    {
        // Text comes as a flat list in document order, so lines are matched by
        // position: the next line sits just below the previous one and starts
        // at roughly the same x.
        var used = new bool[labels.Count];
        var merged = new List<(string Name, Point2D At)>();
        // Walking top to bottom means each name starts from its highest line and only looks
        // downward.
        var order = labels.Select((l, i) => (Label: l, Index: i)).OrderBy(x => x.Label.At.Y).ToList();
        foreach (var (label, index) in order)
        {
            if (used[index])
            {
                continue;
            }
            used[index] = true;
            var name = label.Text;
            var at = label.At;
            var lines = 1;
            var last = label;

            while (true)
            {
                // Comparing start x, not centre: the 0.28 width estimate added in Labels is taken
                // off again, so a short line below a long one still lines up. For size 36, lines
                // up to 57.6 below and 54 across join.
                var next = order.FirstOrDefault(x => !used[x.Index]
                    && x.Label.At.Y > last.At.Y && x.Label.At.Y - last.At.Y <= last.Size * 1.6
                    && Math.Abs(x.Label.At.X - x.Label.Text.Length * x.Label.Size * 0.28 - (last.At.X - last.Text.Length * last.Size * 0.28)) <= last.Size * 1.5);
                if (next.Label is null)
                {
                    break;
                }
                used[next.Index] = true;
                name += " " + next.Label.Text;
                at += next.Label.At;
                lines++;
                last = next.Label;
            }
            // The centre of a merged name is the mean of its line centres.
            merged.Add((name, at * (1.0 / lines)));
        }
        return merged;
    }

    /// <summary>Progress along the lap of the centreline point nearest a point.</summary>
    private static double FractionAt(TrackOutline outline, Point2D at)
    {
        var nearest = 0;
        var best = double.MaxValue;
        for (var i = 0; i < outline.Points.Count; i++)
        {
            var distance = Point2D.Dist(outline.Points[i], at);
            if (distance < best)
            {
                best = distance;
                nearest = i;
            }
        }
        // Min guards against Metres having fewer entries than Points.
        return outline.Metres[Math.Min(nearest, outline.Metres.Count - 1)];
    }

    private static double? Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}

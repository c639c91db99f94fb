using System.Globalization;
using System.Text.Json.Nodes;

namespace WeldeRex.Server.Layouts;

/// <summary>
/// The boxes a display can show, with the sizes used until a layout says otherwise, and the rules for reading a
/// box's id and options.
/// </summary>
public static class DisplayCatalog
{
    /// <summary>How many copies of one box a display may show.</summary>
    public const int MaxCopies = 8;

    /// <summary>
    /// The boxes a display can show. Tuple: type · label · default width · default height · product flag.
    /// </summary>
    public static readonly IReadOnlyList<(string Type, string Label, int W, int H, bool Product)> Catalog =
    [
        ("tower", "Timing tower", 560, 720, false),
        ("map", "Track map", 560, 600, false),
        ("mycar", "My car", 480, 680, false),
        ("results", "Results", 620, 720, false),
        ("control", "Race control", 520, 480, false),
        ("sectors", "Sector scoreboard", 640, 520, false),
        ("charts", "Charts", 820, 520, false),
        ("lapchart", "Lap chart", 720, 480, false),
        ("grid", "Starting grid", 480, 700, false),
        ("points", "Live points", 640, 620, false),
        ("clock", "Session clock", 360, 200, false),
        ("green", "Green timer", 460, 200, false),
        ("gap", "Gap ahead/behind", 560, 200, false),
        ("limits", "Track limits and kerbs", 640, 440, false),
        ("branding", "Branding", 480, 240, false),
        ("rivallaps", "Car laps", 560, 600, true),
        ("gapchart", "Gap to target", 760, 520, false),
        ("phoneqr", "Phone QR", 360, 420, false),
        ("sectortower", "Sector tower", 900, 640, false),
        ("raisingavg", "Raising average", 720, 480, false),
        ("strategy", "Strategy", 900, 520, false),
        ("position", "Position", 720, 520, false),
        ("blueflags", "Blue flags", 560, 360, false),
        ("traffic", "Traffic on rejoin", 460, 360, false),
        ("rivalstops", "Rival stop watch", 460, 360, false),
        ("tvfeed", "TV feed", 640, 360, true),
        ("browser", "Browser", 800, 600, true)
    ];

    /// <summary>
    /// Boxes removed from the catalog: type → the type it became and the brand option it hands down, if any.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Type, string Brand)> Retired =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            ["circle"] = ("map", null),
            ["timeline"] = ("control", null),
            ["allavel"] = ("branding", "allavel"),
            ["gridpoints"] = ("grid", null)
        };

    /// <summary>Boxes whose data only a focused car has.</summary>
    public static readonly IReadOnlySet<string> FocusedCarOnly = new HashSet<string>(StringComparer.Ordinal) { "pitnow" };

    /// <summary>
    /// Boxes that are no longer drawn; <see cref="Expand"/> yields nothing for them.
    /// </summary>
    public static readonly IReadOnlySet<string> Gone = new HashSet<string>(new[] { "rivals" }.Concat(FocusedCarOnly), StringComparer.Ordinal);

    /// <summary>
    /// Most characters an option value may have.
    /// </summary>
    public const int MaxOptionValue = 4000;

    /// <summary>The boxes to draw for a saved one.</summary>
    /// <remarks>
    /// Nothing for a box that is gone, the box itself for most, and for an old <c>gridpoints</c> box a grid and a
    /// points box: side by side where it is at least as wide as tall or at least 8 wide, else one above the other.
    /// </remarks>
    public static IEnumerable<TemplateItem> Expand(TemplateItem x)
    {
        var type = TypeOf(x.I);
        if (Gone.Contains(type) || Gone.Contains(x.Type)) yield break;
        if (type != "gridpoints" && x.Type != "gridpoints") { yield return x; yield break; }
        var beside = x.W >= x.H || x.W >= 8;
        var cw = beside ? Math.Max(1, x.W / 2) : x.W;
        var ch = beside ? x.H : Math.Max(1, x.H / 2);
        var stars = x with { I = "points", Type = "points", X = beside ? x.X + cw : x.X, Y = beside ? x.Y : x.Y + ch, W = beside ? Math.Max(1, x.W - cw) : x.W, H = beside ? x.H : Math.Max(1, x.H - ch) };
        yield return x with { I = "grid", Type = "grid", W = cw, H = ch };
        yield return stars;
    }

    /// <summary>
    /// A retired box read as the box that replaced it, with the brand option handed down where it has one. A box
    /// that isn't retired is returned as it was.
    /// </summary>
    public static (string Id, string Type, IReadOnlyDictionary<string, string> Options) Unretire(string id, string type, IReadOnlyDictionary<string, string> options)
    {
        options ??= new Dictionary<string, string>();
        var effective = type.Length > 0 ? type : TypeOf(id);
        if (!Retired.TryGetValue(effective, out var next) && !Retired.TryGetValue(TypeOf(id), out next)) return (id, type, options);
        var opts = new Dictionary<string, string>(options, StringComparer.Ordinal);
        if (next.Brand is string brand) opts["brand"] = brand;
        return (next.Type, next.Type, opts);
    }

    /// <summary>
    /// The entry for a type, or <c>null</c> (<see cref="Catalog"/>, name-keyed).
    /// </summary>
    public static (string Type, string Label, int W, int H, bool Product)? Entry(string type)
    {
        foreach (var entry in Catalog)
            if (entry.Type == type) return entry;
        return null;
    }

    /// <summary>The part before <c>#</c>, else the name itself (<see cref="Catalog"/>, name-keyed).</summary>
    public static string TypeOf(string id)
    {
        var i = id.IndexOf('#', StringComparison.Ordinal);
        return i < 0 ? id : id[..i];
    }

    /// <summary>
    /// The copy a name says: <c>1</c> without <c>#</c>, the number after <c>#</c> where it is 2 to
    /// <see cref="MaxCopies"/>, else <c>null</c>.
    /// </summary>
    public static int? CopyOf(string id)
    {
        var i = id.IndexOf('#', StringComparison.Ordinal);
        if (i < 0) return 1;
        return int.TryParse(id.AsSpan(i + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n is >= 2 and <= MaxCopies ? n : null;
    }

    /// <summary>A name for a box’s heading in a list.</summary>
    public static string TitleOf(string id)
    {
        var e = Entry(TypeOf(id));
        var copy = CopyOf(id);
        return $"{e?.Label}" + (copy is > 1 ? $" {copy}" : "") is { } t && t.Length > 0 ? t : id;
    }

    /// <summary>True or false, and nothing else.</summary>
    internal static bool Bool(JsonNode v) => (v is JsonValue jv && jv.TryGetValue<bool>(out var b)) ? b : throw new FormatException("true or false expected");

    /// <summary>
    /// A number rounded to a whole one: null where there is none, refused where it isn't a number.
    /// </summary>
    internal static int? Int(JsonNode v) => v is null ? null : v is JsonValue jv && jv.TryGetValue<double>(out var d) && double.IsFinite(d) ? (int)Math.Round(d) : throw new FormatException("a number expected");

    /// <summary>
    /// Text, trimmed and cut to <paramref name="max"/> characters: null where there is none.
    /// </summary>
    internal static string Text(JsonNode v, int max = 40) => v is null ? null : v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s.Trim() is { Length: > 0 } t ? t[..Math.Min(max, t.Length)] : null : throw new FormatException("text expected");

    /// <summary>
    /// A box’s options off the wire: at most 32 options, names cut to 32 characters, values as text.
    /// </summary>
    /// <remarks>
    /// A value longer than <see cref="MaxOptionValue"/> characters is dropped where <paramref name="dropOversize"/>
    /// allows it, else the whole set is refused.
    /// </remarks>
    internal static IReadOnlyDictionary<string, string> Options(JsonNode v, bool dropOversize = false)
    {
        if (v is not JsonObject o) throw new FormatException("an object expected");
        var m = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, node) in o.Take(32))
        {
            if (node is not JsonValue jv) continue;
            var s = jv.TryGetValue<string>(out var text) ? text : jv.TryGetValue<bool>(out var b) ? b ? "true" : "false" : jv.TryGetValue<double>(out var d) ? d.ToString(CultureInfo.InvariantCulture) : "";
            if (s.Length > MaxOptionValue)
            {
                if (dropOversize) continue;
                throw new FormatException($"the option {key} is too long ({s.Length} characters, at most {MaxOptionValue})");
            }
            m[key[..Math.Min(32, key.Length)]] = s;
        }
        return m;
    }
}

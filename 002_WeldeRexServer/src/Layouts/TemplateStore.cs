/*
 * Keeps every saved display layout in one immutable TemplateSettings record, replaced whole under
 * a lock on each change and written to a JSON file. Load filters and normalizes what is on disk;
 * Create, Duplicate, Delete, Update, ImportBoards, SetGlobals and SetScreens each build a new
 * record from the current one and pass it to Save, which installs it, bumps Version and writes it.
 * Edits from outside go through Clean and CleanItems, so out-of-range values are clamped or
 * dropped rather than stored. Screens and Identify live only in memory: the constructor clears
 * Screens and Save blanks both in the file. Floating Place rectangles are turned into grid
 * positions by Settle once SetScreens supplies monitors.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeRex.Contracts;

namespace WeldeRex.Server.Layouts;

/// <summary>One display template on disk. Its items are placed on the 24x24 grid. <c>Place</c> is the optional
/// floating rectangle in virtual-screen pixels.</summary>
public sealed record DisplayTemplate
{
    /// <summary>
    /// Must pass IsId; Load drops any template whose id fails it or repeats an earlier one.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "Layout";
    public bool Open { get; init; }
    /// <summary>
    /// Clean trims it and cuts it to 64 characters, and blank becomes null; setting it through
    /// Update also clears Place.
    /// </summary>
    public string? Monitor { get; init; }
    /// <summary>
    /// Clean clamps this to 0..64 and Radius to 0..32.
    /// </summary>
    public int Padding { get; init; } = 8;
    public bool TitleBars { get; init; }
    /// <summary>
    /// Clean keeps only "round"; every other value becomes "square", just as Background keeps only
    /// "light" and falls back to "dark".
    /// </summary>
    public string Corners { get; init; } = "square";
    public int Radius { get; init; } = 8;
    public string Background { get; init; } = "dark";
    /// <summary>
    /// A percentage that Clean snaps to steps of 5 within 50..200.
    /// </summary>
    public int Scale { get; init; } = 100;
    public bool TopBar { get; init; }
    public bool Locked { get; init; }
    public string? FocusCar { get; init; }
    /// <summary>
    /// Replaced by CleanItems' output, so never more than MaxItems entries.
    /// </summary>
    public IReadOnlyList<TemplateItem> Items { get; init; } = [];
    /// <summary>
    /// Clean keeps it only with positive width and height; Settle later replaces it with grid
    /// coordinates and clears it.
    /// </summary>
    public PlaceRect? Place { get; init; }
}

/// <summary>Floating position and size of an open layout, in virtual-screen pixels.</summary>
public sealed record PlaceRect(int X, int Y, int W, int H);

/// <summary>Saved display layouts. Every layout sits on a 24x24 grid of the monitor it was drawn for and is
/// scaled to whatever size the window actually opens at.</summary>
public sealed partial class TemplateStore
{
    /// <summary>
    /// Items are clamped so X+W never exceeds Cols and Y+H never exceeds Rows; MaxTemplates caps
    /// Load, Create, Duplicate, ImportBoards and MigratePopouts.
    /// </summary>
    public const int Cols = 24, Rows = 24, MaxTemplates = 32, MaxItems = 32;
    /// <summary>
    /// Used when the saved file has no hotkey; MigratePopouts also adopts a popout hotkey only when
    /// it differs from this.
    /// </summary>
    public const string DefaultHotkey = "Ctrl+Shift+F12";
    public const string PopoutsBackup = "popouts.pre-0.9.0.json";

    private readonly string file;
    /// <summary>
    /// Never mutated in place: each change assigns a new record, so a snapshot handed out by
    /// Current stays unchanged.
    /// </summary>
    private TemplateSettings state;
    /// <summary>
    /// Guards every read and write of state, so the read-copy-save sequences in the methods below
    /// cannot interleave.
    /// </summary>
    private readonly object gate = new();

    public TemplateStore(string path, string? popoutsPath = null)
    {
        file = path;
        // Version restarts at 1 and the monitor list is emptied on each start, whatever the file
        // held; monitors must be sent again through SetScreens.
        state = Load(path) with { Version = 1, Screens = [] };
        // The popout conversion runs only while the loaded settings lack the MigratedPopouts flag,
        // which MigratePopouts sets and Save then persists.
        if (popoutsPath is not null && !state.MigratedPopouts && File.Exists(popoutsPath)) MigrateFile(popoutsPath);
    }

    /// <summary>
    /// Returns the record itself under the lock; callers serialize it without holding the lock,
    /// which is sound because the record is never changed afterwards.
    /// </summary>
    public TemplateSettings Current { get { lock (gate) return state; } }

    private static TemplateSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var saved = JsonSerializer.Deserialize<TemplateSettings>(File.ReadAllText(path), ContractInfo.Json);
                if (saved is not null)
                {
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    // Invalid and repeated ids are filtered before Take, so they do not use up any
                    // of the 32 slots; for a repeated id the first template wins because seen.Add
                    // fails for later ones.
                    var templates = (saved.Templates ?? []).Where(t => t is not null && IsId(t.Id) && seen.Add(t.Id))
                        .Take(MaxTemplates).Select(Clean).ToList();
                    return saved with
                    {
                        Hotkey = saved.Hotkey ?? DefaultHotkey,
                        Identify = 0,          // a transient nonce, never persisted
                        Templates = UniqueNames(templates),
                    };
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // Reached when the file is absent, deserializes to null, or cannot be read or parsed; the
        // store then starts with default settings rather than throwing.
        return new TemplateSettings();
    }

    /// <summary>Ids are short lower-case tokens starting with <c>t</c>.</summary>
    public static bool IsId(string? id) =>
        id is { Length: > 1 and <= 12 } && id[0] == 't' && id.All(c => c is >= 'a' and <= 'z');

    /// <summary><c>a</c> .. <c>z</c>, <c>aa</c>, <c>ab</c> ...</summary>
    private static string Letters(int n)
    {
        var s = "";
        // Zero or negative input is treated as 1, giving "a".
        n = Math.Max(1, n);
        // Bijective base 26: n = 26 gives (25 % 26) = 'z' then n = 0, so "z"; n = 27 gives 'a',
        // then n = 26 / 26 = 1 gives another 'a', so "aa".
        for (; n > 0; n = (n - 1) / 26) s = (char)('a' + (n - 1) % 26) + s;
        return s;
    }

    private static string NextId(IEnumerable<DisplayTemplate> templates)
    {
        var used = templates.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        // Takes the smallest free number, so ids run "ta", "tb", ...; an id freed by Delete is
        // handed out again.
        for (var n = 1; ; n++) { var id = "t" + Letters(n); if (!used.Contains(id)) return id; }
    }

    /// <summary>
    /// Applied on load, after each Update and on each imported board. CleanScale snaps to steps of
    /// 5 before clamping: 123 becomes round(24.6) * 5 = 125, and 20 becomes 20, then clamps to 50.
    /// </summary>
    private static DisplayTemplate Clean(DisplayTemplate t) => t with
    {
        Name = Name(t.Name),
        Monitor = string.IsNullOrWhiteSpace(t.Monitor) ? null : t.Monitor.Trim()[..Math.Min(64, t.Monitor.Trim().Length)],
        Padding = Math.Clamp(t.Padding, 0, 64),
        Corners = t.Corners == "round" ? "round" : "square",
        Radius = Math.Clamp(t.Radius, 0, 32),
        Background = t.Background == "light" ? "light" : "dark",
        Scale = CleanScale(t.Scale) ?? 100,
        FocusCar = string.IsNullOrWhiteSpace(t.FocusCar) ? null : t.FocusCar.Trim()[..Math.Min(16, t.FocusCar.Trim().Length)],
        Items = CleanItems(t.Items ?? []),
        Place = t.Place is { W: > 0, H: > 0 } p ? p : null,
    };

    private static string Name(string? name)
    {
        var n = (name ?? "").Trim();
        // Null or blank gives "Layout"; anything longer than 60 characters is cut.
        return n.Length == 0 ? "Layout" : n[..Math.Min(60, n.Length)];
    }

    /// <summary>The zoom clamped to the supported range and snapped to whole steps, or null when none was
    /// given.</summary>
    public static int? CleanScale(int? v) => v is { } s ? Math.Clamp((int)Math.Round(s / 5.0) * 5, 50, 200) : null;

    /// <summary>A trimmed, truncated name that no other entry already uses, comparing ignoring case. When the
    /// base name is taken it becomes "Base 2", then "Base 3" and so on, counting on from an existing number at
    /// the end of the base rather than stacking another pair behind it.</summary>
    public static string UniqueName(string? name, IEnumerable<string> others)
    {
        // Comparison ignores case, so "main" counts as taken when "Main" exists.
        var taken = others.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var n = Name(name);
        if (!taken.Contains(n)) return n;
        // Strips a trailing " copy" first, so copying "Main copy" counts on from "Main".
        var n2 = n.EndsWith(" copy", StringComparison.OrdinalIgnoreCase) ? n[..^5] : n;
        var cut = n2.LastIndexOf(' ');
        // NumberStyles.None accepts digits only, so "Lap 2" loses its number but "Lap -2" does
        // not; cut > 0 keeps a name that is only a number whole.
        if (cut > 0 && int.TryParse(n2[(cut + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out _)) n2 = n2[..cut];
        // Example with "Main" and "Main 2" taken: "Main" is taken, k = 2 gives "Main 2", also
        // taken, so k = 3 returns "Main 3".
        for (var k = 2; ; k++)
        {
            var suffix = " " + k.ToString(CultureInfo.InvariantCulture);
            // Cuts the base so base plus suffix stays within the 60-character limit, trimming a
            // space left at the cut.
            var candidate = n2[..Math.Min(60 - suffix.Length, n2.Length)].TrimEnd() + suffix;
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    public static IReadOnlyList<DisplayTemplate> UniqueNames(IReadOnlyList<DisplayTemplate> list)
    {
        var kept = new List<string>();
        var named = new List<DisplayTemplate>();
        foreach (var t in list)
        {
            // Each name is checked only against the names kept before it, so in a clash the
            // earlier template keeps its name and later ones are numbered.
            var n = UniqueName(t.Name, kept);
            kept.Add(n);
            named.Add(t with { Name = n });
        }
        return named;
    }

    /// <summary>Ids, types and grid bounds are checked item by item, so one bad item does not take the whole
    /// layout down. A repeated id keeps its first item. Retired ids are rewritten to the display that replaces
    /// them; an unknown id is dropped, as is an extra copy of a display that allows only one.</summary>
    public static IReadOnlyList<TemplateItem> CleanItems(IEnumerable<TemplateItem> items)
    {
        var one = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<TemplateItem>();
        // Null items and blank ids are dropped before DisplayCatalog.Expand, whose results are all
        // taken in order.
        var split = items.Where(x => x is not null && !string.IsNullOrEmpty(x.I)).SelectMany(DisplayCatalog.Expand).ToList();
        // Collected up front from the non-retired ids, so a retired item rewritten to an id that
        // is already present anywhere in the list is dropped, not duplicated.
        var names = new HashSet<string>(split.Select(x => x.I).Where(i => !DisplayCatalog.Retired.ContainsKey(DisplayCatalog.TypeOf(i))), StringComparer.Ordinal);
        foreach (var raw in split)
        {
            var x = raw;
            // An item counts as retired by the type in its id or by its Type field.
            if (DisplayCatalog.Retired.ContainsKey(DisplayCatalog.TypeOf(x.I)) || DisplayCatalog.Retired.ContainsKey(x.Type))
            {
                var (i, t, o) = DisplayCatalog.Unretire(x.I, x.Type, x.Options);
                // Also drops the second of two retired items that rewrite to the same id.
                if (!names.Add(i)) continue;
                x = x with { I = i, Type = t, Options = o };
            }
            var name = DisplayCatalog.TypeOf(x.I);
            // A type with no catalog entry fails the pattern, and the item is dropped; the fifth
            // element says whether several copies are allowed.
            if (DisplayCatalog.Entry(name) is not (_, _, _, _, var many)) continue;
            // An empty Type is accepted and filled in below; a non-empty Type that disagrees with
            // the id's type drops the item.
            if (x.Type.Length > 0 && x.Type != name) continue;
            // The id must yield a copy number, and any copy above 1 is kept only when the type
            // allows many.
            if (DisplayCatalog.CopyOf(x.I) is not { } copy || (copy > 1 && !many)) continue;
            if (!one.Add(x.I)) continue;
            // W is clamped first so the position can be clamped to fit: W 8 with X 20 gives X in
            // 0..16, so 16; W 30 becomes 24 and forces X to 0.
            var w = Math.Clamp(x.W, 1, Cols);
            var h = Math.Clamp(x.H, 1, Rows);
            var options = x.Options ?? new Dictionary<string, string>();
            // A fixed car (Follow off) moves into a new options dictionary under "car" unless the
            // options already name one; Follow and Car are then cleared on the item.
            if (!x.Follow && x.Car is { Length: > 0 } car && !options.ContainsKey("car"))
                options = new Dictionary<string, string>(options, StringComparer.Ordinal) { ["car"] = car };
            kept.Add(x with
            {
                Follow = false, Car = null, Type = name,
                W = w, H = h,
                X = Math.Clamp(x.X, 0, Cols - w),
                Y = Math.Clamp(x.Y, 0, Rows - h),
                Padding = Math.Clamp(x.Padding, 0, 48),
                Scale = CleanScale(x.Scale),
                Options = options,
            });
            // Stops after 32 kept items, so anything later in the list is dropped.
            if (kept.Count >= MaxItems) break;
        }
        return kept;
    }

    /// <summary>Converts the 0.9.0 popout file into layouts.</summary>
    public static TemplateSettings MigratePopouts(TemplateSettings s, JsonObject popouts)
    {
        var templates = s.Templates.ToList();
        // The popout file has one corner style, applied to every template made from it.
        var corners = popouts["corners"] is JsonValue cv && cv.TryGetValue<string>(out var c) && c == "round" ? "round" : "square";
        foreach (var e in (popouts["displays"] as JsonArray ?? []).OfType<JsonObject>())
        {
            // Displays beyond the template cap are dropped.
            if (templates.Count >= MaxTemplates) break;
            var id = Str(e["id"]) ?? "";
            var options = e["options"] as JsonObject is { } o ? SafeOptions(o) : new Dictionary<string, string>();
            if (DisplayCatalog.Gone.Contains(DisplayCatalog.TypeOf(id))) continue;   // no unit to draw it with any more
            // Retired ids are rewritten here so the checks below see the current type.
            if (DisplayCatalog.Retired.ContainsKey(DisplayCatalog.TypeOf(id)))
            {
                (id, _, options) = DisplayCatalog.Unretire(id, "", options);
            }
            var type = DisplayCatalog.TypeOf(id);
            // dw and dh, the catalog's default size, stand in when the popout had no width or
            // height.
            if (DisplayCatalog.Entry(type) is not (_, _, var dw, var dh, var many)) continue;
            if (DisplayCatalog.CopyOf(id) is not { } copy || (copy > 1 && !many)) continue;
            var open = e["open"] is JsonValue ov && ov.TryGetValue<bool>(out var b) && b;
            // Follow defaults to true when the field is missing or not a boolean.
            var follow = e["follow"] is not JsonValue fv || !fv.TryGetValue<bool>(out var f) || f;
            var car = Str(e["car"]);
            var klass = Str(e["class"]);
            // Options or a fixed car count as worth keeping even for a display that was never
            // opened.
            var pinned = options.Count > 0 || !follow;
            if (!open && !pinned) continue;   // never opened and nothing pinned: it had no window and drew nothing
            var x = Num(e["x"]);
            var y = Num(e["y"]);
            var w = Num(e["w"]);
            var h = Num(e["h"]);
            // Each surviving display becomes its own closed, one-item template filling the grid.
            // Place is set only when both x and y were numbers, with size at least 160x120: a
            // width of 100 becomes 160.
            templates.Add(new DisplayTemplate
            {
                Id = NextId(templates),
                Name = Name(DisplayCatalog.TitleOf(id)),
                Open = false,
                Padding = 0,                     // each display owns its own padding now
                Corners = corners,
                Items = [new TemplateItem
                {
                    // Padding moves from the template to the item, which is why the template's own
                    // Padding is 0 above.
                    I = id, Type = type, X = 0, Y = 0, W = Cols, H = Rows, Padding = 4,
                    Follow = follow, Car = car, Class = klass, Options = options,
                }],
                Place = x is not null && y is not null
                    ? new PlaceRect(x.Value, y.Value, Math.Max(160, w ?? dw), Math.Max(120, h ?? dh)) : null,
            });
        }
        string? hotkey = Str(popouts["hotkey"]);
        // A missing or default popout hotkey leaves the current hotkey in place.
        var keep = hotkey is not null && hotkey != DefaultHotkey ? hotkey : s.Hotkey;
        // Setting the flag is what stops the constructor from converting the popout file again.
        return s with { Templates = templates, Hotkey = keep, MigratedPopouts = true };
    }

    /// <summary>A trimmed non-blank string, or null.</summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    /// <summary>A number rounded to whole pixels, or null when absent or not a finite number.</summary>
    private static int? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? (int)Math.Round(d) : null;

    /// <summary>Display options copied out of the popout file, or none when they do not parse.</summary>
    private static IReadOnlyDictionary<string, string> SafeOptions(JsonObject o)
    {
        // Only FormatException is turned into empty options; other exceptions from
        // DisplayCatalog.Options propagate.
        try { return DisplayCatalog.Options(o, true); }
        catch (FormatException) { return new Dictionary<string, string>(); }
    }

    /// <summary>Turns a floating window's rectangle into a place on the 24x24 grid of the monitor it covers
    /// most, so the template opens where the window was. A rectangle that covers no monitor falls back to the
    /// primary monitor.</summary>
    public static DisplayTemplate Settle(DisplayTemplate t, IReadOnlyList<ScreenInfo> screens)
    {
        // A template without a floating rectangle is returned unchanged.
        if (t.Place is not { } p) return t;
        // With no monitors known, Place is kept so a later SetScreens can settle it.
        if (screens.Count == 0) return t;
        ScreenInfo? best = null;
        long bestArea = 0;
        foreach (var s in screens)
        {
            var ow = Math.Min(p.X + p.W, s.X + s.W) - Math.Max(p.X, s.X);
            var oh = Math.Min(p.Y + p.H, s.Y + s.H) - Math.Max(p.Y, s.Y);
            // Strict comparison means a tie keeps the earlier screen; the product is taken as long
            // so large rectangles cannot overflow int.
            if (ow <= 0 || oh <= 0 || (long)ow * oh <= bestArea) continue;
            bestArea = (long)ow * oh;
            best = s;
        }
        if (best is null)
        {
            // Place is dropped and the items keep their grid positions; only the monitor changes.
            var fallback = screens.FirstOrDefault(s => s.Primary) ?? screens[0];
            return t with { Monitor = fallback.Name, Place = null };
        }
        // Example on a 1920x1080 screen at 0,0 with Place 960,540,480,270: w = 480*24/1920 = 6, h
        // = 270*24/1080 = 6, x = 12, y = 12. Sizes are at least 2 cells and positions keep the
        // rectangle on the grid.
        var w = Math.Clamp((int)Math.Round(p.W * 24.0 / best.W), 2, Cols);
        var h = Math.Clamp((int)Math.Round(p.H * 24.0 / best.H), 2, Rows);
        var x = Math.Clamp((int)Math.Round((p.X - best.X) * 24.0 / best.W), 0, Cols - w);
        var y = Math.Clamp((int)Math.Round((p.Y - best.Y) * 24.0 / best.H), 0, Rows - h);
        // Only a single-item template has its item moved to the rectangle; templates with more
        // items keep their arrangement.
        IReadOnlyList<TemplateItem> items = t.Items.Count == 1 ? [t.Items[0] with { X = x, Y = y, W = w, H = h }] : t.Items;
        return t with { Monitor = best.Name, Place = null, Items = items };
    }

    public string? Create(string name)
    {
        lock (gate)
        {
            // Null at the cap; the POST route answers that with 400.
            if (state.Templates.Count >= MaxTemplates) return null;
            // Values not set here keep the record's defaults, which are already within Clean's
            // ranges.
            var t = new DisplayTemplate { Id = NextId(state.Templates), Name = UniqueName(name, state.Templates.Select(x => x.Name)) };
            var next = state with { Templates = [.. state.Templates, t] };
            Save(next);
            return t.Id;
        }
    }

    public string? Duplicate(string from)
    {
        lock (gate)
        {
            // Works on a copy of the list, so state changes only through Save.
            var list = state.Templates.ToList();
            var i = list.FindIndex(t => t.Id == from);
            // Null for an unknown source or at the cap; the POST route answers 404 only when a
            // source was named.
            if (i < 0 || state.Templates.Count >= MaxTemplates) return null;
            var source = state.Templates[i];
            var copy = source with
            {
                Id = NextId(state.Templates),
                Name = UniqueName(source.Name, state.Templates.Select(x => x.Name)),
                Open = false,            // the copy never opens a second copy of a live window
            };
            // The copy lands directly after its source rather than at the end.
            list.Insert(i + 1, copy);
            Save(state with { Templates = list });
            return copy.Id;
        }
    }

    public bool Delete(string id)
    {
        lock (gate)
        {
            var list = state.Templates.ToList();
            // RemoveAll returns the count removed; zero means the id was unknown and the route
            // answers 404.
            if (list.RemoveAll(t => t.Id == id) == 0) return false;
            Save(state with { Templates = list });
            return true;
        }
    }

    /// <summary>Edits one layout. A bad value rejects the whole patch rather than half-applying it.</summary>
    public bool Update(string id, JsonObject patch, out string? error)
    {
        // Set before the lock so every return path leaves it assigned.
        error = null;
        lock (gate)
        {
            var list = state.Templates.ToList();
            var i = list.FindIndex(t => t.Id == id);
            // The route maps exactly this message to 404 and any other failure to 400.
            if (i < 0) { error = "no such template"; return false; }
            var t = state.Templates[i];
            try
            {
                // Keys are applied in the order sent, each to the result of the one before; on an
                // exception only the local copy is lost and state is untouched.
                foreach (var (key, v) in patch)
                    t = key switch
                    {
                        "name" => t with { Name = UniqueName(DisplayCatalog.Text(v, 60), state.Templates.Where(x => x.Id != id).Select(x => x.Name)) },
                        "open" => t with { Open = DisplayCatalog.Bool(v) },
                        "monitor" => t with { Monitor = DisplayCatalog.Text(v, 64), Place = null },
                        "padding" => t with { Padding = DisplayCatalog.Int(v) ?? 8 },
                        "title_bars" => t with { TitleBars = DisplayCatalog.Bool(v) },
                        "corners" => t with { Corners = DisplayCatalog.Text(v, 40) ?? "square" },
                        "radius" => t with { Radius = DisplayCatalog.Int(v) ?? 8 },
                        "background" => t with { Background = DisplayCatalog.Text(v, 40) ?? "dark" },
                        "scale" => t with { Scale = DisplayCatalog.Int(v) ?? 100 },
                        "top_bar" => t with { TopBar = DisplayCatalog.Bool(v) },
                        "locked" => t with { Locked = DisplayCatalog.Bool(v) },
                        "focus_car" => t with { FocusCar = DisplayCatalog.Text(v, 16) },
                        "items" => t with { Items = Items(v) },
                        _ => t,   // unknown keys are ignored rather than rejected
                    };
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException or JsonException)
            { error = "bad value: " + ex.Message; return false; }
            // Clean runs after all keys, so values outside the allowed ranges are clamped, not
            // rejected: padding 100 is stored as 64.
            list[i] = Clean(t);
            Save(state with { Templates = list });
            return true;
        }
    }

    /// <summary>Adopts the boards from the pages' own store, once. Imported layouts start closed and on no
    /// particular monitor.</summary>
    public bool ImportBoards(JsonArray layouts)
    {
        lock (gate)
        {
            if (state.MigratedBoards) return false;   // one adoption of the pages' store, whatever shape it took
            // Boards are appended after the existing templates, sharing the cap.
            var list = state.Templates.ToList();
            foreach (var child in layouts)
            {
                if (list.Count >= MaxTemplates) break;
                // Non-object entries are skipped, as is a board whose values fail to parse (the
                // catch below), without stopping the others.
                if (child is not JsonObject o) continue;
                // The name is made unique against the list as it grows, so two boards with one
                // name become "X" and "X 2".
                var t = new DisplayTemplate { Id = NextId(list), Name = UniqueName(Str(o["name"]) ?? "Pit wall", list.Select(x => x.Name)) };
                try
                {
                    foreach (var (key, v) in o)
                        t = key switch
                        {
                            "padding" => t with { Padding = DisplayCatalog.Int(v) ?? 8 },
                            "title_bars" => t with { TitleBars = DisplayCatalog.Bool(v) },
                            "corners" => t with { Corners = DisplayCatalog.Text(v, 40) ?? "square" },
                            "radius" => t with { Radius = DisplayCatalog.Int(v) ?? 8 },
                            "background" => t with { Background = DisplayCatalog.Text(v, 40) ?? "dark" },
                            "scale" => t with { Scale = DisplayCatalog.Int(v) ?? 100 },
                            "focus_car" => t with { FocusCar = DisplayCatalog.Text(v, 16) },
                            "items" => t with { Items = Items(v, dropOversize: true) },
                            _ => t,
                        };
                }
                catch (Exception ex) when (ex is InvalidOperationException or FormatException or JsonException) { continue; }
                // Fields such as open, monitor, locked and top_bar are not read from a board;
                // every import starts closed and on no monitor.
                list.Add(Clean(t with { Open = false, Monitor = null }));
            }
            // The flag is set even when no board was imported; the result reports whether the file
            // was written, while the in-memory state changes either way.
            return Save(state with { Templates = list, MigratedBoards = true });
        }
    }

    public bool SetGlobals(JsonObject patch, out string? error)
    {
        error = null;
        lock (gate)
        {
            var next = state;
            try
            {
                // Only "hotkey" is read; other keys pass through unchanged. A missing text value
                // becomes an empty hotkey.
                foreach (var (key, v) in patch)
                    next = key switch
                    {
                        "hotkey" => next with { Hotkey = (DisplayCatalog.Text(v, 40) ?? "").Trim() },
                        _ => next,
                    };
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException)
            { error = "bad value: " + ex.Message; return false; }
            // Saves even when nothing changed, so Version still increases.
            Save(next);
            return true;
        }
    }

    /// <summary>The items array of a patch, at most 64 of them.</summary>
    private static IReadOnlyList<TemplateItem> Items(JsonNode? v, bool dropOversize = false)
    {
        // Both throws use FormatException, which Update and ImportBoards catch and turn into a
        // rejected patch or a skipped board.
        if (v is not JsonArray arr) throw new FormatException("a list of displays expected");
        var kept = new List<TemplateItem>();
        // Up to 64 are parsed here; CleanItems later keeps at most 32.
        foreach (var child in arr.Take(64))
        {
            if (child is not JsonObject o) throw new FormatException("a display expected");
            // Missing fields default to an 8x8 item at 0,0 with padding 8, and Follow is true only
            // when present and true.
            kept.Add(new TemplateItem
            {
                I = DisplayCatalog.Text(o["i"], 24) ?? "",
                Type = DisplayCatalog.Text(o["type"], 24) ?? "",
                X = DisplayCatalog.Int(o["x"]) ?? 0,
                Y = DisplayCatalog.Int(o["y"]) ?? 0,
                W = DisplayCatalog.Int(o["w"]) ?? 8,
                H = DisplayCatalog.Int(o["h"]) ?? 8,
                Padding = DisplayCatalog.Int(o["padding"]) ?? 8,
                Scale = DisplayCatalog.Int(o["scale"]),
                Follow = o["follow"] is not null && DisplayCatalog.Bool(o["follow"]),
                Car = DisplayCatalog.Text(o["car"], 40),
                Class = DisplayCatalog.Text(o["class"], 40),
                Options = o["options"] is { } oo ? DisplayCatalog.Options(oo, dropOversize) : new Dictionary<string, string>(),
            });
        }
        return kept;
    }

    /// <summary>Takes the current monitor list. Any change to it bumps the version, and floating layouts are
    /// settled onto the monitors it holds.</summary>
    public void SetScreens(IReadOnlyList<ScreenInfo> screens)
    {
        lock (gate)
        {
            // Screens without a name or with no size are ignored, and at most 16 are kept.
            var list = screens.Where(s => !string.IsNullOrWhiteSpace(s.Name) && s.W > 0 && s.H > 0).Take(16).ToList();
            // Version changes only when the list differs; this change is kept in memory and not
            // written.
            if (!list.SequenceEqual(state.Screens)) state = state with { Screens = list, Version = state.Version + 1 };
            // Saves only when some template still floats; Settle clears Place, so sending the same
            // monitors again does not save again.
            if (list.Count > 0 && state.Templates.Any(t => t.Place is not null))
            {
                var next = state with { Templates = state.Templates.Select(t => Settle(t, list)).ToList() };
                Save(next);
            }
        }
    }

    public void IdentifyScreens()
    {
        // Counts up in memory only; Save writes Identify as 0, and the Version bump lets clients
        // see the request.
        lock (gate) state = state with { Identify = state.Identify + 1, Version = state.Version + 1 };
    }

    private bool Save(TemplateSettings next)
    {
        // State is replaced and Version bumped before writing, so a failed write still leaves the
        // change in memory.
        state = next with { Version = state.Version + 1 };
        try
        {
            // The folder is created on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The full text goes to a temporary file that is then moved over the real one, so a
            // failed write cannot leave a half-written settings file.
            var tmp = file + ".tmp";
            // Monitors and the identify counter are blanked because Load does not restore them.
            File.WriteAllText(tmp, JsonSerializer.Serialize(state with { Screens = [], Identify = 0 }, ContractInfo.JsonIndented));
            File.Move(tmp, file, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}

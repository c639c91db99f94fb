using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeRex.Connectors.IRacing.Maps;
using WeldeRex.Connectors.IRacing.Spotter;
using WeldeRex.Contracts;

namespace WeldeRex.Server.Overlays;

/// <summary>
/// The overlays' settings (<see cref="OverlaySettings"/>): location, size and opacity, on or off, what
/// each shows, the layouts, the spotter, the hotkeys and the auto-start programs. Kept in one JSON file;
/// every change is checked, saved, and bumps <see cref="Version"/>.
/// </summary>
public sealed partial class OverlayStore
{
    public const double MinOpacity = 0.2;
    public const double MaxOpacity = 1;
    public const double MinScale = 0.5;
    public const double MaxScale = 2.5;
    public const double MinTextSize = 0.7;
    public const double MaxTextSize = 1.5;
    public const int MaxVrOverlays = 12;
    public const string DefaultLayout = "Default";
    public const int MaxLayouts = 20;
    public const int MinSize = 60;
    public const int MaxSize = 8000;

    /// <summary>Every overlay there is, in display order: its id and its display name.</summary>
    public static readonly IReadOnlyList<(string Id, string Name)> Known =
    [
        ("relative", "Relative"),
        ("standings", "Standings"),
        ("trackmap", "Track map"),
        ("inputs", "Inputs"),
        ("fuel", "Fuel"),
        ("flags", "Flags"),
        ("delta", "Delta"),
        ("radar", "Radar"),
        ("laptimes", "Lap times"),
        ("session", "Session"),
        ("blindspot", "Blind spot"),
        ("pitbox", "Pit box"),
        ("weather", "Weather"),
        ("gforce", "G-force"),
        ("deltatrace", "Delta trace"),
        ("headtohead", "Head to head"),
        ("hstandings", "Horizontal standings"),
        ("lapgraph", "Lap time graph"),
        ("lapspread", "Lap time spread"),
        ("overtake", "Overtake alert"),
        ("boost", "Boost"),
        ("datablocks", "Data blocks"),
        ("dash", "Advanced panel"),
        ("flatmap", "Flat map"),
        ("minimap", "Minimap"),
        ("events", "Race events"),
        ("customtext", "Custom text"),
        ("garagecover", "Garage cover"),
        ("chat", "Stream chat"),
        ("heartrate", "Heart rate"),
        ("battle", "Battle bar"),
        ("lowerthird", "Lower third"),
        ("recap", "Race recap"),
        ("hazard", "Hazard ahead"),
        ("cornername", "Corner name"),
        ("askcharlie", "Ask Charlie"),
    ];

    /// <summary>When each overlay shows until the user chooses otherwise.</summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultShowWhen = new Dictionary<string, string>
    {
        ["relative"] = "in_car",
        ["standings"] = "always",
        ["trackmap"] = "always",
        ["inputs"] = "in_car",
        ["fuel"] = "in_car",
        ["flags"] = "in_car",
        ["delta"] = "in_car",
        ["radar"] = "in_car",
        ["laptimes"] = "always",
        ["session"] = "always",
        ["blindspot"] = "in_car",
        ["pitbox"] = "in_car",
        ["weather"] = "always",
        ["gforce"] = "in_car",
        ["deltatrace"] = "in_car",
        ["headtohead"] = "in_car",
        ["hstandings"] = "always",
        ["lapgraph"] = "always",
        ["lapspread"] = "always",
        ["overtake"] = "in_car",
        ["boost"] = "in_car",
        ["datablocks"] = "in_car",
        ["dash"] = "in_car",
        ["flatmap"] = "in_car",
        ["minimap"] = "in_car",
        ["events"] = "always",
        ["customtext"] = "always",
        ["garagecover"] = "in_garage",
        ["chat"] = "always",
        ["heartrate"] = "always",
        ["battle"] = "in_car",
        ["lowerthird"] = "always",
        ["recap"] = "always",
        ["hazard"] = "in_car",
        ["cornername"] = "in_car",
        ["askcharlie"] = "always",
    };

    public static readonly IReadOnlyList<string> ShowWhenValues = ["always", "in_car", "in_garage", "replay", "race", "not_race", "flag"];
    public static readonly IReadOnlyList<string> VrSizes = ["1024x768", "1280x720", "1600x900", "1920x1080"];
    public static readonly IReadOnlyList<string> VrThemes = ["contrast", "own", "allavel", "carbon"];
    public static readonly IReadOnlyList<string> SessionKinds = ["practice", "qualify", "race"];
    public static readonly IReadOnlyList<string> Themes = ["allavel", "carbon", "contrast"];
    public static readonly IReadOnlyList<string> Fonts = ["allavel", "rajdhani", "bahnschrift", "segoe", "mono"];

    /// <summary>
    /// Fit a VR page to its rules: at most <see cref="MaxVrOverlays"/> known overlays, each once, no
    /// garage cover, and every value inside its range.
    /// </summary>
    public static VrPage ClampVr(VrPage v)
    {
        v ??= new();
        var o = new List<string>();
        // Kept in the order sent; unknown ids, garage cover, repeats and anything past the twelfth
        // are dropped.
        foreach (var id in v.Overlays ?? [])
            if (id is not null && id != "garagecover" && Known.Any(k => k.Id == id) && !o.Contains(id) && o.Count < MaxVrOverlays) o.Add(id);
        return new()
        {
            Overlays = o,
            Size = VrSizes.Contains(v.Size) ? v.Size : VrSizes[0],
            Columns = Math.Clamp(v.Columns, 1, 4),
            TextSize = Math.Round(Math.Clamp(double.IsFinite(v.TextSize) ? v.TextSize : 1.25, 0.8, 2.0) * 20) / 20,
            Theme = VrThemes.Contains(v.Theme) ? v.Theme : "contrast",
            Opacity = Math.Round(Math.Clamp(double.IsFinite(v.Opacity) ? v.Opacity : 0.9, MinOpacity, 1.0) * 100) / 100,
        };
    }

    private readonly object sync = new();
    private readonly string path;
    private OverlaySettings current;
    private bool asked;
    private bool edit, hidden;
    private long version;
    private readonly bool migrated;
    private string? lastSession;

    /// <summary>The most auto-start programs that can be listed.</summary>
    public const int MaxAutoStart = 10;

    /// <summary>The voice id a remote <c>kokoro:</c> voice resolves to.</summary>
    public const string CharlieVoice = "pack:charlie";

    /// <summary>True when the file on disk was from before each window had its own text size and
    /// show_when; it has been rewritten in the new shape.</summary>
    public bool Migrated => migrated;

    /// <summary>The live settings. Every method reads this under the one lock.</summary>
    public OverlaySettings Current { get { lock (sync) return current; } }

    /// <summary>Whether the dashboard should ask for the ask button's binding (set through
    /// <c>ask_binding</c>).</summary>
    public bool AskBinding { get { lock (sync) return asked; } }

    /// <summary>Whether overlay editing is on.</summary>
    public bool Edit { get { lock (sync) return edit; } }

    /// <summary>Whether the overlay windows are hidden right now. Turned off whenever editing is
    /// switched on (<see cref="PatchGlobal"/>).</summary>
    public bool Hidden { get { lock (sync) return hidden; } }

    /// <summary>The settings' version — bumped on every save.</summary>
    public long Version => Interlocked.Read(ref version);

    /// <summary>
    /// The settings file at <paramref name="path"/>; missing is no settings (first run), and a file
    /// that won't read becomes none (every value has a default). Never throws.
    /// </summary>
    public static OverlaySettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<OverlaySettings>(File.ReadAllText(path), ContractInfo.Json) ?? new();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) { }

        return new();
    }

    public OverlayStore(string path)
    {
        this.path = path;
        // Load never throws, so a broken file starts from defaults.
        var raw = Load(path);
        current = Normalise(raw);
        // A settings file from before each window had its own text size and show_when: rewrite it on
        // load, so the file is the new shape without waiting for someone to move a window.
        if (File.Exists(path) && raw.Overlays?.Any(o => o != null && (o.TextSize is null || o.ShowWhen is null)) == true)
        {
            migrated = true;
            Commit(current);
        }
    }

    /// <summary>Bring settings into shape: every known overlay once, in order, each clamped, and every
    /// other value inside its range; then the layouts.</summary>
    public static OverlaySettings Normalise(OverlaySettings s)
    {
        var byId = new Dictionary<string, OverlayConfig>(StringComparer.Ordinal);
        // Unknown ids and second copies of an id are dropped; the first copy in the file wins.
        foreach (var o in s.Overlays ?? [])
            if (o is not null && Known.Any(k => k.Id == o.Id)) byId.TryAdd(o.Id, o);

        var n = new OverlaySettings
        {
            Show = s.Show == "always" ? "always" : "in_car",
            Render = s.Render == "compatible" ? "compatible" : "composition",
            Overlays = [.. Known.Select(k =>
                {
                    var o = byId.TryGetValue(k.Id, out var x) ? x : new OverlayConfig { Id = k.Id };
                    // Upgrade runs before Clamp so a filled-in text size or show_when is also
                    // brought into range.
                    return Clamp(Upgrade(o, s.Show));
                })],
            Spotter = ClampSpotter(s.Spotter ?? new()),
            Hotkeys = new()
            {
                Edit = Hotkey.Normalise(s.Hotkeys?.Edit) ?? "",
                Hide = Hotkey.Normalise(s.Hotkeys?.Hide) ?? "",
            },
            AutoStart = [.. (s.AutoStart ?? [])
                .Where(a => a is not null && AutoStartError(a) is null)
                .Take(MaxAutoStart)],
            Vr = ClampVr(s.Vr),
            CornerLabels = CornerNames.Styles.Contains(s.CornerLabels) ? s.CornerLabels : "name",
        };
        return WithLayouts(n, s);
    }

    /// <summary>
    /// The layouts on top of the normalised settings: each named, unique by name and at most
    /// <see cref="MaxLayouts"/>; Default first and without conditions; the active layout carries the
    /// live overlays.
    /// </summary>
    static OverlaySettings WithLayouts(OverlaySettings n, OverlaySettings s)
    {
        var layouts = new List<OverlayLayout>();
        foreach (var l in s.Layouts ?? [])
        {
            var name = CleanName(l?.Name);
            // Names are unique ignoring case; the first one wins and later duplicates, unnamed and
            // overflow layouts past MaxLayouts are dropped.
            if (l is not null && name is not null && !layouts.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) && layouts.Count < MaxLayouts)
                layouts.Add(ClampLayout(l with { Name = name}, s.Show));
        }
        // A file with no Default gets one; with no overlays of its own it picks up the live ones
        // if it ends up active.
        if (!layouts.Any(l => l.Name == DefaultLayout)) layouts.Insert(0, new() { Name = DefaultLayout });
        // Default is any car, any series, any session: its conditions say so no matter what a file says.
        var def = layouts.First(l => l.Name == DefaultLayout);
        // Default is moved to the front and stripped of car, series and sessions whatever the file
        // says.
        layouts.Remove(def);
        layouts.Insert(0, def with { Car = "", Series = "", Sessions = []});
        // An active name that no longer matches a layout falls back to Default; this compare is
        // case-sensitive, unlike the duplicate check above.
        var active = layouts.Any(l => l.Name == s.ActiveLayout) ? s.ActiveLayout : DefaultLayout;
        // The active layout's copy is replaced with the normalised live overlays, so it cannot
        // disagree with Overlays after a load.
        layouts = [.. layouts.Select(l => l.Name == active ? l with { Overlays = n.Overlays } : l)];
        return n with { Layouts = layouts, ActiveLayout = active, AutoLayouts = s.AutoLayouts };
    }

    /// <summary>A layout's name is 1 to 40 characters, none of them control characters.</summary>
    internal static string? CleanName(string? name)
    {
        var t = (name ?? "").Trim();
        return t.Length is < 1 or > 40 || t.Any(char.IsControl) ? null : t;
    }

    /// <summary>
    /// Which layout fits a session: the most specific one that matches, and Default when none: a
    /// conditionless layout (a clone of Default) matches everything, so it serves as weak a fit
    /// as Default itself does.
    /// </summary>
    public static string LayoutFor(OverlaySettings s, string car, string series, string sessionKind)
    {
        var best = DefaultLayout;
        var bestScore = 0;
        foreach (var l in s.Layouts)
        {
            // Default is skipped so it only wins when nothing else fits; a conditionless layout
            // scores 0 and never beats it either, since a fit needs a score above 0.
            if (l.Name == DefaultLayout) continue;
            bool c = l.Car.Length == 0 || l.Car.Equals(car, StringComparison.OrdinalIgnoreCase);
            // Series is compared exactly, car case-insensitively.
            bool r = l.Series.Length == 0 || l.Series == series;
            bool k = l.Sessions.Count == 0 || l.Sessions.Contains(sessionKind);
            // One point per condition set: a layout with car and sessions (2) beats one with car
            // alone (1); on a tie the earlier layout in the list stays.
            var score = (l.Car.Length > 0 ? 1 : 0) + (l.Series.Length > 0 ? 1 : 0) + (l.Sessions.Count > 0 ? 1 : 0);
            if (c && r && k && score > bestScore) { best = l.Name; bestScore = score; }
        }
        return best;
    }

    /// <summary>
    /// Switch the active layout when the session changes and automatic layouts are on: true when
    /// the layout changed (the caller fans out).
    /// </summary>
    /// <remarks>
    /// The first call only records the session: choices made since start stand until the session
    /// actually changes.
    /// </remarks>
    public bool Follow(string car, string series, string sessionKind)
    {
        lock (sync)
        {
            var key = $"{car}|{series}|{sessionKind}";
            // An empty car means no car is known yet, so the call is ignored and does not count as
            // the first session seen.
            if (key == lastSession || car.Length == 0) return false;
            var first = lastSession is null;
            lastSession = key;
            // The key is recorded before the auto_layouts check, so turning auto layouts on later
            // waits for the next real session change instead of jumping at once.
            if (first || !current.AutoLayouts) return false;
            var to = LayoutFor(current, car, series, sessionKind);
            if (to == current.ActiveLayout) return false;
            Commit(Switch(current, to));
            return true;
        }
    }

    static OverlaySettings Switch(OverlaySettings s, string name)
    {
        var to = s.Layouts.First(l => l.Name == name);
        // The layout being left takes the live overlays first, so switching away and back restores
        // where the windows were.
        var demoted = s.Layouts.Select(l => l.Name == s.ActiveLayout ? l with { Overlays = s.Overlays } : l).ToList();
        return s with { Layouts = demoted, ActiveLayout = name, Overlays = to.Overlays };
    }

    /// <summary>Why one auto-start entry won't do, or null when it's good: the program must be the full
    /// local path of an .exe, the arguments short and without control characters, the name short.</summary>
    public static string? AutoStartError(AutoStartApp a)
    {
        var path = (a.Path ?? "").Trim();
        // A path starting with two backslashes is a network share and is refused, as is anything
        // not ending in .exe or not fully qualified.
        if (path.Length is > 260 or 0 || path.Any(char.IsControl)
            || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)
            || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return "the program must be the full path of an .exe on this PC (C:\\…\\program.exe)";
        if ((a.Args ?? "").Length > 260 || (a.Args ?? "").Any(char.IsControl) || (a.Name ?? "").Length > 60)
            return "the arguments or the name are too long";
        return null;
    }

    /// <summary>A voice as the spotter uses it: a remote <c>kokoro:</c> voice resolves to
    /// <see cref="CharlieVoice"/>; any other is kept, trimmed.</summary>
    internal static string VoiceOf(string? voice)
    {
        var v = (voice ?? "").Trim();
        // Any voice starting kokoro:, in any case, is stored as the Charlie voice id.
        return v.StartsWith("kokoro:", StringComparison.OrdinalIgnoreCase) ? CharlieVoice : v;
    }

    static SpotterSettings ClampSpotter(SpotterSettings s)
    {
        return s with
        {
            Voice = VoiceOf(s.Voice),
            Volume = Math.Clamp(s.Volume, 0, 100),
            Rate = Math.Clamp(s.Rate, -5, 5),
            Chattiness = s.Chattiness is "essential" or "everything" ? s.Chattiness : "normal",
            LapTimes = s.LapTimes == "gap_only" ? "gap_only" : "time_and_gap",
            ShiftVolume = Math.Clamp(s.ShiftVolume, 0, 100),
            Ask = ClampAsk(s.Ask),
            ShiftOffsets = (s.ShiftOffsets ?? new Dictionary<string, int>())
                .Where(kv => kv.Key.Trim().Length is > 0 and <= 80)
                .Take(50)
                .ToDictionary(kv => kv.Key.Trim(), kv => Math.Clamp(kv.Value, -1500, 1500)),
        };
    }

    /// <summary>
    /// Make ask settings safe to keep: a malformed button (kind not key/pad, or a code out of 0–511)
    /// is replaced by the default; mic, device and label are trimmed and length-capped; the threshold
    /// is kept inside its range. Used by ClampSpotter and on save.
    /// </summary>
    public static AskSettings ClampAsk(AskSettings a)
    {
        a ??= new AskSettings();
        var b = a.Button ?? new PushToTalk();
        // A button with an unknown kind or a code outside 0–511 is reset to the default, not
        // clamped.
        var okButton = b.Kind is "key" or "pad" && b.Button is >= 0 and < 512;
        return a with
        {
            Button = okButton ? b with
            {
                Device = (b.Device ?? "").Trim()[..Math.Min(200, (b.Device ?? "").Trim().Length)],
                Label = (b.Label ?? "").Trim()[..Math.Min(80, (b.Label ?? "").Trim().Length)],
            } : new PushToTalk(),
            Mic = (a.Mic ?? "").Trim()[..Math.Min(200, (a.Mic ?? "").Trim().Length)],
            Threshold = Math.Round(Math.Clamp(double.IsFinite(a.Threshold) ? a.Threshold : 0.6, 0.3, 0.95), 2),
        };
    }

    /// <summary>Whether the spotter should voice a call: the spotter on, its overlay's speak switch on,
    /// the call's own tick (or its default), and a level the chattiness allows — <i>essential</i> 0,
    /// <i>normal</i> up to 1, <i>everything</i> up to 2.</summary>
    public static bool Speaks(OverlaySettings s, SpotterCallDef call)
    {
        if (!s.Spotter.Enabled) return false;
        var over = s.Overlays.FirstOrDefault(x => x.Id == call.Overlay);
        if (over is not { Speak: true }) return false;
        bool ticked =
            over.Calls.TryGetPropertyValue(call.Id, out var n) && n is System.Text.Json.Nodes.JsonValue v
            && v.TryGetValue<bool>(out var b)
                ? b : call.DefaultOn;
        int level = s.Spotter.Chattiness switch { "essential" => 0, "everything" => 2, _ => 1 };
        // The call's level must be at most the chattiness level: a level-1 call is silent under
        // essential (0).
        return ticked && (int)call.Level <= level;
    }

    /// <summary>
    /// Fill text size and show_when for an overlay from an older file: the text size from its old
    /// scale; show_when <c>always</c> for an old <c>show:always</c> user, else the overlay's default.
    /// </summary>
    internal static OverlayConfig Upgrade(OverlayConfig o, string oldShow) => o with
    {
        TextSize = o.TextSize ?? TextSizeFrom(o.Scale),
        ShowWhen = o.ShowWhen ?? (oldShow == "always" ? "always" : DefaultShowWhen.GetValueOrDefault(o.Id, "always")),
    };

    /// <summary>The nearest text size for a retired scale: to twentieths, inside the slider's range.</summary>
    internal static double TextSizeFrom(double scale) =>
        double.IsFinite(scale) ? Math.Clamp(Math.Round(scale * 20) / 20, MinTextSize, MaxTextSize) : 1;

    /// <summary>Keep an overlay's values inside their ranges: text size 70–150% in twentieths, opacity
    /// 20–100%, a known show_when, theme and font, and sizes of 60 to 8000 pixels.</summary>
    static OverlayConfig Clamp(OverlayConfig o)
    {
        return o with
        {
            TextSize = Math.Clamp(Math.Round((o.TextSize is { } ts && double.IsFinite(ts) ? ts : 1.0) * 20) / 20, MinTextSize, MaxTextSize),
            ShowWhen = o.ShowWhen is { } sw && ShowWhenValues.Contains(sw) ? sw : DefaultShowWhen.GetValueOrDefault(o.Id, "always"),
            Theme = o.Theme is { } t && Themes.Contains(t) ? t : "allavel",
            Font = o.Font is { } f && Fonts.Contains(f) ? f : "allavel",
            Opacity = double.IsFinite(o.Opacity) ? Math.Clamp(Math.Round(o.Opacity, 2), MinOpacity, MaxOpacity) : 0.88,
            Scale = double.IsFinite(o.Scale) ? Math.Clamp(Math.Round(o.Scale, 2), MinScale, MaxScale) : 1,
            W = o.W is { } w ? Math.Clamp(w, MinSize, MaxSize) : null,
            H = o.H is { } h ? Math.Clamp(h, MinSize, MaxSize) : null,
            Options = o.Options ?? [],
            Calls = o.Calls ?? [],
        };
    }

    /// <summary>Change the global settings: show, render, edit, hidden, ask_binding, spotter, hotkeys,
    /// autostart, corner_labels, vr, auto_layouts and layout. Unknown settings and invalid values are
    /// refused, and then nothing changes.</summary>
    /// <returns>Null when it's done; the message when the body asks for something it can't.</returns>
    public string? PatchGlobal(System.Text.Json.Nodes.JsonObject body)
    {
        static string Invalid(string setting) => $"{setting}: not a setting, or not a valid value";

        lock (sync)
        {
            // Changes build on a copy; any return before Commit leaves the live settings, the file
            // and the version untouched.
            var s = current;
            var nextEdit = edit;
            bool? ask = null;
            var nextHidden = hidden;
            foreach (var (key, node) in body)
            {
                switch (key)
                {
                    case "show":
                        var shoS = Str(node);
                        if (shoS is { } sho && (sho == "in_car" || sho == "always"))
                        {
                            s = s with { Show = sho };
                        }
                        else return "show must be \"in_car\" or \"always\"";
                        break;
                    case "render":
                        var rS = Str(node);
                        if (rS is { } r && (r == "composition" || r == "compatible"))
                            s = s with { Render = r };
                        else return "render must be \"composition\" or \"compatible\"";
                        break;
                    case "edit":
                        if (node is JsonValue ev && ev.TryGetValue<bool>(out var e)) nextEdit = e;
                        else return "edit must be true or false";
                        break;
                    case "ask_binding":
                        if (Bool(node, out var ab)) ask = ab;
                        else return "ask_binding must be true or false";
                        break;
                    case "hidden":
                        // The overlays' other switch (hotkey, or while editing): remembered here, like edit.
                        if (node is JsonValue hv && hv.TryGetValue<bool>(out var h)) nextHidden = h;
                        else return "hidden must be true or false";
                        break;
                    case "spotter":
                        if (node is not JsonObject sp) return "spotter must be an object";
                        var sent = s.Spotter;
                        foreach (var (k, v) in sp)
                        {
                            switch (k)
                            {
                                case "enabled":
                                    if (Bool(v, out var b)) sent = sent with { Enabled = b };
                                    else return Invalid($"spotter.{k}");
                                    break;
                                case "voice":
                                    var st = Str(v);
                                    if (st is {} voice) sent = sent with { Voice = voice };
                                    else return Invalid($"spotter.{k}");
                                    break;
                                case "volume":
                                    if (v is JsonValue iv && iv.TryGetValue<int>(out var vol)) sent = sent with { Volume = vol };
                                    else return Invalid($"spotter.{k}");
                                    break;
                                case "rate":
                                    if (v is JsonValue rv && rv.TryGetValue<int>(out var rate)) sent = sent with { Rate = rate };
                                    else return Invalid($"spotter.{k}");
                                    break;
                                case "chattiness":
                                    var chaS = Str(v);
                                    // Chattiness and lap times are checked here against the same
                                    // values ClampSpotter would fall back from, so a bad value is
                                    // refused rather than quietly replaced.
                                    if (chaS is "essential" or "normal" or "everything") sent = sent with { Chattiness = Str(v) };
                                    else return Invalid($"spotter.{k}");
                                    break;
                                case "lap_times":
                                    var lapS = Str(v);
                                    if (lapS is "time_and_gap" or "gap_only") sent = sent with { LapTimes = Str(v) };
                                    else return Invalid($"spotter.{k}");
                                    break;
                                case "ask":
                                    // Its own sub-object — a partial change merges over the saved ask settings
                                    // (mic/threshold/button). A key it doesn't know is refused;
                                    // the whole call fails on one bad value, nothing else changes.
                                    if (v is not JsonObject asObj) return Invalid($"spotter.{k}");
                                    var a = sent.Ask;
                                    foreach (var (ak, av) in asObj)
                                    {
                                        switch (ak)
                                        {
                                            case "enabled": { if (!Bool(av, out var askOn)) return Invalid($"spotter.ask.{ak}"); a = a with { Enabled = askOn }; break; }
                                            case "quiet_zones": { if (!Bool(av, out var quiet)) return Invalid($"spotter.ask.{ak}"); a = a with { QuietZones = quiet }; break; }
                                            case "mic": { var s2 = Str(av); if (s2 is null) return Invalid($"spotter.ask.{ak}"); a = a with { Mic = s2 }; break; }
                                            case "threshold": { if (av is not JsonValue n || !n.TryGetValue<double>(out var t)) return Invalid($"spotter.ask.{ak}"); a = a with { Threshold = t }; break; }
                                            case "button":
                                                // A null button clears the binding back to the
                                                // default push-to-talk.
                                                if (av is null) a = a with { Button = new PushToTalk() };
                                                else if (av is JsonObject po && Str(po["kind"]) is "key" or "pad"
                                                    && po["button"] is JsonValue bv && bv.TryGetValue<int>(out var code))
                                                    a = a with { Button = new PushToTalk { Kind = Str(po["kind"])!, Device = Str(po["device"]) ?? "", Button = code, Label = Str(po["label"]) ?? "" } };
                                                else return Invalid($"spotter.ask.{ak}");
                                                break;
                                            default: return Invalid($"spotter.ask.{ak}");
                                        }
                                    }
                                    // The merged ask settings are clamped once after all keys are
                                    // applied, so a threshold of 2 is kept as 0.95 rather than
                                    // refused.
                                    sent = sent with { Ask = ClampAsk(a) };
                                    break;
                                case "shift_beep":
                                    if (Bool(v, out var shiftBeep)) sent = sent with { ShiftBeep = shiftBeep };
                                    else return Invalid($"spotter.{k}");
                                    break;
                                case "shift_volume":
                                    if (v is JsonValue shiftVolumeValue && shiftVolumeValue.TryGetValue<int>(out var shiftVolume)) sent = sent with { ShiftVolume = shiftVolume };
                                    else return Invalid($"spotter.{k}");
                                    break;
                                case "shift_offset":
                                    // One car's offset at a time: {car, rpm} sets the car's, rpm 0 clears it.
                                    if (v is not JsonObject off) return Invalid($"spotter.{k}");
                                    var carOff = Str(off["car"]);
                                    if (carOff is not { Length: > 0 }) return Invalid($"spotter.{k}");
                                    if (off["rpm"] is not JsonValue rpmValue || !rpmValue.TryGetValue<int>(out var rpm)) return Invalid($"spotter.{k}");
                                    // The offsets are copied so the saved dictionary is not
                                    // changed before the whole body passes.
                                    var offs = new Dictionary<string, int>(sent.ShiftOffsets);
                                    var carKey = carOff.Trim();
                                    offs[carKey] = rpm;
                                    // An rpm of 0 removes the car; any other value is stored and
                                    // later clamped to ±1500 by ClampSpotter.
                                    if (rpm == 0) offs.Remove(carOff.Trim());
                                    sent = sent with { ShiftOffsets = offs };
                                    break;
                                default:
                                    return Invalid($"spotter.{k}");
                            }
                        }
                        // Volume, rate and the other ranges are clamped here, not refused: a
                        // volume of 150 is kept as 100.
                        s = s with { Spotter = ClampSpotter(sent) };
                        break;
                    case "hotkeys":
                        if (node is not JsonObject hk) return "hotkeys must be an object";
                        var hot = s.Hotkeys;
                        foreach (var (k, v) in hk)
                        {
                            if (k is not ("edit" or "hide")) return $"hotkeys.{k}: not a hotkey";
                            // A JSON null means no hotkey; any other non-string is refused.
                            var hotV = Str(v) ?? (v is null ? "" : null);
                            if (hotV is not { } raw || (raw.Length > 0 && Hotkey.Normalise(raw) is null))
                                return $"hotkeys.{k}: a key with Ctrl, Alt or Shift (\"Ctrl+Shift+M\"), or empty for none";
                            var code = raw.Length == 0 ? "" : Hotkey.Normalise(raw);
                            hot = k == "edit" ? hot with { Edit = code } : hot with { Hide = code };
                        }
                        // Two empty hotkeys may be equal; two set ones may not.
                        if (hot.Edit.Length > 0 && hot.Edit == hot.Hide) return "the two hotkeys must differ";
                        s = s with { Hotkeys = hot };
                        break;
                    case "autostart":
                        // The whole list at once; each entry is checked here, so a bad one is refused
                        // with a reason instead of silently never starting.
                        if (node is not JsonArray apps || apps.Count > MaxAutoStart)
                            return $"autostart must be a list of at most {MaxAutoStart} programs";
                        var list = new List<AutoStartApp>();
                        foreach (var item in apps)
                        {
                            if (item is not JsonObject o) return "each auto-start program must be an object";
                            var app = new AutoStartApp
                            {
                                Name = Str(o["name"])?.Trim() ?? "",
                                Path = Str(o["path"])?.Trim() ?? "",
                                Args = Str(o["args"])?.Trim() ?? "",
                                Enabled = !o.ContainsKey("enabled") || Bool(o["enabled"], out var en) && en,
                            };
                            if (AutoStartError(app) is { } bad) return bad;
                            list.Add(app);
                        }
                        s = s with { AutoStart = list };
                        break;
                    case "corner_labels":
                        var cS = Str(node);
                        if (cS is not { } c || !CornerNames.Styles.Contains(c))
                            return "corner_labels must be \"short\", \"turn\", \"name\" or \"both\"";
                        s = s with { CornerLabels = c };
                        break;
                    case "vr":
                        if (node is not JsonObject vr) return "vr must be an object";
                        var page = s.Vr;
                        foreach (var (k, v) in vr)
                        {
                            switch (k)
                            {
                                case "overlays":
                                    // Ids are not checked here; ClampVr drops unknown, repeated
                                    // and garage-cover ids without an error.
                                    if (v is JsonArray arr && arr.All(x => Str(x) is not null))
                                        page = page with { Overlays = [.. arr.Select(x => Str(x)!)] };
                                    else return Invalid($"vr.{k}");
                                    break;
                                case "size":
                                    if (Str(v) is { } size && VrSizes.Contains(size))
                                        page = page with { Size = size };
                                    else return Invalid($"vr.{k}");
                                    break;
                                case "columns":
                                    if (v is JsonValue i && i.TryGetValue<int>(out var cols))
                                        page = page with { Columns = cols };
                                    else return Invalid($"vr.{k}");
                                    break;
                                case "text_size":
                                    if (v is JsonValue t && t.TryGetValue<double>(out var sz))
                                        page = page with { TextSize = sz };
                                    else return Invalid($"vr.{k}");
                                    break;
                                case "theme":
                                    if (Str(v) is { } theme && VrThemes.Contains(theme))
                                        page = page with { Theme = theme };
                                    else return Invalid($"vr.{k}");
                                    break;
                                case "opacity":
                                    if (v is JsonValue o && o.TryGetValue<double>(out var op))
                                        page = page with { Opacity = op };
                                    else return Invalid($"vr.{k}");
                                    break;
                                default:
                                    return Invalid($"vr.{k}");
                            }
                        }
                        s = s with { Vr = ClampVr(page) };
                        break;
                    case "auto_layouts":
                        if (!Bool(node, out var auto)) return "auto_layouts must be true or false";
                        s = s with { AutoLayouts = auto };
                        break;
                    case "layout":
                        if (node is not JsonObject lay) return "layout must be an object";
                        // Layout changes build on s, so keys earlier in this body already count; a
                        // failed layout change returns before anything is kept.
                        var next = LayoutPatch(s, lay, out var error);
                        if (next is null) return error;
                        s = next;
                        break;
                    default:
                        return $"unknown setting: {key}";
                }
            }
            // Edit, hidden and ask_binding are set only here, after every key passed, so a refused
            // body changes none of them.
            edit = nextEdit;
            asked = ask ?? asked;
            // Switching editing on in this same body always shows the overlays, even if the body
            // also sent hidden true; otherwise hidden keeps what was sent or what it was.
            hidden = nextEdit && body.ContainsKey("edit") ? false : nextHidden;
            Commit(s);
            return null;
        }
    }

    /// <summary>A change to the layouts: one of <c>switch</c>, <c>save_as</c>, <c>rename</c> (with
    /// <c>to</c>) and <c>delete</c>, or a <c>name</c> (not Default) with car, series or sessions.
    /// Null, with the message in <paramref name="error"/>, when it can't be done.</summary>
    static OverlaySettings? LayoutPatch(OverlaySettings s, JsonObject body, out string? error)
    {
        static string Invalid(string k) => $"layout.{k}: not a setting, or not a valid value";

        error = null;
        // Layout names are looked up ignoring case.
        OverlayLayout? Named(string? n) => s.Layouts.FirstOrDefault(l => l.Name.Equals(n ?? "", StringComparison.OrdinalIgnoreCase));
        OverlayLayout? layout;

        if (body.ContainsKey("switch"))
        {
            if (Named(Str(body["switch"])) is not { } to) { error = "no layout of that name"; return null; }
            // Switching to the layout already active still goes through Switch and saves.
            return Switch(s, to.Name);
        }
        if (body.ContainsKey("save_as"))
        {
            if (CleanName(Str(body["save_as"])) is not { } name) { error = "a layout's name is 1 to 40 characters"; return null; }
            if (Named(name) is not null) { error = "there is a layout of that name already"; return null; }
            // A full set of layouts refuses save_as after the name checks.
            if (s.Layouts.Count >= MaxLayouts) { error = $"at most {MaxLayouts} layouts"; return null; }
            // The layout being left keeps the live overlays before the new one is added.
            var demoted = s.Layouts.Select(l => l.Name == s.ActiveLayout ? l with { Overlays = s.Overlays } : l).ToList();
            // The new layout starts as a copy of the live overlays and becomes the active one.
            demoted.Add(new() { Name = name, Overlays = s.Overlays });
            return s with { Layouts = demoted, ActiveLayout = name };
        }
        if (body.ContainsKey("rename"))
        {
            var from = Named(Str(body["rename"]));
            var to = CleanName(Str(body["to"]));
            // Renaming a layout to its own name in other letter case is allowed, since the clash
            // found is the layout itself.
            if (from is null || from.Name == DefaultLayout || to is null || (Named(to) is { } clash && clash != from))
                { error = "rename: an existing layout (not Default) to a new name of 1 to 40 characters"; return null; }
            return s with
            {
                Layouts = [.. s.Layouts.Select(l => l == from ? l with { Name = to } : l)],
                ActiveLayout = s.ActiveLayout == from.Name ? to : s.ActiveLayout,
            };
        }
        if (body.ContainsKey("delete"))
        {
            if (Named(Str(body["delete"])) is not { } gone || gone.Name == DefaultLayout)
                { error = "delete: an existing layout, not Default"; return null; }
            // Deleting the active layout switches to Default first, so the live overlays come from
            // Default.
            var back = gone.Name == s.ActiveLayout ? Switch(s, DefaultLayout) : s;
            return back with { Layouts = back.Layouts.Where(l => l.Name != gone.Name).ToList() };
        }

        // A name to edit, with any of car, series, sessions: the conditions it is chosen on.
        if (Named(Str(body["name"])) is not { } e || e.Name == DefaultLayout)
            { error = "layout: switch, save_as, rename, delete, or name (not Default) with car, series or sessions"; return null; }
        layout = e;
        var edited = layout;
        foreach (var (k, v) in body)
        {
            switch (k)
            {
                case "car":
                    if (Str(v) is not { } car || car.Length > 100) { error = Invalid(k); return null; }
                    edited = edited with { Car = car.Trim() };
                    break;
                case "series":
                    // Series is ASCII digits only, and no longer than MaxLayouts characters (20).
                    if (Str(v) is not { } series || series.Length > MaxLayouts || !series.All(char.IsAsciiDigit)) { error = Invalid(k); return null; }
                    edited = edited with { Series = series };
                    break;
                case "sessions":
                    if (v is not JsonArray arr) { error = Invalid(k); return null; }
                    if (arr.Select(x => Str(x)).Any(x => x is null || !SessionKinds.Contains(x!)))
                        { error = "sessions: practice, qualify or race"; return null; }
                    // Repeated session kinds are kept once.
                    edited = edited with { Sessions = [.. arr.Select(x => Str(x)!).Distinct()] };
                    break;
                case "name":
                    break; // which layout — used above
                default:
                    error = Invalid(k);
                    return null;
            }
        }
        // Layouts are records, so this finds the edited one by value.
        return s with { Layouts = [.. s.Layouts.Select(l => l == layout ? edited : l)] };
    }

    /// <summary>Change one overlay: the merge, the write, and the version everyone picks up.</summary>
    public string? Patch(string id, JsonObject body)
    {
        lock (sync)
        {
            var i = -1;
            // The last overlay with this id wins; Normalise keeps ids unique, so there is one.
            for (int k = 0; k < current.Overlays.Count; k++) if (current.Overlays[k].Id == id) i = k;
            if (i < 0) return "unknown";
            var o = current.Overlays[i];
            foreach (var (key, node) in body)
            {
                switch (key)
                {
                    case "enabled":
                        if (node is JsonValue e && Bool(e, out var b)) o = o with { Enabled = b };
                        else return "enabled must be true or false";
                        break;
                    case "hide_names":
                        if (node is JsonValue h && Bool(h, out var hn)) o = o with { HideNames = hn };
                        else return "hide_names must be true or false";
                        break;
                    case "h" or "w" or "x" or "y":
                        int? px = null;
                        if (node is not null)
                        {
                            var n = node as JsonValue;
                            // Position and size take any finite number within ±100000 and round it
                            // to whole pixels: 120.6 becomes 121. A JSON null clears the value.
                            if (n is null || !n.TryGetValue<double>(out var d) || !double.IsFinite(d) || Math.Abs(d) > 100000)
                                return $"{key} must be a whole number of pixels";
                            px = (int)Math.Round(d);
                        }
                        o = key switch { "x" => o with { X = px }, "y" => o with { Y = px }, "w" => o with { W = px }, _ => o with { H = px } };
                        break;
                    case "opacity" or "scale" or "text_size":
                        if (node is not JsonValue m || !m.TryGetValue<double>(out var d2) || !double.IsFinite(d2))
                            return $"{key} must be a number";
                        // Scale is accepted but writes the text size; Clamp then holds it inside
                        // 0.7–1.5.
                        o = key == "opacity" ? o with { Opacity = d2 } : o with { TextSize = d2 };
                        break;
                    case "show_when":
                        if (Str(node) is not { } sw || !ShowWhenValues.Contains(sw))
                            return $"show_when must be one of {string.Join(", ", ShowWhenValues)}";
                        o = o with { ShowWhen = sw };
                        break;
                    case "theme":
                        if (Str(node) is not { } t || !Themes.Contains(t))
                            return $"theme must be one of {string.Join(", ", Themes)}";
                        o = o with { Theme = t };
                        break;
                    case "font":
                        if (Str(node) is not { } f || !Fonts.Contains(f))
                            return $"font must be one of {string.Join(", ", Fonts)}";
                        o = o with { Font = f };
                        break;
                    case "speak":
                        if (Bool(node, out var sp)) o = o with { Speak = sp };
                        else return "speak must be true or false";
                        break;
                    case "calls":
                        // A partial {callId: bool} merges into the overlay's own saved set — only a
                        // call that overlay owns (an unknown id, or one of another overlay, is refused);
                        // a null value clears that call back to its own default (SpotterCallDef.DefaultOn).
                        if (node is not JsonObject calS) return "calls must be an object of call ids";
                        // The saved calls are cloned so a refused call later in the body leaves
                        // the live overlay unchanged.
                        var calls = (JsonObject)o.Calls.DeepClone();
                        foreach (var (callId, v) in calS)
                        {
                            // Only calls belonging to this overlay are accepted; an unknown call
                            // id gives null and is refused too.
                            if (SpotterCalls.Get(callId)?.Overlay != id) return $"{callId} is not a call of the {id} overlay";
                            if (v is null) calls.Remove(callId);
                            else if (Bool(v, out var on)) calls[callId] = on;
                            else return $"calls.{callId} must be true, false or null";
                        }
                        o = o with { Calls = calls };
                        break;
                    case "options":
                        if (node is not JsonObject opt) return "options must be an object";
                        var opts = (JsonObject)o.Options.DeepClone();
                        foreach (var (k, v) in opt)
                        {
                            // Options are merged without checking keys; a null value removes the
                            // option.
                            if (v is null) opts.Remove(k);
                            else opts[k] = v.DeepClone();
                        }
                        o = o with { Options = opts };
                        break;
                    default:
                        return $"unknown setting: {key}";
                }
            }
            var list = current.Overlays.ToList();
            // Every value is clamped once after the merge, so an opacity of 5 is saved as 1 rather
            // than refused.
            list[i] = Clamp(o);
            Commit(current with { Overlays = list});
            return null;
        }
    }

    /// <summary>The node's string, or null when it is not one.</summary>
    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>Whether the node is a boolean, with its value in <paramref name="b"/>.</summary>
    static bool Bool(JsonNode? n, out bool b) => ((b = false) || true) && n is JsonValue v && v.TryGetValue<bool>(out b);

    /// <summary>Keep the active layout's copy of the overlays current, take the settings, bump the
    /// version and save the file (to a temporary file moved into place; a failed write is ignored).</summary>
    void Commit(OverlaySettings next)
    {
        // The active layout's copy is re-pointed at the live overlays on every save, so a layout
        // never saves stale positions; a settings object with no layouts (only before WithLayouts
        // runs) is left as it is.
        if (next.Layouts.Count > 0)
            next = next with
            {
                Layouts = [.. next.Layouts.Select(l => l.Name == next.ActiveLayout && l.Overlays != next.Overlays ? l with { Overlays = next.Overlays } : l)],
            };
        // Current is swapped before the write, so a failed write still leaves the change live and
        // the version bumped; the next successful save carries it to disk.
        current = next;
        Interlocked.Increment(ref version);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
            // Writing to a side file and moving it over the real one means a crash mid-write
            // leaves the old file whole rather than a truncated one that Load would read as no
            // settings.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(next, ContractInfo.JsonIndented));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

}

/*
 * Turns the content page's JSON layout message into an immutable plan and works out where each
 * overlay kind sits on a screen by default. FromJson reads the message once into plain strings,
 * flags and numbers, keeps only overlay ids listed in SizeByKind, and builds the situation and
 * shell settings from it. IsVisible then combines a plan's edit and hidden flags with its
 * situation to decide whether each overlay shows. PlaceOverlay and OverlapsAny are stateless
 * helpers that share the design sizes and the two margin constants.
 */
using System.Drawing;
using System.Text.Json;

namespace Launcher;

/// <summary>The overlay layout the content page sends: version stamp, edit mode, render compatibility, the current situation,
/// the overlays, the hidden flag (which edit overrides) and the shell settings (edit/hide hotkeys and the launcher autostart list).</summary>
internal sealed record OverlayPlan(long Version, bool Edit, bool Compatible, OverlaySituation Situation, IReadOnlyList<OverlayState> Overlays, bool Hidden = false, OverlayShellSettings Shell = null!) {
  /// <summary>
  /// Margin in design pixels, scaled by the same screen-height factor as the overlay sizes before
  /// it is applied in PlaceOverlay.
  /// </summary>
  private const int CoverMargin = 24;
  /// <summary>
  /// Minimum width and height, in pixels, that an intersection must reach in OverlapsAny before two
  /// rectangles count as overlapping.
  /// </summary>
  private const int OpenShrink = 40;

  /// <summary>
  /// Design sizes at a 1040 px reference screen height. This table also decides which ids FromJson
  /// accepts, so a new kind needs an entry here before the page can send it.
  /// </summary>
  public static readonly IReadOnlyDictionary<string, Size> SizeByKind = new Dictionary<string, Size> {
    ["relative"] = new Size(560, 300), ["standings"] = new Size(480, 470), ["trackmap"] = new Size(340, 380), ["inputs"] = new Size(440, 130),
    ["fuel"] = new Size(320, 235), ["flags"] = new Size(320, 130), ["delta"] = new Size(380, 130), ["radar"] = new Size(180, 260),
    ["laptimes"] = new Size(460, 330), ["session"] = new Size(320, 230), ["blindspot"] = new Size(520, 90), ["pitbox"] = new Size(300, 200),
    ["weather"] = new Size(340, 190), ["gforce"] = new Size(260, 200), ["deltatrace"] = new Size(440, 170), ["headtohead"] = new Size(400, 230),
    ["hstandings"] = new Size(1100, 56), ["lapgraph"] = new Size(440, 200), ["lapspread"] = new Size(380, 170), ["overtake"] = new Size(420, 70),
    ["boost"] = new Size(300, 170), ["datablocks"] = new Size(480, 150), ["dash"] = new Size(460, 170), ["flatmap"] = new Size(900, 80),
    ["minimap"] = new Size(220, 220), ["events"] = new Size(380, 260), ["customtext"] = new Size(520, 70), ["garagecover"] = new Size(1920, 1040),
    ["chat"] = new Size(360, 320), ["heartrate"] = new Size(220, 110), ["battle"] = new Size(520, 56), ["lowerthird"] = new Size(640, 96),
    ["recap"] = new Size(520, 360), ["hazard"] = new Size(360, 80), ["cornername"] = new Size(300, 70), ["askcharlie"] = new Size(420, 90),
  };

  /// <summary>
  /// Disabled overlays never show. Edit mode shows every enabled overlay regardless of the hidden
  /// flag or the situation. Otherwise the plan must not be hidden and the situation must match the
  /// overlay's ShowWhen name.
  /// </summary>
  public bool IsVisible(OverlayState o) => o.Enabled && (Edit || (!Hidden && Situation.Matches(o.ShowWhen)));

  /// <summary>Reads a plan from the page's JSON message (version, edit, hidden, show, render, source situation, autostart,
  /// hotkeys and overlays of known kinds). Returns null when the JSON is malformed.</summary>
  public static OverlayPlan FromJson(string json) {
    // Only JsonException is caught, and it turns into a null plan, so callers must check the
    // result before using it.
    try {
      // The document is disposed at the end of this block, so every value is copied out as a
      // string, bool or number before the plan is returned.
      using var doc = JsonDocument.Parse(json);
      var r = doc.RootElement;
      // Only a literal JSON true enables a flag; a "true" string, 1 or a missing property all read
      // as false.
      bool edit = r.TryGetProperty("edit", out var e) && e.ValueKind == JsonValueKind.True;
      bool hidden = r.TryGetProperty("hidden", out var hi) && hi.ValueKind == JsonValueKind.True;
      // Anything other than "always", including a missing property, gives "in_car". This value is
      // the fallback show_when for every overlay that lacks a valid one of its own.
      string show = r.TryGetProperty("show", out var sw) && sw.GetString() == "always" ? "always" : "in_car";
      bool compat = r.TryGetProperty("render", out var rn) && rn.GetString() == "compatible";
      // All situation flags stay false when "source" is missing or is not an object.
      bool track = false, garage = false, chime = false, replay = false, race = false, flag = false, live = false;
      if (r.TryGetProperty("source", out var s) && s.ValueKind == JsonValueKind.Object) {
        track = s.TryGetProperty("on_track", out var tr) && tr.ValueKind == JsonValueKind.True;
        garage = s.TryGetProperty("in_garage", out var gg) && gg.ValueKind == JsonValueKind.True;
        chime = s.TryGetProperty("sim_replay", out var ch) && ch.ValueKind == JsonValueKind.True;
        // Replay needs both mode "replay" and frame true. The live flag on the next lines uses the
        // same test with mode "live".
        replay = s.TryGetProperty("mode", out var mo) && mo.GetString() == "replay" && s.TryGetProperty("frame", out var rf) && rf.ValueKind == JsonValueKind.True;
        race = s.TryGetProperty("session_kind", out var sk) && sk.ValueKind == JsonValueKind.String && sk.GetString() == "race";
        flag = s.TryGetProperty("flag_out", out var fo) && fo.ValueKind == JsonValueKind.True;
        // Live does not feed the situation; it is passed on to the shell settings.
        live = s.TryGetProperty("mode", out var lm) && lm.GetString() == "live" && s.TryGetProperty("frame", out var lf) && lf.ValueKind == JsonValueKind.True;
      }
      // Missing or non-string autostart fields become empty strings. Unlike overlays, an entry is
      // enabled unless "enabled" is present and not true.
      var autostart = new List<AutoStartEntry>();
      if (r.TryGetProperty("autostart", out var auto) && auto.ValueKind == JsonValueKind.Array)
        foreach (var a in auto.EnumerateArray())
          autostart.Add(new AutoStartEntry(Str("name", a), Str("path", a), Str("args", a), !a.TryGetProperty("enabled", out var en) || en.ValueKind == JsonValueKind.True));
      var overlays = new List<OverlayState>();
      if (r.TryGetProperty("overlays", out var ov) && ov.ValueKind == JsonValueKind.Array) {
        foreach (var o in ov.EnumerateArray()) {
          string id = o.TryGetProperty("id", out var oid) ? oid.GetString() ?? "" : "";
          // Entries with a missing or unknown id are skipped. Duplicate ids are kept as separate
          // overlays.
          if (!SizeByKind.ContainsKey(id)) continue;
          // A rectangle is built only when x, y, w and h are all numbers, each rounded by Num. For
          // example, x 10.6 with y, w and h present gives x 11. If any one is missing, the cover
          // is null.
          Rectangle? cover = (Num(o, "x"), Num(o, "y"), Num(o, "w"), Num(o, "h")) is (int x, int y, int w, int h) ? new Rectangle(x, y, w, h) : null;
          // A missing title falls back to the id. Show_when is kept only if it is a string naming
          // a known situation; otherwise the plan-wide show value is used.
          overlays.Add(new OverlayState(id, o.TryGetProperty("title", out var t) ? t.GetString() ?? id : id,
            o.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True,
            cover,
            o.TryGetProperty("show_when", out var sw2) && sw2.ValueKind == JsonValueKind.String && OverlaySituation.SituationNames.Contains(sw2.GetString()) ? sw2.GetString()! : show));
        }
      }
      // Hotkeys read as empty strings when absent.
      OverlayShellSettings shell = new(Hotkey("edit", r), Hotkey("hide", r), autostart, live);
      // Version is 0 when absent or not a number. Clearing hidden while in edit mode keeps the
      // stored flag consistent with IsVisible.
      return new OverlayPlan(r.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0, edit, compat,
        new OverlaySituation(track, garage, chime, replay, race, flag), overlays, hidden && !edit, shell);   // edit overrides hidden
    } catch (JsonException) { return null!; }
  }

  /// <summary>The default screen rectangle of an overlay kind: its design size (320x200 for unknown kinds) scaled by
  /// clamp(screen height/1040, 0.75..2.5), placed at the kind's preset position with a 24 design-px margin;
  /// garagecover covers the full screen.</summary>
  public static Rectangle PlaceOverlay(string id, Rectangle screen) {
    // The cover kind takes the whole screen rectangle, origin included, so it ignores scale and
    // margin.
    if (id == "garagecover") return screen;   // full screen
    // For example, a 1440 px tall screen gives about 1.385, while 720 px gives 0.692, which is
    // clamped up to 0.75.
    double scale = Math.Clamp(screen.Height / 1040.0, 0.75, 2.5);
    var size = SizeByKind.TryGetValue(id, out var d) ? d : new Size(320, 200);
    // On a 1920x1080 screen the scale is about 1.0385, so "relative" gets w = round(581.5) = 582,
    // h = 312 and margin = 25.
    int w = (int)Math.Round(size.Width * scale), h = (int)Math.Round(size.Height * scale), margin = (int)Math.Round(CoverMargin * scale);
    // Positions are offsets from the screen's own origin, so a non-primary screen works. Extra
    // offsets are scaled like the sizes, and centring uses integer division. For "relative" on
    // 1920x1080 this gives x = 1920 - 25 - 582 = 1313 and y = (1080 - 312) / 2 = 384. Unknown ids
    // land top-left, the same spot as "standings".
    Point origin = id switch {
      "relative" => new Point(screen.Right - margin - w, screen.Top + (screen.Height - h) / 2),                       // right, cy
      "standings" => new Point(screen.Left + margin, screen.Top + margin),                                         // top-left
      "trackmap" => new Point(screen.Left + margin, screen.Bottom - margin - h),                                    // bottom-left
      "inputs" => new Point(screen.Left + (screen.Width - w) / 2, screen.Bottom - margin - h),                      // bottom-center
      "fuel" => new Point(screen.Right - margin - w, screen.Bottom - margin - h),                                   // bottom-right
      "flags" => new Point(screen.Left + (screen.Width - w) / 2, screen.Top + margin),                               // top-center
      "delta" => new Point(screen.Left + (screen.Width - w) / 2, screen.Top + margin + (int)Math.Round(140 * scale)), // top-center, below the flags
      "radar" => new Point(screen.Left + (screen.Width - w) / 2 - (int)Math.Round(260 * scale), screen.Top + (screen.Height - h) / 2),  // center-left
      "laptimes" => new Point(screen.Right - margin - w, screen.Top + margin),                                       // top-right
      "session" => new Point(screen.Left + margin, screen.Top + (screen.Height - h) / 2),                            // left, center
      "blindspot" => new Point(screen.Left + (screen.Width - w) / 2, screen.Top + (int)Math.Round(screen.Height * 0.62)),   // center column
      "pitbox" => new Point(screen.Left + margin, screen.Bottom - margin - h - (int)Math.Round(400 * scale)),         // left, 400 up
      "weather" => new Point(screen.Right - margin - w, screen.Top + margin + (int)Math.Round(340 * scale)),         // right, below laptimes
      "gforce"       => new Point(screen.Left + (screen.Width - w) / 2 + (int)Math.Round(300 * scale), screen.Bottom - margin - h),                     // bottom, right of the inputs
      "deltatrace"   => new Point(screen.Left + (screen.Width - w) / 2, screen.Top + margin + (int)Math.Round(280 * scale)),                              // center column, below the delta + flags
      "headtohead"   => new Point(screen.Right - margin - w, screen.Bottom - margin - h - (int)Math.Round(260 * scale)),                                 // above the fuel
      "hstandings"   => new Point(screen.Left + (screen.Width - w) / 2, screen.Top + margin / 2),                                                          // top-center ticker
      "lapgraph"     => new Point(screen.Left + margin, screen.Top + margin + (int)Math.Round(480 * scale)),                                               // left, below the standings
      "lapspread"    => new Point(screen.Left + margin + (int)Math.Round(460 * scale), screen.Top + margin + (int)Math.Round(480 * scale)),                  // right of the lap graph
      "overtake"     => new Point(screen.Left + (screen.Width - w) / 2, screen.Top + (int)Math.Round(screen.Height * 0.72)),                                // lower center
      "boost"        => new Point(screen.Right - margin - w, screen.Bottom - margin - h - (int)Math.Round(260 * scale)),                                 // above the fuel
      "datablocks"   => new Point(screen.Left + (screen.Width - w) / 2 - (int)Math.Round(500 * scale), screen.Bottom - margin - h),                       // left of the inputs
      "dash"         => new Point(screen.Left + (screen.Width - w) / 2, screen.Bottom - margin - h - (int)Math.Round(150 * scale)),                            // above the inputs
      "flatmap"      => new Point(screen.Left + (screen.Width - w) / 2, screen.Top + margin + (int)Math.Round(60 * scale)),                                   // top-center
      "minimap" => new Point(screen.Right - margin - w, screen.Top + margin + (int)Math.Round(560 * scale)),        // right, below weather
      "events"       => new Point(screen.Left + margin, screen.Top + margin + (int)Math.Round(240 * scale)),                                               // left
      "customtext"   => new Point(screen.Left + (screen.Width - w) / 2, screen.Bottom - margin - h - (int)Math.Round(330 * scale)),                        // above the dash
      "chat"         => new Point(screen.Right - margin - w, screen.Top + margin + (int)Math.Round(200 * scale)),                                           // right
      "heartrate"    => new Point(screen.Right - margin - w - (int)Math.Round(380 * scale), screen.Bottom - margin - h),                                    // bottom, left of the fuel
      "battle"       => new Point(screen.Left + (screen.Width - w) / 2, screen.Top + margin + (int)Math.Round(200 * scale)),                               // below the flags
      "lowerthird"   => new Point(screen.Left + margin, screen.Bottom - margin - h - (int)Math.Round(120 * scale)),                                        // lower left
      "recap"        => new Point(screen.Left + (screen.Width - w) / 2, screen.Top + (screen.Height - h) / 2),                                            // center
      "hazard"       => new Point(screen.Left + (screen.Width - w) / 2, screen.Top + margin + (int)Math.Round(270 * scale)),                              // center-below the flags
      "cornername"   => new Point(screen.Left + (screen.Width - w) / 2, screen.Top + margin + (int)Math.Round(360 * scale)),                              // center-below hazard
      "askcharlie"   => new Point(screen.Right - margin - w, screen.Top + margin + (int)Math.Round(120 * scale)),                                        // right
      _ => new Point(screen.Left + margin, screen.Top + margin),
    };
    // The result is not clipped to the screen, so a wide kind on a narrow screen can extend past
    // its edges.
    return new Rectangle(origin, new Size(w, h));
  }

  /// <summary>True when the rectangle shares at least OpenShrink x OpenShrink px with any of the others.</summary>
  public static bool OverlapsAny(Rectangle a, IEnumerable<Rectangle> others)
    => others.Any(b => { var i = Rectangle.Intersect(b, a); return i.Width >= OpenShrink && i.Height >= OpenShrink; });

  /// <summary>
  /// Returns an empty string when "hotkeys" is missing or not an object, or when the key is missing
  /// or not a string.
  /// </summary>
  private static string Hotkey(string key, JsonElement root)
    => root.TryGetProperty("hotkeys", out var hk) && hk.ValueKind == JsonValueKind.Object && hk.TryGetProperty(key, out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() ?? "" : "";

  /// <summary>
  /// Returns an empty string for a missing property or any non-string value, so callers never see
  /// null.
  /// </summary>
  private static string Str(string key, JsonElement element)
    => element.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

  /// <summary>
  /// Non-numbers and missing properties give null. Math.Round rounds halves to even, so 2.5 becomes
  /// 2 and 3.5 becomes 4.
  /// </summary>
  private static int? Num(JsonElement element, string key)
    => element.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.Number ? (int)Math.Round(p.GetDouble()) : null;
}

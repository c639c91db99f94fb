namespace RaceCommentary;

using System.Text;
using System.Text.Json;

/// <summary>
/// A template plan: which templates to show, optionally where, plus the toggle hotkey and an
/// identification value.
/// </summary>
/// <param name="Version">Plan version.</param>
/// <param name="Templates">Templates to show.</param>
/// <param name="Hotkey">Toggle chord (accelerator syntax, e.g. "Ctrl+Shift+F12").</param>
/// <param name="Identify">Identification value; 0 = none.</param>
internal sealed record TemplatePlan(long Version, IReadOnlyList<TemplateState> Templates, string Hotkey = TemplatePlan.DefaultHotkey, long Identify = 0) {
    /// <summary>Default toggle chord.</summary>
    public const string DefaultHotkey = "Ctrl+Shift+F12";

    /// <summary>Parses a plan; null when the text is not a JSON object or is malformed.</summary>
    /// <param name="json">The JSON text.</param>
    public static TemplatePlan? Parse(string json) {
        try {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) {
                return null;
            }
            // A missing or non-number version reads as 0.
            long version = root.TryGetProperty("version", out JsonElement versionElement) && versionElement.ValueKind == JsonValueKind.Number
                ? versionElement.GetInt64()
                : 0;
            List<TemplateState> templates = [];
            if (root.TryGetProperty("templates", out JsonElement list) && list.ValueKind == JsonValueKind.Array) {
                foreach (JsonElement element in list.EnumerateArray()) {
                    // A missing or non-string id becomes empty, so the check below rejects it.
                    string id = ReadString("id") ?? "";
                    // Ids must be 1 to 12 lowercase ASCII letters because BuildUri puts them into
                    // a host name. Any other entry is skipped without an error.
                    if (id.Length is > 12 or 0 || !id.All(static c => c is >= 'a' and <= 'z')) {
                        continue;
                    }
                    // The name falls back to the id. Only a literal JSON true opens the template,
                    // and a null monitor means the primary screen.
                    templates.Add(new TemplateState(id, ReadString("name") ?? id, element.TryGetProperty("open", out JsonElement open)
                        && open.ValueKind == JsonValueKind.True, ReadString("monitor")));

                    // Any property that is not a JSON string counts as absent.
                    string? ReadString(string name) {
                        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
                            ? value.GetString()
                            : null;
                    }
                }
            }
            // A non-string hotkey (including JSON null) gets the default, but any string, even an
            // empty one, is kept as it is.
            string hotkey = root.TryGetProperty("hotkey", out JsonElement hotkeyElement) && hotkeyElement.ValueKind == JsonValueKind.String
                ? (hotkeyElement.GetString() ?? "")
                : DefaultHotkey;
            long identify = root.TryGetProperty("identify", out JsonElement identifyElement) && identifyElement.ValueKind == JsonValueKind.Number
                ? identifyElement.GetInt64()
                : 0;
            return new TemplatePlan(version, templates, hotkey, identify);
        } catch (JsonException) {
            return null;
        }
    }

    /// <summary>The screen a template should open on.</summary>
    /// <param name="monitor">Requested device name, or null for primary.</param>
    /// <param name="screens">Live screens.</param>
    public static ScreenPlace? PickScreen(string? monitor, IReadOnlyList<ScreenPlace> screens) {
        // Device names match case-insensitively. A null monitor never matches, so it falls through
        // to the primary screen.
        ScreenPlace? match = screens.FirstOrDefault(s => monitor != null && string.Equals(s.Name, monitor, StringComparison.OrdinalIgnoreCase));
        // This returns null only when there are no screens at all.
        return match ?? screens.FirstOrDefault(s => s.Primary) ?? screens.FirstOrDefault();
    }

    /// <summary>The URL a template runs at.</summary>
    /// <param name="port">Local server port.</param>
    /// <param name="id">Template id.</param>
    public static Uri BuildUri(int port, string id) {
        return new Uri($"http://tpl{id}.localhost:{port}/?template={Uri.EscapeDataString(id)}");
    }

    /// <summary>The "action" verb of a message from a template window (e.g. "close"), or null.</summary>
    /// <param name="json">The message.</param>
    public static string? ReadAction(string json) {
        try {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            // A non-object root or a non-string action gives null.
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("action", out JsonElement action)
                && action.ValueKind == JsonValueKind.String
                ? action.GetString()
                : null;
        } catch (JsonException) {
            return null;
        }
    }

    /// <summary>The screens as a JSON array of name, bounds and primary flag.</summary>
    /// <param name="screens">Live screens.</param>
    public static string ToJson(IEnumerable<ScreenPlace> screens) {
        StringBuilder builder = new("[");
        foreach (ScreenPlace screen in screens) {
            // A length above 1 means an entry already follows "[", so a comma is needed.
            if (builder.Length > 1) {
                builder.Append(',');
            }
            // The name goes through JsonSerializer so quotes and backslashes are escaped. The
            // invariant culture keeps the numbers culture-neutral.
            builder.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"{{\"name\":{JsonSerializer.Serialize(screen.Name)},\"x\":{screen.Bounds.X},\"y\":{screen.Bounds.Y},\"w\":{screen.Bounds.Width},\"h\":{screen.Bounds.Height},\"primary\":{(screen.Primary ? "true" : "false")}}}");
        }
        return builder.Append(']').ToString();
    }
}

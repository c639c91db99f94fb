namespace WeldeRex.Server.Overlays;

/// <summary>
/// An overlay hotkey in accelerator syntax: one or more of Ctrl, Alt and Shift, then a key
/// (A-Z, 0-9, F1-F24), e.g. "Ctrl+Shift+M".
/// </summary>
public static class Hotkey
{
    private static readonly string[] Modifiers = ["Ctrl", "Alt", "Shift"];

    /// <summary>
    /// The hotkey written the one way it is stored (modifiers in Ctrl, Alt, Shift order, key in upper
    /// case); null when empty or not a hotkey.
    /// </summary>
    public static string? Normalise(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        if (parts.Length < 2) return null;
        var held = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in parts[..^1])
        {
            var modifier = part.Equals("Control", StringComparison.OrdinalIgnoreCase) ? "Ctrl"
                : Modifiers.FirstOrDefault(m => m.Equals(part, StringComparison.OrdinalIgnoreCase));
            if (modifier is null || !held.Add(modifier)) return null;
        }
        var key = parts[^1].ToUpperInvariant();
        var isKey = key.Length == 1 && char.IsAsciiLetterOrDigit(key[0])
                    || key.Length is 2 or 3 && key[0] == 'F' && int.TryParse(key[1..], out var f) && f is >= 1 and <= 24 && key[1] != '0';
        return isKey ? string.Join('+', Modifiers.Where(held.Contains).Append(key)) : null;
    }
}

namespace WeldeRex.Connectors.IRacing.Session;

/// <summary>
/// Nameplate builder for the driver labels a timing screen shows: a track-map label
/// ("L. Hamilton") and a leaderboard code ("L. HAM"). A name whose final token is
/// numeric (generated names like "Mazda 323") keeps that token as it is.
/// </summary>
public static class SimNames
{
    private static readonly HashSet<string> Particles = new(StringComparer.OrdinalIgnoreCase)
        { "van", "von", "der", "den", "de", "del", "della", "da", "di", "dos", "du",
          "la", "le", "st", "st.", "ter", "ten", "bin", "al" };

    /// <summary>The driver's name as given: spaces tidied, nothing shortened.</summary>
    public static string Full(string? fullName) => SingleSpaced(fullName);

    /// <summary>First initial plus surname, for a track-map label.</summary>
    public static string Long(string? fullName)
    {
        var (first, last) = Split(fullName);
        // If the name has a single token, a numeric last token or no leading letter, it comes back
        // only space-tidied.
        return first.Length > 0 && last.Length > 0 && char.IsLetter(first[0]) && !IsNumeric(last)
            ? $"{char.ToUpperInvariant(first[0])}. {last}"
            : SingleSpaced(fullName);
    }

    /// <summary>A short leaderboard code: first initial plus the first three letters of the surname.</summary>
    public static string Short(string? fullName)
    {
        var (first, last) = Split(fullName);
        if (first.Length == 0) return "";
        // A one-word name gives its first three letters, so "Max" becomes "MAX".
        if (last.Length == 0) return Letters(first, 3).ToUpperInvariant();
        // Only the last word of a particle surname is used, so "Max van der Berg" becomes "M.
        // BER".
        var surname = last.Split(' ', StringSplitOptions.RemoveEmptyEntries)[^1];
        // A numeric surname is kept as it is, so "Mazda 323" becomes "M. 323".
        var code = IsNumeric(surname) ? surname : Letters(surname, 3).ToUpperInvariant();
        return $"{char.ToUpperInvariant(first[0])}. {code}";
    }

    private static (string First, string Last) Split(string? fullName)
    {
        var parts = SingleSpaced(fullName).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return ("", "");
        if (parts.Length == 1) return (parts[0], "");
        // A name particle and whatever trails it belong to the surname.
        var start = parts.Length - 1;
        while (start > 1 && Particles.Contains(parts[start - 1])) start--;
        return (parts[0], string.Join(' ', parts[start..]));
    }

    private static bool IsNumeric(string s) => s.Length > 0 && s.All(char.IsDigit);

    private static string Letters(string s, int count)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in s)
        {
            if (!char.IsLetter(c)) continue;
            sb.Append(c);
            // Non-letters are skipped, so "O'Neil" gives "ONe", which is then upper-cased to
            // "ONE".
            if (sb.Length == count) break;
        }
        return sb.ToString();
    }

    private static string SingleSpaced(string? s) =>
        string.Join(' ', (s ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
}

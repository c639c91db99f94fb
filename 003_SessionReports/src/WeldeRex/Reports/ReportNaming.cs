namespace WeldeRex.Reports;

using System.Linq;
using System.Text.RegularExpressions;

/// <summary>Session titles and report filenames. File-system rules never alter the displayed title.</summary>
public static partial class ReportNaming
{
    public const string Separator = " · ";

    public const string FileSeparator = " - ";

    public const string Weekend = "Weekend report";

    [GeneratedRegex(@"[<>:""/\\|?*\x00-\x1f]+")]
    private static partial Regex InvalidFileChars();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    public static string SessionTitle(string category, string label)
    {
        var cat = Clean(category);
        var lab = Clean(label);
        // When only one part is non-empty it is returned without a separator, and when both are
        // empty the result is empty.
        return cat.Length > 0 && lab.Length > 0 ? cat + Separator + lab : cat.Length > 0 ? cat : lab;
    }

    public static string WeekendTitle(string category) => SessionTitle(category, Weekend);

    /// <summary>
    /// Filename-safe display title. Shared labels (same label across categories) get the short code appended, so the
    /// same-named session stays distinct per category.
    /// </summary>
    public static string SessionFile(string category, string label, string? code = null, bool labelShared = false)
    {
        var basis = FileName(SessionTitle(category, label));
        // The code is only appended when the label is shared and the code has non-whitespace text.
        return !labelShared || string.IsNullOrWhiteSpace(code) ? basis : basis + " (" + FileName(code) + ")";
    }

    public static string WeekendFile(string category) => FileName(WeekendTitle(category));

    public static string LegacyWeekendFile(string category) => FileName(category + " Weekend Report");

    public static string LegacySessionFile(string dayTime, string label) => FileName(string.Join(" ", new[] { dayTime, label }.Where(x => x.Length > 0)));

    /// <summary>
    /// Separator becomes FileSeparator before the lone '·' is mapped, so "GT3 · Race 1" gives "GT3
    /// - Race 1" rather than "GT3 - Race 1" with doubled spaces. Trim drops leading and trailing
    /// spaces, dots and dashes left over by these replacements.
    /// </summary>
    public static string FileName(string title) => InvalidFileChars().Replace(title.Replace(Separator, FileSeparator, StringComparison.Ordinal).Replace('·', '-'), "-").Trim(' ', '.', '-');

    /// <summary>
    /// Reads the label out of a session folder name: everything after the first token made of an uppercase letter
    /// followed by digits. Without such a token (before the last one) the folder name is returned unchanged.
    /// </summary>
    public static string LabelFromFolder(string sessionFolder)
    {
        var parts = sessionFolder.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The last token is never tested, so a label is always non-empty when one is returned.
        for (var index = 0; index < parts.Length - 1; index++)
        {
            var part = parts[index];
            // Matches a token such as "R12": one uppercase ASCII letter and at least one ASCII
            // digit. The label is everything after it, joined by single spaces.
            if (part.Length >= 2 && char.IsAsciiLetterUpper(part[0]) && part[1..].All(char.IsAsciiDigit))
                return string.Join(' ', parts[(index + 1)..]);
        }

        return sessionFolder;
    }

    private static string Clean(string? s) => Whitespace().Replace((s ?? "").Trim(), " ");
}

using System.Text.RegularExpressions;

namespace WeldeRex.Tracks;

/// <summary>
/// How a track file's JSON is laid out, so a file written back keeps the form it was read in.
/// </summary>
/// <param name="Indent">Indent characters per level.</param>
/// <param name="IndentChar">The indent character: a space or a tab.</param>
/// <param name="Newline">The line break: "\n" or "\r\n".</param>
/// <param name="FinalNewline">Whether the text ends with a line break.</param>
/// <param name="InlineNumberArrays">Whether an array holding only numbers (a [lat, lon] point) stands on one line.</param>
public sealed partial record TrackJsonLayout(int Indent, char IndentChar, string Newline, bool FinalNewline, bool InlineNumberArrays)
{
    /// <summary>The layout of files the program creates.</summary>
    public static TrackJsonLayout Default { get; } = new(2, ' ', "\n", true, true);

    /// <summary>The layout a text is written in; what the text does not show is taken from <see cref="Default"/>.</summary>
    public static TrackJsonLayout Detect(string text)
    {
        string newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n"
            : text.Contains('\n') ? "\n" : Default.Newline;
        Match indent = FirstIndent().Match(text);
        bool inline = NumberArrayOnOneLine().IsMatch(text) || (!MultilineNumberArray().IsMatch(text) && Default.InlineNumberArrays);
        return new TrackJsonLayout(
            indent.Success ? indent.Groups[1].Value.Length : Default.Indent,
            indent.Success ? indent.Groups[1].Value[0] : Default.IndentChar,
            newline,
            text.EndsWith('\n'),
            inline);
    }

    /// <summary>The first indented line's leading white space: one level.</summary>
    [GeneratedRegex(@"\n([ \t]+)\S")]
    private static partial Regex FirstIndent();

    [GeneratedRegex(@"\[[ \t]*-?\d[-+.\deE, \t]*\]")]
    private static partial Regex NumberArrayOnOneLine();

    [GeneratedRegex(@"\[[ \t]*\r?\n[ \t]*-?\d")]
    private static partial Regex MultilineNumberArray();
}

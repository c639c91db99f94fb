using System.Globalization;
using WeldeRex.Reports.Templates;

namespace SessionReports;

internal static partial class CaptureContext
{
    /// Cleans a cell's text, classifies it and reports whether it is marked as estimated.
    private static CapturedCell ToCapturedCell(ReportCell cell)
    {
        var text = CleanText(cell.V);
        var classes = cell.feh.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A cell counts as estimated when it has a dagger, a tilde, the "est" class, or a trailing
        // "est." suffix.
        var estimated = text.Contains('†') || text.Contains('~') || classes.Contains("est") || EstimatedSuffix.IsMatch(text);

        // An inline `background:` style wins; otherwise the cell's class tokens pick the fill.
        var fill = ExtractBackground(cell.St) ?? (classes.Contains("sb") ? "var(--sb)" : classes.Contains("pb") ? "var(--pb)" : classes.Contains("r2") ? "#e9e2ff" : classes.Contains("r3") ? "#f3efff" : null);

        // Classify on the text with every invisible marker removed, since a
        // number followed by `†` or `~` is still a number for styling purposes.
        var unmarked = text.Replace("†", "", StringComparison.Ordinal).Replace("~", "", StringComparison.Ordinal);
        // With the markers stripped, "1:23.4 est." or "1:23.4†" both classify as a lap time.
        var bare = EstimatedSuffix.Replace(unmarked, "").Trim();

        // Empty text and lone dashes are blanks with no value.
        if (bare.Length == 0 || bare is "–" or "—" or "-")
        {
            return new CapturedCell(text, null, CellKind.Blank, estimated, fill);
        }

        var match = LapTime.Match(bare);
        if (match != null && match.Success)
        {
            // Sign, then minutes and seconds: the text is `M:SS.d` with no hours field.
            var seconds = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 60
                  + double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            // Only the leading sign is applied, after the minutes and seconds are added: "-1:02.5"
            // gives -62.5.
            if (match.Groups[1].Value == "-")
            {
                seconds = -seconds;
            }

            return new CapturedCell(text, seconds, CellKind.LapTime, estimated, fill);
        }

        // Trailing "s", "%" and spaces and thousands commas are stripped, so "1,234.5s" parses as
        // 1234.5.
        var numeric = bare.TrimEnd('s', '%', ' ').Replace(",", "", StringComparison.Ordinal);
        if (double.TryParse(numeric, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            // Order matters: a percentage stays Percent even when signed; a plain minus sign makes
            // SignedNumber only when the text has a decimal point, so "-3" is a WholeNumber.
            var kind = bare switch
            {
                _ when bare.EndsWith('%') => CellKind.Percent,
                _ when bare.StartsWith('+') => CellKind.Delta,
                _ when bare.StartsWith('-') && bare.Contains('.') => CellKind.Delta,
                _ when numeric.Contains('.') => CellKind.Number,
                _ => CellKind.Integer,
            };

            // Percentages are stored as fractions.
            return new CapturedCell(text, kind == CellKind.Percent ? number / 100 : number, kind, estimated, fill);
        }

        // Text cells keep a sort value only when one is given and it is not NaN.
        return new CapturedCell(text, cell.Sv is { } sv && !double.IsNaN(sv) ? sv : null, CellKind.Text, estimated, fill);
    }

    private static string? ExtractBackground(string? style)
    {
        if (string.IsNullOrEmpty(style))
        {
            return null;
        }

        var index = style.IndexOf("background:", StringComparison.Ordinal);
        if (index < 0)
        {
            return null;
        }

        // 11 is the length of "background:"; the value runs to the next semicolon or the end of
        // the string.
        var rest = style[(index + 11)..];
        var end = rest.IndexOf(';');
        return (end >= 0 ? rest[..end] : rest).Trim();
    }

    /// An optional sign, whole minutes, then two-digit seconds with optional decimals.
    [System.Text.RegularExpressions.GeneratedRegex(@"^([+-]?)(\d+):(\d{2}(?:\.\d+)?)$")]
    private static partial System.Text.RegularExpressions.Regex LapTimePattern();

    /// Any HTML tag.
    [System.Text.RegularExpressions.GeneratedRegex("<[^>]*>")]
    private static partial System.Text.RegularExpressions.Regex HtmlTagPattern();

    /// A trailing `est.` marker with any whitespace before it.
    [System.Text.RegularExpressions.GeneratedRegex(@"\s*\best\.$")]
    private static partial System.Text.RegularExpressions.Regex EstimatedSuffixPattern();

    private static readonly System.Text.RegularExpressions.Regex LapTime = LapTimePattern();

    private static readonly System.Text.RegularExpressions.Regex HtmlTag = HtmlTagPattern();

    private static readonly System.Text.RegularExpressions.Regex EstimatedSuffix = EstimatedSuffixPattern();
}

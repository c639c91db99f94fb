using System.Text.RegularExpressions;

namespace WeldeRex.Engine;

/// <summary>
/// A configuration entry that identifies a session from its report code (and,
/// optionally, its description) rather than by its exact date. This is what
/// makes the config championship-independent: "QP" or "Qualifying" means the
/// qualifying session whatever its date.
/// </summary>
public sealed record QualifyingSessionMatcher
{
    /// <summary>
    /// Bounds each pattern match so a slow user-supplied pattern cannot stall matching; a match
    /// that runs past this limit counts as no match.
    /// </summary>
    static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(100);

    public string Code { get; init; } = "";
    public string Description { get; init; } = "";

    /// <summary>
    /// True when both the event/report code and the description match. A blank
    /// pattern matches anything; a pattern that times out is no match.
    /// </summary>
    public bool Matches(string reportCode, string eventCode, string description)
    {
        try
        {
            // Falls back to the event code only when the report code is null or empty; a
            // whitespace-only report code is still used as it stands.
            string code = string.IsNullOrEmpty(reportCode) ? eventCode ?? "" : reportCode;
            // Patterns are matched anywhere in the text, not anchored, so "QP" also matches a
            // longer code containing it unless the pattern adds anchors.
            bool codeMatches = Code.Length == 0 || Contains(code, Code);
            bool descriptionMatches = Description.Length == 0 || Contains(description, Description);
            return codeMatches && descriptionMatches;
        }
        catch (RegexMatchTimeoutException)
        {
            // A timeout in either pattern makes the whole entry fail, even if the other pattern
            // matched.
            return false;
        }
    }

    /// <summary>
    /// A null text is matched as empty, so a blank-only pattern such as ".*" still matches a
    /// missing code or description.
    /// </summary>
    static bool Contains(string text, string part) =>
        Regex.IsMatch(text ?? "", part, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, MatchTimeout);
}

/// <summary>
/// Which session supplies a driver's lap count, and what the reports label it.
///
/// Championships differ in which session's lap count a driver is judged on,
/// and the name each report gives that session also differs between seasons.
/// Both are configuration, not constants.
/// </summary>
public sealed record GridRule
{
    /// <summary>The name of the session whose lap count counts.</summary>
    public required string Race { get; init; }

    /// <summary>The name of the counted completed laps.</summary>
    public required string Lap { get; init; }

    /// <summary>
    /// The qualifying session, which is the session a grid-setting event must
    /// come from (see <see cref="SetBy" />). <c>null</c> accepts any session.
    /// </summary>
    public QualifyingSessionMatcher? Session { get; init; }

    /// <summary>
    /// True when an event setting the grid came from the championship's
    /// qualifying session -- matched on its code and description, like
    /// <see cref="RaceRule.Session" />.
    /// </summary>
    public bool SetBy(string reportCode, string eventCode, string description) =>
        Session is null || Session.Matches(reportCode, eventCode, description);
}

namespace WeldeRex.Engine;

/// <summary>
/// A rule for a race: the session it applies to, optionally limited to one
/// date, and whether one lap is added to the count.
/// </summary>
public sealed record RaceRule
{
    /// <summary>The session the rule applies to; <c>null</c> matches any session.</summary>
    public QualifyingSessionMatcher? Session { get; init; }

    /// <summary>The date the rule is limited to; blank applies it on any date.</summary>
    public string Date { get; init; } = "";

    /// <summary>
    /// Defaults to adding a lap, so a rule that omits this setting adds one.
    /// </summary>
    public bool PlusOneLap { get; init; } = true;

    /// <summary>
    /// True when the session matches and, if a date is set, the given date
    /// equals it exactly (ignoring surrounding whitespace).
    /// </summary>
    public bool Matches(string reportCode, string eventCode, string description, string date)
    {
        if (Session is not null && !Session.Matches(reportCode, eventCode, description))
            return false;
        // The configured date itself is not trimmed, so padding in it makes the rule never match;
        // comparison is ordinal, so date formats must agree exactly.
        return Date.Length == 0 || string.Equals(Date, (date ?? "").Trim(), StringComparison.Ordinal);
    }
}

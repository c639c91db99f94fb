using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WeldeRex.Engine;

/// <summary>
/// One category: which sessions it matches, how its grids are worked out from
/// qualifying, and what to call it in the results. Each rule is read from its own
/// JSON file.
/// </summary>
public sealed record CategoryRule
{
    /// <summary>
    /// Grid lap: the driver's fastest lap.
    /// </summary>
    public const string Fastest = "fastest";

    /// <summary>
    /// Grid lap: the driver's second-fastest lap.
    /// </summary>
    public const string SecondFastest = "second-fastest";

    /// <summary>
    /// Tie-break: the first of the tied drivers.
    /// </summary>
    public const string First = "first";

    /// <summary>
    /// <see cref="CategoryMatch.MatchedBy"/> for a session found by its series.
    /// </summary>
    public const string MatchedBySeries = "series";

    /// <summary>
    /// <see cref="CategoryMatch.MatchedBy"/> for a session found by its description.
    /// </summary>
    public const string MatchedByName = "name";

    /// <summary>
    /// The file this rule was read from.
    /// </summary>
    public string File { get; init; } = "";

    /// <summary>
    /// The session series the rule matches, compared without case. A match by
    /// description also checks the series by family: the code without leading digits.
    /// </summary>
    public IReadOnlyList<string> Series { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Text looked for case-insensitively in a session's description, for the days
    /// when the organiser has changed the series without telling anyone. Where both
    /// the session and the rule have a series, a match here still has to come from a
    /// session in the same series family.
    /// </summary>
    public IReadOnlyList<string> NameMatch { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The title for the results. Empty leaves it to <see cref="DisplayName"/>.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// The grids worked out from qualifying, one per race.
    /// </summary>
    public IReadOnlyList<GridRule> QualifyingGrids { get; init; } = Array.Empty<GridRule>();

    /// <summary>
    /// How a tied grid falls out: "first", "fastest" or "second-fastest".
    /// </summary>
    public string Tiebreak { get; init; } = First;

    /// <summary>
    /// The named session the qualifying laps come from, matched against the race's
    /// own session list. Null takes the race's own qualifying.
    /// </summary>
    public QualifyingSessionMatcher? QualifyingSession { get; init; }

    /// <summary>
    /// Whether a race counts one lap more. Null says nothing.
    /// </summary>
    public bool? PlusOneLap { get; init; }

    /// <summary>
    /// When <see cref="PlusOneLap"/> is different for some of the category's races. A race
    /// is named by its session, or by its date when a race has no session of its own to be
    /// named by. Empty is the whole category the same way.
    /// </summary>
    public IReadOnlyList<RaceRule> Races { get; init; } = Array.Empty<RaceRule>();

    /// <summary>
    /// <see cref="PlusOneLap"/> for one race, which is the first race rule naming it or,
    /// with no race rule to match, the category's own setting.
    /// </summary>
    public bool? PlusOneLapFor(string reportCode, string eventCode, string? description, string date)
    {
        // Only the first race rule that matches counts. A later rule naming the same race is never
        // reached.
        foreach (var race in Races)
            if (race.Matches(reportCode, eventCode, description, date))
                return race.PlusOneLap;
        // This can still be null when neither a race rule nor the category sets the flag.
        return PlusOneLap;
    }

    /// <summary>
    /// What the results call the category: <see cref="Name"/>, or the first name match
    /// like "Sportsman's Challenge". With neither, the file's name.
    /// </summary>
    public string DisplayName => Name.Length > 0 ? Name
        : NameMatch.Count > 0 ? NameMatch[0]
        : Path.GetFileNameWithoutExtension(File);

    /// <summary>
    /// One rule, read from a JSON file. The session matchers are validated as regular
    /// expressions, so a rule that can never match anything fails here.
    /// </summary>
    public static CategoryRule Parse(string json, string fileName)
    {
        JsonDocument document;
        try
        {
            // Comments and trailing commas are allowed, so rule files edited by hand still load.
            document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
        }
        catch (JsonException e)
        {
            throw new FormatException($"{fileName}: not valid JSON ({e.Message})", e);
        }

        // The document is disposed only after every element has been read. JsonElements are not
        // valid once their document is disposed.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException($"{fileName}: the rule must be a JSON object");

            var series = Strings(root, "series", fileName);
            var nameMatch = Strings(root, "nameMatch", fileName);
            // Each rule needs at least one way to be found. Without this, the rule would load but
            // Find could never return it.
            if (series.Count == 0 && nameMatch.Count == 0)
                throw new FormatException(
                    $"{fileName}: a rule needs \"series\" or \"nameMatch\" to match a session");

            var grids = new List<GridRule>();
            var tiebreak = First;
            QualifyingSessionMatcher? qualifyingSession = null;
            // A "qualifying" value that is not an object is ignored rather than rejected. The rule
            // then keeps no grids and the "first" tiebreak.
            if (root.TryGetProperty("qualifying", out var qualifying) &&
                qualifying.ValueKind == JsonValueKind.Object)
            {
                if (qualifying.TryGetProperty("session", out var named))
                    qualifyingSession = Session(named, fileName);
                if (qualifying.TryGetProperty("grids", out var gridList))
                {
                    if (gridList.ValueKind != JsonValueKind.Array)
                        throw new FormatException($"{fileName}: qualifying.grids must be a list");
                    foreach (var grid in gridList.EnumerateArray())
                    {
                        // A grid that is not an object, or that has a missing or non-string field,
                        // becomes "" here and fails the check below with one shared message.
                        var race = grid.ValueKind == JsonValueKind.Object &&
                                   grid.TryGetProperty("race", out var r) &&
                                   r.ValueKind == JsonValueKind.String
                            ? r.GetString()!.Trim() : "";
                        var lap = grid.ValueKind == JsonValueKind.Object &&
                                  grid.TryGetProperty("lap", out var l) &&
                                  l.ValueKind == JsonValueKind.String
                            ? l.GetString()!.Trim().ToLowerInvariant() : "";
                        // The lap value is compared after lowercasing, so "Fastest" in the file is
                        // accepted and stored as "fastest".
                        if (race.Length == 0 || lap is not (Fastest or SecondFastest))
                            throw new FormatException(
                                $"{fileName}: each grid needs \"race\" and \"lap\" " +
                                $"(\"{Fastest}\" or \"{SecondFastest}\")");
                        // This runs only after the check above has passed, so grid is known to be
                        // an object by now. TryGetProperty would throw on anything else.
                        var session = grid.TryGetProperty("session", out var s)
                            ? Session(s, fileName, "qualifying.grids[].session") : null;
                        grids.Add(new GridRule { Race = race, Lap = lap, Session = session });
                    }
                }
                if (qualifying.TryGetProperty("tiebreak", out var t))
                {
                    // A non-string tiebreak becomes "" so that it fails the same check and message
                    // as an unknown word.
                    tiebreak = t.ValueKind == JsonValueKind.String
                        ? t.GetString()!.Trim().ToLowerInvariant() : "";
                    if (tiebreak is not (First or Fastest or SecondFastest))
                        throw new FormatException(
                            $"{fileName}: qualifying.tiebreak must be \"{First}\", " +
                            $"\"{Fastest}\" or \"{SecondFastest}\"");
                }
            }

            var name = root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()!.Trim() : "";

            var (plusOneLap, races) = ParseRace(root, fileName);

            return new CategoryRule
            {
                File = fileName,
                Series = series,
                NameMatch = nameMatch,
                Name = name,
                QualifyingGrids = grids,
                Tiebreak = tiebreak,
                QualifyingSession = qualifyingSession,
                PlusOneLap = plusOneLap,
                Races = races
            };
        }
    }

    /// <summary>
    /// The "race" object: "plusOneLap" for the whole category, and "races" naming the
    /// races that differ, each with its own.
    /// </summary>
    private static (bool? PlusOneLap, List<RaceRule> Races) ParseRace(JsonElement root, string fileName)
    {
        var races = new List<RaceRule>();
        // With no "race" object, the category says nothing about the extra lap and has no
        // exceptions.
        if (!root.TryGetProperty("race", out var rule))
            return (null, races);
        if (rule.ValueKind != JsonValueKind.Object)
            throw new FormatException(
                $"{fileName}: race must be an object with \"plusOneLap\" and/or \"races\"");

        // If "plusOneLap" is missing, the category value stays null. If it is present but not a
        // boolean, loading fails.
        var plusOneLap = rule.TryGetProperty("plusOneLap", out var p)
            ? Flag(p, "race.plusOneLap", fileName) : (bool?)null;

        if (rule.TryGetProperty("races", out var list))
        {
            if (list.ValueKind != JsonValueKind.Array)
                throw new FormatException($"{fileName}: race.races must be a list");
            foreach (var element in list.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object ||
                    !element.TryGetProperty("plusOneLap", out var flag))
                    throw new FormatException(
                        $"{fileName}: each of race.races needs \"plusOneLap\" (true or false)");

                var session = element.TryGetProperty("session", out var named)
                    ? Session(named, fileName, "race.races[].session") : null;
                var date = "";
                // The date is checked only when it is present. A string with the wrong format, or
                // any value that is not a string, fails here.
                if (element.TryGetProperty("date", out var d))
                {
                    date = d.ValueKind == JsonValueKind.String ? d.GetString()!.Trim() : "";
                    // TryParseExact uses the current culture but no culture-dependent parts of
                    // this format. So "2024-3-5" fails, and only "2024-03-05" passes.
                    if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", out _))
                        throw new FormatException(
                            $"{fileName}: race.races[].date must be a date, yyyy-MM-dd");
                }
                // A race rule must name its race somehow. With neither a session nor a date, it
                // would have no race to apply to.
                if (session is null && date.Length == 0)
                    throw new FormatException(
                        $"{fileName}: each of race.races needs \"session\" or \"date\" to name its race");

                races.Add(new RaceRule
                {
                    Session = session,
                    Date = date,
                    PlusOneLap = Flag(flag, "race.races[].plusOneLap", fileName)
                });
            }
        }
        return (plusOneLap, races);
    }

    private static bool Flag(JsonElement element, string field, string fileName) =>
        element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new FormatException($"{fileName}: {field} must be true or false")
        };

    private static QualifyingSessionMatcher Session(
        JsonElement element, string fileName, string where = "qualifying.session")
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new FormatException(
                $"{fileName}: {where} must be an object with \"code\" and/or \"description\"");

        var matcher = new QualifyingSessionMatcher
        {
            Code = Pattern("code"),
            Description = Pattern("description")
        };
        // A matcher needs at least one pattern. With neither, it would have nothing to test a
        // session against.
        if (matcher.Code.Length == 0 && matcher.Description.Length == 0)
            throw new FormatException($"{fileName}: {where} needs \"code\" or \"description\"");
        return matcher;

        string Pattern(string property)
        {
            if (!element.TryGetProperty(property, out var value))
                return "";
            if (value.ValueKind != JsonValueKind.String)
                throw new FormatException(
                    $"{fileName}: {where}.{property} must be a string (a regular expression)");
            var pattern = value.GetString()!;
            try
            {
                // Building the Regex throws on a bad pattern, which turns a rule that could never
                // match into a load error. The object itself is thrown away. The options and
                // timeout here don't travel with the pattern, so whatever uses it later sets its
                // own.
                _ = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(100));
            }
            catch (ArgumentException e)
            {
                throw new FormatException(
                    $"{fileName}: {where}.{property} is not a valid regular expression ({e.Message})", e);
            }
            // The pattern is kept untrimmed, because spaces at its edges can be part of what it
            // matches.
            return pattern;
        }
    }

    private static List<string> Strings(JsonElement root, string property, string fileName)
    {
        if (!root.TryGetProperty(property, out var element))
            return new List<string>();
        if (element.ValueKind == JsonValueKind.String)
        {
            var one = element.GetString();
            // A single string counts as a one-item list. A string that is all spaces still passes
            // the length test and ends up as "" after the trim, while the array path below drops
            // it.
            return one is { Length: > 0 } ? new List<string> { one.Trim() } : new List<string>();
        }
        if (element.ValueKind != JsonValueKind.Array)
            throw new FormatException($"{fileName}: \"{property}\" must be a list of strings");

        var list = new List<string>();
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
                throw new FormatException($"{fileName}: \"{property}\" must be a list of strings");
            var text = item.GetString()!.Trim();
            // Blank entries are dropped, so an array of only blanks counts as empty. It then fails
            // the series/nameMatch check in Parse.
            if (text is { Length: > 0 })
                list.Add(text);
        }
        return list;
    }

    /// <summary>
    /// The rule a session belongs to, or null when none matches.
    /// </summary>
    public static CategoryRule? Match(IReadOnlyList<CategoryRule> rules, string? series, string? description) =>
        Find(rules, series, description)?.Rule;

    /// <summary>
    /// The rule a session belongs to and how it was found: first by its series, then by
    /// its description. Null when none matches.
    /// </summary>
    public static CategoryMatch? Find(IReadOnlyList<CategoryRule> rules, string? series, string? description)
    {
        // Only the series is trimmed. The description is used as given, so spaces inside a name
        // match still have to be there in the description.
        series = (series ?? "").Trim();
        description ??= "";

        // A match by series always beats a match by description, even when a rule that comes
        // earlier in the list would match by description.
        if (series.Length > 0)
            foreach (var rule in rules)
                if (rule.Series.Any(s => string.Equals(s, series, StringComparison.OrdinalIgnoreCase)))
                    return new CategoryMatch(rule, MatchedBySeries);

        // An empty description, or a null one, can't match by name, so a session with only an
        // unmatched series ends here.
        if (description.Length == 0)
            return null;

        var family = Family(series);
        foreach (var rule in rules)
        {
            // This is a substring test, not a regular expression, so "Cup" also matches
            // "Supercup". The first rule in list order wins, so the order of the rules decides
            // overlaps.
            if (!rule.NameMatch.Any(m => description.Contains(m, StringComparison.OrdinalIgnoreCase)))
                continue;
            // The family check is skipped when either side has no series, so a session with no
            // series can still be found by description alone.
            if (series.Length != 0 && rule.Series.Count != 0 &&
                !rule.Series.Any(s => string.Equals(Family(s), family, StringComparison.OrdinalIgnoreCase)))
                continue;
            return new CategoryMatch(rule, MatchedByName);
        }
        return null;
    }

    /// <summary>
    /// A series code without its leading digits. A code that is all digits, or has none
    /// in front, stays as it is.
    /// </summary>
    public static string Family(string? code)
    {
        code = (code ?? "").Trim();
        var digits = 0;
        // Only ASCII 0-9 count as leading digits, so other Unicode digits stay in the family. For
        // example "12GT" gives "GT", while "GT3" and "123" come back unchanged.
        while (digits < code.Length && char.IsAsciiDigit(code[digits]))
            digits++;
        // An all-digit code keeps its digits, so it never reduces to an empty family that every
        // other all-digit code would share.
        return digits > 0 && digits < code.Length ? code.Substring(digits) : code;
    }
}

/// <summary>
/// Which rule a session resolved to, and how (<see cref="CategoryRule.MatchedBySeries"/>
/// or <see cref="CategoryRule.MatchedByName"/>), so the listing can show its working.
/// </summary>
public sealed record CategoryMatch(CategoryRule Rule, string MatchedBy);

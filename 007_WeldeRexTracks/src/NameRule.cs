using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WeldeRex.Tracks;

/// <summary>
/// A name rule read from a code note's "matches on name containing …" clause. The clause
/// splits on "and" into groups. Each group is a list of alternatives separated by commas or
/// "or". A name matches when every group has an alternative in it as a whole word.
/// </summary>
public sealed partial class NameRule
{
    private NameRule(IReadOnlyList<IReadOnlyList<string>> groups, string text)
    {
        Groups = groups;
        Text = text;
    }

    /// <summary>The groups, each a list of alternatives.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Groups { get; }

    /// <summary>The clause as written in the note.</summary>
    public string Text { get; }

    /// <summary>The rule a code note states, or null when it states none.</summary>
    public static NameRule? FromCodeNote(string codeNote)
    {
        if (string.IsNullOrWhiteSpace(codeNote)) return null;
        System.Text.RegularExpressions.Match note = NotePattern().Match(codeNote);
        if (!note.Success) return null;
        // The trailing '.', ';' or ',' of a sentence is dropped so it does not stick to the last
        // alternative.
        string text = note.Groups["p"].Value.Trim().TrimEnd('.', ';', ',');
        List<IReadOnlyList<string>> groups = [];
        foreach (string group in AndSplit().Split(text))
        {
            // Parentheses count as separators, so "Spa (Francorchamps)" gives the alternatives
            // "Spa" and "Francorchamps".
            List<string> alternatives = AlternativeSplit().Split(group.Replace("(", ",").Replace(")", ","))
                .Select(part => part.Trim().Trim('\'', '"'))
                .Select(part => part.StartsWith("or ", StringComparison.OrdinalIgnoreCase) ? part.Substring(3).Trim() : part)
                .Where(part => part.Length > 0)
                .ToList();
            if (alternatives.Count > 0) groups.Add(alternatives);
        }
        // A clause whose groups are all empty gives no rule, so a match never rests on an empty
        // group.
        return groups.Count != 0 ? new NameRule(groups, text) : null;
    }

    /// <summary>The matching alternative of each group, joined with " + ", or null when a group has none in the name.</summary>
    public string? Match(string name)
    {
        List<string> matched = [];
        foreach (IReadOnlyList<string> group in Groups)
        {
            // The first alternative of a group that matches wins, so the order written in the note
            // decides what is reported.
            string? found = group.FirstOrDefault(alt => ContainsWord(name, alt));
            if (found == null) return null;
            matched.Add(found);
        }
        return string.Join(" + ", matched);
    }

    /// <summary>Whether <paramref name="word"/> occurs in <paramref name="text"/> with no letter or digit directly before or after it.</summary>
    internal static bool ContainsWord(string text, string word)
    {
        if (word.Length == 0) return false;
        int at = 0;
        // The search moves one character past each hit that is not a whole word. In "Monzanova,
        // Monza" the first "Monza" fails and the second matches.
        while ((at = text.IndexOf(word, at, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            bool startsWord = at == 0 || !char.IsLetterOrDigit(text[at - 1]);
            int end = at + word.Length;
            bool endsWord = end >= text.Length || !char.IsLetterOrDigit(text[end]);
            if (startsWord && endsWord) return true;
            at++;
        }
        return false;
    }

    /// <summary>
    /// The clause ends at " until", at ';' or at the end of the note, so anything after "until" is
    /// not read into the rule.
    /// </summary>
    [GeneratedRegex("match(?:es)?\\s+on\\s+(?:the\\s+)?name\\s+containing\\s+(?<p>.+?)(?:\\s+until\\b|;|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NotePattern();

    [GeneratedRegex("\\s+and\\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AndSplit();

    [GeneratedRegex("\\s*,\\s*|\\s+or\\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AlternativeSplit();
}

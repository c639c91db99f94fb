namespace RaceCommentary;

/// <summary>
/// Turns a spoken text into the recorded clips a voice pack plays: each sentence is a line of one clip,
/// and a "plus message" (parts joined by '+') is one line made of several clips.
/// </summary>
internal static class Commentator
{
    /// <summary>One line of speech as the clips that make it, in order.</summary>
    internal sealed record CommentaryLine(IReadOnlyList<string> Clips);

    private static readonly char[] SentenceEnds = ['.', '!', '?'];

    /// <summary>The text's sentences, one clip each; null when there are none.</summary>
    public static IReadOnlyList<CommentaryLine>? ParseMessages(string text)
    {
        List<CommentaryLine> lines = [];
        foreach (string sentence in text.Split(SentenceEnds, StringSplitOptions.RemoveEmptyEntries))
        {
            string clip = sentence.Trim();
            if (clip.Length > 0)
                lines.Add(new CommentaryLine([clip]));
        }
        return lines.Count > 0 ? lines : null;
    }

    /// <summary>"P3 + gap 1.2" as one line of the clips "P3" and "gap 1.2"; null without a '+'.</summary>
    public static IReadOnlyList<CommentaryLine>? ParsePlusMessage(string text)
    {
        if (text.IndexOf('+') < 0)
            return null;
        List<string> clips = [.. text.Split('+').Select(part => part.Trim().TrimEnd(SentenceEnds)).Where(part => part.Length > 0)];
        return clips.Count > 0 ? [new CommentaryLine(clips)] : null;
    }
}

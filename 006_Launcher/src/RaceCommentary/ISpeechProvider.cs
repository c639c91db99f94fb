namespace RaceCommentary;

/// <summary>A selectable voice as it is listed, identified by its chooser value.</summary>
internal sealed record VoiceInfo(
    string Id,
    string Name,
    string Culture,
    string Gender,
    string Group);

/// <summary>A TTS backend.</summary>
internal interface ISpeechProvider : IDisposable
{
    /// <summary>The prefix half of this backend's voice values.</summary>
    string Prefix { get; }

    /// <summary>The group header in the voice table.</summary>
    string Group { get; }

    /// <summary>The installed voices.</summary>
    IReadOnlyList<VoiceInfo> GetVoices();

    /// <summary>Speaks a phrase; <paramref name="done"/> fires when it has finished,
    /// not after <see cref="Stop"/>.</summary>
    void Speak(string phrase, string voiceName, int volume, int rate, Action done);

    /// <summary>Cancels the active utterance; its <c>done</c> does not fire.</summary>
    void Stop();

    /// <inheritdoc cref="Speak(string,string,int,int,Action)"/>
    void Speak(string phrase, string voiceName, int volume, int rate, Action done, bool probe);
}

/// <summary>Composes a voice value and splits one back apart.
/// A value without a colon belongs to the classic backend.</summary>
internal static class VoiceKey
{
    /// <summary>Joins a backend prefix and a voice name into a voice value.</summary>
    public static string Join(string prefix, string voice) => $"{prefix}:{voice}";

    /// <summary>Splits a value into its prefix and its voice name, empty when no prefix.</summary>
    public static (string Prefix, string Voice) Split(string value)
    {
        // A colon at index 0 is not treated as a prefix split.
        var colon = value.IndexOf(':', StringComparison.Ordinal);
        // Empty input gives an empty prefix; any other colonless value maps to "classic".
        return colon > 0
            ? (value[..colon], value[(colon + 1)..])
            : (value.Length == 0 ? "" : "classic", value);
    }
}

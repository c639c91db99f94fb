/*
 * Speaks through the Windows.Media.SpeechSynthesis API by handing the base class a WAV clip for
 * each phrase. Voices are listed from the system's voice set, each keyed by its display name under
 * the onecore prefix, and a lookup failure gives an empty list. Each synthesis call makes a fresh
 * synthesizer, picks the voice by display name, maps the integer rate to a speaking-rate
 * multiplier, and reads the whole result stream into a byte array.
 */
using System.Collections.ObjectModel;
using RaceCommentary;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;

namespace Speech.OneCore;

/// <summary>The Windows.Media.SpeechSynthesis (OneCore) backend.</summary>
internal sealed class OneCoreSpeechProvider : SpeechProviderBase
{
    /// <summary>The OneCore value prefix, mirroring <see cref="ClassicSpeechProvider"/>.</summary>
    public const string OneCorePrefix = "onecore";

    public override string Prefix => OneCorePrefix;

    public override string Group => "Windows (newer)";

    /// <inheritdoc/>
    public override IReadOnlyList<VoiceInfo> GetVoices()
    {
        try
        {
            List<VoiceInfo> result = [];
            result.AddRange(from VoiceInformation v in SpeechSynthesizer.AllVoices select Convert(v));
            return new ReadOnlyCollection<VoiceInfo>(result);
        }
        catch (Exception e) when (e is InvalidOperationException or PlatformNotSupportedException or System.Runtime.InteropServices.COMException or TypeLoadException)
        {
            return [];
        }
    }

    /// <inheritdoc/>
    protected override Task<byte[]> SynthesizeAsync(string phrase, string voiceName, int rate) =>
        GetCached(phrase, voiceName, rate);

    /// <summary>Synthesizes the phrase with the named voice to a WAV clip.</summary>
    public static new async Task<byte[]> GetCached(string phrase, string voiceName, int rate)
    {
        var synth = new SpeechSynthesizer();
        try
        {
            // When no voice has this display name, the synthesizer keeps its default voice.
            if (SpeechSynthesizer.AllVoices.FirstOrDefault(v => v.DisplayName == voiceName) is { } chosen)
            {
                synth.Voice = chosen;
            }
            // Signed rate steps of 1.12 each, clamped to the synthesizer's range,
            // where 1.0 is the normal rate.
            synth.Options.SpeakingRate = Math.Clamp(Math.Pow(1.12, rate), .5, 6.0);
            // With rate 3 the multiplier is 1.12³ ≈ 1.40; rate -10 gives about 0.32, which is
            // raised to 0.5.
            using var stream = await synth.SynthesizeTextToStreamAsync(phrase);
            var wav = new byte[stream.Size];
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)stream.Size);
            reader.ReadBytes(wav);
            return wav;
        }
        finally
        {
            // The synthesizer is disposed in the finally block, so it is released even when
            // synthesis or reading throws.
            synth.Dispose();
        }
    }

    private VoiceInfo Convert(VoiceInformation v) =>
        new(VoiceKey.Join(Prefix, v.DisplayName),
            v.DisplayName,
            v.Language,
            v.Gender.ToString(),
            Group);
}

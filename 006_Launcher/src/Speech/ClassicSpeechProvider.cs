/*
 * Speaks phrases through the SAPI5 System.Speech synthesizer. GetVoices lists the enabled
 * installed voices through a throwaway synthesizer. Speak lazily creates one shared synthesizer,
 * applies the voice, volume and rate, and starts an asynchronous prompt. The current prompt and
 * its callback are state shared under one lock. OnCompleted runs the callback only for that prompt
 * and only when it was not cancelled, and Stop clears both first, so a cancelled or replaced
 * prompt never reports done.
 */
using System.Collections.ObjectModel;
using System.Speech.Synthesis;
using RaceCommentary;
using VoiceInfo = RaceCommentary.VoiceInfo;

namespace Speech;

/// <summary>The built-in backend: the installed SAPI5 voices. One synthesizer is
/// kept and reused.</summary>
internal sealed class ClassicSpeechProvider : ISpeechProvider
{
    /// <summary>The classic value prefix.</summary>
    public const string ClassicPrefix = "classic";

    public string Prefix => ClassicPrefix;

    public string Group => "Windows (classic)";

    private readonly object sync = new();
    private SpeechSynthesizer? synth;
    private Prompt? current;
    private Action? finish;

    /// <inheritdoc/>
    public IReadOnlyList<VoiceInfo> GetVoices()
    {
        try
        {
            // Listing uses a separate synthesizer that is disposed at the end of the call;
            // disabled voices are left out, and any of the caught failures yields an empty list.
            using var probe = new SpeechSynthesizer();
            List<VoiceInfo> result = [];
            result.AddRange(
                from v in probe.GetInstalledVoices()
                where v.Enabled
                select Convert(v));
            return new ReadOnlyCollection<VoiceInfo>(result);
        }
        catch (Exception e) when (e is InvalidOperationException or PlatformNotSupportedException or System.Runtime.InteropServices.COMException)
        {
            return [];
        }
    }

    private VoiceInfo Convert(InstalledVoice v) =>
        new(VoiceKey.Join(Prefix, v.VoiceInfo.Name),
            v.VoiceInfo.Name,
            v.VoiceInfo.Culture.Name,
            v.VoiceInfo.Gender.ToString(),
            Group);

    /// <inheritdoc/>
    public void Speak(string phrase, string voiceName, int volume, int rate, Action done)
    {
        lock (sync)
        {
            if (synth == null)
            {
                // The synthesizer is created once and reused, and the completion handler is
                // attached only here, so it is never subscribed twice; after Dispose sets the
                // field to null, the next Speak builds a new one.
                synth = new SpeechSynthesizer();
                synth.SetOutputToDefaultAudioDevice();
                synth.SpeakCompleted += OnCompleted;
            }
            try
            {
                if (voiceName.Length > 0 && synth.Voice.Name != voiceName)
                {
                    synth.SelectVoice(voiceName);
                }
            }
            catch (ArgumentException)
            {
                // The installed voice set changed; keep the previous selection.
            }
            // Out-of-range values are clamped, so volume 150 becomes 100 and rate -12 becomes -10.
            synth.Volume = Math.Clamp(volume, 0, 100);
            synth.Rate = Math.Clamp(rate, -10, 10);
            // Overwriting finish and current means an earlier prompt still in progress no longer
            // matches, and its callback is dropped.
            finish = done;
            current = synth.SpeakAsync(phrase);
        }
    }

    /// <inheritdoc/>
    public void Speak(string phrase, string voiceName, int volume, int rate, Action done, bool probe) => Speak(phrase, voiceName, volume, rate, done);

    /// <inheritdoc/>
    public void Stop()
    {
        lock (sync)
        {
            current = null;
            finish = null;
            synth?.SpeakAsyncCancelAll();
        }
    }

    private void OnCompleted(object? sender, SpeakCompletedEventArgs e)
    {
        Action? done = null;
        lock (sync)
        {
            if (ReferenceEquals(e.Prompt, current) && !e.Cancelled)
            {
                done = finish;
                current = null;
                finish = null;
            }
        }
        done?.Invoke();
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        Stop();
        lock (sync)
        {
            synth?.Dispose();
            synth = null;
        }
    }
}

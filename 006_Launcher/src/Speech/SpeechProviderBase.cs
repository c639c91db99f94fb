using RaceCommentary;

namespace Speech;

/// <summary>The shared path for backends that synthesize a phrase to a WAV clip:
/// a cache of clips per voice, rate and phrase, and playback through one player.</summary>
internal abstract partial class SpeechProviderBase : ISpeechProvider
{
    private readonly WavePlayer audio = new();

    // (voice, rate, phrase); volume is applied per take.
    private readonly Dictionary<(string Voice, int Rate, string Phrase), byte[]> baseTakes = [];

    private readonly object sync = new();
    private (string Voice, int Rate)? holding;
    private int turn;
    private int sequence;

    /// <inheritdoc/>
    public abstract string Prefix { get; }

    /// <inheritdoc/>
    public abstract string Group { get; }

    /// <inheritdoc/>
    public abstract IReadOnlyList<VoiceInfo> GetVoices();

    /// <summary>Synthesizes one phrase to a WAV clip.</summary>
    protected abstract Task<byte[]> SynthesizeAsync(string phrase, string voiceName, int rate);

    internal Action<byte[]>? Playing { get; set; }

    /// <summary>Switches to the given voice and rate and starts warming them up in the background.</summary>
    public void ApplyVoiceSettings(string voiceName, int rate)
    {
        int warm;
        lock (sync)
        {
            // Repeat calls with the same voice and rate do not restart warming.
            if (holding is { } current && current.Voice == voiceName && current.Rate == rate)
            {
                return;
            }
            holding = (voiceName, rate);
            // Turn numbers each switch so the warm-up run can tell it was superseded.
            warm = ++turn;
        }
        _ = Task.Run(() => RunAsync(voiceName, rate, warm));
    }

    /// <summary>The cached clip for the phrase, voice and rate, null when cold.</summary>
    public byte[]? GetCached(string phrase, string voiceName, int rate)
    {
        lock (sync)
        {
            return baseTakes.GetValueOrDefault((voiceName, rate, phrase));
        }
    }

    /// <inheritdoc/>
    public void Speak(string phrase, string voiceName, int volume, int rate, Action done)
    {
        Speak(phrase, voiceName, volume, rate, done, probe: false);
    }

    /// <summary>Speaks a phrase from the cache or, when cold, after synthesizing it;
    /// <paramref name="done"/> also fires when synthesis fails.</summary>
    public virtual void Speak(string phrase, string voiceName, int volume, int rate, Action done, bool probe)
    {
        // Taken first so a later Speak or Stop invalidates this one even while synthesis is
        // pending.
        var gen = Interlocked.Increment(ref sequence);
        ApplyVoiceSettings(voiceName, rate);
        var cached = GetCached(phrase, voiceName, rate);
        if (cached != null)
        {
            PlayAudio(cached, volume, done);
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                var wav = await SynthesizeAsync(phrase, voiceName, rate);
                // A newer Speak or Stop since this one started discards the clip without calling
                // done.
                if (gen == Volatile.Read(ref sequence))
                {
                    PlayAudio(wav, volume, done);
                }
            }
            catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException or ArgumentException or IOException)
            {
                // Only these failure types are caught; done then fires so callers are not left
                // waiting.
                done();
            }
        });
    }

    /// <inheritdoc/>
    public virtual void Stop()
    {
        Interlocked.Increment(ref sequence);
        audio.Stop();
    }

    /// <summary>Plays a clip at a volume of 0 to 100.</summary>
    protected void PlayAudio(byte[] wav, int volume, Action done)
    {
        // Observers see the unscaled clip before playback starts.
        Playing?.Invoke(wav);
        // Maps 0 to 100 onto the 0 to 1 gain the player expects.
        audio.Play(wav, volume / 100d, done);
    }

    /// <summary>Starts a new take, invalidating pending ones.</summary>
    protected int NextSequence() => Interlocked.Increment(ref sequence);

    /// <summary>True if no take was started after the given one.</summary>
    protected bool IsCurrent(int gen) => gen == Volatile.Read(ref sequence);

    /// <inheritdoc/>
    public virtual void Dispose()
    {
        audio.Dispose();
    }
}

// Stand-in for System.Speech (SAPI voices and speech recognition), a Windows-only part of .NET Framework that
// Mono does not have. No voice and no recognizer is installed here: speaking finishes at once without a
// sound, and with no recognizer the Ask feature does not listen. Only the members the launcher calls.
using System.Collections.ObjectModel;
using System.Globalization;

namespace System.Speech.Synthesis
{
    public enum VoiceGender { Male, Female }

    public class VoiceInfo
    {
        public string Name { get; } = "";
        public CultureInfo Culture { get; } = CultureInfo.InvariantCulture;
        public VoiceGender Gender { get; }
    }

    public class InstalledVoice
    {
        public bool Enabled { get; }
        public VoiceInfo VoiceInfo { get; } = new();
    }

    public class Prompt
    {
    }

    public class SpeakCompletedEventArgs(Prompt prompt) : EventArgs
    {
        public Prompt Prompt { get; } = prompt;
        /// <summary>
        /// Always false here, as cancelling does nothing; the real event reports true for a prompt
        /// cut short.
        /// </summary>
        public bool Cancelled { get; }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() => new([]);

        public void SelectVoice(string name) => throw new ArgumentException("no such voice: " + name, nameof(name));

        public VoiceInfo Voice { get; } = new();
        /// <summary>
        /// Any value is kept unchecked here; the real synthesizer throws for a Volume outside 0 to
        /// 100 or a Rate outside -10 to 10.
        /// </summary>
        public int Volume { get; set; }
        public int Rate { get; set; }

        public event EventHandler<SpeakCompletedEventArgs>? SpeakCompleted;

        public void SetOutputToDefaultAudioDevice()
        {
        }

        /// <summary>Completes at once, off the caller's thread, as a silent prompt would.</summary>
        public Prompt SpeakAsync(string text)
        {
            Prompt prompt = new();
            ThreadPool.QueueUserWorkItem(_ => SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(prompt)));
            return prompt;
        }

        public void SpeakAsyncCancelAll()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Speech.AudioFormat
{
    public enum AudioBitsPerSample { Sixteen = 16 }

    public enum AudioChannel { Mono = 1 }

    public class SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
    {
    }
}

namespace System.Speech.Recognition
{
    using System.Speech.AudioFormat;

    public enum RecognizeMode { Single }

    public class RecognizerInfo
    {
        public CultureInfo Culture { get; } = CultureInfo.InvariantCulture;
    }

    public class SemanticResultValue(string phrase, object value)
    {
    }

    public class Choices
    {
        public void Add(SemanticResultValue choice)
        {
        }
    }

    public class GrammarBuilder(Choices choices)
    {
        public CultureInfo? Culture { get; set; }
    }

    public class Grammar(GrammarBuilder builder)
    {
        public string Name { get; set; } = "";
    }

    public class SemanticValue
    {
        public object? Value { get; }
    }

    public class RecognitionResult
    {
        public SemanticValue Semantics { get; } = new();
        public float Confidence { get; }
    }

    public class SpeechRecognizedEventArgs : EventArgs
    {
        public RecognitionResult Result { get; } = new();
    }

    public class SpeechRecognitionRejectedEventArgs : EventArgs
    {
    }

    public sealed class SpeechRecognitionEngine(RecognizerInfo info) : IDisposable
    {
        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers() => new([]);

        public event EventHandler<SpeechRecognizedEventArgs>? SpeechRecognized;
        public event EventHandler<SpeechRecognitionRejectedEventArgs>? SpeechRecognitionRejected;

        public void LoadGrammar(Grammar grammar)
        {
        }

        public void SetInputToAudioStream(Stream audio, SpeechAudioFormatInfo format)
        {
        }

        public void SetInputToDefaultAudioDevice()
        {
        }

        /// <summary>
        /// Starts nothing, so no recognition event is ever raised; the real engine listens and
        /// raises them as speech arrives.
        /// </summary>
        public void RecognizeAsync(RecognizeMode mode)
        {
        }

        public void RecognizeAsyncCancel()
        {
        }

        public void RecognizeAsyncStop()
        {
        }

        public void Dispose()
        {
        }
    }
}

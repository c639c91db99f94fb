// Stand-in for the WinRT speech synthesis of Windows 10 and later (Windows.Media.SpeechSynthesis, the OneCore
// voices, with Windows.Storage.Streams to read the result). No such voice exists here: the list is empty and
// synthesis fails as it does when the voice is gone. Only the members the launcher calls.
using System.Runtime.CompilerServices;

namespace Windows.Storage.Streams
{
    public interface IInputStream
    {
    }

    public sealed class DataReader(IInputStream stream) : IDisposable
    {
        public Task<uint> LoadAsync(uint count) => Task.FromResult(0u);

        public void ReadBytes(byte[] value)
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Media.SpeechSynthesis
{
    using Windows.Storage.Streams;

    public enum VoiceGender { Male, Female }

    public sealed class VoiceInformation
    {
        public string DisplayName { get; } = "";
        public string Language { get; } = "";
        public VoiceGender Gender { get; }
    }

    public sealed class SpeechSynthesizerOptions
    {
        public double SpeakingRate { get; set; } = 1.0;
    }

    public sealed class SpeechSynthesisStream : IDisposable
    {
        public ulong Size { get; }

        public IInputStream GetInputStreamAt(ulong position) => throw new InvalidOperationException("There are no OneCore voices here.");

        public void Dispose()
        {
        }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        public static IReadOnlyList<VoiceInformation> AllVoices { get; } = [];

        public VoiceInformation? Voice { get; set; }

        public SpeechSynthesizerOptions Options { get; } = new();

        public Task<SpeechSynthesisStream> SynthesizeTextToStreamAsync(string text) =>
            Task.FromException<SpeechSynthesisStream>(new InvalidOperationException("There are no OneCore voices here."));

        public void Dispose()
        {
        }
    }
}

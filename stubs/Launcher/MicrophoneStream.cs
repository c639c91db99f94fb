// Stand-in for the microphone capture stream (Windows audio capture) that feeds speech recognition a named
// microphone. No microphone exists here: the list is empty and none opens, so recognition uses its default input.
namespace Launcher
{
    internal sealed class MicrophoneStream : Stream
    {
        /// <summary>The microphones' names.</summary>
        public static IReadOnlyList<string> Names() => [];

        /// <summary>Opens the named microphone; null when there is none of that name.</summary>
        public static MicrophoneStream? Open(string name) => null;

        /// <summary>Stops capturing.</summary>
        public void Stop()
        {
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => 0;
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

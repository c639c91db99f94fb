/*
 * Builds a complete WAV file in memory for one sine beep: a 44-byte RIFF header for 24 kHz mono
 * 16-bit PCM, followed by the samples, with short linear fades at each end.
 */
namespace RaceCommentary;

/// <summary>Renders short sine beeps as mono 16-bit WAV clips.</summary>
internal static class ToneGenerator
{
    public const int SampleRate = 24_000;

    public const double DefaultToneHz = 1200;

    public const double DefaultAmplitude = 0.07;

    /// <summary>A short beep as a mono WAV.</summary>
    public static byte[] RenderBeep(double frequency = DefaultToneHz, double seconds = DefaultAmplitude)
    {
        // With the defaults, count is 24,000 × 0.07 = 1,680 samples and fade is 24 × 5 = 120
        // samples, which is 5 ms.
        var count = (int)(SampleRate * seconds);
        var fade = SampleRate / 1000 * 5;

        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write("RIFF"u8);
            writer.Write(36 + (count * 2));
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(SampleRate);
            writer.Write(SampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(count * 2);
            for (int i = 0; i < count; i++)
            {
                // The envelope ramps from 0 to 1 over the first and last 120 samples, so sample 60
                // is scaled by 0.5.
                var env = Math.Min(1.0, (double)Math.Min(i, count - 1 - i) / fade);
                writer.Write((short)(Math.Sin(2 * Math.PI * frequency * i / SampleRate) * 0.6 * env * short.MaxValue));
            }
            writer.Flush();
            return stream.ToArray();
        }
    }
}

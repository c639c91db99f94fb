using System.Runtime.InteropServices;
using System.Text;

namespace RaceCommentary;

/// <summary>Low-latency playback of a prepared PCM (WAV) clip.</summary>
internal sealed class WavePlayer : IDisposable
{
    private const uint SND_ASYNC = 0x0001;
    private const uint SND_NODEFAULT = 0x0002;
    private const uint SND_MEMORY = 0x0004;

    private readonly object sync = new();

    // Pins the WAV; SND_ASYNC reads it while playing, so the buffer
    // must stay pinned until playback ends or is stopped.
    private GCHandle handle;

    private System.Threading.Timer? timeout;

    // Bumped on every switch; a timeout callback that slipped past its own
    // cancellation is recognized as stale and dropped.
    private int generation;

    private bool playing;

    /// <summary>True while a clip is still sounding out.</summary>
    internal bool Playing
    {
        get
        {
            lock (sync)
            {
                return playing;
            }
        }
    }

    /// <summary>
    /// Plays the WAV asynchronously; <paramref name="done"/> fires once when the
    /// clip has finished or could not start, but not when it was stopped or
    /// replaced by a newer clip.
    /// </summary>
    public void Play(byte[] wav, double volume, Action done)
    {
        Action doneCb = done;
        lock (sync)
        {
            // Stop takes the same lock, which is re-entrant for this thread; it bumps generation
            // so any old timer is stale.
            Stop();
            var gen = ++generation;

            // The player gets a scaled copy; the caller's buffer is never modified.
            var attenuated = ApplyVolume(wav, Math.Clamp(volume, 0, 1), out var seconds);
            handle = GCHandle.Alloc(attenuated, GCHandleType.Pinned);
            // SND_MEMORY treats the pointer as a whole WAV image; SND_NODEFAULT keeps the system
            // default sound from playing on failure.
            if (!PlaySound(handle.AddrOfPinnedObject(), IntPtr.Zero, SND_ASYNC | SND_NODEFAULT | SND_MEMORY))
            {
                handle.Free();
                // On failure done still fires once, but off the lock and off the caller's thread.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    doneCb();
                });
                return;
            }
            playing = true;
            // PlaySound gives no completion signal, so the end is estimated from the clip length
            // plus 60 ms of slack.
            timeout = new System.Threading.Timer(_ =>
            {
                lock (sync)
                {
                    if (gen != generation)
                    {
                        return; // Superseded by a newer Play/Stop.
                    }
                    playing = false;
                    FreeHandle();
                }
                // Invoked outside the lock so the callback may call Play or Stop without
                // deadlocking.
                doneCb();
            }, null, TimeSpan.FromSeconds(seconds) + TimeSpan.FromMilliseconds(60), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// A copy of the clip with 16-bit PCM samples scaled by the volume, and the
    /// clip's length in seconds. Other formats are copied unscaled; a missing
    /// RIFF header gives a zero length.
    /// </summary>
    internal static byte[] ApplyVolume(byte[] wav, double volume, out double seconds)
    {
        seconds = 0;
        var result = (byte[])wav.Clone();
        // Needs at least the 12-byte RIFF/WAVE preamble before chunks are walked.
        if (wav.Length < 12 || wav[0] != 'R' || wav[1] != 'I' || wav[2] != 'F' || wav[3] != 'F')
        {
            return result;
        }
        var byteRate = 0;
        var format = 0;
        var offset = 12;
        while (offset + 8 <= wav.Length)
        {
            var tag = Encoding.ASCII.GetString(wav, offset, 4);
            var size = BitConverter.ToInt32(wav, offset + 4);
            var body = offset + 8;
            if (tag == "fmt " && size >= 16 && body + 16 <= wav.Length)
            {
                byteRate = BitConverter.ToInt32(wav, body + 8);
                format = BitConverter.ToInt16(wav, body + 14);
            }
            else if (tag == "data")
            {
                // A negative or oversized data length is cut to the bytes actually present.
                var end = Math.Min(size < 0 ? wav.Length - body : size, wav.Length - body);
                seconds = byteRate > 0 ? (double)end / byteRate : 0;
                // Format here holds bits per sample; only 16-bit data is scaled, and near-full
                // volume is left untouched.
                if (format != 16 || volume >= 0.999)
                {
                    break;
                }
                for (int i = body; i + 1 < body + end; i += 2)
                {
                    var sample = (short)Math.Round(BitConverter.ToInt16(result, i) * volume);
                    result[i] = (byte)(sample & 0xff);
                    result[i + 1] = (byte)((sample >> 8) & 0xff);
                }
                break;
            }
            // Chunks are padded to even length, so an odd size skips one extra byte.
            offset = body + size + (size & 1);
        }
        return result;
    }

    /// <summary>Cuts off any clip still playing and releases the buffer.</summary>
    public void Stop()
    {
        lock (sync)
        {
            StopLocked();
        }
    }

    private void StopLocked()
    {
        ++generation;
        if (playing)
        {
            // A null sound stops any asynchronous sound playing for this process.
            _ = PlaySound(IntPtr.Zero, IntPtr.Zero, 0);
            playing = false;
        }
        // Freed only after playback is stopped so the native side never reads a released buffer.
        FreeHandle();
    }

    private void FreeHandle()
    {
        timeout?.Dispose();
        timeout = null;
        if (handle.IsAllocated)
        {
            handle.Free();
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        Stop();
    }

    // winmm's PlaySound, through its stand-in (stubs/Launcher/Winmm.cs): there is no winmm here.
    private static bool PlaySound(IntPtr pszSound, IntPtr hmod, uint fdwSound) => Winmm.PlaySound(pszSound, hmod, fdwSound);
}

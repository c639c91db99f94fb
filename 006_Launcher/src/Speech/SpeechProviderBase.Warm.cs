using RaceCommentary;

namespace Speech;

internal abstract partial class SpeechProviderBase
{
    /// <summary>
    /// Warms the voice and rate: synthesizes the fixed callouts into the cache, so the first call of each
    /// is not held up by synthesis. Stops as soon as another voice or rate took over.
    /// </summary>
    private async Task RunAsync(string voiceName, int rate, int warm)
    {
        foreach (string phrase in Callouts.CalloutPhrases)
        {
            lock (sync)
            {
                if (warm != turn)
                    return;
                if (baseTakes.ContainsKey((voiceName, rate, phrase)))
                    continue;
            }

            byte[] wav;
            try
            {
                wav = await SynthesizeAsync(phrase, voiceName, rate);
            }
            catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException or ArgumentException or IOException)
            {
                // The engine cannot speak this voice; lines are synthesized when asked instead.
                return;
            }

            lock (sync)
            {
                if (warm != turn)
                    return;
                baseTakes[(voiceName, rate, phrase)] = wav;
            }
        }
    }
}

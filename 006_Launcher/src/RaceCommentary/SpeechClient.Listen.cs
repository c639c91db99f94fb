namespace RaceCommentary;

using System.IO;
using System.Net.Http;

internal sealed partial class SpeechClient
{
    /// <summary>The spotter's calls as server-sent events, one JSON message per <c>data:</c> line.</summary>
    internal const string StreamPath = "api/spotter/stream";

    private static readonly TimeSpan retryDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Publishes the voices, then follows the spotter's stream until cancelled, coming back after a
    /// dropped connection or a server not up yet.
    /// </summary>
    private async Task Listen(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await Roster(token);
                using HttpResponseMessage response = await client.GetAsync(StreamPath, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                using StreamReader reader = new(await response.Content.ReadAsStreamAsync());
                string? line;
                while ((line = await reader.ReadLineAsync()) != null && !token.IsCancellationRequested)
                {
                    if (line.StartsWith("data:", StringComparison.Ordinal))
                        Handle(line.Substring(5).Trim());
                }
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or ObjectDisposedException)
            {
                // The server is not there or went away: try again shortly.
            }

            try { await Task.Delay(retryDelay, token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>One message of the stream: a warm-up, a shift beep or a line to speak.</summary>
    internal void Handle(string json)
    {
        if (ParseWarmMessage(json) is { } warm)
        {
            ApplyVoiceRate(warm.Voice, warm.Rate);
            return;
        }
        if (ParseBeepVolume(json) is int volume)
        {
            PlayBeep(volume);
            return;
        }
        if (ParseUtterance(json) is { } line)
            Submit(line);
    }
}

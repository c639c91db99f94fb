/*
 * Turns decoded spotter messages into speech, and publishes the installed voices to a spotter
 * service on localhost. Parsed lines go through Submit, where an UtteranceQueue decides whether to
 * speak, preempt, queue or drop them. Speech goes to one of several providers. Each engine's
 * completion callback pulls the next fresh line from the queue, so queued lines play in a chain
 * without a polling loop. The queue, the last-used engine, the usability cache, the generation
 * counter and the disposed flag are only read or changed under speakingLock.
 */
namespace RaceCommentary;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Speech.OneCore;

using Speech;

/// <summary>
/// Speaks spotter lines through the first usable speech engine, gated by
/// <see cref="UtteranceQueue" />, plays the warning beep (a synthesized sine),
/// and publishes the installed voices to the local spotter service.
/// </summary>
internal sealed partial class SpeechClient : IDisposable
{
    private static readonly TimeSpan warmTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Rendered once when the type is first used and shared by every instance, so a beep costs no
    /// synthesis at play time.
    /// </summary>
    private static readonly byte[] beepWav =
        ToneGenerator.RenderBeep(1200, 0.07);

    private readonly HttpClient client;
    private readonly CancellationTokenSource cts = new();
    private readonly object speakingLock = new();
    private readonly UtteranceQueue gate = new();
    private readonly WavePlayer audio = new();
    private readonly IReadOnlyList<ISpeechProvider> engines;

    /// <summary>
    /// Records per engine prefix whether the engine listed any voices the first time it was
    /// checked. The answer is kept for the life of the client and never rechecked.
    /// </summary>
    private readonly Dictionary<string, bool> usableCache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The engine that last received a line; it is stopped when a safety line preempts or when a
    /// later line picks a different engine.
    /// </summary>
    private ISpeechProvider? lastEngine;
    /// <summary>
    /// Bumped for each spoken line so a completion callback can tell whether its line is still the
    /// current one.
    /// </summary>
    private int generation;
    private bool disposed;

    public SpeechClient(int port) : this(port, DefaultEngines())
    {
    }

    internal SpeechClient(int port,
        IReadOnlyList<ISpeechProvider> engines)
    {
        HttpClientHandler ensembleHandler = new();
        // With the proxy off, calls to the localhost base address go straight to the local
        // service.
        ensembleHandler.UseProxy = false;
        client = new HttpClient(ensembleHandler)
        {
            BaseAddress = BaseUri(port),
            Timeout = Timeout.InfiniteTimeSpan
        };
        this.engines = engines;
    }

    internal static IReadOnlyList<ISpeechProvider> DefaultEngines()
    {
        (string[] candidates, string asset) = VoicePackProvider.GetConfigPaths();
        // Order matters: SelectEngine falls back to the first usable engine in this order, and to
        // the last entry when none is usable.
        return new ISpeechProvider[]
        {
            new VoicePackProvider(candidates, new OneCoreSpeechProvider(), asset),
            new OneCoreSpeechProvider(),
            new ClassicSpeechProvider()
        };
    }

    private static Uri BaseUri(int port)
    {
        return new Uri(
            $"http://localhost:{port}/");
    }

    public IReadOnlyList<VoiceInfo> GetVoices()
    {
        List<VoiceInfo> voices = new();
        // Each call asks every engine for its voices afresh and concatenates them in engine order.
        voices.AddRange(engines.SelectMany(e => e.GetVoices()));
        return voices.AsReadOnly();
    }

    /// <summary>
    /// The voice key is split into an engine prefix and a voice name. A usable engine with that
    /// prefix gets the name. Otherwise the first usable engine is used, or the last engine if none
    /// is usable, and the name is empty so that engine uses its own default voice.
    /// </summary>
    internal static (ISpeechProvider Engine, string Name) SelectEngine(
        IReadOnlyList<ISpeechProvider> engines, string voice,
        Func<ISpeechProvider, bool> usable)
    {
        (string prefix, string name) =
            VoiceKey.Split(voice);

        ISpeechProvider? engine = engines.FirstOrDefault(e => e.Prefix == prefix);

        if (engine != null && usable(engine))
        {
            return (engine, name);
        }

        return ((engines.FirstOrDefault(usable)
            ?? engines[^1])!, "");
    }

    public void StartListening()
    {
        // Runs Listen on the thread pool with the client's token, which Dispose cancels.
        _ = Task.Run(() => Listen(cts.Token));
    }

    private async Task Roster(CancellationToken tok)
    {
        // Projecting to an anonymous type limits the JSON to these five fields, sent as an object
        // with a single voices array.
        var voices = GetVoices().Select(v => new { v.Id, v.Name, v.Culture, v.Gender, v.Group });
        using var content = new StringContent(JsonSerializer.Serialize(new { voices }), Encoding.UTF8, "application/json");
        using var response = await client.PutAsync("api/spotter/voices", content, tok);
    }

    /// <summary>
    /// Returns null for malformed JSON or any id other than spotter.warm. A missing voice becomes
    /// empty. The rate is clamped, so 25 becomes 10, while a non-integer such as 2.5 falls back to
    /// 0.
    /// </summary>
    internal static (string Voice, int Rate)? ParseWarmMessage(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);

            JsonElement root = document.RootElement;

            if (!root.TryGetProperty("id", out JsonElement id)
                || id.GetString() != "spotter.warm")
            {
                return null;
            }

            string voice =
                root.TryGetProperty("voice", out JsonElement v)
                && v.ValueKind == JsonValueKind.String
                    ? v.GetString() ?? ""
                    : "";

            int rate =
                root.TryGetProperty("rate", out JsonElement r)
                && r.ValueKind == JsonValueKind.Number
                && r.TryGetInt32(out int rr)
                    ? Math.Clamp(rr, -10, 10)
                    : 0;

            return (voice, rate);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal void ApplyVoiceRate(string voice, int rate)
    {
        lock (speakingLock)
        {
            if (disposed)
            {
                return;
            }

            (ISpeechProvider engine, string name) =
                SelectEngine(engines, voice, IsUsable);

            (engine as SpeechProviderBase)?.ApplyVoiceSettings(name, rate);
        }
    }

    /// <summary>
    /// Returns null unless id is the string shift.beep. A missing or non-integer volume gives 60,
    /// and other values are clamped, so 150 gives 100.
    /// </summary>
    internal static int? ParseBeepVolume(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);

            JsonElement root = document.RootElement;

            if (!root.TryGetProperty("id", out JsonElement id)
                || id.ValueKind != JsonValueKind.String
                || id.GetString() != "shift.beep")
            {
                return null;
            }

            return root.TryGetProperty("volume", out JsonElement v)
                && v.TryGetInt32(out int volume)
                    ? Math.Clamp(volume, 0, 100)
                    : 60;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal bool Speaking
    {
        get
        {
            lock (speakingLock)
            {
                // True from the moment a line claims the gate until the queue drains, including
                // while queued lines are chained.
                return gate.Current != null;
            }
        }
    }

    internal void PlayBeep(int volume)
    {
        lock (speakingLock)
        {
            // A beep never plays over a spoken line, and a volume of zero or less disables it.
            if (disposed || gate.Current != null || volume <= 0)
            {
                return;
            }
        }

        // Maps the 0..100 volume to a 0..1 gain, so 60 plays at 0.6. The empty callback means the
        // beep's end does not touch the queue.
        audio.Play(beepWav, volume / 100.0, () => { });
    }

    /// <summary>
    /// Returns null for malformed JSON or empty text. Volume defaults to 80 and rate to 0, both
    /// then clamped. A utc value that cannot be parsed becomes now, so that line counts as fresh.
    /// </summary>
    internal static Utterance? ParseUtterance(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            string ReadString(string name)
            {
                return root.TryGetProperty(name, out JsonElement v)
                    && v.ValueKind == JsonValueKind.String
                        ? v.GetString() ?? ""
                        : "";
            }

            int ReadInt(string name, int fallback)
            {
                return root.TryGetProperty(name, out JsonElement v)
                   && v.ValueKind == JsonValueKind.Number
                   && v.TryGetInt32(out int i)
                       ? i
                       : fallback;
            }

            string str = ReadString(
                "text");
            if (str.Length == 0)
            {
                return null;
            }
            return new Utterance(ReadString(
                "id"), str,
                ReadString(
                    "priority")
                == "safety",
                DateTime.TryParse(
                    ReadString(
                        "utc"),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out DateTime utc)
                    ? utc
                    : DateTime.UtcNow,
                ReadString(
                    "voice"),
            Math.Clamp(
                    ReadInt(
                        "volume",
                     80),
                    0, 100),
                Math.Clamp(
                    ReadInt("rate", 0),
                  -10, 10))
            {
                // An empty fallback string is stored as null, so voice packs only take the clip
                // path when real fallback text exists.
                Fallback = ReadString("fallback") is { Length: > 0 } fellback
                    ? fellback : null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal void Submit(Utterance u)
    {
        lock (speakingLock)
        {
            if (disposed)
            {
                return;
            }

            // A Queue decision falls through the switch with nothing to do; the line waits in the
            // gate until a completion callback takes it.
            switch (gate.Enqueue(u, DateTime.UtcNow))
            {
                case UtteranceQueue.SpotterDecision.Drop:
                    return;
                case UtteranceQueue.SpotterDecision.Speak:
                    SpeakNow(u);
                    return;
                case UtteranceQueue.SpotterDecision.Preempt:
                    // The gate already holds the safety line as current, so stopping the old
                    // engine and calling SpeakNow finishes the takeover.
                    lastEngine?.Stop();
                    SpeakNow(u);
                    return;
            }
        }
    }

    private bool IsUsable(ISpeechProvider e)
    {
        // Only reached under speakingLock, so the cache needs no lock of its own.
        if (!usableCache.TryGetValue(e.Prefix, out bool usable))
        {
            usableCache[e.Prefix] = usable =
                e.GetVoices().Count > 0;
        }
        return usable;
    }

    /// <summary>
    /// Callers already hold speakingLock: Submit directly, and Done for chained lines.
    /// </summary>
    private void SpeakNow(Utterance u)
    {
        (ISpeechProvider engine, string name) =
            SelectEngine(engines, u.Voice, IsUsable);

        // A line switching engines stops the outgoing one.
        if (!ReferenceEquals(engine, lastEngine))
        {
            lastEngine?.Stop();
            lastEngine = engine;
        }

        // Example: line A speaks as generation 1, and safety line B preempts as generation 2. When
        // A's stopped playback calls Done, 1 differs from 2, so it returns without advancing the
        // queue. Only B's completion takes the next line.
        int gen = unchecked(++generation);

        void Done()
        {
            // The lock is reentrant, so Done also works if an engine calls it synchronously from
            // inside Speak.
            lock (speakingLock)
            {
                if (disposed || gen != generation)
                {
                    return;
                }
                Utterance? next =
                    gate.TakeNext(DateTime.UtcNow);

                if (next != null)
                {
                    SpeakNow(next);
                }
            }
        }

        if (engine is VoicePackProvider voicePack
            && u.Fallback != null)
        {
            // Voice packs receive both wordings when a fallback exists.
            voicePack.SpeakFromClips(u.Text, u.Fallback, name,
                u.Volume, u.Rate, Done);
            return;
        }

        engine.Speak(u.Text, name, u.Volume, u.Rate,
            Done, u.Id == "spotter.test");
    }

    public void Dispose()
    {
        lock (speakingLock)
        {
            if (disposed)
            {
                return;
            }

            // Set under the lock so that any Submit, beep or completion callback that arrives
            // later returns immediately.
            disposed = true;
            cts.Cancel();
            audio.Dispose();
            foreach (ISpeechProvider e in engines)
            {
                e.Dispose();
            }
        }
        // Disposed after the lock is released, once cancellation has already been signalled.
        client.Dispose();
        cts.Dispose();
    }
}

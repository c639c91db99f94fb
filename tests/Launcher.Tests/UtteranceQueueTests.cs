/*
 * Tests SpeechClient's queue with a FakeEngine that logs each phrase and keeps its done callback,
 * so the test decides when speaking ends. One test feeds JSON calls straight to Handle; the other
 * serves them as server-sent events from a FakeServer at SpeechClient.StreamPath after
 * StartListening.
 */
using RaceCommentary;

namespace WeldeRex.Tests.Launcher;

public class UtteranceQueueTests
{
    /// <summary>
    /// Speaking never finishes on its own: Done holds the callback until the test calls it, and
    /// Stop is logged as (stop) so its place in the order shows.
    /// </summary>
    private sealed class FakeEngine : ISpeechProvider
    {
        public readonly List<string> Log = [];
        public Action? Done;

        public string Prefix => "fake";
        public string Group => "Fake";
        public IReadOnlyList<VoiceInfo> GetVoices() => [new VoiceInfo("fake:one", "One", "en-US", "Female", Group)];
        public void Speak(string phrase, string voiceName, int volume, int rate, Action done) { Log.Add(phrase); Done = done; }
        public void Speak(string phrase, string voiceName, int volume, int rate, Action done, bool probe) => Speak(phrase, voiceName, volume, rate, done);
        public void Stop() => Log.Add("(stop)");
        public void Dispose() { }
    }

    /// <summary>
    /// Builds one call as JSON with utc set age before now in round-trip format, adding priority
    /// safety when asked.
    /// </summary>
    private static string Line(string id, string text, TimeSpan age, bool safety = false) =>
        $$"""{"id":"{{id}}","text":"{{text}}","utc":"{{(DateTime.UtcNow - age):o}}"{{(safety ? ",\"priority\":\"safety\"" : "")}}}""";

    [Fact]
    public void Stale_calls_are_dropped_and_a_safety_call_goes_first()
    {
        FakeEngine engine = new();
        using SpeechClient client = new(1, [engine]);

        client.Handle(Line("gap", "Gap ahead one second", TimeSpan.FromSeconds(10)));
        client.Handle(Line("clear", "Clear left", TimeSpan.Zero));
        client.Handle(Line("fuel", "Box this lap for fuel", TimeSpan.Zero));
        client.Handle(Line("red", "Red flag", TimeSpan.FromSeconds(10), safety: true));
        // The 10-second-old gap call is dropped, clear left starts at once and fuel waits; the red
        // flag is as old but, as a safety call, stops clear left and is spoken next.
        Assert.Equal(["Clear left", "(stop)", "Red flag"], engine.Log);

        // Finishing the red flag lets the queued fuel call play.
        engine.Done!();
        Assert.Equal("Box this lap for fuel", engine.Log.Last());
    }

    [Fact]
    public async Task Calls_arrive_over_the_spotter_stream()
    {
        FakeEngine engine = new();
        string path = "/" + SpeechClient.StreamPath;
        using FakeServer server = new(path, "");
        using SpeechClient client = new(server.Port, [engine]);

        client.StartListening();
        // Up to 200 tries of 50 ms, about 10 seconds, waiting for the first phrase.
        for (int i = 0; i < 200 && engine.Log.Count == 0; i++)
        {
            // Kept fresh, so a slow first connection does not find the call stale.
            server.Bodies[path] = "data: " + Line("clear", "Clear left", TimeSpan.Zero) + "\n\n";
            await Task.Delay(50);
        }
        Assert.Equal("Clear left", engine.Log.FirstOrDefault());
    }
}

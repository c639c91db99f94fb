using WeldeRex.Connectors.Natsoft.Feed;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Tests.Natsoft;

/// <summary>
/// The test recording (3 cars, 3 laps of a race from TOD 3982658410 (day 46095, 14:00:10), a yellow flag, chequered at 3982658683.6,
/// then End; written by NatsoftRecorder from hand-built Display-port frames) and a scratch folder
/// per test class.
/// </summary>
public abstract class NatsoftTestData : IDisposable
{
    public static readonly string Recording =
        Path.Combine(AppContext.BaseDirectory, "data", "natsoft", "20260314-035950_GTS_R1.nrs");

    protected static readonly DateTime T0 = new(2026, 3, 14, 4, 0, 0, DateTimeKind.Utc);

    private readonly string scratch = Path.Combine(Path.GetTempPath(), "welderex-natsoft-" + Guid.NewGuid().ToString("N"));

    protected string Dir(string name = "")
    {
        string dir = Path.Combine(scratch, name);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The recording's events, read in one go through the project's own feed.</summary>
    protected static List<TimingEvent> EventsOf(byte[] bytes)
    {
        NatsoftFeed feed = new(TimingSource.Natsoft);
        return [.. feed.Push(bytes, T0), .. feed.EndConnection()];
    }

    /// <summary>What two runs of the same stream must agree on.</summary>
    protected static string Sig(TimingEvent e) => $"{e.GetType().Name} {e.NatsoftSeq} {e.Tod} {e.SessionKey}";

    protected static async Task WaitUntil(Func<bool> done, int seconds = 15)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(scratch, true); } catch (IOException) { }
    }
}

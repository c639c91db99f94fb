// Stand-in for the Natsoft Display, the outside timing system whose Display port the Natsoft
// connector (005, DisplayPortClient) reads. The real Display cannot be had here. This one listens
// on a loopback TCP port and plays one .nrs recording's frames to every client, at their recorded
// pace (by their TOD, divided by a speed factor), from the start again on each new connection -
// which is what the client's resend-by-reconnect relies on. Like the real port it never reads
// what the client sends. After the last frame the connection is held open, quiet.
using System.Net;
using System.Net.Sockets;
using WeldeRex.Connectors.Natsoft.Replay;

namespace NatsoftDisplay;

public sealed class DisplayStandIn : IAsyncDisposable
{
    private readonly TcpListener listener;
    private readonly IReadOnlyList<ReadOnlyMemory<byte>> frames;
    private readonly double?[] tods;
    private readonly double speed;
    private readonly CancellationTokenSource stop = new();
    private readonly Task accepting;
    private int connections;

    /// <param name="recording">The .nrs file played.</param>
    /// <param name="port">The loopback port; 0 takes a free one (see <see cref="Port"/>).</param>
    /// <param name="speed">1 plays at the recorded pace, 10 ten times faster, 0 without waits.</param>
    public DisplayStandIn(string recording, int port, double speed = 1)
    {
        // The project's own reader cuts the file into frames and reads their TODs.
        var reader = new NatsoftReplayer(recording, 0, _ => { });
        frames = reader.Frames;
        tods = Enumerable.Range(0, frames.Count).Select(reader.RecordTod).ToArray();
        this.speed = speed;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        accepting = Task.Run(AcceptAsync);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Clients accepted so far.</summary>
    public int Connections => Volatile.Read(ref connections);

    private async Task AcceptAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) when (stop.IsCancellationRequested) { return; }
            Interlocked.Increment(ref connections);
            _ = Task.Run(() => PlayAsync(client));
        }
    }

    private async Task PlayAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                double? last = null;
                for (var i = 0; i < frames.Count; i++)
                {
                    if (tods[i] is { } tod)
                    {
                        if (last is { } previous && tod > previous && speed > 0)
                            await Task.Delay(TimeSpan.FromSeconds((tod - previous) / speed), stop.Token);
                        last = tod;
                    }
                    await stream.WriteAsync(frames[i], stop.Token);
                }
                // Held open until the client leaves or the stand-in stops.
                var sink = new byte[256];
                while (await stream.ReadAsync(sink, stop.Token) > 0) { }
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException) { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener.Stop();
        try { await accepting; } catch { }
        stop.Dispose();
    }
}

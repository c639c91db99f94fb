// Stands in for the ACC game's broadcasting interface (BroadcastingNetworkProtocol, version 4):
// answers a registration on a loopback UDP port, answers the entry-list and track-data requests,
// and sends a realtime update plus one realtime car update per car at the interval the client
// registered with. Three cars lap an imaginary 3 km track; session time can run faster than the
// wall clock (speed) so laps come quickly.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WeldeRex.Stubs.AccBroadcast;

public sealed class AccBroadcastPeer : IDisposable
{
    private sealed record Car(int Index, int Number, string Team, string First, string Last, double LapTime, double StartPct);

    private static readonly Car[] Field =
    [
        new(0, 7, "Stand-in Racing", "Ada", "Stone", 30.0, 0.95),
        new(1, 22, "Loopback Motorsport", "Ben", "Marsh", 31.0, 0.93),
        new(2, 63, "Port Zero", "Cleo", "Hart", 32.0, 0.91),
    ];

    private const int ConnectionId = 1;
    private const int TrackMetres = 3000;

    private readonly UdpClient socket;
    private readonly double speed;
    private readonly string password;
    private readonly DateTime started = DateTime.UtcNow;
    private readonly CancellationTokenSource stop = new();
    private readonly Thread thread;
    private IPEndPoint? client;
    private int intervalMs = 250;
    private DateTime nextUpdate;

    private AccBroadcastPeer(int port, double speed, string password)
    {
        socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        this.speed = speed;
        this.password = password;
        thread = new Thread(Run) { IsBackground = true, Name = "ACC broadcasting stand-in" };
    }

    /// <summary>Opens the peer on 127.0.0.1:<paramref name="port"/> (0 = any free port).</summary>
    public static AccBroadcastPeer Start(int port = 0, double speed = 1d, string password = "asd")
    {
        var peer = new AccBroadcastPeer(port, speed, password);
        peer.thread.Start();
        return peer;
    }

    public int Port => ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    public int Cars => Field.Length;

    private double SessionSeconds => (DateTime.UtcNow - started).TotalSeconds * speed;

    private void Run()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                while (socket.Available > 0)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var request = socket.Receive(ref from);
                    if (request.Length > 0) Answer(request, from);
                }
                // Only the realtime update and the car updates go out on the timer; the game also
                // sends broadcasting events (type 7, such as laps and accidents), which this stub
                // never sends.
                if (client is { } to && DateTime.UtcNow >= nextUpdate)
                {
                    nextUpdate = DateTime.UtcNow.AddMilliseconds(intervalMs);
                    var t = SessionSeconds;
                    Send(Realtime(t), to);
                    foreach (var car in Field) Send(CarUpdate(car, t), to);
                }
            }
            catch (SocketException) { client = null; }
            catch (ObjectDisposedException) { return; }
            Thread.Sleep(5);
        }
    }

    private void Answer(byte[] request, IPEndPoint from)
    {
        // Any other message type is ignored without a reply, so the focus, camera, HUD-page and
        // instant-replay requests that the game acts on do nothing here, and the command password
        // sent on registration is never read.
        switch (request[0])
        {
            case 1: // register: [1][version][name][connection password][interval i32][command password]
            {
                var r = new Reader(request, 2);
                r.Str();
                var ok = r.Str() == password;
                intervalMs = Math.Max(10, r.Int());
                Send(new Writer().Byte(1).Int(ok ? ConnectionId : -1).Byte(ok ? 1 : 0).Byte(0)
                    .Str(ok ? "" : "Wrong password").ToArray(), from);
                // Each accepted registration replaces the one stored client and always gets
                // connection id 1, whereas the game can keep several registered clients, each with
                // its own id.
                client = ok ? from : null;
                break;
            }
            case 9: // unregister
                client = null;
                break;
            case 10: // entry list, then one entry-list car per car
            {
                var list = new Writer().Byte(4).Int(ConnectionId).UShort(Field.Length);
                foreach (var car in Field) list.UShort(car.Index);
                Send(list.ToArray(), from);
                foreach (var car in Field)
                    Send(new Writer().Byte(6).UShort(car.Index).Byte(2).Str(car.Team).Int(car.Number).Byte(0)
                        .Byte(0).UShort(0).Byte(1)
                        .Str(car.First).Str(car.Last).Str(car.Last[..3].ToUpperInvariant()).Byte(0).UShort(0).ToArray(), from);
                break;
            }
            case 11: // track data: no camera sets, no HUD pages
                Send(new Writer().Byte(5).Int(ConnectionId).Str("Stand-in Ring").Int(99).Int(TrackMetres)
                    .Byte(0).Byte(0).ToArray(), from);
                break;
        }
    }

    private static byte[] Realtime(double t) =>
        new Writer().Byte(2).UShort(0).UShort(0).Byte(0).Byte(5) // event 0, session 0, practice, running
            .Float((float)(t * 1000)).Float(3_600_000f).Int(0)
            .Str("Drivable").Str("Chase").Str("Basic")
            .Byte(0) // not a replay
            .Float(12 * 3_600_000f).Byte(22).Byte(30).Byte(0).Byte(0).Byte(0)
            .Lap(null, 0).ToArray();

    private static byte[] CarUpdate(Car car, double t)
    {
        var run = car.StartPct + t / car.LapTime;
        var laps = (int)Math.Floor(run);
        var spline = run - laps;
        var position = 1 + Field.Count(o => o.StartPct + t / o.LapTime > run);
        double? last = laps > 0 ? car.LapTime : null;
        var rad = spline * 2 * Math.PI;
        return new Writer().Byte(3).UShort(car.Index).UShort(0).Byte(1).Byte(5) // driver 0 of 1, 3rd gear
            .Float((float)(477 * Math.Cos(rad))).Float((float)(477 * Math.Sin(rad))).Float((float)rad)
            .Byte(1) // on track
            .UShort((int)(TrackMetres / car.LapTime * 3.6)).UShort(position).UShort(position).UShort(position)
            .Float((float)spline).UShort(laps).Int(0)
            .Lap(last, car.Index).Lap(last, car.Index).Lap(null, car.Index).ToArray();
    }

    private void Send(byte[] datagram, IPEndPoint to) => socket.Send(datagram, datagram.Length, to);

    public void Dispose()
    {
        stop.Cancel();
        socket.Dispose();
        thread.Join(1000);
    }

    /// <summary>Little-endian writer for the protocol's fields; strings are a u16 byte length and UTF-8.</summary>
    private sealed class Writer
    {
        private readonly MemoryStream ms = new();
        private readonly BinaryWriter w;
        public Writer() => w = new BinaryWriter(ms);
        public Writer Byte(int v) { w.Write((byte)v); return this; }
        public Writer UShort(int v) { w.Write((ushort)v); return this; }
        public Writer Int(int v) { w.Write(v); return this; }
        public Writer Float(float v) { w.Write(v); return this; }
        public Writer Str(string s) { var b = Encoding.UTF8.GetBytes(s); UShort(b.Length); w.Write(b); return this; }

        /// <summary>Lap: time ms (int.MaxValue = none), car, driver, 3 splits, then invalid/valid-for-best/out/in flags.</summary>
        public Writer Lap(double? seconds, int car)
        {
            var ms = seconds is { } s ? (int)Math.Round(s * 1000) : int.MaxValue;
            Int(ms).UShort(car).UShort(0).Byte(3);
            for (var i = 0; i < 3; i++) Int(seconds is { } x ? (int)Math.Round(x * 1000 / 3) : int.MaxValue);
            return Byte(0).Byte(seconds is null ? 0 : 1).Byte(0).Byte(0);
        }

        public byte[] ToArray() { w.Flush(); return ms.ToArray(); }
    }

    private sealed class Reader(byte[] b, int at)
    {
        public int Int() { var v = BitConverter.ToInt32(b, at); at += 4; return v; }
        public string Str() { int len = BitConverter.ToUInt16(b, at); at += 2; var s = Encoding.UTF8.GetString(b, at, len); at += len; return s; }
    }
}

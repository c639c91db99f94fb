using System.Net;
using System.Net.Sockets;

namespace WeldeRex.Connectors.Sims.Live;

/// <summary>
/// Keeps a registration with ACC alive: registers, re-requests the lists, and collects every
/// datagram ACC sends.
/// </summary>
/// <remarks>
/// When ACC has not been heard from for five seconds the client registers again, retrying no
/// more often than every three seconds.
/// </remarks>
public sealed class AccBroadcastClient : IDisposable
{
    /// <summary>
    /// The first byte of every datagram from ACC is one of these tags; tags not listed here are
    /// collected but not acted on.
    /// </summary>
    private const byte TagRegistrationResult = 1;
    private const byte TagRealtimeCarUpdate = 3;
    private const byte TagEntryList = 4;

    /// <summary>
    /// The first byte of a request sent to ACC.
    /// </summary>
    private const byte RequestUnregister = 9;
    private const byte RequestEntryList = 10;
    private const byte RequestTrackData = 11;

    private BroadcastingConfig config;
    private readonly int msUpdateInterval;
    private readonly Func<DateTime> utcNow;
    private readonly string displayName;

    private UdpClient? socket;
    private IPEndPoint remote;

    /// <summary>
    /// The id ACC gave the last accepted registration, or <c>null</c> while there is none.
    /// </summary>
    private int? connectionId;

    private DateTime lastRegisterUtc, lastContactUtc;

    /// <summary>
    /// The last time the lists were requested.
    /// </summary>
    private DateTime lastRequestUtc;

    /// <summary>
    /// The car indexes in ACC's last entry list.
    /// </summary>
    private readonly HashSet<int> cars;

    private bool entryListDue;
    private string state;
    private long packets;

    public AccBroadcastClient(BroadcastingConfig config, int msUpdateInterval, Func<DateTime> utcNow, string displayName = "Allavel Sim")
    {
        this.config = config;
        this.msUpdateInterval = msUpdateInterval;
        this.utcNow = utcNow;
        this.displayName = displayName;

        remote = new IPEndPoint(IPAddress.Loopback, config.Port);
        lastRegisterUtc = DateTime.MinValue;
        lastContactUtc = DateTime.MinValue;
        lastRequestUtc = DateTime.MinValue;
        cars = [];
        state = "not connected";
    }

    public string State => state;

    /// <summary>
    /// How many cars ACC is reporting on.
    /// </summary>
    public int Cars => cars.Count;

    /// <summary>
    /// ACC's datagrams received.
    /// </summary>
    public long Packets => packets;

    /// <summary>
    /// Reads everything ACC has sent, handles re-registration, and reports what the link is doing.
    /// </summary>
    public List<byte[]> Pump()
    {
        var received = new List<byte[]>();
        var now = utcNow();

        try
        {
            // The socket is bound to an ephemeral loopback port and opened on first use; the same
            // port is then used for both sending and receiving.
            var client = socket ??= new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

            while (client.Available > 0)
            {
                var remoteEndpoint = new IPEndPoint(IPAddress.Any, 0);
                var datagram = client.Receive(ref remoteEndpoint);
                // An empty datagram has no tag to read, so it neither counts as contact nor
                // reaches the caller.
                if (datagram.Length == 0)
                {
                    continue;
                }

                // Every datagram uses the same time, taken once per pump, so the silence check
                // below measures from the start of this pump.
                lastContactUtc = now;
                ++packets;
                received.Add(datagram);

                HandleDatagram(datagram, now);
            }
        }
        catch (SocketException error) when (error.SocketErrorCode == SocketError.ConnectionReset)
        {
            // Reported on Windows when nothing listens on ACC's port.
            state = "waiting for ACC's broadcasting port";
            connectionId = null;
        }

        // A refresh asked for before registration is held back until ACC has given an id.
        if (entryListDue && connectionId is not null)
        {
            entryListDue = false;
            HandleRefreshRequests(now, sendTrackData: true);
        }

        // Example: the last datagram came at 12:00:00 and nothing has come since, so from 12:00:05
        // onwards the feed counts as silent.
        var silent = now - lastContactUtc > TimeSpan.FromSeconds(5);
        var needRegister = connectionId is null || silent;
        // Send stamps lastRegisterUtc for every request, not only for registrations, so list
        // requests also push back the next retry.
        var retryDue = now - lastRegisterUtc > TimeSpan.FromSeconds(3);

        if (needRegister && retryDue)
        {
            if (silent && connectionId is not null)
            {
                state = "ACC stopped sending; registering again";
            }

            // The old id is dropped before registering again, so refreshes and Dispose never use
            // an id that ACC may no longer honour.
            connectionId = null;
            Send(AccRequests.RegisterRequest(displayName, config.ConnectionPassword, msUpdateInterval, config.CommandPassword), now);
        }

        return received;
    }

    /// <summary>
    /// Asks ACC for the entry list and the track data again on the next pump.
    /// </summary>
    public void RefreshLists() => entryListDue = true;

    private void HandleDatagram(byte[] datagram, DateTime now)
    {
        switch (datagram[0])
        {
            case TagRegistrationResult:
            {
                var registration = AccRequests.ReadRegistration(datagram);
                if (registration is { Success: true })
                {
                    connectionId = registration.Value.ConnectionId;
                    state = "connected";
                    HandleRefreshRequests(now, sendTrackData: true);
                }
                else
                {
                    state = $"ACC refused the connection: {registration?.Message ?? "unreadable reply"} (check the password in broadcasting.json)";
                }

                break;
            }

            case TagEntryList:
            {
                cars.Clear();
                // The null-forgiving operator assumes the entry list parses; a null result here
                // would throw.
                foreach (var car in AccRequests.EntryListCars(datagram)!)
                {
                    cars.Add(car);
                }

                break;
            }

            case TagRealtimeCarUpdate:
            {
                var car = AccRequests.CarIndex(datagram);
                // This allows at most one re-request per second, so a burst of updates for an
                // unlisted car does not flood ACC.
                if (car is { } index && !cars.Contains(index) && now - lastRequestUtc > TimeSpan.FromSeconds(1))
                {
                    // A car not in the entry list read so far: ask for the list again.
                    HandleRefreshRequests(now, sendTrackData: false);
                }

                break;
            }
        }

    }

    private void HandleRefreshRequests(DateTime now, bool sendTrackData = true)
    {
        // Without an accepted registration there is no id to put in a request, so nothing is sent.
        if (connectionId is not { } id)
        {
            return;
        }

        Send(AccRequests.Request(RequestEntryList, id), now);

        if (sendTrackData)
        {
            Send(AccRequests.Request(RequestTrackData, id), now);
        }

        lastRequestUtc = now;
    }

    private void Send(byte[] request, DateTime now)
    {
        try
        {
            socket ??= new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            socket.Send(request, request.Length, remote);
        }
        catch (SocketException)
        {
            state = "waiting for ACC's broadcasting port";
        }

        // This is stamped even when the send failed, so a failed attempt also waits out the
        // three-second retry gap.
        lastRegisterUtc = now;
    }

    /// <summary>
    /// Points the client at another port on the local machine.
    /// </summary>
    internal void SetRemotePort(int port) => remote = new IPEndPoint(IPAddress.Loopback, port);

    /// <summary>
    /// Unregisters so that ACC stops sending, then lets go of the socket.
    /// </summary>
    public void Dispose()
    {
        // An unregister goes out only when a socket exists and ACC has accepted a registration.
        if (socket is not null && connectionId is { } id)
        {
            try
            {
                // The length of 5 is taken from the request buffer that is built here; if that
                // buffer changes size, this number has to change with it.
                socket.Send(AccRequests.Request(RequestUnregister, id), 5, remote);
            }
            catch (SocketException)
            {
                // ACC has already gone away.
            }
        }

        socket?.Dispose();
        // Clearing the socket means a later Pump or Send would open a new one.
        socket = null;
    }
}

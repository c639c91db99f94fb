using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace WeldeRex.Server.Support;

public sealed record NatsoftTestResult
{
    public string Host { get; init; } = "";
    public int Port { get; init; }
    /// <summary>
    /// The default equals TimedOut.
    /// </summary>
    public string Status { get; init; } = "timed_out";
    public long Bytes { get; init; }
    public string? Address { get; init; }
    public bool ClosedByPeer { get; init; }
    public long ElapsedMs { get; init; }

}

/// <summary>Outcome of an autofind sweep. <c>Port</c> is the one that was swept. <c>Found</c> is the candidate
/// that decided it (<c>receiving</c> if any, else <c>no_data</c>, else <c>null</c>).</summary>
public sealed record NatsoftFindResult
{
    public int Port { get; init; }
    public IReadOnlyList<NatsoftTestResult> Tried { get; init; } = Array.Empty<NatsoftTestResult>();
    public NatsoftTestResult? Found { get; init; }
}

/// <summary>
/// TCP probe for the Natsoft timing feed. It connects, waits up to <see cref="DataWait"/> for the
/// first byte, and reports what happened: <c>receiving</c> (traffic arrived), <c>no_data</c>
/// (connected but silent), <c>refused</c> (nothing listening), <c>timed_out</c> (unreachable), or
/// <c>unknown_host</c> (the name could not be resolved). That distinction is the whole point,
/// because they point at different fixes.
///
/// Deliberately not a read loop. A feed may stream continuously, and a test has to end.
/// </summary>
public static class NatsoftTest
{
    public const string Receiving = "receiving";
    public const string NoData = "no_data";
    public const string Refused = "refused";
    public const string TimedOut = "timed_out";
    public const string UnknownHost = "unknown_host";

    /// <summary>Timeout for resolving the host, and separately for connecting.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    /// <summary>How long to wait for the first byte before calling it silence.</summary>
    public static readonly TimeSpan DataWait = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Caller cancellation throws rather than returning a status. The resolve parameter replaces
    /// DNS lookup, while IP literals never reach it.
    /// </summary>
    public static async Task<NatsoftTestResult> RunAsync(
        string host, int port,
        TimeSpan? connectTimeout = null, TimeSpan? dataWait = null,
        CancellationToken ct = default,
        Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null)
    {
        resolve ??= Dns.GetHostAddressesAsync;
        var clock = Stopwatch.StartNew();
        // ElapsedMs is read when the result is built, so it covers every stage reached so far.
        NatsoftTestResult Result(string status, long bytes = 0, string? address = null, bool closed = false) =>
            new()
            {
                Host = host, Port = port, Status = status, Bytes = bytes,
                Address = address, ClosedByPeer = closed, ElapsedMs = clock.ElapsedMilliseconds,
            };

        // Resolution gets its own timeout — DNS on a host that isn't there blocks as long as the
        // OS feels like.
        IPAddress[] addresses;
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            cts.CancelAfter(connectTimeout ?? ConnectTimeout);
            try
            {
                addresses = IPAddress.TryParse(host, out var literal)   // skip the DNS round trip for a literal
                    ? [literal]
                    : await resolve(host, cts.Token);
            }
            // DNS failed before any connect was attempted. Calling that refused would send the user
            // chasing a firewall in the wrong direction.
            catch (SocketException) { return Result(UnknownHost); }
            catch (ArgumentException)
            {
                // A malformed host (not an NXDOMAIN) — a stored value we couldn't parse.
                return Result(UnknownHost);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only our own timeout lands here. If the caller cancelled, the exception
                // propagates instead of becoming a result.
                return Result(UnknownHost);
            }
        }
        // IPv4 first; a dual-stack host may return v6 first, which most LANs/loopback answer late.
        var v4First = addresses
            .Where(a => a.AddressFamily is System.Net.Sockets.AddressFamily.InterNetwork
                                       or System.Net.Sockets.AddressFamily.InterNetworkV6)
            .OrderBy(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 0 : 1)
            .ToArray();
        // Only IPv4 and IPv6 addresses survive the filter. If none remain, nothing is connectable.
        if (v4First.Length == 0) return Result(UnknownHost);

        // The socket's address family must match the address it connects to. Only the first
        // address is ever tried.
        using var client = new TcpClient(v4First[0].AddressFamily);
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            cts.CancelAfter(connectTimeout ?? ConnectTimeout);
            try
            {
                await client.ConnectAsync(v4First[0], port, cts.Token);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused)
            {
                return Result(Refused, address: v4First[0].ToString());
            }
            catch (SocketException)
            {
                // Any other socket error, such as an unreachable network, is also reported as
                // timed_out.
                return Result(TimedOut, address: v4First[0].ToString());
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return Result(TimedOut, address: v4First[0].ToString());
            }
        }

        var buf = new byte[4096];
        var total = 0L;
        using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The data wait starts after connecting. With the defaults the worst case is about 3 s
        // resolve + 3 s connect + 4 s wait = 10 s.
        read.CancelAfter(dataWait ?? DataWait);
        try
        {
            // This is a single read, so Bytes is at most the 4096-byte buffer. It reports what the
            // first read saw, not a running total.
            var n = await client.GetStream().ReadAsync(buf, read.Token);
            // A zero-byte read means the peer closed cleanly after accepting.
            if (n == 0) return Result(NoData, address: v4First[0].ToString(), closed: true);   // clean close, nothing seen
            total += n;
            return Result(Receiving, total, v4First[0].ToString());
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Result(NoData, address: v4First[0].ToString());                              // connected, never sent a byte
        }
        catch (IOException)
        {
            return Result(NoData, address: v4First[0].ToString(), closed: true);               // reset after we'd connected
        }
    }

    /// <summary>Port autodiscovery sweep.
    ///
    /// The candidates are this machine (127.0.0.1) and <paramref name="savedHost"/> when it is
    /// not this machine; all are probed in parallel on <paramref name="port"/>.
    ///
    /// <b>A <see cref="Receiving"/> result wins over <c>no_data</c>.</b> A port that accepts the
    /// connection and then says nothing is only used when no candidate is receiving.
    /// </summary>
    public static async Task<NatsoftFindResult> FindAsync(
        string savedHost, int port,
        TimeSpan? connectTimeout = null, TimeSpan? dataWait = null,
        CancellationToken ct = default)
    {
        // The probes run in parallel, so the sweep takes about as long as the slowest one. Caller
        // cancellation surfaces as an exception, not a result.
        var results = await Task.WhenAll(
            Candidates(savedHost).Select(h => RunAsync(h, port, connectTimeout, dataWait, ct)));
        return new NatsoftFindResult
        {
            Port = port,
            Tried = results,
            Found = results.FirstOrDefault(r => r.Status == Receiving)
                    ?? results.FirstOrDefault(r => r.Status == NoData),
        };
    }

    public static IReadOnlyList<string> Candidates(string? savedHost)
    {
        var list = new List<string> { "127.0.0.1" };
        var host = (savedHost ?? "").Trim();
        // A blank or whitespace host adds nothing. Loopback names are skipped so this machine is
        // not probed twice.
        if (host.Length > 0 && !IsThisLaptop(host)) list.Add(host);
        return list;
    }

    private static bool IsThisLaptop(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));
}

namespace WeldeRex.Connectors.Natsoft.Transport;

/// <summary>
/// Where the Natsoft Display port is and how the client holds its connection. Only Host and Port
/// are usually set; every other setting has a working default.
/// </summary>
public sealed record DisplayPortOptions
{
    public string Host { get; init; } = "127.0.0.1";

    public int Port { get; init; } = 4444;

    /// <summary>The first reconnect wait after a drop; it doubles up to <see cref="MaxBackoff"/>.</summary>
    public TimeSpan MinBackoff { get; init; } = TimeSpan.FromSeconds(1);

    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromSeconds(8);

    public int ReceiveBufferBytes { get; init; } = 64 * 1024;

    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>A connection with no data for this long is given up; zero or Infinite turns the watch off.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The waits before resend reconnects in a streak; null or empty waits 1 s.</summary>
    public IReadOnlyList<TimeSpan>? ResendBackoff { get; init; } =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)];

    /// <summary>A resend reconnect closed again within this time continues the streak.</summary>
    public TimeSpan ResendSettle { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long without packet loss lifts the circuit breaker's pause.</summary>
    public TimeSpan ResendQuietReset { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>The streak of resend reconnects that trips the circuit breaker; zero or less turns it off.</summary>
    public int ResendBreakerAfter { get; init; } = 5;

    public TimeSpan KeepAliveTime { get; init; } = TimeSpan.FromSeconds(10);

    public TimeSpan KeepAliveInterval { get; init; } = TimeSpan.FromSeconds(2);

    public int KeepAliveRetryCount { get; init; } = 3;
}

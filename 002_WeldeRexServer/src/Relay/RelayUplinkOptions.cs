/*
 * Immutable settings for the relay uplink: init-only timings, all defaulting to whole seconds,
 * plus a reconnect count, fixed once the record is built and changed through an initializer or a
 * with expression.
 */
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text.Json;
using WeldeRex.Contracts;

namespace WeldeRex.Server.Relay;

public sealed record RelayUplinkOptions
{
    /// <summary>
    /// Defaults to false; RelayServices sets it true for a simulator edition or a build without
    /// RELAY_BUILD.
    /// </summary>
    public bool Off { get; init; }
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan InitialBackoff { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan BackoffResetAfter { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan SendTimeout { get; init; } = TimeSpan.FromSeconds(20);
    public int MaxImmediateReconnects { get; init; } = 5;
    public TimeSpan HelloTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan IncompatibleRetry { get; init; } = TimeSpan.FromSeconds(60);
}

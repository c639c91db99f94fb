/*
 * Immutable record carrying a resend or reconnect event's reason, codes, timestamp, delay and
 * number; being a record, instances compare by value.
 */
using System.Runtime.CompilerServices;
using WeldeRex.Connectors.Natsoft.Feed;

namespace WeldeRex.Connectors.Natsoft.Transport;

public sealed record ResendReconnectInfo
{
    public NatsoftResendReason Reason { get; init; }
    /// <summary>
    /// Defaults to empty rather than null when an initializer omits it.
    /// </summary>
    public string ReasonCode { get; init; } = "";
    public string Detail { get; init; } = "";
    public DateTime AtUtc { get; init; }
    public TimeSpan Delay { get; init; }
    public int Number { get; init; }
}

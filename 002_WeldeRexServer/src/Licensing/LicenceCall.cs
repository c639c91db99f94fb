using System.Text.Json.Nodes;

namespace WeldeRex.Server.Licensing;

/// <summary>The server's answer to the laptop, whichever way round it went.</summary>
public sealed record LicenceCall(int Status, string? Error = null, JsonObject? Body = null)
{
    /// <summary>
    /// Any 2xx counts; a Status of 0 (nothing answered) is never Ok.
    /// </summary>
    public bool Ok => Status is >= 200 and < 300;

    /// <summary>
    /// True when nothing answered at all — and only that.
    /// </summary>
    public bool Unreachable => Status == 0;

    /// <summary>The answer for a call that reached nothing.</summary>
    public static LicenceCall Offline { get; } = new(0, "network");
}

/*
 * Relay uplink states as lowercase strings: off, connecting, connected and reconnecting, plus
 * incompatible.
 */
namespace WeldeRex.Server.Relay;

public static class UplinkStates
{
    public const string Off = "off";
    public const string Connecting = "connecting";
    public const string Connected = "connected";
    public const string Reconnecting = "reconnecting";
    public const string Incompatible = "incompatible";
}

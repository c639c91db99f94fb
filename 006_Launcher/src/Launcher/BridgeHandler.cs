namespace Launcher;

/// <summary>One embedded page the bridge drives; the same shape as an overlay window.</summary>
internal interface BridgeHandler : IOverlayWindow
{
}

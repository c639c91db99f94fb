/*
 * Bit flags for overlay sections that combine with OR; All is 15, the four sections together.
 */
namespace WeldeRex.Server.Overlays;

[Flags]
public enum OverlayParts
{
    None = 0,
    Session = 1,
    Inputs = 2,
    Fuel = 4,
    Cars = 8,
    All = Session | Inputs | Fuel | Cars,
}

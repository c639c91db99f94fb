/*
 * Immutable positional record holding label text, four box coordinates, a text position and a
 * flag.
 */
namespace WeldeRex.Reports.Templates;

public sealed record PlacedMapLabel(string Text, double X0, double Y0, double X1, double Y1, double TextX, double TextY, bool Clear);

/*
 * Holds SVG markup together with the pixel width and height to render it at.
 */
namespace WeldeRex.Reports.Export;

public sealed record SvgPicture(string Svg, int Width, int Height);

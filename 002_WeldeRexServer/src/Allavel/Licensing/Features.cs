/*
 * Holds two licence feature names as lowercase string constants.
 */
namespace Allavel.Licensing;

public static class Features
{
    public const string Watermark = "watermark";
    public const string NoRawExport = "no_raw_export";
}

/*
 * Names five plan kinds as lowercase string constants in the Allavel licensing namespace.
 */
namespace Allavel.Licensing;

public static class Plans
{
    public const string Trial = "trial";
    public const string Paid = "paid";
    public const string Pilot = "pilot";
    public const string Free = "free";
    public const string Hosted = "hosted";
}

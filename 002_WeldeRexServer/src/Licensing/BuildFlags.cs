/*
 * Two compile-time switches; being const bools, whatever they guard is fixed when the program is
 * built.
 */
namespace WeldeRex.Server.Licensing;

public static class BuildFlags
{
    public const bool LicenceGate = true;
    public const bool TestBuild = false;
}

/*
 * Three install check results; Ok is zero, the enum's default.
 */
namespace WeldeRex.Server.Protection;

public enum InstallCheck
{
    Ok = 0,
    NoManifest = 1,
    Changed = 2,
}

/*
 * Five outcomes of a licence refresh; Skipped is zero and so the enum's default.
 */
namespace WeldeRex.Server.Licensing;

public enum RefreshResult
{
    Skipped = 0,
    Renewed = 1,
    SignInNeeded = 2,
    LicenceRemoved = 3,
    Kept = 4,
}

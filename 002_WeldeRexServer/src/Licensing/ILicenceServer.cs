/*
 * Calls to a licence service: ask for a code for an email, log in with that code, then activate or
 * deactivate a device with the session that login gives. Each call can be cancelled and returns a
 * LicenceCall.
 */
namespace WeldeRex.Server.Licensing;

public interface ILicenceServer
{
    Task<LicenceCall> RequestCodeAsync(string email, CancellationToken ct);
    Task<LicenceCall> LoginAsync(string email, string code, CancellationToken ct);
    Task<LicenceCall> ActivateAsync(string session, string deviceId, string deviceName, string appVersion, bool refresh, CancellationToken ct);
    Task<LicenceCall> DeactivateAsync(string session, string deviceId, CancellationToken ct);
}

/*
 * Probes a program path asynchronously, can be cancelled, and returns a PhoneProbeResult.
 */
namespace WeldeRex.Server.Phones;

public interface IPhoneProbe
{
    Task<PhoneProbeResult> ProbeAsync(string programPath, CancellationToken ct);
}

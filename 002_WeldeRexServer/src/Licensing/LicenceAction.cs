namespace WeldeRex.Server.Licensing;

/// <summary>What a sessions service action came back as. <c>ServerStatus</c> is the SERVICE'S HTTP
/// status, not ours, so callers can tell failures apart without re-deriving the service's own rules
/// on this side. Zero whenever the service was never reached.</summary>
public sealed record LicenceAction(bool Ok, string? Error = null, int ServerStatus = 0)
{
    /// <summary>
    /// Done is shared, which is fine because record instances cannot change.
    /// </summary>
    private static readonly LicenceAction s_done = new(true);
    public static LicenceAction Done => s_done;
    /// <summary>
    /// Leave status at 0 when the service was never reached.
    /// </summary>
    public static LicenceAction Failed(string error, int status = 0) => new(false, error, status);
}

using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Allavel.Licensing;

namespace WeldeRex.Server.Licensing;

/// <summary>
/// The timing app's licence: sign in with a code, activate this laptop, keep it renewed.
/// Built on the shared Allavel.Licensing library; this class holds the app's side of it.
/// </summary>
public sealed class LicenceGate
{
    private readonly LicenceStore Store;
    private readonly ILicenceServer Server;
    private readonly LicenceGateOptions Options;
    private readonly Microsoft.Extensions.Logging.ILogger Log;
    private readonly System.DateTimeOffset Started;

    // One call to the licence server at a time; the lock below only guards the in-memory state,
    // so Status stays answerable while a call is waiting on the network.
    private readonly SemaphoreSlim Gate = new(1, 1);
    private readonly object Lock = new();

    private LicenceGateState CurrentState = LicenceGateState.NoLicence;
    private LicenceClaims? CurrentClaims;
    private RefreshResult? LastResult;
    private string? LastRefreshError;
    private System.DateTimeOffset? LastRefreshAt;
    private bool Removed;
    private AppUpdate? AnUpdate;
    private System.Func<bool>? BusyCheck;

    public static readonly System.TimeSpan RefreshEvery = System.TimeSpan.FromMinutes(5);
    public static readonly System.TimeSpan RefreshJitter = System.TimeSpan.FromSeconds(60);
    public static readonly string[] RemovedErrors = ["device_released", "device_revoked"];
    public static readonly System.TimeSpan RetryEvery = System.TimeSpan.FromHours(1);
    public static readonly System.TimeSpan LastDays = System.TimeSpan.FromDays(7);
    private readonly System.Random Jitter = new();

    public LicenceGate(LicenceStore store, ILicenceServer server, LicenceRuntime runtime,
        LicenceGateOptions options, Microsoft.Extensions.Logging.ILogger? log = null)
    {
        if (!runtime.Gated)
            throw new System.ArgumentException("the licence gate needs a gated runtime (new LicenceRuntime(gated: true))", nameof(runtime));
        Store = store;
        Server = server;
        Runtime = runtime;
        Options = options;
        Log = log ?? NullLogger.Instance;
        Started = options.Now();
    }

    /// <summary>
    /// Asked before a queued licence removal is applied: while it returns true the removal waits
    /// (see <see cref="SignOutIfDue"/>). Null means never busy.
    /// </summary>
    public System.Func<bool>? Busy
    {
        get => BusyCheck;
        set => BusyCheck = value;
    }

    /// <summary>Whether a queued removal is waiting for the build to come back idle.</summary>
    public bool SignOutPending
    {
        get { lock (Lock) return Removed; }
    }

    /// <summary>
    /// Apply a queued licence removal once the instance is not busy: close the runtime for
    /// sign-in and clear the claims. Returns true the one time the queued removal is actually applied.
    /// </summary>
    public bool SignOutIfDue()
    {
        lock (Lock)
        {
            // Busy is asked while the lock is held, so the delegate must not call back into this
            // gate's locked members.
            if (!Removed || (Busy?.Invoke() ?? false)) return false;
            // Clearing the flag first makes the removal apply exactly once, even when several
            // callers race here.
            Removed = false;
            CurrentState = LicenceGateState.NoLicence;
            CurrentClaims = null;
        }
        // Closing the runtime happens outside the lock, so Status readers are not held up by the
        // runtime.
        Runtime.CloseForSignIn();
        Log.LogInformation("Licence: this laptop was removed from the licence: signed out");
        return true;
    }

    /// <summary>The update that came with the latest check.</summary>
    public AppUpdate? Update { get { lock (Lock) return AnUpdate; } }

    public LicenceRuntime Runtime { get; }

    public LicenceGateState State { get { lock (Lock) return CurrentState; } }

    /// <summary>Null when no licence is held.</summary>
    public LicenceClaims? Claims { get { lock (Lock) return CurrentClaims; } }

    /// <summary>How the most recent refresh went, or null if none has run yet.</summary>
    public RefreshResult? LastRefresh { get { lock (Lock) return LastResult; } }

    // ------------------------------------------------------------------ start / check

    /// <summary>
    /// Evaluate the stored licence against this build's keys and this laptop. Returns the state,
    /// opens the runtime when the licence is good, and advances the stored high-water clock.
    /// </summary>
    public LicenceGateState Start()
    {
        var now = Options.Now();
        var stored = Store.Read();

        LicenceGateState state;
        LicenceClaims? claims = null;
        if (Options.TrustedKeys.Count == 0) state = LicenceGateState.NotConfigured;
        else if (string.IsNullOrWhiteSpace(Options.DeviceId)) state = LicenceGateState.NoDevice;
        else if (string.IsNullOrWhiteSpace(stored.Licence)) state = LicenceGateState.NoLicence;
        else
        {
            var (status, parsed) = Check(stored.Licence!, now, stored.HighestTimeSeen);
            state = Map(status);
            // A token that fails every trusted key yields no claims; for any other status the
            // claims are kept so expiry and plan can still be reported, e.g. for an expired
            // licence.
            claims = status == LicenceStatus.BadSignature ? null : parsed;
        }

        // Computed from the claims as checked, so a bad signature contributes nothing beyond the
        // current time.
        var highest = LicenceValidator.NextHighestTimeSeen(now, stored.HighestTimeSeen, claims);
        // Re-reads the stored value inside the update and keeps the larger, so the high-water
        // clock only moves forward even if another writer advanced it since the read above.
        if (highest != stored.HighestTimeSeen) Store.Update(s => s with { HighestTimeSeen = Max(s.HighestTimeSeen, highest) });

        lock (Lock)
        {
            CurrentState = state;
            CurrentClaims = claims;
        }
        // Only these two states open the runtime, and both come from a verified token, so claims
        // is non-null here.
        if (state is LicenceGateState.Valid or LicenceGateState.ValidInGrace)
        {
            Runtime.SetFeatures(claims!.Features);
            Runtime.OpenNow();
        }
        Log.LogInformation("Licence check at start: {State}{Plan}", state,
            claims == null ? "" : $" ({claims.Plan}, until {claims.ExpiresAt:yyyy-MM-dd HH:mm} UTC)");
        return state;
    }

    // ------------------------------------------------------------------ the actions

    /// <summary>Ask for a sign-in code. Works without a device binding.</summary>
    public async Task<LicenceAction> RequestCodeAsync(string email, CancellationToken ct = default)
    {
        var address = (email ?? "").Trim();
        // Just a cheap check that there is an '@'; the server decides whether the address is real.
        if (address.Length == 0 || !address.Contains('@')) return LicenceAction.Failed("bad_email", 0);
        var call = await Server.RequestCodeAsync(address, ct).ConfigureAwait(false);
        return call.Ok ? LicenceAction.Done : Failure(call);
    }

    /// <summary>Sign in with the mailed code, then try to activate this laptop with it.</summary>
    public async Task<LicenceAction> SignInAsync(string email, string code, string? deviceName, CancellationToken ct = default)
    {
        var address = (email ?? "").Trim();
        // Non-digits such as spaces or dashes are stripped, so "123 456" counts as six digits.
        var digits = new string((code ?? "").Where(char.IsAsciiDigit).ToArray());
        if (address.Length == 0 || digits.Length != 6)
            return LicenceAction.Failed("bad_code", 0);

        var unusable = Unusable();
        if (unusable != null) return unusable;
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var login = await Server.LoginAsync(address, digits, ct).ConfigureAwait(false);
            if (!login.Ok) return Failure(login);
            var session = login.Body?["session"] is JsonValue s && s.TryGetValue<string>(out var st) ? st : null;
            if (string.IsNullOrWhiteSpace(session)) return LicenceAction.Failed("server", login.Status);
            var signedIn = login.Body?["email"] is JsonValue e && e.TryGetValue<string>(out var em) ? em : address;
            Store.Update(st => st with { Session = session, Email = signedIn });
            Log.LogInformation("Signed in to the licence server");
            return await ActivateCoreAsync(DeviceIdentity.CleanName(deviceName), refresh: false, ct).ConfigureAwait(false);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Activate this laptop against the licence that is signed in. Sends refresh:false.
    /// </summary>
    public async Task<LicenceAction> ActivateAsync(string? deviceName, CancellationToken ct = default)
    {
        var unusable = Unusable();
        if (unusable != null) return unusable;
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ActivateCoreAsync(DeviceIdentity.CleanName(deviceName), refresh: false, ct).ConfigureAwait(false);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Refresh the live licence: re-mint the token against the current entitlement with the
    /// stored session. Skipped when nothing is signed in or activated.
    /// </summary>
    public async Task<RefreshResult> RefreshAsync(CancellationToken ct = default)
    {
        SignOutIfDue();
        var stored = Store.Read();
        // Skipping still advances the clock and records Skipped, so NextRefreshIn falls back to
        // the normal interval.
        if (string.IsNullOrWhiteSpace(stored.Session) || string.IsNullOrWhiteSpace(stored.Licence) || Unusable() != null)
        {
            Touch();
            return Remember(RefreshResult.Skipped);
        }

        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Reaching this point means the licence is stored, and only a successful activation
            // stores one, which writes the device name too.
            var call = await Server.ActivateAsync(stored.Session!, Options.DeviceId!, stored.DeviceName!, Options.AppVersion, refresh: true, ct).ConfigureAwait(false);
            var action = Apply(call, stored.DeviceName);
            Touch();

            // 401 means the session is gone; 403 or 409 means the seat or entitlement was lost;
            // any other failure, including network, keeps the current licence and slows retries to
            // hourly.
            var result = action.Ok ? RefreshResult.Renewed
                : call.Status == 401 ? RefreshResult.SignInNeeded
                : call.Status is 403 or 409 ? RefreshResult.LicenceRemoved
                : RefreshResult.Kept;
            Log.LogInformation("Licence refresh: {Result}{Error}", result, action.Error == null ? "" : $" ({action.Error})");
            return Remember(result, action.Error);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Sign this laptop out of its licence: unseat it server-side, then clear what is stored on
    /// this device. The high-water clock is not cleared.
    /// </summary>
    public async Task<LicenceAction> SignOutAsync(CancellationToken ct = default)
    {
        var stored = Store.Read();
        if (string.IsNullOrWhiteSpace(stored.Session)) return LicenceAction.Failed("not_signed_in", 0);
        // Sign-out needs a device id but no trusted keys, because it only talks to the server and
        // never verifies a token.
        var unusable = Unusable(keys: false);
        if (unusable != null) return unusable;

        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var call = await Server.DeactivateAsync(stored.Session!, Options.DeviceId!, ct).ConfigureAwait(false);
            if (call.Ok)
            {
                // Everything is reset except the high-water clock, so signing out and back in
                // cannot hide a clock that was rolled back.
                Store.Update(s => StoredLicence.Empty with { HighestTimeSeen = s.HighestTimeSeen });
                Log.LogInformation("Signed this laptop out of its licence");
                return LicenceAction.Done;
            }
            if (call.Status == 401) Store.Update(s => s with { Session = null });     // the session is already gone server-side
            return Failure(call);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// How long until the next refresh: a few minutes plus a little random jitter, hourly in the
    /// licence's last week and after a refresh that kept the licence as it was.
    /// </summary>
    public System.TimeSpan NextRefreshIn()
    {
        var now = Options.Now();
        LicenceClaims? claims;
        RefreshResult? last;
        lock (Lock) { claims = CurrentClaims; last = LastResult; }
        // After a Kept refresh, retrying hourly avoids pressing a server that is failing or
        // unreachable.
        if (last == RefreshResult.Kept) return RetryEvery;
        // From seven days before expiry the refresh is hourly. Otherwise it is 5 minutes plus 0–60
        // s of jitter (the upper bound of Next is exclusive, hence +1), e.g. 5:00 to 6:00.
        return claims != null && now >= claims.ExpiresAt - LastDays
            ? RetryEvery
            : RefreshEvery + System.TimeSpan.FromSeconds(Jitter.Next(0, (int)RefreshJitter.TotalSeconds + 1));
    }

    /// <summary>
    /// Put "now" into the stored high-water clock.
    /// </summary>
    public void Touch()
    {
        var now = Options.Now();
        // The stored clock is read first so that an unchanged time causes no write; the update
        // still keeps the larger value in case another writer raced.
        if (Store.Read().HighestTimeSeen < now) Store.Update(s => s with { HighestTimeSeen = Max(s.HighestTimeSeen, now) });
    }

    // ------------------------------------------------------------------ status

    public JsonObject Status(bool control)
    {
        SignOutIfDue();
        var status = new JsonObject { ["gated"] = true, ["open"] = Runtime.Open, ["control"] = control };
        // Viewers who are not on the control screen get only gated, open and control: no plan,
        // email or device details.
        if (!control) return status;              // remote viewers see the bare minimum

        var stored = Store.Read();
        LicenceGateState state;
        LicenceClaims? claims;
        RefreshResult? last;
        string? lastError;
        System.DateTimeOffset? lastAt;
        lock (Lock) { state = CurrentState; claims = CurrentClaims; last = LastResult; lastError = LastRefreshError; lastAt = LastRefreshAt; }
        var haveLicence = !string.IsNullOrWhiteSpace(stored.Licence);

        // A block reason from the runtime takes precedence over the gate's own state name.
        status["state"] = Runtime.BlockReason ?? Snake(state.ToString());
        status["can_check"] = Options.TrustedKeys.Count > 0;
        status["test_build"] = Options.TestBuild;
        status["plan"] = claims?.Plan;
        status["expires_at"] = claims?.ExpiresAt.ToString("o");
        status["days_left"] = claims == null ? null : DaysLeft(claims.ExpiresAt, Options.Now());
        // Trials report no renewal date; any other plan is taken to renew when it expires.
        status["renews_at"] = claims is { Plan: not "trial" } ? claims.ExpiresAt.ToString("o") : null;
        status["licence_id"] = claims?.LicenceId;
        // Grace ends OfflineGraceHours after expiry, e.g. expiry 10:00 with 48 h gives 10:00 two
        // days later.
        status["grace_until"] = claims is { OfflineGraceHours: > 0 } c ? c.ExpiresAt.AddHours(c.OfflineGraceHours).ToString("o") : null;
        status["features"] = new JsonArray((claims?.Features ?? []).Select(f => (JsonNode)JsonValue.Create(f)!).ToArray());
        status["watermark"] = Runtime.Watermark;
        status["export_refused"] = Runtime.ExportRefusal;
        status["email"] = stored.Email;
        status["signed_in"] = !string.IsNullOrWhiteSpace(stored.Session);
        status["activated"] = haveLicence;
        // Only an activated laptop shows its stored name; before activation the default is shown
        // and can still be edited.
        status["device_name"] = haveLicence ? (stored.DeviceName ?? Options.DefaultDeviceName) : Options.DefaultDeviceName;
        status["device_name_editable"] = !haveLicence;
        status["last_error"] = stored.LastError;
        status["refresh"] = last == null ? null : new JsonObject
        {
            ["result"] = Snake(last.ToString()!),
            ["error"] = lastError,
            ["utc"] = lastAt?.ToString("o"),
        };
        status["app_version"] = Options.AppVersion;
        status["support"] = "support@timing.example";
        // a removal queued behind Busy shows until it is applied
        status["removed_pending"] = SignOutPending;
        var update = Update;
        status["update"] = update == null ? null : new JsonObject
        {
            ["version"] = update.Version,
            ["url"] = update.Url,
            ["at_start"] = update.AtStart,
        };
        return status;
    }

    // ------------------------------------------------------------------ internals

    private async Task<LicenceAction> ActivateCoreAsync(string? deviceName, bool refresh, CancellationToken ct)
    {
        var stored = Store.Read();
        if (string.IsNullOrWhiteSpace(stored.Session)) return LicenceAction.Failed("not_signed_in", 0);
        var name = deviceName ?? stored.DeviceName ?? Options.DefaultDeviceName;
        var call = await Server.ActivateAsync(stored.Session!, Options.DeviceId!, name, Options.AppVersion, refresh, ct).ConfigureAwait(false);
        var action = Apply(call, name);
        Log.LogInformation("Licence activation: {Result}", action.Ok ? "activated" : action.Error);
        return action;
    }

    /// <summary>
    /// Take a licence call's result into the store and the runtime.
    /// </summary>
    private LicenceAction Apply(LicenceCall call, string? deviceName)
    {
        if (call.Ok)
        {
            var token = call.Body?["licence"] is JsonValue t && t.TryGetValue<string>(out var lt) ? lt : null;
            var now = Options.Now();
            // A token missing from the body reaches the validator as null; whatever it returns
            // other than Valid or ValidInGrace turns into a failure below, and nothing is stored.
            var parsed = Check(token!, now, Store.Read().HighestTimeSeen);
            // A call the server accepted is still refused unless this build's keys verify the
            // token for this device and its clock. Failures that the switch does not name are
            // reported as not_configured when there are no keys and as not_verified otherwise.
            if (parsed.Status is not (LicenceStatus.Valid or LicenceStatus.ValidInGrace) || parsed.Claims == null)
                return LicenceAction.Failed(parsed.Status switch
                {
                    LicenceStatus.ClockRolledBack => "clock_rolled_back",
                    LicenceStatus.WrongDevice => "wrong_device",
                    LicenceStatus.Expired => "expired",
                    _ => Options.TrustedKeys.Count == 0 ? "not_configured" : "not_verified",
                }, call.Status);

            var sessionExpires = call.Body?["sessionExpiresAt"] is JsonValue se
                && se.TryGetValue<string>(out var seText)
                && System.DateTimeOffset.TryParse(seText, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var seAt)
                ? (System.DateTimeOffset?)seAt : null;
            Store.Update(s =>
            {
                var next = s with { Licence = token! };
                next.DeviceName = deviceName ?? s.DeviceName;
                if (sessionExpires is { } at) next.SessionExpiresAt = at;
                next.LastError = null;
                // Advances the high-water clock together with the new token in one store write, so
                // the two never disagree on disk.
                next.HighestTimeSeen = LicenceValidator.NextHighestTimeSeen(now, s.HighestTimeSeen, parsed.Claims);
                return next;
            });
            lock (Lock)
            {
                CurrentClaims = parsed.Claims;
                // Once the runtime is open the reported state is left alone. A refresh replaces
                // the claims but does not rewrite the state that Start set.
                if (!Runtime.Open) CurrentState = Map(parsed.Status);
            }
            // Tells AppUpdate whether the server's answer came within its start window after this
            // gate was built, so an update seen at start can be flagged as such.
            var update = AppUpdate.From(call.Body, Options.AppVersion, now - Started < AppUpdate.StartWindow);
            lock (Lock) AnUpdate = update;
            Runtime.SetFeatures(parsed.Claims.Features);
            Runtime.OpenNow();
            return LicenceAction.Done;
        }

        switch (call.Status)
        {
            case 401:
                Store.Update(s => s with { Session = null });
                return LicenceAction.Failed(call.Error ?? "not_signed_in", 401);
            // Only the named removal errors are treated as remote removal; any other 403 falls
            // through to the entitlement case below.
            case 403 when call.Error is { } removed && RemovedErrors.Contains(removed):
                // removed remotely: wipe what is stored and queue the sign-out, applied at once
                // unless the build is busy
                Store.Update(s => s with { Licence = null, Session = null, LastError = removed });
                // Removed is set under the lock before the attempt to apply it. If Busy holds it
                // back, later calls to SignOutIfDue from RefreshAsync or Status apply it once the
                // build is idle.
                lock (Lock) Removed = true;
                SignOutIfDue();
                return LicenceAction.Failed(removed, call.Status);
            case 403:
            case 409:
                // either not entitled any more or full of other laptops — distinct errors
                Store.Update(s => s with { Licence = null, LastError = call.Error ?? (call.Status == 409 ? "device_limit" : "no_entitlement") });
                return LicenceAction.Failed(call.Error ?? (call.Status == 409 ? "device_limit" : "no_entitlement"), call.Status);
            default:
                return Failure(call);
        }
    }

    private static LicenceAction Failure(LicenceCall call)
        => call is { } c
            ? (c.Unreachable ? LicenceAction.Failed("network", 0)
                : c.Status == 429 ? LicenceAction.Failed("rate_limited", 429)
                : c.Status >= 500 ? LicenceAction.Failed("server", c.Status)
                : LicenceAction.Failed(c.Error ?? $"http_{c.Status}", c.Status))
            : LicenceAction.Failed(call.Error ?? $"http_{call.Status}", call.Status);

    private LicenceAction? Unusable(bool keys = true)
    {
        if (keys && Options.TrustedKeys.Count == 0) return LicenceAction.Failed("not_configured", 0);
        if (string.IsNullOrWhiteSpace(Options.DeviceId)) return LicenceAction.Failed("no_device", 0);
        return null;
    }

    private (LicenceStatus Status, LicenceClaims? Claims) Check(string token, System.DateTimeOffset now, System.DateTimeOffset highestTimeSeen)
    {
        foreach (var key in Options.TrustedKeys)
        {
            var status = LicenceValidator.CheckForDevice(token, key, "timing", Options.DeviceId ?? "", now, highestTimeSeen, out var claims);
            // The first key that gives anything but BadSignature decides the result, so the order
            // of the keys matters only when more than one of them verifies.
            if (status != LicenceStatus.BadSignature) return (status, claims);
        }
        // one status and no parse, however many keys: what the library means by "it does not verify"
        return (LicenceStatus.BadSignature, null);
    }

    private RefreshResult Remember(RefreshResult result, string? error = null)
    {
        lock (Lock)
        {
            LastResult = result;
            LastRefreshError = error;
            LastRefreshAt = Options.Now();
        }
        return result;
    }

    private static LicenceGateState Map(LicenceStatus status) => status switch
    {
        LicenceStatus.Valid => LicenceGateState.Valid,
        LicenceStatus.ValidInGrace => LicenceGateState.ValidInGrace,
        LicenceStatus.Expired => LicenceGateState.Expired,
        LicenceStatus.WrongDevice => LicenceGateState.WrongDevice,
        LicenceStatus.WrongProduct => LicenceGateState.WrongProduct,
        LicenceStatus.ClockRolledBack => LicenceGateState.ClockRolledBack,
        _ => LicenceGateState.BadSignature,
    };

    private static System.DateTimeOffset Max(System.DateTimeOffset a, System.DateTimeOffset b) => a > b ? a : b;

    public static int DaysLeft(System.DateTimeOffset expires, System.DateTimeOffset now)
        => expires <= now ? 0 : (int)System.Math.Ceiling((expires - now).TotalDays);

    /// <summary>PascalCase → snake_case.</summary>
    public static string Snake(string name)
        => string.Concat(name.Select((c, i) => char.IsUpper(c) ? (i > 0 ? "_" : "") + char.ToLowerInvariant(c) : c.ToString()));
}

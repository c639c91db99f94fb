using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WeldeRex.Lan;
using WeldeRex.Server.Api;

namespace WeldeRex.Server.Phones;

/// <summary>
/// Everything the phone banner needs: which address is right, and is a phone going to be able to
/// reach it. Cheap enough to answer every few seconds; the facts it depends on are gathered at a
/// distance (<see cref="WindowsPhoneProbe"/>) and cached, because asking Windows about the firewall
/// costs a second or two.
/// </summary>
public sealed partial class PhoneService : IDisposable
{
    private const int MaxDisplayLength = 40;

    private readonly string _file;
    private readonly IPhoneProbe _probe;
    private readonly IPhoneShell _shell;
    private readonly Func<IReadOnlyList<LanAdapter>> _adapters;
    private readonly string? _programPath;
    private readonly ILogger<PhoneService>? _log;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _watchers = new();
    private IReadOnlyList<LanCandidate>? _candidates;
    private Picked _picked;
    private PhoneProbeResult? _last;
    private DateTime _at = DateTime.MinValue;
    private DateTime _probeUntil = DateTime.MinValue;
    private Task? _probing;
    private string? _fixNote;

    public PhoneService(string settingsDir, IPhoneProbe? probe = null, IPhoneShell? shell = null,
                        Func<IReadOnlyList<LanAdapter>>? adapters = null, string? programPath = null,
                        ILogger<PhoneService>? log = null)
    {
        _file = Path.Combine(settingsDir, "phones.json");
        _probe = probe ?? new WindowsPhoneProbe();
        _shell = shell ?? new WindowsPhoneShell();
        _adapters = adapters ?? LanRanking.ReadAdapters;
        _programPath = programPath ?? Environment.ProcessPath;
        _log = log;
        _picked = Load(_file);
        NetworkChange.NetworkAddressChanged += OnAddressChanged;
    }

    /// <summary>Where this program really is: `dotnet allavel.dll` is not something to put on a shortcut.</summary>
    public string? ProgramPath => _programPath;

    /// <summary>
    /// Goes up every time the laptop's addresses change. The screens watch this: when they see it
    /// move, the information under them is stale — the address is wrong, the shortcut no longer
    /// answers — so they go and ask again instead of showing what was true an hour ago.
    /// </summary>
    public int NetworkVersion { get; private set; }

    private void OnAddressChanged(object? sender, EventArgs e)
    {
        lock (_gate)
        {
            _candidates = null;          // recount on the next look
            _at = DateTime.MinValue;     // and no old verdict about the laptop's port either
            NetworkVersion++;
        }
    }

    public IReadOnlyList<LanCandidate> Candidates()
    {
        // Ranking reads the adapters once and keeps the result until an address change clears it.
        // Holding _gate during the read makes concurrent first calls wait rather than rank twice.
        lock (_gate) return _candidates ??= LanRanking.Rank(_adapters());
    }

    /// <summary>
    /// What this laptop should be called: the address picked by hand while it is still one of the
    /// candidates, otherwise the ranking's choice.
    /// </summary>
    public LanCandidate? Chosen()
    {
        // Candidates() is taken outside the second lock; it takes _gate itself. Chosen holds the
        // lock only for the choice.
        var list = Candidates();
        lock (_gate) return LanRanking.Choose(list, _picked.Address, _picked.Adapter);
    }

    /// <summary>True when what this laptop is calling itself is somebody's own `Pick`, not simply the ranking's.</summary>
    public bool PickedByUser
    {
        get
        {
            var chosen = Chosen();
            // Compares by address or by adapter name. A hand pick still counts as the user's after
            // the same adapter's address changes, as long as Choose still returns that adapter.
            lock (_gate) return chosen is not null && _picked.Address is not null
                && (chosen.Address.ToString() == _picked.Address
                    || string.Equals(chosen.Adapter, _picked.Adapter, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Choose by hand. <c>null</c> turns the choice back over to the ranking. Returns false without
    /// saying anything when the address is not one of this laptop's own.
    /// </summary>
    public bool Pick(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            // Clearing _at forces a fresh probe, because the verdict depends on which network is
            // chosen.
            lock (_gate) { _picked = new Picked(null, null); _at = DateTime.MinValue; }
            Save();
            return true;
        }
        // Only an address the laptop actually has can be picked. Surrounding whitespace is
        // ignored; anything else is refused.
        var found = Candidates().FirstOrDefault(x => x.Address.ToString() == address.Trim());
        if (found is null) return false;
        // Stores the adapter with the address so the pick can follow that adapter later.
        lock (_gate) { _picked = new Picked(found.Address.ToString(), found.Adapter); _at = DateTime.MinValue; }
        Save();
        return true;
    }

    /// <summary>
    /// Someone has this page open. Counted by the address they reached us from; dispose when their
    /// page goes. Loopback is not a phone and is not counted: a test page on this very machine is
    /// not evidence that the one in the room works.
    /// </summary>
    public IDisposable TrackClient(System.Net.IPAddress? remote, string? userAgent = null)
    {
        // Local callers get a no-op handle, so they never show up in Connected or Clients.
        if (remote is null || Api.LaptopControl.IsLocal(remote)) return NoHold.Instance;
        // IPv4-mapped IPv6 addresses are folded to plain IPv4. A phone then keeps one key
        // whichever socket form it arrived on.
        var key = (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();
        lock (_watchers)
        {
            // Each open page from the same address adds to a count. The entry is removed only when
            // the last one is disposed, and its first-seen time and name are kept.
            if (_watchers.TryGetValue(key, out var have)) have.Count++;
            else _watchers[key] = new Entry { Count = 1, Since = DateTime.UtcNow, Name = DeviceName(userAgent) };
        }
        return new Held(this, key);
    }

    public int Connected { get { lock (_watchers) return _watchers.Count; } }

    /// <summary>
    /// What a watcher's page says it is showing, kept short and free of control characters, so the
    /// list of clients can name it.
    /// </summary>
    public void ReportDisplay(System.Net.IPAddress? remote, string? display)
    {
        if (remote is null) return;
        var key = (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();
        // Drops control characters and keeps at most 40 characters, trimmed. An empty result
        // clears the screen name.
        var clean = new string((display ?? "").Where(c => !char.IsControl(c)).Take(40).ToArray()).Trim();
        lock (_watchers)
        {
            // Only ever an answer to somebody who is there: the page is a connection held open,
            // so while it lives there is a watcher to tell.
            if (_watchers.TryGetValue(key, out var have)) have.Screen = clean.Length == 0 ? null : clean;
        }
    }

    /// <summary>Who is holding the screens open, oldest first — for the list on this laptop's own page.</summary>
    public IReadOnlyList<PhoneClientInfo> Clients()
    {
        lock (_watchers) return _watchers.OrderBy(kv => kv.Value.Since)
            .Select(kv => new PhoneClientInfo { Address = kv.Key, Name = kv.Value.Name, Display = kv.Value.Screen, SinceUtc = kv.Value.Since })
            .ToList();
    }

    /// <summary>Crude by design: a short word beats a user-agent string, and nobody here needs the version.</summary>
    public static string DeviceName(string? userAgent)
    {
        var u = userAgent ?? "";
        bool Has(string word) => u.Contains(word, StringComparison.OrdinalIgnoreCase);
        if (Has("iPhone")) return "iPhone";
        if (Has("iPad")) return "iPad";
        // Android tablet user agents omit "Mobile", which is what separates them from phones.
        if (Has("Android")) return Has("Mobile") ? "Android phone" : "Android tablet";
        if (Has("Windows")) return "Windows PC";
        if (Has("Macintosh") || Has("Mac OS")) return "Mac";
        if (Has("Linux")) return "Linux PC";   // after Android, which contains "Linux"
        return "Device";
    }

    private void Untrack(string key)
    {
        lock (_watchers)
            if (_watchers.TryGetValue(key, out var have) && --have.Count <= 0) _watchers.Remove(key);
    }

    private sealed class Entry { public int Count; public DateTime Since; public string? Screen; public string Name = "Device"; }

    private sealed class Held(PhoneService owner, string key) : IDisposable
    {
        private int _once;
        /// <summary>
        /// Interlocked makes a double Dispose release only once, so another page's hold is not
        /// lost.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _once, 1) == 0) owner.Untrack(key); }
    }

    private sealed class NoHold : IDisposable
    {
        public static readonly NoHold Instance = new();
        public void Dispose() { }
    }

    /// <summary>Whether the finding is still worth showing, probing again when the cached one has run out.</summary>
    public (string State, string? Address, string? Adapter) Access(bool probe = true, int? port = null)
    {
        var chosen = Chosen();
        PhoneProbeResult? cached;
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            // Inside the watch window the cache lasts 5 seconds instead of 30, so an unknown
            // verdict settles quickly. With _at set to MinValue, the difference is always larger
            // than either wait, so the next call probes.
            var wait = now < _probeUntil ? FreshWhileUnknown : Fresh;
            // At most one probe runs at a time. _probing is cleared only under the same lock, in
            // RunProbeAsync, once the result is stored.
            if (probe && now - _at > wait && _probing is null)
                _probing = Task.Run(RunProbeAsync);
            cached = _last;
        }
        // The probe is started before these early returns, so even "no_network" or "checking"
        // answers keep the reading moving.
        if (chosen is null) return ("no_network", null, null);
        if (cached is null) return ("checking", null, null);
        if (!cached.Ok) return ("unknown", null, null);
        // A chosen adapter with no reading gives a default entry: null Profile and null Name.
        // Evaluate then decides from that missing profile.
        var target = cached.Networks.TryGetValue(chosen.Index, out var n) ? n : default;
        var profile = target.Profile;
        var state = PhoneAccess.Evaluate(up: true, profile: profile, cached.Profiles, cached.Rules, port: port);
        // An "ok" verdict ends the fast re-check window at once. Later looks then fall back to the
        // 30-second cache, and Watching turns false.
        if (state == "ok") lock (_gate) _probeUntil = DateTime.MinValue;
        return (state, string.IsNullOrEmpty(target.Name) ? null : target.Name, profile);
    }

    /// <summary>True while the watching page should be keeping its eye on this state.</summary>
    public bool Watching { get { lock (_gate) return DateTime.UtcNow < _probeUntil; } }

    /// <summary>Redo every candidate's reading — a second or two of Windows — unless one is already being redone.</summary>
    public Task RefreshAsync()
    {
        // Callers that arrive during a running probe share its task instead of starting a second
        // Windows query.
        lock (_gate) { var running = _probing; if (running is not null) return running; }
        return RunProbeAsync();
    }

    private async Task RunProbeAsync()
    {
        PhoneProbeResult result;
        try
        {
            // Caps a stuck probe at 25 seconds. A timeout lands in the catch below as an
            // exception, not as a hang.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            result = await _probe.ProbeAsync(_programPath, cts.Token);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogInformation("Could not ask Windows about the network and the firewall: {Message}", ex.Message);
            result = new PhoneProbeResult { Ok = false }; // → unknown, not wrong
        }
        lock (_gate)
        {
            _last = result;
            _at = DateTime.UtcNow;
            _probing = null;
        }
    }

    /// <summary>
    /// What the last attempt to open the door said, while one is going on — so the page can say "working
    /// on it" rather than sitting silent under a button. Null once it has finished.
    /// </summary>
    public string? FixNote { get { lock (_gate) return _fixNote; } }

    /// <summary>
    /// Returns a message only when the command could not be started at all. Otherwise the outcome
    /// arrives later through FixNote, set by the background task.
    /// </summary>
    private string? RunRule((string first, string rest) cmd, int? port, string running, string done, string failed)
    {
        Process? process;
        try
        {
            process = _shell.RunElevated(cmd.first, cmd.rest);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // declined the prompt
        {
            SetNote("Windows did not get permission: nothing was changed.");
            return null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or PlatformNotSupportedException)
        {
            return failed + ": " + ex.Message;
        }
        // A null process is treated like a declined prompt, and nothing is returned to the caller.
        if (process is null)
        {
            SetNote("Windows did not get permission: nothing was changed.");
            return null;
        }
        SetNote(running);
        // netsh returns at once; what it *did* takes a second or two. Looking straight away is what
        // put the honest "still not reachable" up beside a firewall that had been opened ten
        // milliseconds earlier, and left a door that worked looking broken until the next refresh.
        _ = Task.Run(async () =>
        {
            // Waits for the elevated process to exit, but gives up after two minutes so this task
            // always ends. A timeout is swallowed and the re-check still runs, so the note never
            // stays on "running" forever.
            using (process) { try { using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2)); await process.WaitForExitAsync(cts.Token); } catch (OperationCanceledException) { } }
            await RefreshAsync();
            SetNote(Access(port: port).State == "ok" ? done : "The rule was added, but phones still can't reach this laptop (see the line above).");
        }, CancellationToken.None);
        return null;
    }

    private void SetNote(string note) { lock (_gate) _fixNote = note; }

    private readonly record struct Picked(string? Address, string? Adapter);

    private static Picked Load(string file)
    {
        try
        {
            // A missing, unreadable or malformed file, or one whose fields are not strings, all
            // mean no hand pick.
            if (!File.Exists(file)) return new Picked(null, null);
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            return new Picked(Str("address"), Str("adapter"));
            string? Str(string k) => doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Picked(null, null);
        }
    }

    /// <summary>
    /// Unhooks the static event so the service is not kept alive by NetworkChange.
    /// </summary>
    public void Dispose() => NetworkChange.NetworkAddressChanged -= OnAddressChanged;

    /// <summary>Long enough that repainting the banner never asks Windows again.</summary>
    private static readonly TimeSpan Fresh = TimeSpan.FromSeconds(30);
    /// <summary>
    /// For an "Unknown" verdict — which is also what the reading says for a moment right after a
    /// change, while the phone's network is still identifying itself. Re-checked soon so the banner
    /// settles on its own, and stops at the first "ok".
    /// </summary>
    private static readonly TimeSpan FreshWhileUnknown = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan Stale = TimeSpan.FromMinutes(3);
}

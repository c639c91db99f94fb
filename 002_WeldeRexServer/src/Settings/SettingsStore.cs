using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeRex.Contracts;
using WeldeRex.Reports.Analysis;
using WeldeRex.Server.Hosting;

namespace WeldeRex.Server.Settings;

/// <summary>
/// The file behind <see cref="ServerSettings"/>: <c>settings.json</c> (snake_case keys, as
/// <c>ContractInfo.Json</c> writes them). Reads once, keeps the current value in memory and writes
/// the whole file on every change.
/// </summary>
public sealed class SettingsStore
{
    private readonly string file;
    private readonly Edition edition;
    private readonly object gate = new();
    private ServerSettings current;
    private long version;

    /// <param name="relayKeys">Whether the relay keys belong in the settings document (the relay is registered).</param>
    public SettingsStore(string settingsFile, Edition edition, bool relayKeys)
    {
        file = settingsFile;
        this.edition = edition;
        RelayKeys = relayKeys;
        current = Read(settingsFile) ?? new ServerSettings { UiPort = edition.DefaultUiPort };
        // The Sim used to share WeldeRex's port; a Sim settings file still naming it moves to its own.
        if (edition.IsSim && current.UiPort == ServerSettings.MotorsportUiPort)
        {
            PortMovedFrom = current.UiPort;
            current = current with { UiPort = edition.DefaultUiPort };
            Write(current);
        }
    }

    /// <summary>Raised after every saved change, with the new settings.</summary>
    public event Action<ServerSettings>? Changed;

    public ServerSettings Current { get { lock (gate) return current; } }

    /// <summary>Goes up by one on every saved change.</summary>
    public long Version => Interlocked.Read(ref version);

    /// <summary>The relay keys are shown and accepted.</summary>
    public bool RelayKeys { get; }

    /// <summary>The port a Sim settings file named before it was moved to the Sim's own; null when not moved.</summary>
    public int? PortMovedFrom { get; }

    /// <summary>The category catalogue the reports use (set by the report service).</summary>
    public CategoryCatalog Categories { get; set; } = CategoryCatalog.Empty;

    /// <summary>The category texts seen in sessions, reports and recordings (set once the app has started).</summary>
    public Func<IEnumerable<string>>? SeenCategories { get; set; }

    public void Save(ServerSettings settings)
    {
        lock (gate)
        {
            Write(settings);
            current = settings;
            Interlocked.Increment(ref version);
        }
        Changed?.Invoke(settings);
    }

    /// <summary>
    /// Merges <paramref name="patch"/> (setting name → value; null resets to the default) over the
    /// current settings. Any rejected value rejects the whole patch and nothing is saved.
    /// </summary>
    public (ServerSettings? Updated, string? Error) ApplyPatch(JsonObject patch)
    {
        ServerSettings updated;
        lock (gate)
        {
            var merged = JsonSerializer.SerializeToNode(current, ContractInfo.Json)!.AsObject();
            var defaults = JsonSerializer.SerializeToNode(new ServerSettings { UiPort = edition.DefaultUiPort }, ContractInfo.Json)!.AsObject();
            foreach (var (key, value) in patch)
            {
                // pit_limit_kmh is how the settings document shows pit_speed_kmh.
                var name = key == "pit_limit_kmh" ? "pit_speed_kmh" : key;
                if (!merged.ContainsKey(name) || LocalOnly.Contains(name)
                    || (!RelayKeys && name.StartsWith("relay_", StringComparison.Ordinal)))
                    return (null, $"unknown setting {key}");
                merged[name] = (value ?? defaults[name])?.DeepClone();
            }

            try
            {
                updated = merged.Deserialize<ServerSettings>(ContractInfo.Json)!;
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or NotSupportedException)
            {
                return (null, "a setting has the wrong type: " + e.Message);
            }

            if (Invalid(updated) is { } error) return (null, error);
            Write(updated);
            current = updated;
            Interlocked.Increment(ref version);
        }
        Changed?.Invoke(updated);
        return (updated, null);
    }

    /// <summary>Records that the streaming warning of <paramref name="warningVersion"/> was acknowledged.</summary>
    public ServerSettings AcknowledgeStreamingWarning(int warningVersion, DateTimeOffset utc)
    {
        var updated = Current with { StreamingWarningVersion = warningVersion, StreamingWarningAcknowledgedUtc = utc };
        Save(updated);
        return updated;
    }

    /// <summary>
    /// Notes the live event (<c>meeting|track</c>). True when it is a new one: the typed pit limit and
    /// length are then cleared, so the feed's are used until they are typed again.
    /// </summary>
    public bool AtLiveEvent(string eventKey)
    {
        var s = Current;
        if (s.PitEvent == eventKey) return false;
        Save(s with { PitEvent = eventKey, PitSpeedKmh = 0, PitLengthM = 0 });
        return true;
    }

    /// <summary>The UI port a settings file names, else the edition's default (a Sim file naming WeldeRex's port gets the Sim's).</summary>
    public static int UiPortOf(string settingsFile, Edition edition)
    {
        var port = Read(settingsFile)?.UiPort ?? edition.DefaultUiPort;
        return edition.IsSim && port == ServerSettings.MotorsportUiPort ? edition.DefaultUiPort : port;
    }

    /// <summary>The <c>local_data_dir</c> a settings file names; null when it names none.</summary>
    public static string? LocalDataDirOf(string settingsFile, Edition edition)
        => Read(settingsFile)?.LocalDataDir is { Length: > 0 } dir ? dir : null;

    /// <summary>True for a fully qualified path on this machine (no network share).</summary>
    public static bool IsLocalFolder(string path)
    {
        if (!Path.IsPathFullyQualified(path)) return false;
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)) return false;
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            var root = Path.GetPathRoot(path);
            return root is not null && new DriveInfo(root).DriveType != DriveType.Network;
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Keys kept in the file but not set through a patch.</summary>
    private static readonly HashSet<string> LocalOnly =
        ["streamingWarningVersion", "streamingWarningAcknowledgedUtc", "local_data_dir", "pit_event"];

    private static string? Invalid(ServerSettings s)
    {
        if (s.UiPort is < 1 or > 65535) return "ui_port must be a port number (1-65535)";
        if (s.NatsoftPort is < 1 or > 65535) return "natsoft_port must be a port number (1-65535)";
        if (!double.IsFinite(s.StoppedAfterS) || s.StoppedAfterS < ServerSettings.MinStoppedAfterS || s.StoppedAfterS > ServerSettings.MaxStoppedAfterS)
            return $"stopped_after_s must be {ServerSettings.MinStoppedAfterS}-{ServerSettings.MaxStoppedAfterS} seconds";
        if (!ServerSettings.IsValidPitSpeed(s.PitSpeedKmh))
            return $"pit_speed_kmh must be 0 (off) or {ServerSettings.MinPitSpeedKmh}-{ServerSettings.MaxPitSpeedKmh} km/h";
        if (s.PitLengthMode is not (ServerSettings.PitLengthFeed or ServerSettings.PitLengthExact))
            return $"pit_length_mode must be {ServerSettings.PitLengthFeed} or {ServerSettings.PitLengthExact}";
        if (!ServerSettings.IsValidPitLength(s.PitLengthM))
            return $"pit_length_m must be 0 (off) or {ServerSettings.MinPitLengthM}-{ServerSettings.MaxPitLengthM} m";
        foreach (var (key, seconds) in s.PitEntryExitS)
            if (!ServerSettings.IsValidPitEntryExit(seconds))
                return $"pit_entry_exit_s {key} must be {ServerSettings.MinPitEntryExitS}-{ServerSettings.MaxPitEntryExitS} s";
        foreach (var key in s.PlusOneLap.Keys)
            if (!ServerSettings.IsValidRaceKey(key))
                return $"plus_one_lap key {key} must be yyyy-MM-dd|name (1-16 characters)";
        return null;
    }

    /// <summary>The settings in a file; null when there is none or it cannot be read.</summary>
    private static ServerSettings? Read(string settingsFile)
    {
        try
        {
            if (!File.Exists(settingsFile)) return null;
            return JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(settingsFile), ContractInfo.Json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes through a temporary file, so an interrupted write never leaves half a file.</summary>
    private void Write(ServerSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, ContractInfo.JsonIndented));
        File.Move(tmp, file, true);
    }
}

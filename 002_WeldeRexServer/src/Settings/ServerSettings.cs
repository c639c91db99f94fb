using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeRex.Contracts;
namespace WeldeRex.Server.Settings;

/// <summary>
/// Editable server settings that survive restarts — the port, feeds, team and recording
/// choices. Persisted to a JSON file ALONGSIDE the recordings (see <see cref="SettingsStore"/>) so
/// a portable/network-drive install carries them too. Command-line arguments still WIN over a
/// stored value (visible in start-server.bat, easy to override for a one-off); this file holds
/// everything you don't want to retype.
/// </summary>
public sealed record ServerSettings
{
    /// <summary>
    /// Team PCs need no setup. <see cref="TeamName"/> is obsolete for experience reporting; tablets pick their own team.
    /// </summary>
    public string TeamName { get; init; } = "";
    /// <summary>
    /// Car numbers your team fields. Telemetry from those PCs lands under that team+car even if a
    /// PC mislabels itself (e.g. two PCs both sending as car 86). Empty = trust the client's name.
    /// First entry is the primary (shown on the dashboard).
    /// </summary>
    public IReadOnlyList<string> TeamCars { get; init; } = Array.Empty<string>();

    /// <summary>Host Natsoft Display listens on (its XSocket API; the <c>app</c> is the server, we are the client).</summary>
    public string NatsoftHost { get; init; } = "127.0.0.1";

    /// <summary>Natsoft Display's XSocket API port.</summary>
    public int NatsoftPort { get; init; } = 4444;

    /// <summary>TCP port the Motorsport UI (HTTP + WebSocket) listens on.</summary>
    public const int MotorsportUiPort = 8765;

    /// <summary>UI port (ClientOptions.UiPort also defines this contract).</summary>
    public int UiPort { get; init; } = MotorsportUiPort;

    /// <summary>
    /// Capture transponder/hardware events to a shareable log. Default ON for the always-on feed PC.
    /// </summary>
    public bool Record { get; init; } = true;

    /// <summary>
    /// Feed replay directories (same as ClientOptions.ReplayDirs). Where <c>--replay</c> finds its
    /// recordings — config-only (JSON); <c>ALLAVEL_REPLAY_DIRS</c> (';'-separated) and each
    /// connector's own env var still win. Empty → Natsoft's recorder dir + the bundled samples/replays.
    /// </summary>
    public IReadOnlyList<string> ReplayDirs { get; init; } = Array.Empty<string>();

    /// <summary>Directory Natsoft Display records its sessions into.</summary>
    public string NatsoftRecordingDir { get; init; } = DefaultNatsoftRecordingDir;

    /// <summary>Where this server writes its own recordings. Empty = the default location.</summary>
    public string RecordingsDir { get; init; } = "";

    /// <summary>Default Natsoft recorder directory — Natsoft Display on the timing PC writes here on its own.</summary>
    public const string DefaultNatsoftRecordingDir = @"C:\NatsoftDisplay\NTS_RecordedSessions";

    /// <summary>Where HTML race/practice reports are auto-generated (per-session + per-day folder).</summary>
    public string ReportsDir { get; init; } = "";

    /// <summary>The server's own LOCAL app-data (C:\ProgramData\WeldeRex — logs + update
    /// holding). Never the network-share data folder; that is its own field/setting. Default =
    /// derived from the data dir elsewhere; tunable here for recovery.</summary>
    public string LocalDataDir { get; init; } = "";

    // --- Car correction (tunable; see CarState.Speed and invalidation) ---

    /// <summary>A car with no vehicle speed for this many seconds counts as stopped (default 20s).</summary>
    public double StoppedAfterS { get; init; } = 20;

    /// <summary>Default for <see cref="StoppedAfterS"/>.</summary>
    public const double DefaultStoppedAfterS = 20;
    /// <summary>Lowest accepted <see cref="StoppedAfterS"/>.</summary>
    public const double MinStoppedAfterS = 1;
    /// <summary>Highest accepted <see cref="StoppedAfterS"/>.</summary>
    public const double MaxStoppedAfterS = 600;

    /// <summary>Keep the default (true) to invalidate laps attributed across a kerb-hop; set false to accept them.</summary>
    public bool KerbHopsInvalidate { get; init; } = true;

    /// <summary>RCM: <c>_team.htm</c> + <c>&lt;Car&gt;.htm</c> from captured team laps. Default true. Weekend <c>&lt;Car&gt;.htm</c> is from <c>_laps.htm</c> for the day (normal or wet) when laps exist.</summary>
    public bool ReportTeamCarPages { get; init; } = true;

    /// <summary>Legacy / unused: weekend type is driven by each report&apos;s <c>Session</c> (Practice 1 / Practice 2 / Qualifying / Race). Kept only so old JSON loads.</summary>
    public bool ReportPracticeInWeekend { get; init; }

    /// <summary>Pit speed limit in km/h (0 = off).</summary>
    public double PitSpeedKmh { get; init; }

    /// <summary>Lowest accepted non-zero <see cref="PitSpeedKmh"/>.</summary>
    public const double MinPitSpeedKmh = 10;
    /// <summary>Highest accepted <see cref="PitSpeedKmh"/>.</summary>
    public const double MaxPitSpeedKmh = 150;

    /// <summary>How the pit-lane length is taken: <see cref="PitLengthFeed"/> (from the feed) or
    /// <see cref="PitLengthExact"/> (use <see cref="PitLengthM"/>).</summary>
    public string PitLengthMode { get; init; } = PitLengthFeed;

    /// <summary>Pit-lane length comes from the feed.</summary>
    public const string PitLengthFeed = "feed";
    /// <summary>Pit-lane length is the configured <see cref="PitLengthM"/>.</summary>
    public const string PitLengthExact = "exact";

    /// <summary>Pit-lane length in metres, used when <see cref="PitLengthMode"/> is <see cref="PitLengthExact"/> (0 = off).</summary>
    public double PitLengthM { get; init; }

    /// <summary>Lowest accepted non-zero <see cref="PitLengthM"/>.</summary>
    public const double MinPitLengthM = 20;
    /// <summary>Highest accepted <see cref="PitLengthM"/>.</summary>
    public const double MaxPitLengthM = 3000;

    /// <summary>0 (off) or a finite speed within <see cref="MinPitSpeedKmh"/>..<see cref="MaxPitSpeedKmh"/>.</summary>
    public static bool IsValidPitSpeed(double kmh) =>
        kmh == 0 || (double.IsFinite(kmh) && kmh is >= MinPitSpeedKmh and <= MaxPitSpeedKmh);
    /// <summary>The pit speed limit, or null when it is off.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public double? PitSpeedOrNull => PitSpeedKmh > 0 ? PitSpeedKmh : null;

    /// <summary>0 (off) or a finite length within <see cref="MinPitLengthM"/>..<see cref="MaxPitLengthM"/>.</summary>
    public static bool IsValidPitLength(double m) =>
        m == 0 || (double.IsFinite(m) && m is >= MinPitLengthM and <= MaxPitLengthM);
    /// <summary>The configured pit-lane length, or null unless the mode is exact and a length is set.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public double? PitLengthOrNull =>
        PitLengthMode == PitLengthExact && PitLengthM > 0 ? PitLengthM : null;

    /// <summary>Pit event key; local-only, left out of the display document.</summary>
    public string PitEvent { get; init; } = "";

    // --- Team car presentation/classification (set here, e.g. from the team site) ---
    // Car NUMBER -> CSS colour ("#ffad00"), e.g. {"12":"#ffad00","49":"#ff3c2e"}. The dashboard uses the
    // colour so a number doesn't look always-red; an unset car falls back to the default red.
    public IReadOnlyDictionary<string, string> TeamCarColours { get; init; } = new Dictionary<string, string>();
    // Car NUMBER -> competition category, e.g. {"12":"Group GT3","49":"Porsche GT4","31":"Toyota GR86"}.
    // Drives the top-right CAR list grouping; an unset car falls back to the weekend-type category model.
    public IReadOnlyDictionary<string, string> TeamCarCategories { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Pit entry/exit allowances in SECONDS; may be NEGATIVE (see <see cref="IsValidPitEntryExit"/>).
    /// </summary>
    public IReadOnlyDictionary<string, double> PitEntryExitS { get; init; } = new Dictionary<string, double>();

    /// <summary>Lowest accepted pit entry/exit allowance.</summary>
    public const double MinPitEntryExitS = -30;
    /// <summary>Highest accepted pit entry/exit allowance.</summary>
    public const double MaxPitEntryExitS = 90;

    /// <summary>A finite allowance within <see cref="MinPitEntryExitS"/>..<see cref="MaxPitEntryExitS"/>.
    /// Negative is valid — see <see cref="PitEntryExitS"/>.</summary>
    public static bool IsValidPitEntryExit(double s) =>
        double.IsFinite(s) && s is >= MinPitEntryExitS and <= MaxPitEntryExitS;

    /// <summary>
    /// Per-race plus-one-lap rule: <c>"yyyy-MM-dd|&lt;name&gt;"</c> → on/off (keys as checked by
    /// <see cref="IsValidRaceKey"/>). Empty = every race at its default.
    /// </summary>
    public IReadOnlyDictionary<string, bool> PlusOneLap { get; init; } = new Dictionary<string, bool>();
    /// <summary>
    /// Race key "yyyy-MM-dd|Name": a valid date and a name of 1–16 characters with no
    /// leading or trailing whitespace.
    /// </summary>
    public static bool IsValidRaceKey(string? key)
    {
        if (key is null) return false;
        // A second '|' inside the name gives three parts and fails here, so a name can never
        // contain '|'. With no '|' there is one part, which also fails.
        var parts = key.Split('|');
        if (parts.Length != 2) return false;
        // The match is exact, so "2024-1-5" and dates with time parts fail. TryParseExact also
        // rejects dates that don't exist, such as "2023-02-30".
        if (!DateOnly.TryParseExact(parts[0], "yyyy-MM-dd", out _)) return false;
        var name = parts[1];
        // Whitespace at either end fails the last test. That leaves only names that are already
        // trimmed, 1 to 16 characters long, with inner spaces allowed. For example
        // "2024-03-09|Race 1" passes, while "2024-03-09| Race 1" and "2024-03-09|" fail.
        if (name.Trim().Length == 0 || name.Trim().Length > 16 || name != name.Trim()) return false;
        return true;
    }

    /// <summary>
    /// Stream this feed to the public site's ingest (relay). False = the relay stays idle.
    /// </summary>
    public bool RelayEnabled { get; init; }
    /// <summary>Ingest endpoint URL (…/api/ingest?s=&lt;session&gt;), one per server.</summary>
    public string RelayUrl { get; init; } = "";
    /// <summary>Shared secret for the ingest endpoint.</summary>
    public string RelayToken { get; init; } = "";

    /// <summary>
    /// Schema version of the consent the viewer last acknowledged. The banner re-shows when this
    /// no longer equals the version compiled into the update-check client — i.e. when a release
    /// changes WHAT is sent. 0 = never acknowledged (shows once even with check-for-updates off).
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("streamingWarningVersion")]
    public int StreamingWarningVersion { get; init; }

    /// <summary>When the streaming warning was last acknowledged, for the record. Null = not yet.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("streamingWarningAcknowledgedUtc")]
    public DateTimeOffset? StreamingWarningAcknowledgedUtc { get; init; }

    /// <summary>
    /// Empty stays empty (= not configured) so the admin form can render a gray placeholder;
    /// otherwise bullets, plus the last four characters when the token is at least 8 long.
    /// </summary>
    public static string MaskToken(string? token) =>
        string.IsNullOrEmpty(token) ? "" : "••••" + (token.Length >= 8 ? token[^4..] : "");

    /// <summary>Copy with the relay token masked — the only secret in the document.</summary>
    public ServerSettings ForDisplay() => this with { RelayToken = MaskToken(RelayToken) };

    /// <summary>
    /// The settings document for viewers: <see cref="ForDisplay"/> serialized with <c>ContractInfo.Json</c>,
    /// without the local-only keys (and without the relay keys unless <paramref name="relayKeys"/>), plus
    /// <c>pit_limit_kmh</c> = <see cref="PitSpeedKmh"/>. With <paramref name="sim"/> the per-deployment keys
    /// are removed as well.
    /// </summary>
    public JsonNode DisplayJson(bool sim, bool relayKeys = true)
    {
        // ForDisplay runs before serialization, so the only RelayToken text that can reach the
        // node is the masked one. The key names removed below depend on the naming policy in
        // ContractInfo.Json, so a renamed property or a changed policy leaves that key in the
        // document.
        var o = JsonSerializer.SerializeToNode(ForDisplay(), ContractInfo.Json)!.AsObject();
        // Local-only state is not a display setting.
        o.Remove("streamingWarningVersion");
        o.Remove("streamingWarningAcknowledgedUtc");
        o.Remove("local_data_dir");
        o.Remove("pit_event");
        // Remove on a key that is absent does nothing, so this loop cannot fail when a key is
        // missing. The relay keys sit in both this list and the sim list for the same reason.
        if (!relayKeys) foreach (var key in new[] { "relay_enabled", "relay_url", "relay_token" }) o.Remove(key);
        // Written after the local-only removals, so pit_limit_kmh is present whenever sim is
        // false. With PitSpeedKmh 0 it is written as 0, not left out, because the raw field is
        // used here rather than PitSpeedOrNull.
        o["pit_limit_kmh"] = PitSpeedKmh;
        // Runs after pit_limit_kmh is added so a sim document drops it again. Relay keys are
        // removed here even when relayKeys is true, so sim always wins over relayKeys.
        if (sim)
        {
            foreach (var key in new[]
            {
                "pit_limit_kmh", "pit_length_mode", "pit_length_m",
                "team_car_colours", "team_car_categories", "pit_entry_exit_s", "plus_one_lap",
                "natsoft_recording_dir",
                "stopped_after_s", "kerb_hops_invalidate",
                "pit_speed_kmh",
                "relay_enabled", "relay_url", "relay_token",
            }) o.Remove(key);
        }
        // The result is always a JsonObject returned as JsonNode. Callers can cast it back to edit
        // further.
        return o;
    }
}

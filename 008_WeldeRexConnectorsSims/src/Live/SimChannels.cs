using WeldeRex.Connectors.Sims.Capture;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Layouts;

namespace WeldeRex.Connectors.Sims.Live;

/// <summary>
/// One flat shared-memory region a sim exports, and what it takes to know the read was
/// not torn.
/// </summary>
public sealed record SimChannel(
    string Key,
    string MapName,
    bool Required,
    RegionConsistency Consistency,
    Action<Span<byte>>? StripIds = null);

/// <summary>
/// Which regions each sim exports and how a half-written read is detected: rFactor's
/// regions bracket their data in a begin/end version counter, Allavel's own writer
/// publishes a pair of sequence words, and the rest are read as they are.
/// </summary>
public static class SimChannels
{
    /// <summary>
    /// Keys for regions that For does not list, so no sim's channel set reads them through
    /// ReadWhole.
    /// </summary>
    public const string AccBroadcasting = "acc_broadcasting";
    public const string AcTrackFiles = "ac_track_files";

    /// <summary>The regions a sim exports as named mappings. iRacing's are not among them.</summary>
    public static IReadOnlyList<SimChannel> For(SimId sim) => sim switch
    {
        SimId.Acc => Kunos,
        SimId.AssettoCorsa => [.. Kunos, new SimChannel("allavel_ac", AllavelAcLayout.Name, false, RegionConsistency.AllavelSeq)],
        SimId.RFactor2 =>
        [
            new SimChannel("telemetry", RF2Layout.Telemetry, true, RegionConsistency.VersionBlock),
            new SimChannel("scoring", RF2Layout.Scoring, true, RegionConsistency.VersionBlock),
            new SimChannel("rules", RF2Layout.Rules, false, RegionConsistency.VersionBlock),
            new SimChannel("multi_rules", RF2Layout.MultiRules, false, RegionConsistency.VersionBlock),
            new SimChannel("pit_info", RF2Layout.PitInfo, false, RegionConsistency.VersionBlock),
            new SimChannel("weather", RF2Layout.Weather, false, RegionConsistency.VersionBlock),
            new SimChannel("extended", RF2Layout.Extended, false, RegionConsistency.VersionBlock),
        ],
        SimId.LeMansUltimate => [new SimChannel("lmu_data", LmuLayout.Name, true, RegionConsistency.None, StripLmuSteamIds)],
        _ => [],
    };

    /// <summary>
    /// True when an already-read set shows the sim genuinely running, not a stale region.
    /// ACC's and AC's graphics status must be 1..3, rFactor's scoring must carry 1..128 cars
    /// and LMU's data 1..104 cars.
    /// </summary>
    public static bool Active(SimId sim, IReadOnlyDictionary<string, byte[]> regions) => sim switch
    {
        SimId.Acc or SimId.AssettoCorsa =>
            regions.TryGetValue("graphics", out var st)
            && Fields.Int(st, KunosLayout.GraphicsStatus) is >= 1 and <= 3,
        SimId.RFactor2 =>
            regions.TryGetValue("scoring", out var s)
            && Fields.Int(s, RF2Layout.NumVehicles) is > 0 and <= RF2Layout.MaxVehicles,
        SimId.LeMansUltimate =>
            regions.TryGetValue("lmu_data", out var d)
            && Fields.Int(d, LmuLayout.NumVehicles) is > 0 and <= LmuLayout.MaxVehicles,
        _ => false,
    };

    /// <summary>
    /// The one line the setup window prints when a sim runs but shares none of its main
    /// region, so a connector that came up empty says why instead of going quiet.
    /// </summary>
    public static string? Hint(SimId sim, IReadOnlyDictionary<string, byte[]> regions) => sim switch
    {
        SimId.RFactor2 when !regions.ContainsKey("scoring") =>
            "rFactor 2 is running but its shared memory plugin is not: see Setup, then restart rFactor 2",
        SimId.LeMansUltimate when !regions.ContainsKey("lmu_data") =>
            "Le Mans Ultimate is running but sharing no data: turn on Enable Plugins in its settings, then restart it",
        _ => null,
    };

    /// <summary>
    /// The track the running sim is on, empty when its region has not been read.
    /// </summary>
    public static string Track(SimId sim, IReadOnlyDictionary<string, byte[]> regions) => sim switch
    {
        SimId.Acc or SimId.AssettoCorsa => regions.TryGetValue("static", out var st) ? Fields.Wide(st, KunosLayout.Track, KunosLayout.NameChars) : "",
        SimId.RFactor2 => regions.TryGetValue("scoring", out var s) ? Fields.Ansi(s, RF2Layout.TrackName, RF2Layout.TrackNameLen) : "",
        SimId.LeMansUltimate => regions.TryGetValue("lmu_data", out var d) ? Fields.Ansi(d, LmuLayout.TrackName, LmuLayout.TrackNameLen) : "",
        _ => "",
    };

    /// <summary>
    /// LMU's per-car SteamID64, zeroed so the raw identifier never leaves the snapshot.
    /// </summary>
    public static void StripLmuSteamIds(Span<byte> prefix)
    {
        // Each of the 104 car blocks starts 2192 bytes in and is 584 bytes apart; the 8-byte id
        // sits 536 into each, so car 0's id is at 2728 and car 103's at 62880.
        for (var i = 0; i < 104; i++)
            Fields.Zero(prefix, 2192 + i * 584 + 536, 8);
    }

    /// <summary>
    /// One whole read, or null when the sim has not put the region up.
    /// Retries up to three times until the control words agree.
    /// </summary>
    /// <remarks>
    /// When the bound runs out the last read is returned and <paramref name="torn"/> says
    /// so, rather than nothing at all.
    /// </remarks>
    public static byte[]? ReadWhole(IRegionSource source, SimChannel ch, out bool torn)
    {
        // Cleared first so every early return, including the null one, reports a read that is not
        // torn.
        torn = false;
        byte[]? buf = null;
        for (var spin = 0; spin < 3; spin++)
        {
            // Each attempt takes a fresh copy, so a writer that finishes between attempts gives a
            // whole buffer on the next spin.
            buf = source.TryRead(ch.MapName);
            // A region that disappears mid-retry returns null rather than an older buffer from an
            // earlier spin.
            if (buf is null) return null;
            var done = ch.Consistency switch
            {
                RegionConsistency.VersionBlock => Fields.UInt(buf, 0) == Fields.UInt(buf, 4),
                RegionConsistency.AllavelSeq => Fields.UInt(buf, 8) == Fields.UInt(buf, 12),
                _ => true,
            };
            // Version-block regions count as whole when begin equals end at offsets 0 and 4;
            // Allavel regions when the words at 8 and 12 agree; regions with no consistency rule
            // are accepted on the first read.
            if (done) return buf;
        }
        // Reached only after three disagreeing reads; buf is the last one and is never null here.
        torn = true;
        return buf;
    }

    /// <summary>
    /// Shared by ACC and AC, which export the same three Local mappings; AC appends its own
    /// Allavel region after them.
    /// </summary>
    private static readonly SimChannel[] Kunos =
    [
        new SimChannel("static", KunosLayout.Static, true, RegionConsistency.None),
        new SimChannel("physics", KunosLayout.Physics, true, RegionConsistency.None),
        new SimChannel("graphics", KunosLayout.Graphics, true, RegionConsistency.None),
    ];
}

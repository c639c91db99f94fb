using System.IO;
using System.Text.Json;
using WeldeRex.Connectors.Natsoft.Recording;
using WeldeRex.Contracts;
using WeldeRex.Engine;

namespace WeldeRex.Server.Timing;

/// <summary>
/// Durable sidecar for the manually
/// entered #Laps-To-Go overrides -- identical shape to penalties.json:
/// &lt;recording&gt;.overrides.json under state/, atomic .tmp → rename,
/// strings never numbers. The engine rules decide which of them are LIVE;
/// a mismatch reads as "no overrides", and a broken sidecar does not block
/// operator entry and timing.
/// </summary>
public static class ToGoOverrideStore
{
    public const string Suffix = ".overrides.json";


    /// <summary>The sidecar of a recording: the STOPPED copy of its own file name under
    /// the sibling state/ directory (the live .nrs archive mirror keeps the recording
    /// next to the .nrs under data/). The recording itself is never touched.</summary>
    public static string SidecarOf(string recording)
    {
        // Stem drops a trailing .nrs, so "race1.nrs" gives "race1.overrides.json" under state/.
        string name = Path.GetFileName(Stem(recording)) + Suffix;
        return DataPaths.InState(recording, name);
    }

    /// <summary>Pre-1.19 / pre-1.15 replay recordings kept the sidecar NEXT to
    /// the recording (post-stop copy). Still READ as a migration so existing
    /// customer artefacts are never invisible after the update — writes always
    /// use SidecarOf (under state/).</summary>
    public static string LegacySidecarOf(string recording)
    {
        // Sits next to the recording itself and is only ever read, never written.
        return Stem(recording) + Suffix;
    }

    private static string Stem(string recording)
    {
        // The .nrs check ignores case; any other extension is kept as part of the stem.
        return
            recording.EndsWith(".nrs", StringComparison.OrdinalIgnoreCase)
                ? recording[..^4]
                : recording;
    }


    /// <summary>
    /// Sidecar → (override list, load error or null). MUST throw for nothing — the same no-throw
    /// boundary as the attach path; a broken sidecar never blocks timing.
    /// </summary>
    public static (IReadOnlyList<ToGoOverrideInput> Overrides, string? LoadError) Load(
        string recording)
    {
        string path = SidecarOf(recording);
        // The state/ sidecar wins whenever it exists; the legacy file is only read when it is
        // absent.
        if (!File.Exists(path))
        // pre-1.19 sidecar next to the (archived) recording: one-release migration read
        {
            path = LegacySidecarOf(recording);
        }


        if (!File.Exists(path))
        {
            // No sidecar at all is the normal case for a new recording and carries no error.
            return (Array.Empty<ToGoOverrideInput>(), null);
        }


        try
        {
            // A JSON literal null yields a null doc, which falls through to an empty list.
            ToGoOverrideSidecar? doc = JsonSerializer.Deserialize<ToGoOverrideSidecar>(
                File.ReadAllText(path),
                ContractInfo.Json
            );
            // never null refs inside the list (the endpoint binds straight into it)
            List<ToGoOverrideInput> overrides =
                doc?.Overrides?.Where(o =>
                        o is not null && o.SessionKey.Length > 0 && o.Car.Length > 0
                    )
                    .ToList() ?? [];
            // Entries with no session key or car are dropped silently and are not reported as a
            // load error.
            return (overrides, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
        or JsonException or NotSupportedException)
        {
            // Only file and JSON failures are caught; the message names the file but not the
            // directory.
            return (
                Array.Empty<ToGoOverrideInput>(),
                "Laps to go overrides could not be read from " + Path.GetFileName(path)
                    + ": " + e.Message
            );
        }
    }

    /// <summary>
    /// Atomic .tmp → rename into the sidecar path. Returns the failure message OR null; never
    /// throws. The RECORDING itself is never touched.
    /// </summary>
    public static string? Save(
        string recording,
        IReadOnlyList<ToGoOverrideInput> overrides)
    {
        string path = SidecarOf(recording);
        string tmp = path + ".tmp";
        try
        {
            // The state directory may not exist yet for a fresh recording.
            DataPaths.EnsureStateDir(path);
            string json = JsonSerializer.Serialize(
                new ToGoOverrideSidecar { Overrides = overrides },
                ContractInfo.JsonIndented
            );
            // The full document goes to .tmp first so that a crash mid-write leaves the previous
            // sidecar whole.
            File.WriteAllText(tmp, json);
            // Overwrite replaces the old sidecar in one step; without it the second save would
            // fail once the file exists.
            File.Move(tmp, path, overwrite: true);
            return null; // atomic .tmp → rename
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
        or NotSupportedException)
        {
            try
            {
                // Removes a partial .tmp; if this also fails the save error is still the one
                // returned.
                File.Delete(tmp);
            }
            catch (Exception)
            {
                // best effort
            }
            return "Laps to go overrides could not be saved next to " + Path.GetFileName(recording)
                + ": " + e.Message;
        }
    }
}

/*
 * Returns a per-session lookup that matches the session's track against a folder of track files
 * and builds a map view, or null when no file matches or the map has no outline. One library is
 * cached per returned function, guarded by a lock, and reloaded whenever the folder's last-write
 * time changes. Resolve turns the session's track data into a probe for the resolver and builder.
 */
using WeldeRex.Contracts.State;
using WeldeRex.Tracks;

namespace WeldeRex.Reports.Templates;

/// Builds track maps for report sessions from a folder of track files.
public static class ReportTrackMaps
{
    public static Func<SessionSnapshot, TrackMapView?> FromFolder(string tracksDir)
    {
        // The lock keeps the cache read and replacement consistent when several threads call the
        // function.
        var gate = new object();
        (DateTime Stamp, TrackLibrary Library)? cache = null;
        return session =>
        {
            lock (gate)
            {
                // A missing folder yields MinValue, so repeated calls compare equal and skip
                // reloading until it appears.
                var stamp = Directory.Exists(tracksDir) ? Directory.GetLastWriteTimeUtc(tracksDir) : DateTime.MinValue;
                // Re-scan only when the folder's timestamp has changed.
                cache ??= (stamp, TrackLibrary.Load(tracksDir));
                if (cache.Value.Stamp != stamp)
                {
                    cache = (stamp, TrackLibrary.Load(tracksDir));
                }
                return Resolve(cache.Value.Library, session.Session.Track);
            }
        };
    }

    public static TrackMapView? Resolve(TrackLibrary library, TrackView t)
    {
        var probe = new TrackFeed
        {
            Code = t.Code.Trim(),
            Name = t.Name.Trim(),
            LengthMetres = t.LengthKm > 0 ? Math.Round(t.LengthKm * 1000, 1) : null,
            Loops = t.Loops.OrderBy(l => l.FromMain).ThenBy(l => l.Id)
                .Select(l => new FeedLoop(l.Id, l.Type, null, l.FromMain)).ToList(),
            PitEntry = ToNullableDouble(t.PitEntryFromMain),
            PitExit = ToNullableDouble(t.PitExitFromMain),
            PitLength = ToNullableDouble(t.PitLengthMetres),
            PitSpeedKmh = double.TryParse(t.PitSpeed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var ps) && ps > 0 ? ps : null,
        };

        var resolution = TrackResolver.Resolve(library, probe);
        if (resolution.File is null)
        {
            return null;
        }

        // Only loops flagged live are passed on, by Id.
        var built = TrackMapBuilder.Build(resolution, probe,
            t.Loops.Where(l => l.Live).Select(l => l.Id).ToHashSet());
        return built.HasOutline ? built : null;
    }

    internal static double? ToNullableDouble(int? value)
    {
        // Zero, negative or null all become null, so a zero pit value counts as absent.
        var positive = value is > 0 ? value : null;
        return positive is null ? null : positive.Value;
    }
}

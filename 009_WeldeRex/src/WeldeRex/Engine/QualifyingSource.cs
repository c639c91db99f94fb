using System.Globalization;
using WeldeRex.Contracts.State;

namespace WeldeRex.Engine;

/// <summary>Which captured classification a driver is read from. <c>Stored</c> is a
/// classification read from history; <c>ThisRun</c> is classification taken from the
/// snapshot of the current run.</summary>
public sealed record QualifyingSource
{
    public const string Stored = "stored";
    public const string ThisRun = "this_run";

    public string Key { get; init; } = "";
    public string Series { get; init; } = "";
    public string Code { get; init; } = "";
    public string ReportCode { get; init; } = "";
    public string Description { get; init; } = "";
    public string ScheduledDate { get; init; } = "";
    public string Type { get; init; } = "";
    public string MeetingDescription { get; init; } = "";
    public string MeetingDate { get; init; } = "";
    public double EndedTod { get; init; }

    /// <summary>Converts a second-of-day time to seconds on an absolute timeline
    /// (epoch day × 86400 + tod), using <paramref name="date"/> or else
    /// <paramref name="fallbackDate"/>. Values already past two days are returned as they are.
    /// 0 = unknown.</summary>
    public static double FullTime(double tod, string date, string? fallbackDate = null)
    {
        if (tod <= 0) return 0;
        // A zero or negative time of day means unknown, so it maps to 0 and never lands on the
        // epoch day itself.
        if (tod >= 172_800) return tod;
        // The scheduled date is tried before the fallback. A null or badly formatted date fails
        // the exact parse and moves on to the next one.
        foreach (var candidate in new[] { date, fallbackDate })
        {
            if (DateOnly.TryParseExact(candidate ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d))
                return (d.DayNumber - DateOnly.FromDateTime(DateTime.UnixEpoch).DayNumber) * 86400d + tod;
        }
        // With neither date parseable, the run cannot be placed on the timeline.
        return 0;
    }

    /// <summary>End of the run as seconds on an ABSOLUTE timeline, so qualifying can be ordered
    /// ACROSS meetings. The scheduled date is used, else the meeting date. 0 = unknown.</summary>
    public double EndedFull => FullTime(EndedTod, ScheduledDate, MeetingDate);

    public IReadOnlyList<GridView> Grids { get; init; } = Array.Empty<GridView>();

    public string Origin { get; init; } = Stored;   // stored | this_run — where the classification came from

    /// <summary>Build a session's qualifying source from the snapshot it reflects. Only a
    /// qualifying or shootout session with grids carries a classification.</summary>
    public static QualifyingSource? FromSnapshot(SessionSnapshot snapshot, string origin)
    {
        var s = snapshot.Session;
        // The type pattern covers both names. An empty grid list yields null even for a qualifying
        // session.
        return s.Grids is { Count: > 0 } grids && s.Type is "Qualify" or "Shootout"
            ? new QualifyingSource
            {
                Key = s.Key, Series = s.Series, Code = s.Code, ReportCode = s.ReportCode,
                Description = s.Description, ScheduledDate = s.ScheduledDate, Type = s.Type,
                MeetingDescription = s.Meeting.Description, MeetingDate = s.Meeting.Date,
                EndedTod = s.EndedTod, Grids = grids, Origin = origin
            }
            : null;
    }
}

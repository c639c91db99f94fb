/*
 * Immutable record gathering one session's state: status flags, schedule strings, lengths in
 * seconds and laps, time-of-day values, and nested clock, meeting, track, fastest, grid, category
 * and points views. Each string, collection and nested view defaults to an empty value rather than
 * null.
 */
namespace WeldeRex.Contracts.State;

public sealed record SessionInfo
{
    public bool Active { get; init; }
    public bool Finalized { get; init; }
    public string Key { get; init; } = "";
    public string Code { get; init; } = "";
    public string ReportCode { get; init; } = "";
    public string Series { get; init; } = "";
    public string SeriesShort { get; init; } = "";
    public string Description { get; init; } = "";
    public string Type { get; init; } = "";
    public bool IsRace { get; init; }
    public string ScheduledDate { get; init; } = "";
    public string ScheduledStart { get; init; } = "";
    public int LengthS { get; init; }
    public int LengthLaps { get; init; }
    public string Status { get; init; } = "";
    public string SubStatus { get; init; } = "";
    public ClockInfo Clock { get; init; } = new();
    public double StartedTod { get; init; }
    public bool Formation { get; init; }
    public double RaceStartTod { get; init; }
    public double EndedTod { get; init; }
    public double LastTod { get; init; }
    public MeetingView Meeting { get; init; } = new();
    public TrackView Track { get; init; } = new();
    /// <summary>
    /// Each instance gets its own empty dictionary by default, but record equality compares this
    /// collection by reference rather than by contents.
    /// </summary>
    public IReadOnlyDictionary<string, string> Classes { get; init; } = new Dictionary<string, string>();
    public FastestView Fastest { get; init; } = new();
    public int Entries { get; init; }

    public IReadOnlyList<GridView> Grids { get; init; } = [];
    public CategoryView Category { get; init; } = new();
    public SessionGridView Grid { get; init; } = new();
    public PointsView Points { get; init; } = new();

    /// <summary>
    /// These are separate from Grid and Points, so a 'with' copy that replaces either view keeps
    /// the old version string unless it is set too.
    /// </summary>
    public string GridVersion { get; init; } = "";
    public string PointsVersion { get; init; } = "";
}

/*
 * Immutable snapshot of one simulator session: clock, track layout, driver slots and weather, all
 * set through init-only properties so a changed state is a new instance made with a
 * with-expression. Record equality compares SectorStarts by list reference, not by contents.
 */
using WeldeRex.Connectors.Sims.Games;

namespace WeldeRex.Connectors.Sims.Model;

public sealed record SimSession
{
    public SimId Sim            { get; init; }
    public string SessionId      { get; init; } = "";
    public string Type           { get; init; } = "Practice";  // Practice/Qualify/Race
    public string Name           { get; init; } = "";
    /// <summary>
    /// Exact, case-sensitive match, so "race" or "RACE" gives false.
    /// </summary>
    public bool   IsRace         => Type == "Race";

    public double Time           { get; init; }   // current clock, seconds
    public double? TimeRemain    { get; init; }
    public double? Duration      { get; init; }
    public int?   Laps           { get; init; }
    public SimPhase Phase        { get; init; }

    public string Track          { get; init; } = "";
    public string Layout         { get; init; } = "";
    public string TrackKey       { get; init; } = "";
    public double TrackLengthM   { get; init; }
    /// <summary>
    /// Defaults to an empty array, not null, so it can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<double> SectorStarts { get; init; } = [];
    public double? PitSpeedKph   { get; init; }

    /// <summary>
    /// Both slots default to -1 when none is set, so check before using them as an index.
    /// </summary>
    public int    PlayerSlot     { get; init; } = -1; // the local driver's slot
    public int    FocusedSlot    { get; init; } = -1; // what the broadcast camera shows
    public bool   Replay         { get; init; }
    public bool   Paused         { get; init; }
    public bool   Online         { get; init; }
    public string Server         { get; init; } = "";

    public double? AirTemp       { get; init; }
    public double? TrackTemp     { get; init; }
}

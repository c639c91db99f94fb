namespace WeldeRex.Server.Timing;

/// <summary>
/// One folder offered in the builder's pick list.
/// </summary>
public sealed record BuildFolder
{
    /// <summary>Each log folder these files were found under.</summary>
    public IReadOnlyList<string> Folders { get; init; } = [];

    /// <summary>How the pick list names it.</summary>
    public string Label     { get; init; } = "";

    /// <summary>The folder to show it under.</summary>
    public string Where     { get; init; } = "";

    /// <summary>How many session files live there.</summary>
    public int Files        { get; init; }

    /// <summary>The most recent among them.</summary>
    public DateTime NewestUtc { get; init; }
}

/// <summary>
/// One session log's row in the build status, carried from the queued state through to its outcome.
/// </summary>
public sealed record BuildSessionView
{
    /// <summary>
    /// The log file's name, as the same filename may be found under several folders.
    /// </summary>
    public string File      { get; init; } = "";

    /// <summary>The engine that wrote this file.</summary>
    public string Source    { get; init; } = "";

    /// <summary>Folders this filename was found under.</summary>
    public IReadOnlyList<string> Sources { get; init; } = [];

    public string Name      { get; init; } = "";
    /// <summary>
    /// Every row starts out as queued until the build takes it up.
    /// </summary>
    public string State     { get; init; } = "queued";
    public double Progress  { get; init; }
    /// <summary>
    /// Why holds the text that explains the current state, empty when there is nothing to say.
    /// </summary>
    public string Why       { get; init; } = "";
    public IReadOnlyList<string> Reports { get; init; } = [];
}

/// <summary>
/// One race weekend the build groups sessions into, tracked by meeting and category.
/// </summary>
public sealed record BuildWeekendView
{
    public string Meeting    { get; init; } = "";
    public string Category   { get; init; } = "";
    public string State      { get; init; } = "queued";
    public string Why        { get; init; } = "";
}

/// <summary>
/// The whole build as the dashboard polls it, idle with empty lists before any build has started.
/// </summary>
public sealed record BuildStatusView
{
    public string State       { get; init; } = "idle";
    public string Label       { get; init; } = "";
    public IReadOnlyList<string> Folders { get; init; } = [];
    /// <summary>
    /// Both times stay null until the build actually starts or finishes.
    /// </summary>
    public DateTime? StartedUtc  { get; init; }
    public DateTime? FinishedUtc { get; init; }
    public IReadOnlyList<BuildSessionView> Sessions { get; init; } = [];
    public IReadOnlyList<BuildWeekendView> Weekends { get; init; } = [];
    public string Output      { get; init; } = "";
}

using Spreadsheet;
using WeldeRex.Contracts.State;

namespace WeldeRex.Reports.Analysis;

/// <summary>
/// One row of a class's championship standings.
/// </summary>
public sealed class ChampionshipRow
{
    public int Pos { get; set; }
    public string Driver { get; init; } = "";
    public string Number { get; init; } = "";
    public string Class { get; init; } = "";
    /// <summary>
    /// Null when there is no standing before this meeting.
    /// </summary>
    public int? Before { get; init; }
    /// <summary>
    /// Points per race; null entries are races with no points recorded.
    /// </summary>
    public IReadOnlyList<int?> Races { get; init; } = Array.Empty<int?>();
    public int Weekend { get; init; }
    public int Adjust { get; init; }
    public int Total { get; init; }
    /// <summary>
    /// Settable after construction, like Pos; null when there is no earlier position to compare.
    /// </summary>
    public int? Move { get; set; }
}

/// <summary>
/// One driver in one class: the points per round and the total.
/// </summary>
public sealed class RoundPointsRow
{
    public string Number { get; init; } = "";
    public string Driver { get; init; } = "";
    public string Class { get; init; } = "";
    public IReadOnlyList<int?> Races { get; init; } = Array.Empty<int?>();
    /// <summary>
    /// Finish labels for each round; a string so that statuses can stand in for positions.
    /// </summary>
    public IReadOnlyList<string> Finish { get; init; } = Array.Empty<string>();
    public int Points { get; init; }
}

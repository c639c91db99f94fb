using System.Text.Json.Serialization;
using SessionReports;
using WeldeRex.Reports.Analysis;

namespace WeldeRex.Reports.Pages;

/// <summary>One page (card) of a section report: title, sub-line, HTML body, the definitions it rests on and its group.</summary>
internal sealed record PageSpec
{
    public string Title { get; set; } = "";
    public string Sub { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>The numbers of the metric definitions the page uses.</summary>
    public IReadOnlyList<int> Metrics { get; set; } = [];
    /// <summary>The heading the page sits under in the contents; empty for the session's own pages.</summary>
    public string Group { get; set; } = "";
}

/// <summary>One section of the template weekend report, with its anchor id and category.</summary>
internal sealed record SectionEntry(SectionContent Placed, string Id, string Category);

/// <summary>
/// The interactive lap chart of one session: every timed lap of every car, by lap and by time of day, with the
/// safety-car and red-flag periods; serialised into the page and drawn by the page script.
/// </summary>
internal sealed record ChartData
{
    [JsonPropertyName("cars")] public IReadOnlyList<ChartCar> Cars { get; init; } = [];
    /// <summary>Safety-car periods as [from, to] times of day.</summary>
    [JsonPropertyName("sc")] public IReadOnlyList<double[]> Sc { get; init; } = [];
    [JsonPropertyName("red")] public IReadOnlyList<double[]> Red { get; init; } = [];

    /// <summary>One car's laps: [lap, time, time of day at the line, 1 for an in/out lap, 1 under safety car].</summary>
    internal sealed record ChartCar(
        [property: JsonPropertyName("n")] string Number,
        [property: JsonPropertyName("d")] string Driver,
        [property: JsonPropertyName("c")] string Class,
        [property: JsonPropertyName("t")] bool Team,
        [property: JsonPropertyName("l")] IReadOnlyList<double[]> Laps);

    /// <summary>Null when no car has a timed lap.</summary>
    public static ChartData? LapChart(SessionReportModel model)
    {
        SessionData d = model.Data;
        HashSet<string> team = new(d.Snapshot.Team.Cars, StringComparer.Ordinal);
        List<ChartCar> cars = [];
        foreach ((string number, CompetitorData c) in d.Competitors.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            List<double[]> laps = d.Laps.TryGetValue(number, out var ls)
                ? [.. ls.Where(l => l.Time > 0 && !l.Invalid).Select(l => new[] { l.Lap, Math.Round(l.Time, 3), Math.Round(l.Tod, 1), l.PitIn || l.OutLap ? 1.0 : 0.0, l.Sc ? 1.0 : 0.0 })]
                : [];
            if (laps.Count > 0) cars.Add(new ChartCar(number, c.Driver, c.Class, team.Contains(number), laps));
        }
        if (cars.Count == 0) return null;
        return new ChartData
        {
            Cars = cars,
            Sc = [.. d.Snapshot.ScPeriods.Select(p => new[] { p.Start, p.End ?? p.Start })],
            Red = [.. d.Snapshot.RedPeriods.Select(p => new[] { p.Start, p.End ?? p.Start })],
        };
    }
}

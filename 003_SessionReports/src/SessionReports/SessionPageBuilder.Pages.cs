using System.Collections;
using System.Text;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;

namespace SessionReports;

internal sealed partial class SessionPageBuilder
{
    /// <summary>The session as the shared pages read it: the field in classification order, the cars, the kind and the fastest splits.</summary>
    private sealed record SessionView(IReadOnlyList<string> Order, IReadOnlyDictionary<string, CarView> Cars, bool IsRace, FastestView Fastest);

    private SessionView Session => new([.. sessionReport.Data.Snapshot.Field.Select(c => c.Number)], sessionReport.Data.Snapshot.Cars,
        S.IsRace || sessionReport.Kind == "R", S.Fastest);

    /// <summary>The practice pages: times and sectors, micro sectors, ideal laps and the lap chart.</summary>
    private IEnumerable<PageSpec> EnumerateSummaryPages()
    {
        QualiSession q = sessionReport.Practice!.Sectors;
        yield return BuildSectorTablePage(q, "Times and sectors");
        if (q.Nseg > 0) yield return BuildMicroSectorPage(q);
        yield return BuildIdealLapPage(q, "Ideal laps");
        if (BuildLapChartPage("Lap times across the session", "every timed lap · Lap or Time of day", "", [42, 43]) is { } chart) yield return chart;
        yield return BuildLapsPage();
    }

    /// <summary>The qualifying pages: classification with sectors, micro sectors, ideal laps, sector loss and the lap chart.</summary>
    private IEnumerable<PageSpec> EnumerateQualiPages()
    {
        QualiSession q = sessionReport.Quali!;
        yield return BuildSectorTablePage(q, "Qualifying classification");
        if (q.Nseg > 0) yield return BuildMicroSectorPage(q);
        yield return BuildIdealLapPage(q, "Ideal laps");
        yield return BuildSectorLossPage(q);
        if (BuildLapChartPage("Lap times across the session", "every timed lap · Lap or Time of day", "", [29, 30]) is { } chart) yield return chart;
    }

    /// <summary>The pages every kind of session gets: sectors, speed traps, pit stops and track limits.</summary>
    private IEnumerable<PageSpec> EnumerateSharedPages()
    {
        if (sessionReport.Kind == "R" && BuildSectorsPage() is { } sectors) yield return sectors;
        yield return BuildSpeedTrapPage();
        yield return BuildPitStopPage();
        yield return BuildKerbHopPage();
    }

    /// <summary>The championship standings after this race, from the feed's points; empty when it sends none.</summary>
    private string BuildChampionshipTable()
    {
        PointsView points = S.Points;
        if (points is null) return "";
        var filter = new PointsFilter { Points = points };
        List<PointsDriverView> drivers = [.. points.Drivers.Where(filter.HasPoints).OrderBy(d => d.Pos)];
        if (drivers.Count == 0) return "";
        var t = new StringBuilder("<h3>Championship after this race</h3><table><tr><th class='l'>Pos</th><th class='l'>Driver</th><th class='l'>Car</th><th class='c'>Before</th><th class='c'>Move</th><th>This race</th><th>Total</th></tr>");
        foreach (PointsDriverView d in drivers)
        {
            int total = (points.Source == "ended" ? d.Total : d.LiveTotal ?? d.Total) ?? 0;
            string car = d.Cars.FirstOrDefault() ?? "";
            t.Append($"<tr {CarRowAttributes(car, d.Pos == 1)}><td class='pos'>{d.Pos}</td><td class='drv'>{HtmlFormat.Esc(d.Driver)}</td><td class='no'>{(car.Length > 0 ? "#" + HtmlFormat.Esc(car) : "")}</td>")
                .Append($"<td class='c'>{HtmlFormat.IntOrDash(d.PosBefore)}</td><td class='c'>{HtmlFormat.Signed(d.DeltaPos)}</td><td>{HtmlFormat.IntOrDash(d.ThisRace)}</td><td><b>{total}</b></td></tr>");
        }
        return t.Append("</table>").ToString();
    }

    /// <summary>One page per team car in this session's category: every lap it ran, with its sectors, position and flags.</summary>
    private IEnumerable<PageSpec> TeamCarPages()
    {
        // A car listed for another category in the team-car settings gets no page here.
        IEnumerable<string> cars = sessionReport.Data.Snapshot.Team.Cars.Where(n => sessionReport.Data.Competitors.ContainsKey(n)
            && (!reportOptions.TeamCarCategories.TryGetValue(n, out string? cat) || cat.Length == 0 || string.Equals(cat, Short, StringComparison.OrdinalIgnoreCase)));
        foreach (string n in cars)
        {
            if (!sessionReport.Data.Snapshot.Cars.TryGetValue(n, out CarView? car) || car.Laps is not { Count: > 0 } laps) continue;
            double best = laps.Where(l => l.Time is > 0 && !l.Invalid).Select(l => l.Time!.Value).DefaultIfEmpty(0).Min();
            var t = new StringBuilder("<table><tr><th class='c'>Lap</th><th>Time</th><th>S1</th><th>S2</th><th>S3</th><th class='c'>Pos</th><th>Gap</th><th class='l'>Driver</th><th class='l'>Note</th></tr>");
            foreach (LapView l in laps)
            {
                string note = string.Join(" · ", new[] { l.InLap ? "in" : "", l.OutLap ? "out" : "", l.Sc ? "SC" : "", l.Red ? "red" : "", l.Invalid ? "deleted" : "" }.Where(x => x.Length > 0));
                t.Append($"<tr><td class='c'>{l.Lap}</td><td class='{(l.Time is { } lt && lt == best ? "sb" : "")}'>{HtmlFormat.LapTime(l.Time)}</td>")
                    .Append($"<td>{HtmlFormat.Fixed(l.S1, "0.000")}</td><td>{HtmlFormat.Fixed(l.S2, "0.000")}</td><td>{HtmlFormat.Fixed(l.S3, "0.000")}</td>")
                    .Append($"<td class='c'>{(l.Pos > 0 ? HtmlFormat.Int(l.Pos) : "–")}</td><td>{HtmlFormat.GapOrLaps(l.GapLead, l.GapLeadLaps, l.Pos == 1)}</td>")
                    .Append($"<td class='l'>{HtmlFormat.Esc(SessionData.Name(l.Driver))}</td><td class='l'>{HtmlFormat.Esc(note)}</td></tr>");
            }
            t.Append("</table>");
            yield return new PageSpec
            {
                Title = $"Car #{n} — every lap",
                Sub = HtmlFormat.Esc(DriverNames(n)) + $" · {laps.Count} laps · best {HtmlFormat.LapTime(best > 0 ? best : null)}",
                Body = HtmlFormat.Scroll(t.ToString()),
                Metrics = [29, 30],
            };
        }
    }

    /// <summary>The team-car pages, enumerated afresh on every pass.</summary>
    private sealed class SessionPageEnumerator(int state) : IEnumerable<PageSpec>
    {
        public SessionPageBuilder owner = null!;

        public IEnumerator<PageSpec> GetEnumerator() => owner.TeamCarPages().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

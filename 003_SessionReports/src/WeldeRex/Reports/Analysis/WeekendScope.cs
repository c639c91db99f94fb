/*
 * Chooses which category weekends to show for a meeting and which categories are left out. For
 * groups the sessions by category key and flags each group that has a team car. It returns an
 * empty list if the requested category is absent. Otherwise it keeps every group when the setting
 * is "all", and narrows the groups for any other setting. It then builds one WeekendModel per kept
 * group. LeftOut takes the models For returned and lists the remaining distinct categories, sorted
 * by category order and then short name.
 */
using System.Runtime.InteropServices;
using WeldeRex.Contracts.State;

namespace WeldeRex.Reports.Analysis;

public static class WeekendScope
{
    public const string Ours = "ours";
    public const string All = "all";

    /// <summary>
    /// True when any session has a team car number in its field list or among its cars still in the
    /// session.
    /// </summary>
    public static bool HasTeamCar(IEnumerable<SessionReportModel> sessions) =>
        sessions.Any(s =>
        {
            SessionSnapshot d = s.Data.Snapshot;
            // A session whose team has no cars cannot match, so it is skipped before the set is
            // built.
            if (d.Team.Cars.Count == 0)
                return false;
            HashSet<string> team = new(d.Team.Cars, StringComparer.Ordinal);
            return d.Field.Any(c => team.Contains(c.Number)) || d.Cars.Values.Any(c => c.InSession && team.Contains(c.Number));
        });

    public static IReadOnlyList<WeekendModel> For(string categoryKey, IEnumerable<SessionReportModel> meeting, string setting)
    {
        List<(string Key, CategoryInfo Cat, List<SessionReportModel> All, bool HasTeam)> groups = meeting.GroupBy(m => m.Category.Key, StringComparer.Ordinal)
                                                                                      .Select(g => (g.Key, g.First().Category, g.ToList(), HasTeamCar(g)))
                                                                                      .ToList();
        (string Key, CategoryInfo Cat, List<SessionReportModel> All, bool HasTeam) view = groups.FirstOrDefault(g => g.Key == categoryKey);
        // A key missing from the meeting yields the default tuple, whose list is null.
        if (view.All is null)
            return [];
        // Any setting other than "all", including "ours", takes the narrowed branch.
        List<(string Key, CategoryInfo Cat, List<SessionReportModel> List, bool HasTeam)> scoped = setting switch
        {
                WeekendScope.All => groups,
                // a plain single-car entry keeps its own column, carless as it is; only the teams that
                // actually run the category, with their own car attached, share the field
                _ => view.HasTeam ? groups.Where(g => g.HasTeam).ToList() : [view]
        };
        List<WeekendModel> covered = [];
        // Groups without a team car get sort key 1 and so come after team groups.
        covered.AddRange(scoped.OrderBy(g => !g.HasTeam ? 1 : 0)
                               .ThenBy(g => g.Cat.Order)
                               .ThenBy(g => g.Cat.Short, StringComparer.Ordinal)
                               .Select(g => WeekendModel.Build(g.Cat, g.List)));
        return covered;
    }

    public static IReadOnlyList<CategoryInfo> LeftOut(IEnumerable<SessionReportModel> meeting,
                                                      IEnumerable<WeekendModel> covered)
    {
        HashSet<string> shown = covered.Select(w => w.Category.Key)
                                       .ToHashSet(StringComparer.Ordinal);
        List<CategoryInfo> apart = [];
        apart.AddRange(meeting.Select(m => m.Category)
                              .Where(c => !shown.Contains(c.Key))
                              .DistinctBy(c => c.Key)
                              .OrderBy(c => c.Order)
                              .ThenBy(c => c.Short, StringComparer.Ordinal));
        return apart;
    }
}

using Spreadsheet;
using WeldeRex.Contracts.State;

namespace WeldeRex.Reports.Analysis;

/// <summary>
/// Reconciles "all your cars" with the championship the session belongs to: a team's
/// cars are narrowed to those whose catalogued category is the class the catalogue
/// resolves for the session.
/// </summary>
public static class TeamCarScope
{
    /// <summary>
    /// The cars of <paramref name="teamCars"/> whose class belongs to the session's own
    /// championship. A car with no catalogued category is kept — the scope narrows what is
    /// known to be wrong rather than guessing. When <paramref name="categories"/> is empty
    /// the team list is returned untouched.
    /// </summary>
    public static IReadOnlyList<string> For(
        SessionInfo session,
        IReadOnlyList<string> teamCars,
        IReadOnlyDictionary<string, string> categories,
        CategoryCatalog catalog)
    {
        // An empty category map or team list returns the team list unchanged, the same instance.
        if (categories is null || categories.Count == 0 || teamCars.Count == 0) return teamCars;

        // No championship to narrow to: say nothing rather than rule cars out.
        if (session.Series.Length == 0 && session.SeriesShort.Length == 0 && session.Description.Length == 0)
            return teamCars;

        CategoryInfo? category = null;
        var kept = new List<string>(teamCars.Count);
        foreach (var car in teamCars)
        {
            // A car with no or blank category is always kept, because nothing is known against it.
            if (!categories.TryGetValue(car, out var full) || string.IsNullOrWhiteSpace(full))
            {
                kept.Add(car);
                continue;
            }
            // Resolved lazily, once, and only when some car has a category to compare.
            category ??= catalog.Resolve(session);
            if (Matches(category, full)) kept.Add(car);
        }

        // Handing back the original list when nothing was dropped lets callers detect no change by
        // reference.
        return kept.Count == teamCars.Count ? teamCars : kept;
    }

    /// <summary>
    /// Whether <paramref name="want"/> names <paramref name="category"/>: its short name,
    /// name or key, in any case.
    /// </summary>
    public static bool Matches(CategoryInfo category, string want)
    {
        // Only the wanted name is trimmed; the catalogue's names are compared as stored.
        want = want.Trim();
        return string.Equals(category.Short, want, StringComparison.OrdinalIgnoreCase)
            || string.Equals(category.Name, want, StringComparison.OrdinalIgnoreCase)
            || string.Equals(category.Key, want, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A car-scope function that applies <see cref="For"/>, bound to a copy of the given
    /// categories and the catalogue.
    /// </summary>
    public static Func<SessionInfo, IReadOnlyList<string>, IReadOnlyList<string>>? Scope(
        IReadOnlyDictionary<string, string> categories,
        CategoryCatalog catalog)
    {
        // A null scope means no narrowing applies, so callers can skip it entirely.
        if (categories is null || categories.Count == 0) return null;
        // A snapshot copy, so later changes to the caller's map do not alter the returned
        // function.
        var copy = new Dictionary<string, string>(categories, StringComparer.Ordinal);
        return (session, cars) => For(session, cars, copy, catalog);
    }

    /// <summary>
    /// <paramref name="snap"/> with its car list narrowed to the event's own class. The
    /// unnarrowed list is kept in the team's full car list when cars were dropped.
    /// </summary>
    public static SessionSnapshot Narrow(
        SessionSnapshot snap,
        IReadOnlyDictionary<string, string> categories,
        CategoryCatalog catalog)
    {
        // Narrowing starts from the full list kept by an earlier narrow when present, so repeated
        // calls never narrow an already narrowed list.
        var all = snap.Team.AllCars is { Count: > 0 } linked ? linked : snap.Team.Cars;
        var scoped = For(snap.Session, all, categories, catalog);
        // Unchanged cars return the same snapshot instance.
        if (scoped.SequenceEqual(snap.Team.Cars, StringComparer.Ordinal)) return snap;
        return snap with
        {
            Team = snap.Team with
            {
                Cars = scoped,
                AllCars = scoped.Count == all.Count ? null : all,
            },
        };
    }
}

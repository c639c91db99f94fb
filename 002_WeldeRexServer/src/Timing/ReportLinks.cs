using WeldeRex.Contracts;
using WeldeRex.Contracts.State;

namespace WeldeRex.Server.Timing;

/// <summary>
/// Resolves the <see cref="ReportLink"/> pair for a <see cref="SessionSnapshot"/>, consulting
/// providers in descending <see cref="IReportLinkProvider.Order"/> and returning the first
/// non-null link per slot. Falls back to the shared coming-soon singletons for empty slots.
/// </summary>
public sealed class ReportLinks
{
    /// <summary>
    /// These instances are shared across every snapshot, so callers can compare by reference to
    /// detect the placeholder. The null URL and false flag mark them as not yet available.
    /// </summary>
    public static readonly ReportLink SessionComingSoon = new(null, "Report coming soon", false);
    public static readonly ReportLink WeekendComingSoon = new(null, "Weekend report coming soon", false);

    private readonly IReadOnlyList<IReportLinkProvider> _providers;

    /// <summary>
    /// Providers are sorted by <see cref="IReportLinkProvider.Order"/> descending once at
    /// construction so <see cref="For"/> can walk them without re-sorting per request.
    /// </summary>
    public ReportLinks(IEnumerable<IReportLinkProvider> providers)
    {
        var sorted = new List<IReportLinkProvider>();
        // OrderByDescending is a stable sort, so providers with equal Order keep their
        // registration order.
        sorted.AddRange(providers.OrderByDescending(p => p.Order));
        _providers = sorted;
    }

    /// <summary>
    /// Returns the (session, weekend) link pair for the snapshot. Each slot is independent.
    /// </summary>
    public (ReportLink Session, ReportLink Weekend) For(SessionSnapshot snapshot)
    {
        // Providers are evaluated lazily and in order, so providers after the first non-null link
        // are not asked for a session link. The weekend lookup walks the list again on its own.
        ReportLink session = _providers.Select(p => p.Session(snapshot)).FirstOrDefault(l => l is not null) ?? SessionComingSoon;
        ReportLink weekend = _providers.Select(p => p.Weekend(snapshot)).FirstOrDefault(l => l is not null) ?? WeekendComingSoon;
        return (session, weekend);
    }
}

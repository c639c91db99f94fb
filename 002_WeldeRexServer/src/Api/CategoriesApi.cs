using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using WeldeRex.Contracts.State;
using WeldeRex.Reports.Analysis;
using WeldeRex.Server.Settings;
using WeldeRex.Server.Timing;

namespace WeldeRex.Server.Api;

/// <summary>
/// The category catalogue behind the session card's <b>Category</b>
/// picker ("/api/categories") - the choices a site records against, each
/// with the usual field values:
/// <code>{"key":"GT4EU","short":"GT4","name":"GT4 Europe","match":[…]}</code>
/// Categories seen in the live session, its history, the reports and the
/// recordings but missing from the catalogue are offered as well.
/// </summary>
public static class CategoriesApi
{
    /// <summary>A category from the catalogue.</summary>
    public const string SourceFile = "file";

    /// <summary>
    /// A category seen in a session, report or recording but not in the
    /// catalogue. Offered as well, so the picker holds the category without
    /// needing a catalogue update first.
    /// </summary>
    public const string SourceSeen = "seen";

    public static void MapCategoriesApi(this WebApplication app)
    {
        var watched = new RecordingWatch(app.Services);

        // The settings store asks for the seen categories through this
        // delegate once the application has started.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            var settings = app.Services.GetService<WeldeRex.Server.Settings.SettingsStore>();
            if (settings != null)
            {
                // Hands over the method group, not a list, so each read of SeenCategories collects
                // afresh from timing, reports and the last recording scan.
                settings.SeenCategories = watched.Now;
            }
        });

        app.MapGet("/api/categories", async (WeldeRex.Server.Settings.SettingsStore settings) =>
        {
            // Rescans recordings on every request so a recording added since the last call shows
            // up; a failed scan keeps the previous list.
            await watched.RefreshRecordingsAsync().ConfigureAwait(false);
            return CategoriesApi.Json(CategoriesApi.Body(settings.Categories, watched.Now()));
        });
    }

    /// <summary>
    /// The categories for the picker as JSON: every category in the catalog,
    /// followed by any series-description text the server has observed but
    /// isn't in the catalog - flagged "source":"seen" so the picker shows it
    /// alongside the known ones without the page having to tell them apart by
    /// shape.
    /// </summary>
    public static JsonObject Body(CategoryCatalog catalog, IEnumerable<string>? seen = null)
    {
        var list = new JsonArray();
        foreach (CategoryInfo lc in catalog?.Known ?? [])
        {
            var match = new JsonArray();
            foreach (string term in lc.Match)
            {
                match.Add(term);
            }

            list.Add(new JsonObject
            {
                ["key"] = lc.Key,
                ["short"] = lc.Short,
                ["name"] = lc.Name,
                ["match"] = match,
                ["source"] = SourceFile
            });
        }

        // Appended after the catalogue entries, so known categories always come first and seen
        // ones follow in sorted order.
        foreach (string line in CategoriesApi.SeenOnly(catalog, seen))
        {
            list.Add(new JsonObject
            {
                ["key"] = line.ToUpperInvariant(),
                ["short"] = line,
                ["name"] = line,
                ["match"] = new JsonArray(),
                ["source"] = SourceSeen
            });
        }

        return new JsonObject { ["categories"] = list };
    }

    /// <summary>
    /// The seen texts for the picker: the observed texts the catalog does
    /// not find, sorted, with blanks and duplicates (ignoring case) dropped.
    /// </summary>
    public static IReadOnlyList<string> SeenOnly(CategoryCatalog catalog, IEnumerable<string>? seen)
    {
        // Case-insensitive keys drop "gt4" after "GT4", and the first spelling met is the one kept
        // and shown.
        var result = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string category in seen ?? [])
        {
            string text = (category ?? "").Trim();
            if (text.Length == 0)
            {
                continue;
            }

            // A text the catalogue can resolve is already offered as a catalogue entry, so only
            // unmatched texts get through.
            if (catalog?.Find(text) == null)
            {
                result.TryAdd(text, text);
            }
        }

        return result.Values.ToArray();
    }

    /// <summary>
    /// The session category's short name as the catalogue has it today -
    /// what the shown line is named after, rather than the series text the
    /// session happened to have when it ran.
    /// </summary>
    public static string NameOf(CategoryCatalog catalog, string series, string description)
    {
        // Both parts empty means the session had no category at all, so the catalogue's fallback
        // is not shown for it.
        return series.Length == 0 && description.Length == 0
            ? ""
            : catalog.Resolve(new SessionInfo { Series = series, Description = description }).Short;
    }

    private static IResult Json(JsonNode node) => Results.Content(
        node.ToJsonString(),
        "application/json; charset=utf-8",
        Encoding.UTF8);

    /// <summary>
    /// Collects the categories seen in the live session, its history, the
    /// reports and the recordings; the recordings' categories are kept
    /// from their last scan.
    /// </summary>
    private sealed class RecordingWatch
    {
        private readonly IServiceProvider _services;
        /// <summary>
        /// Volatile because the request handler and the settings store can refresh and read this
        /// from different threads; null means no scan has finished yet.
        /// </summary>
        private volatile string[]? _seenCats;

        public RecordingWatch(IServiceProvider services)
        {
            _services = services;
        }

        public async Task RefreshRecordingsAsync()
        {
            RecordingCatalog? recordings = _services.GetService<RecordingCatalog>();
            if (recordings == null)
            {
                return;
            }

            try
            {
                RecordingsView view = await recordings.ViewAsync().ConfigureAwait(false);
                // Replaced whole rather than filled in place, so a reader sees either the old list
                // or the new one, never a half-built one.
                _seenCats = view.Recordings
                    .Select(r => r.Category)
                    .Where(c => c.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
            }
        }

        public IEnumerable<string> Now()
        {
            var names = new List<string>();
            SettingsStore? settings = _services.GetService<SettingsStore>();
            CategoryCatalog catalog = settings?.Categories ?? CategoryCatalog.Empty;
            TimingService? timing = _services.GetService<TimingService>();
            if (timing != null)
            {
                try
                {
                    SessionSnapshot snapshot = timing.Capture(DateTime.UtcNow).Snapshot;
                    // The current session is added only when it carries some series or description
                    // text, otherwise the catalogue's fallback would appear as a seen category.
                    if (snapshot.Session.Series.Length > 0
                        || snapshot.Session.SeriesShort.Length > 0
                        || snapshot.Session.Description.Length > 0)
                    {
                        names.Add(catalog.Resolve(snapshot.Session).Short);
                    }

                    names.AddRange(snapshot.History.Select(h => CategoriesApi.NameOf(catalog, h.Series, h.Description)));
                }
                catch (InvalidOperationException)
                {
                }

                names.AddRange(timing.Reports.All.Select(r => r.Category ?? ""));
            }

            // Only the first call blocks on a scan, for at most three seconds; after that the
            // cached list is used and the request path refreshes it.
            if (_seenCats == null)
            {
                try
                {
                    RefreshRecordingsAsync().Wait(TimeSpan.FromSeconds(3));
                }
                catch (AggregateException)
                {
                }
            }

            names.AddRange(_seenCats ?? []);
            // Blanks are filtered here but duplicates are left for SeenOnly to remove.
            return names.Where(n => n.Length > 0);
        }
    }
}

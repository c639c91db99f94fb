using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using WeldeRex.Contracts;
using WeldeRex.Contracts.State;

namespace WeldeRex.Reports;

public sealed record SessionReportResult
{
    // Where the session went: `<root>/<YYYY-MM-DD> <meeting>/<series> <code> <type>/`.
    public string Directory { get; init; } = "";
    public string RelativeFolder { get; init; } = "";
    public string SessionJsonPath { get; init; } = "";

    // Null when the HTML could not be rendered; `HtmlError` then says why.
    public string? ReportHtmlPath { get; init; }
    public string? HtmlError { get; init; }

    // Set when the session JSON already on disk was richer than this
    // snapshot and was kept instead.
    public string? Skipped { get; init; }
}

// Each session lives in its own folder under the data root, named from the
// session description, and gets two owned files side by side:
//
//     2026-01-23 Winter Meeting/
//         JA1 Q Qualifying/
//             session.json
//             report.html
//
// The session snapshot is written on every dump, because the JSON is the
// session's ground truth.  The report is a rendering of that same snapshot,
// written next to it, so the two are never about different moments.
// `renderHtml: false` keeps just the JSON.

public sealed partial class SessionReportWriter
{
    readonly ReportAssets assets;

    public SessionReportWriter(ReportAssets? assets = null)
    {
        // Without assets the report renders with ReportAssets.None.
        this.assets = assets ?? ReportAssets.None;
    }

    [GeneratedRegex("[<>:\"/\\\\|?*\\x00-\\x1f]+", RegexOptions.CultureInvariant)]
    private static partial Regex Unsafe();

    public SessionReportResult Write(SessionSnapshot snapshot, string dataRoot,
        DateTime generatedUtc, IReadOnlyList<string>? dataQuality = null,
        bool renderHtml = true)
    {
        var (meeting, session) = FolderNames(snapshot);
        var folder = Path.Combine(Path.GetFullPath(dataRoot), meeting, session);
        Directory.CreateDirectory(folder);

        var jsonPath = Path.Combine(folder, "session.json");

        // A finalised session is never rewritten thinner: the thinner copy
        // is refused and the file on disk, with the report beside it, kept.
        var kept = KeepExisting(snapshot, jsonPath);
        if (kept != null)
        {
            // The existing report is only reported if it is already there; nothing is rendered for
            // a kept session.
            return new SessionReportResult
            {
                Directory = folder,
                RelativeFolder = meeting + "/" + session,
                SessionJsonPath = jsonPath,
                ReportHtmlPath = File.Exists(Path.Combine(folder, "report.html"))
                    ? Path.Combine(folder, "report.html")
                    : null,
                Skipped = $"{meeting}/{session}: {kept}",
            };
        }

        // The JSON is written before the report is rendered, so a render failure below never loses
        // it.
        AtomicWriteText(jsonPath, SessionJson(snapshot));

        if (!renderHtml)
        {
            return new SessionReportResult
            {
                Directory = folder,
                RelativeFolder = meeting + "/" + session,
                SessionJsonPath = jsonPath,
            };
        }

        string? htmlPath = null;
        string? htmlError = null;
        try
        {
            var html = new SessionReports.ReportWriter(snapshot, assets, generatedUtc, dataQuality).Render();
            htmlPath = Path.Combine(folder, "report.html");
            AtomicWriteText(htmlPath, html);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A report that cannot render must not take the JSON it sits
            // beside with it.
            htmlPath = null;
            htmlError = ex.Message;
        }

        return new SessionReportResult
        {
            Directory = folder,
            RelativeFolder = meeting + "/" + session,
            SessionJsonPath = jsonPath,
            ReportHtmlPath = htmlPath,
            HtmlError = htmlError,
        };
    }

    public string RenderHtml(SessionSnapshot snapshot, DateTime generatedUtc,
        IReadOnlyList<string>? dataQuality = null)
        => new SessionReports.ReportWriter(snapshot, assets, generatedUtc, dataQuality).Render();

    public static (string Meeting, string Session) FolderNames(SessionSnapshot snapshot)
    {
        var session = snapshot.Session;

        // The meeting's own date wins; the scheduled date stands in only when it is empty, so a
        // meeting with neither still gets a folder named from its description.
        var dateRaw = session.Meeting.Date.Length > 0 ? session.Meeting.Date : session.ScheduledDate;
        var meeting = Safe((dateRaw + " " + session.Meeting.Description).Trim(), "meeting");

        // "JA1 - Q - Qualifying" carries the group letter and the type; the
        // session type stands in when the description has no separator.
        var description = session.Description ?? "";
        var cut = description.IndexOf(" - ", StringComparison.Ordinal);
        // Everything after the first " - " is the type, so "JA1 - Q - Qualifying" gives "Q -
        // Qualifying"; the group and code come from their own fields.
        var type = cut >= 0 ? description[(cut + 3)..] : session.Type;
        // When the cleaned name is empty the cleaned session key is used, and "session" when that
        // is empty too.
        var sessionFolder = Safe($"{session.SeriesShort} {session.Code} {type}".Trim(),
            session.Key.Length > 0 ? Safe(session.Key, "session") : "session");

        return (meeting, sessionFolder);
    }

    // Whether this snapshot holds any laps: a lap counter, a field entry
    // with laps done, or a car in the session with laps.
    public static bool HoldsLaps(SessionSnapshot snapshot)
        => snapshot.Counters.Laps > 0
           || snapshot.Field.Any(c => c.LapsDone > 0)
           || snapshot.Cars.Values.Any(c => c.InSession && ((c.Laps?.Count ?? 0) > 0 || c.LapsDone > 0));

    // A snapshot with no laps never replaces a file that holds some, and a
    // snapshot poorer than the one on disk does not either.  Returns why
    // the file was kept, or null when the snapshot may be written.
    public static string? KeepExisting(SessionSnapshot snapshot, string existingJson)
    {
        // With no laps in the snapshot, richness is not compared at all: any file with laps wins,
        // and a lapless file is overwritten.
        if (!HoldsLaps(snapshot))
        {
            return FileHoldsLaps(existingJson)
                ? "finalised with no laps; the session JSON that holds laps was kept"
                : null;
        }

        // An unreadable or missing file gives null here, so it never blocks the write.
        if (SessionRichness.OfFile(existingJson) is not { } old)
        {
            return null;
        }

        var fresh = SessionRichness.Of(snapshot);

        // Equal richness counts as not poorer, so a same-sized dump replaces the file.
        return fresh.IsPoorerThan(old)
            ? $"finalised with less than the session JSON on disk ({fresh} against {old}); the richer one was kept"
            : null;
    }

    // Whether the file on disk holds laps of its own: a lap counter, a field
    // entry with laps done, or a car with laps.  A file that cannot be read
    // holds none.
    public static bool FileHoldsLaps(string sessionJsonPath)
    {
        try
        {
            if (!File.Exists(sessionJsonPath))
            {
                return false;
            }

            using var stream = File.OpenRead(sessionJsonPath);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;

            // These checks read the written names "counters", "laps", "field", "laps_done" and
            // "cars", so they follow the names the serializer options produce.
            if (root.TryGetProperty("counters", out var counters)
                && counters.TryGetProperty("laps", out var lapCounter)
                && lapCounter.ValueKind == JsonValueKind.Number
                && lapCounter.GetInt64() > 0)
            {
                return true;
            }

            if (root.TryGetProperty("field", out var field)
                && field.ValueKind == JsonValueKind.Array
                && field.EnumerateArray().Any(r => r.TryGetProperty("laps_done", out var done)
                                                   && done.ValueKind == JsonValueKind.Number && done.GetInt32() > 0))
            {
                return true;
            }

            return root.TryGetProperty("cars", out var cars)
                   && cars.ValueKind == JsonValueKind.Object
                   && cars.EnumerateObject().Any(c => c.Value.TryGetProperty("laps", out var laps)
                                                      && laps.ValueKind == JsonValueKind.Array
                                                      && laps.GetArrayLength() > 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    public static string SessionJson(SessionSnapshot snapshot)
    {
        var node = NormaliseFloats(JsonSerializer.SerializeToNode(snapshot, ContractInfo.Json)!);
        return node.ToJsonString(ContractInfo.JsonIndented);
    }

    // Rounds every fractional number in the dump to four decimals, so a
    // double such as `2.9999999999563553` is not written with all its
    // digits.  Integers are left as they are.
    static JsonNode NormaliseFloats(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
                // Keys are copied to a list first, because assigning obj[key] while enumerating
                // the object itself would break the enumeration.
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    var replaced = NormaliseFloats(obj[key]!);
                    // Only a new node is assigned back; reassigning the same node to its own
                    // parent would throw.
                    if (!ReferenceEquals(replaced, obj[key]))
                    {
                        obj[key] = replaced;
                    }
                }
                return obj;

            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                {
                    var replaced = NormaliseFloats(arr[i]!);
                    if (!ReferenceEquals(replaced, arr[i]))
                    {
                        arr[i] = replaced;
                    }
                }
                return arr;

            case JsonValue value when value.GetValueKind() == JsonValueKind.Number:
                // Only numbers written with a fraction or an exponent are
                // rounded.
                var raw = value.ToJsonString();
                // A number written as "3" stays an integer even if it fits a double; only ".", "e"
                // or "E" marks it for rounding.
                if (raw.IndexOfAny(['.', 'e', 'E']) < 0 || !value.TryGetValue(out double nd))
                {
                    return value;
                }
                // Rounding 2.99995 away from zero gives 3, not 2.9999; a fresh node replaces the
                // old one in its parent.
                return JsonValue.Create(Math.Round(nd, 4, MidpointRounding.AwayFromZero));

            default:
                return node;
        }
    }

    static string Safe(string value, string fallback)
    {
        // Each run of reserved or control characters becomes one dash, and leading or trailing
        // spaces, dots and dashes are dropped, so "a/b." becomes "a-b".
        var safe = Unsafe().Replace(value, "-").Trim(' ', '.', '-');
        return safe.Length == 0 ? fallback : safe;
    }

    // `File.WriteAllText` truncates in place; writing a temporary file and
    // moving it over the old one keeps a reader from seeing half a file.
    static void AtomicWriteText(string path, string text)
    {
        // The temporary file sits beside the target so the move stays on one volume; a leftover
        // ".tmp" from a failed write is overwritten next time.
        var temp = path + ".tmp";
        // UTF-8 without a byte-order mark.
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }
}

// How much a recorded session has in it, for deciding whether a fresh dump
// would throw that away: the lap rows of the cars in the session, the cars
// with laps, and the laps of the classification.
public readonly record struct SessionRichness(int LapRows, int Cars, int ResultLaps)
{
    public static SessionRichness Of(SessionSnapshot snapshot)
    {
        var cars = snapshot.Cars.Values.Where(c => c.InSession).ToList();

        static int rowsOf(CarView car) => car.Laps?.Count ?? 0;

        var lapRows = cars.Sum(rowsOf);

        // A car counts once whether seen in the cars map, the field, or both, matched by its
        // number compared ordinally.
        var cars2 = cars.Where(c => c.Laps is { Count: > 0 } || c.LapsDone > 0)
                    .Select(c => c.Number)
                    .Concat(snapshot.Field.Where(c => c.LapsDone > 0).Select(c => c.Number))
                    .Distinct(StringComparer.Ordinal)
                    .Count();

        // Negative lap counts in the field count as zero rather than lowering the sum.
        var result = snapshot.Field.Sum(c => Math.Max(0, c.LapsDone));

        return new SessionRichness(lapRows, cars2, result);
    }

    // A missing file is a first write; a file that cannot be read as a
    // snapshot is not a record this code could describe, so it cannot be
    // the richer one and must not block the write either.
    public static SessionRichness? OfFile(string sessionJsonPath)
    {
        try
        {
            if (!File.Exists(sessionJsonPath))
            {
                return null;
            }

            using var stream = File.OpenRead(sessionJsonPath);
            var snapshot = JsonSerializer.Deserialize<SessionSnapshot>(stream, ContractInfo.Json);
            return snapshot is null ? null : Of(snapshot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    // Fewer lap rows is poorer; with as many, fewer cars or fewer result
    // laps is too.
    public bool IsPoorerThan(SessionRichness old)
        => LapRows < old.LapRows
           || (LapRows == old.LapRows && (Cars < old.Cars || ResultLaps < old.ResultLaps));

    public override string ToString() => $"{LapRows} laps, {Cars} cars, {ResultLaps} result laps";
}

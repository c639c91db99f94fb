using Microsoft.Extensions.Logging;
using WeldeRex.Contracts;
using WeldeRex.Contracts.State;
using WeldeRex.Engine;
using WeldeRex.Reports;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WeldeRex.Server.Timing;

/// <summary>
/// Reads the stored qualifying sessions of the meeting on track for the cross-session grid (CFG-003):
/// every finished qualifying or shootout session under the data root whose series and meeting match
/// the one running now, each read from its own folder. No writing. Only the meeting is matched, not
/// the track. A damaged file is skipped with a warning - the grid is as complete as the files are.
/// </summary>
public static class QualifyingStore
{
    /// <summary>Every qualifying session stored for this series and meeting; an empty list when there
    /// are none (a meeting that never qualified, a first run).</summary>
    public static List<QualifyingSource> Load(
        string dataRoot, SessionSnapshot current, ILogger? log = null)
    {
        return Load(new[] { dataRoot }, current, log);
    }

    /// <summary>The same read over several roots (the export root and any extra data directories),
    /// tried in order.</summary>
    public static List<QualifyingSource> Load(
        IEnumerable<string> roots, SessionSnapshot current, ILogger? log = null)
    {
        List<QualifyingSource> sources = new();
        SessionInfo si = current.Session;
        // With no series nothing can match, so the disk is not listed at all.
        if (si.Series.Length == 0)
        {
            return sources;
        }
        List<string> files = new();
        try
        {
            // Every root is searched under the same subfolder, taken from the current session's
            // folder names.
            string subfolder = SessionReportWriter.FolderNames(current).Meeting;
            // Null or empty roots are skipped; a root that is missing the subfolder adds nothing.
            foreach (string root in roots.Where(r => !string.IsNullOrEmpty(r)))
            {
                string session = Path.Combine(Path.GetFullPath(root), subfolder);
                if (!Directory.Exists(session))
                {
                    continue;
                }
                // Inside each stored folder session.json files sort last and the rest sort by
                // ordinal path, so when two files carry the same key, the earlier,
                // non-session.json one is the copy that wins the duplicate check below.
                files.AddRange(Directory.EnumerateDirectories(session)
                    .Where(d => !Path.GetFileName(d).StartsWith('.'))
                    .SelectMany(d => Directory.EnumerateFiles(d, "*.json", SearchOption.TopDirectoryOnly))
                    .OrderBy(f => string.Equals(Path.GetFileName(f), "session.json", StringComparison.OrdinalIgnoreCase))
                    .ThenBy(f => f, StringComparer.Ordinal));
            }
        }
        catch (Exception ex)
        {
            // A listing failure under any root throws away the files already found and returns an
            // empty list, rather than a partial grid.
            log?.LogWarning(ex, "Could not list stored sessions for {Key}", si.Key);
            return sources;
        }
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (string file in files)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(file);
                (string type, string series) = Peek(bytes);
                // Peek reads only the session header, so files of another type or series are
                // dropped before the full parse; the series is compared ignoring case.
                if (!IsQualifyingType(type) || !string.Equals(series, si.Series, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                QualifyingSource? source = Read(bytes);
                // The meeting must match exactly on both description and date, so a source whose
                // meeting is absent, stored as empty strings, only matches a current meeting that
                // is also empty on both.
                if (source is null || source.MeetingDescription != si.Meeting.Description || source.MeetingDate != si.Meeting.Date)
                {
                    continue;
                }
                // The grid must not list one qualifying twice.
                if (seen.Add(source.Key.Length > 0 ? source.Key : file))
                {
                    sources.Add(source);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged here, not the exception, so one bad file costs a
                // single line and the rest are still read.
                log?.LogWarning("Stored session {File} skipped for the grid: {Error}", file, ex.Message);
            }
        }
        return sources;
    }

    /// <summary>Runs the read (disk and deserialisation) off the calling thread and resolves to the
    /// same list, or an empty one on any error.</summary>
    public static Task<List<QualifyingSource>> LoadAsync(
        string dataRoot, SessionSnapshot current, ILogger? log = null)
    {
        return LoadAsync(new[] { dataRoot }, current, log);
    }

    /// <inheritdoc cref="LoadAsync(string, SessionSnapshot, ILogger?)"/>
    public static Task<List<QualifyingSource>> LoadAsync(
        IReadOnlyList<string> roots, SessionSnapshot current, ILogger? log = null)
    {
        // Load already catches per file, so this catch only handles failures outside those loops,
        // such as an exception thrown by the roots enumeration.
        return Task.Run(() =>
        {
            try
            {
                return Load(roots, current, log);
            }
            catch (Exception ex)
            {
                log?.LogWarning(ex, "Stored qualifying sessions for {Key} not read", current.Session.Key);
                return new List<QualifyingSource>();
            }
        });
    }

    private static bool IsQualifyingType(string type)
    {
        return type == "Qualify" || type == "Shootout";
    }

    /// <summary>The session's own type and series, read from the top-level <c>"session"</c> object
    /// only - the matching never needs the whole file. ("" on either when absent.)</summary>
    public static (string Type, string Series) Peek(ReadOnlySpan<byte> json)
    {
        json = WithoutBom(json);
        Utf8JsonReader reader = new(json, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            return ("", "");
        }
        // Only top-level properties are walked; any value that is not the session object is
        // skipped whole, nested content and all.
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            bool isSession = reader.ValueTextEquals("session"u8);
            reader.Read();
            if (!isSession || reader.TokenType != JsonTokenType.StartObject)
            {
                reader.Skip();
                continue;
            }
            string? type = null;
            string? series = null;
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                bool isType = reader.ValueTextEquals("type"u8);
                bool isSeries = reader.ValueTextEquals("series"u8);
                reader.Read();
                if ((isType || isSeries) && reader.TokenType == JsonTokenType.String)
                {
                    // The discard assignment just picks which of the two variables gets the string
                    // value.
                    _ = isType ? type = reader.GetString() : series = reader.GetString();
                    // Reading stops as soon as both type and series are found, so the rest of the
                    // session object is never read.
                    if (type is not null && series is not null)
                    {
                        return (type, series);
                    }
                }
                else
                {
                    reader.Skip();
                }
            }
            // The first session object decides the result even if a later one exists.
            return (type ?? "", series ?? "");
        }
        return ("", "");
    }

    /// <summary>Reads one session file's meeting, schedule and grids; null when it is not a qualifying
    /// session, has no grids at all or has no <c>session</c> object - the caller skips that one
    /// file.</summary>
    public static QualifyingSource? Read(string json)
    {
        return Read(Encoding.UTF8.GetBytes(json));
    }

    /// <inheritdoc cref="Read(string)"/>
    public static QualifyingSource? Read(byte[] bytes)
    {
        ReadOnlySpan<byte> data = WithoutBom(bytes);
        string type = Peek(data).Type;
        if (!IsQualifyingType(type))
        {
            return null;
        }
        // Read calls Peek again so that it can also be used on its own, outside Load; files that
        // are not qualifying never get the full DOM parse.
        JsonObject? session = JsonNode.Parse(data)?["session"]?.AsObject();
        JsonArray? grids = session?["grids"] as JsonArray;
        if (session is null || grids is null || grids.Count == 0)
        {
            return null;
        }
        // Grid entries use the contract's shared JSON options, so their field naming follows the
        // rest of the stored files.
        List<GridView> parsed = grids.Deserialize<List<GridView>>(ContractInfo.Json) ?? new();
        JsonObject? meeting = session["meeting"] as JsonObject;
        return new QualifyingSource
        {
            Key = Str(session, "key"),
            Series = Str(session, "series"),
            Code = Str(session, "code"),
            ReportCode = Str(session, "report_code"),
            Description = Str(session, "description"),
            ScheduledDate = Str(session, "scheduled_date"),
            EndedTod = (session["ended_tod"] as JsonValue)?.TryGetValue<double>(out double tod) == true ? tod : 0,
            Type = type,
            MeetingDescription = meeting is null ? "" : Str(meeting, "description"),
            MeetingDate = meeting is null ? "" : Str(meeting, "date"),
            Grids = parsed,
            Origin = "stored",
        };
    }

    /// <summary>An editor's or a tool's UTF-8 BOM would otherwise defeat the reader in
    /// <see cref="Peek"/> and the parse in <see cref="Read(byte[])"/>.</summary>
    private static ReadOnlySpan<byte> WithoutBom(ReadOnlySpan<byte> json)
    {
        // Only a UTF-8 BOM at the very start is removed; the first three bytes are sliced off and
        // no copy is made.
        return json.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? json[3..] : json;
    }

    private static string Str(JsonObject o, string name)
    {
        // A missing name, a non-string value or a null value all read as an empty string.
        return (o[name] as JsonValue)?.TryGetValue<string>(out string? s) == true && s is not null ? s : "";
    }
}

/*
 * Holds the committee-report options from report-options.json: a team-highlight flag and the
 * per-template section settings. The constructor reads the file once and leniently, Update
 * validates a Team-page body strictly, and both turn the template block into settings through
 * ParseTemplates, which uses Codes for each section list. Update writes the merged options to disk
 * first and only then replaces the in-memory values, all under one lock. ToJson and TemplatesJson
 * give back the same shape the file is written in, and CatalogueJson lists each template with its
 * section defaults.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using WeldeRex.Reports.Templates;

namespace WeldeRex.Server.Timing;

/// <summary>
/// <c>report-options.json</c> — the committee-report toggles. <c>pdf_team_highlight</c> is an optional, backward-compatible
/// bool; the <c>report_templates</c> block is the per-template section selection.
/// </summary>
public sealed class ReportOptionsFile
{
    /// <summary>
    /// One key name is used for reading the file, parsing an update, writing the file and building
    /// JSON, so the shapes cannot drift apart.
    /// </summary>
    public const string TemplatesKey = "report_templates";

    private readonly string path;
    /// <summary>
    /// Guards both fields together, so a reader never sees a new highlight paired with old
    /// templates in the middle of an Update.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// These defaults stay in place when the file is missing, unreadable or malformed.
    /// </summary>
    private bool pdfTeamHighlight = true;
    private ReportTemplateSettings templates = new();

    public ReportOptionsFile(string settingsDir)
    {
        path = Path.Combine(settingsDir, "report-options.json");
        try
        {
            // A read or parse failure, or a root that is not an object, leaves the defaults in
            // place rather than failing construction.
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o)
            {
                // A non-bool value, such as the string "true", is ignored and the default true is
                // kept.
                if (o["pdf_team_highlight"] is JsonValue v && v.TryGetValue(out bool b))
                    pdfTeamHighlight = b;
                // Lenient parsing skips unknown templates, sections and bad values, so one bad
                // entry does not throw away the rest of the block.
                templates = ParseTemplates(o[ReportOptionsFile.TemplatesKey], strict: false).Settings ?? new ReportTemplateSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public bool PdfTeamHighlight
    {
        get { lock (gate) return pdfTeamHighlight; }
    }

    /// <summary>The per-template section selection for the committee reports.</summary>
    public ReportTemplateSettings Templates
    {
        get { lock (gate) return templates; }
    }

    /// <summary>JSON the Team page reads back next time — the file's shape.</summary>
    public JsonObject ToJson()
    {
        lock (gate)
        {
            // This is the same object Update writes, so the Team page reads back exactly what was
            // saved.
            return new JsonObject { ["pdf_team_highlight"] = pdfTeamHighlight, [TemplatesKey] = TemplatesJson(templates) };
        }
    }

    /// <summary>
    /// Validates and persists an update and applies it (next committee report onward, no restart).
    /// Body: <c>pdf_team_highlight</c> bool and/or <c>report_templates</c>
    /// (<c>{ sessions, layouts: { P: { order, hidden, no_explain, shown }, … }, reference_cars, weekend_categories }</c> —
    /// only listed templates deviate from their defaults).
    /// <para>Returns null on success, otherwise the error message.</para>
    /// </summary>
    public string? Update(JsonObject? body)
    {
        // Null means the body did not mention this option, and the current value is kept.
        bool? highlight = null;
        ReportTemplateSettings? templates = null;
        // A JSON null for pdf_team_highlight reads as a missing key here, so it counts as absent
        // rather than as an error.
        if (body?["pdf_team_highlight"] is JsonNode h)
        {
            if (h is not JsonValue v || !v.TryGetValue(out bool b))
                return "pdf_team_highlight must be true or false";
            highlight = b;
        }

        // ContainsKey is true even when the value is JSON null. ParseTemplates(null) then returns
        // default settings, so {"report_templates": null} resets every template to its defaults.
        if (body != null && body.ContainsKey(ReportOptionsFile.TemplatesKey))
        {
            // ParseTemplates validates ids and sections strictly.
            (ReportTemplateSettings? settings, string? error) = ParseTemplates(
                body[ReportOptionsFile.TemplatesKey], strict: true);
            if (error != null)
                return error;
            templates = settings;
        }

        // An empty or null body has nothing to apply and is rejected.
        if (highlight == null && templates == null)
            return "pdf_team_highlight (true or false) or report_templates is needed";

        lock (gate)
        {
            // Options missing from the body are merged from the current values, so the file always
            // holds both keys.
            bool newHighlight = highlight ?? pdfTeamHighlight;
            ReportTemplateSettings newTemplates = templates ?? this.templates;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing to a temp file and moving it over the real path means a failed write
                // never leaves a half-written report-options.json.
                string temp = path + ".tmp";
                JsonObject file = new()
                {
                    ["pdf_team_highlight"] = newHighlight,
                    [TemplatesKey] = TemplatesJson(newTemplates),
                };
                File.WriteAllText(temp, file.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The in-memory values are not touched on failure, so they keep matching what is
                // on disk.
                return "could not save the report options: " + ex.Message;
            }
            // The new values are applied only after the file is saved, and they take effect for
            // the next report.
            pdfTeamHighlight = newHighlight;
            this.templates = newTemplates;
        }

        return null;
    }

    /// <summary>
    /// The settings as a JSON object; layouts carry only the templates that have a layout of their own.
    /// </summary>
    public static JsonObject TemplatesJson(ReportTemplateSettings t)
    {
        JsonObject layouts = new();
        // Walking the catalogue keeps layouts in catalogue order. Any layout id that is not in the
        // catalogue is left out.
        foreach (ReportTemplateInfo ti in ReportTemplates.All)
        {
            if (t.Layouts.TryGetValue(ti.Id, out ReportTemplateLayout? l))
            {
                layouts[ti.Id] = new JsonObject
                {
                    ["order"] = new JsonArray(l.Order.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray()),
                    ["hidden"] = new JsonArray(l.Hidden.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray()),
                    ["no_explain"] = new JsonArray(l.NoExplain.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray()),
                    ["shown"] = new JsonArray(l.Shown.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray()),
                };
            }
        }

        return new JsonObject
        {
            ["sessions"] = t.Sessions,
            ["layouts"] = layouts,
            ["reference_cars"] = new JsonArray(t.ReferenceCars.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray()),
            ["weekend_categories"] = t.WeekendCategories,
        };
    }

    /// <summary>The template catalogue for the Team page: each template's sections with their defaults.</summary>
    public static JsonArray CatalogueJson()
    {
        JsonArray catalogue = new();
        // Each template becomes one object with its id, title and section metadata, so the page
        // can show defaults and which sections are fixed.
        foreach (JsonNode? n in ReportTemplates.All.Select(t => new JsonObject
        {
            ["id"] = t.Id,
            ["title"] = t.Title,
            ["sections"] = new JsonArray(t.Sections.Select(s => (JsonNode)new JsonObject
            {
                ["code"] = s.Code,
                ["title"] = s.Title,
                ["band"] = s.Band,
                ["team_only"] = s.TeamOnly,
                ["fixed"] = s.Fixed,
                ["explain"] = s.Explain,
                ["hidden_by_default"] = s.HiddenByDefault,
            }).ToArray()),
        }))
            catalogue.Add(n);

        return catalogue;
    }

    /// <summary>
    /// Parses the <c>report_templates</c> block (per-template layouts plus the session-selection and weekend-category config).
    /// <c>strict</c> (Team-page save): bad ids/sections and non-list codes are an error naming the
    /// offender. Lenient (file load): unknown templates, sections and values are skipped.
    /// </summary>
    public static (ReportTemplateSettings? Settings, string? Error) ParseTemplates(JsonNode? node, bool strict)
    {
        // A missing block means defaults in both modes.
        if (node == null)
            return (new ReportTemplateSettings(), null);
        if (node is not JsonObject o)
            return strict ? (null, "report_templates must be an object { sessions, layouts }") : (new ReportTemplateSettings(), null);

        // Sessions defaults to "ours". In lenient mode a wrong type or value also falls back to
        // "ours".
        string sessions = "ours";
        if (o["sessions"] is JsonNode sn && sn is JsonValue sv && sv.TryGetValue(out string? st) && st is "ours" or "all")
            sessions = st;
        else if (o["sessions"] != null && strict)
            return (null, "report_templates.sessions must be \"ours\" or \"all\"");

        Dictionary<string, ReportTemplateLayout> layouts = [];
        if (o["layouts"] is JsonObject lo)
        {
            foreach ((string id, JsonNode? lv) in lo)
            {
                // Ids match exactly, so "p" is not the template "P".
                ReportTemplateInfo? info = ReportTemplates.All.FirstOrDefault(t => t.Id == id);
                if (info == null || lv is not JsonObject lj)
                {
                    if (!strict)
                        continue;
                    return (null, info == null
                        ? $"report_templates: there is no template \"{id}\" (P, Q, S, R or RP)"
                        : $"report_templates.layouts.{id} must be an object {{ order, hidden }}");
                }

                (List<string> order, string? oe) = Codes(info, lj["order"], $"{id}.order", strict, allowFixed: true);
                (List<string> hidden, string? he) = Codes(info, lj["hidden"], $"{id}.hidden", strict, allowFixed: false);
                (List<string> noExplain, string? ee) = Codes(info, lj["no_explain"], $"{id}.no_explain", strict, allowFixed: true);
                (List<string> shown, string? se) = Codes(info, lj["shown"], $"{id}.shown", strict, allowFixed: true);
                // Only the first error is reported, checked in the order order, hidden,
                // no_explain, shown.
                string? bad = oe ?? he ?? ee ?? se;
                if (bad != null)
                    return (null, bad);
                // A template whose four lists are all empty is not stored. It keeps its defaults
                // and is left out of TemplatesJson.
                if (order.Count > 0 || hidden.Count > 0 || noExplain.Count > 0 || shown.Count > 0)
                    layouts[id] = new ReportTemplateLayout { Order = order, Hidden = hidden, NoExplain = noExplain, Shown = shown };
            }
        }
        else if (o["layouts"] != null && strict)
            return (null, "report_templates.layouts must be an object of template id → { order, hidden }");

        // The reference-car slots: car numbers, validated strictly on save.
        const int Slots = 2;
        List<string> referenceCars = [];
        if (o["reference_cars"] is JsonArray rc)
        {
            foreach (JsonNode? n in rc)
            {
                // A car number may be a JSON string or an integer. For example, 7 becomes "7", "
                // 12A " is trimmed to "12A", and "12-A" or a value longer than 8 characters is
                // rejected.
                string? raw = n is JsonValue rv ? rv.TryGetValue<string>(out string? rs) ? rs : rv.TryGetValue<int>(out int ri) ? ri.ToString(CultureInfo.InvariantCulture) : null : null;
                string? value = raw?.Trim();
                if (string.IsNullOrEmpty(value) || value.Length > 8 || !value.All(char.IsLetterOrDigit))
                {
                    if (!strict)
                        continue;
                    return (null, $"report_templates.reference_cars: \"{n?.ToJsonString()}\" is not a car number");
                }

                // Duplicates are dropped in both modes before slots are counted. For example,
                // ["7","7","9"] becomes ["7","9"], which passes the two-slot limit.
                if (!referenceCars.Contains(value))
                    referenceCars.Add(value);
            }

            // With three distinct cars, strict mode returns an error and lenient mode keeps the
            // first two.
            if (referenceCars.Count > Slots)
            {
                if (strict)
                    return (null, $"report_templates.reference_cars: at most {Slots} reference cars");
                referenceCars = referenceCars.Take(Slots).ToList();
            }
        }
        else if (o["reference_cars"] != null && strict)
            return (null, "report_templates.reference_cars must be a list of car numbers");

        // Same rule as sessions: only "ours" or "all" is accepted, and "ours" is the default.
        string weekendCategories = "ours";
        if (o["weekend_categories"] is JsonNode wn && wn is JsonValue wv && wv.TryGetValue(out string? wt) && wt is "ours" or "all")
            weekendCategories = wt;
        else if (o["weekend_categories"] != null && strict)
            return (null, "report_templates.weekend_categories must be \"ours\" or \"all\"");

        return (new ReportTemplateSettings { Sessions = sessions, Layouts = layouts, ReferenceCars = referenceCars, WeekendCategories = weekendCategories }, null);
    }

    /// <summary>
    /// Turns one JSON list into known section codes for the template. allowFixed is false only for
    /// hidden, so fixed sections can be ordered, shown or marked no-explain but never hidden.
    /// </summary>
    private static (List<string> Codes, string? Error) Codes(ReportTemplateInfo info, JsonNode? node, string where, bool strict, bool allowFixed)
    {
        List<string> result = [];
        if (node == null)
            return (result, null);
        // In lenient mode a non-list gives an empty list with no error, so that part of the layout
        // is ignored.
        if (node is not JsonArray a)
            return (result, strict ? $"report_templates.layouts.{where} must be a list of section codes" : null);

        foreach (JsonNode? n in a)
        {
            // A non-string entry yields a null code, which matches no section and so counts as
            // unknown.
            string? code = n is JsonValue v && v.TryGetValue(out string? c) ? c : null;
            ReportSectionInfo? s = info.Sections.FirstOrDefault(x => x.Code == code);
            if (s == null || s.Fixed && !allowFixed)
            {
                if (!strict)
                    continue;
                return (result, s != null
                    ? $"report_templates.layouts.{where}: {s.Code} ({s.Title}) is always in the report and cannot be hidden"
                    : $"report_templates.layouts.{where}: \"{code ?? n?.ToJsonString()}\" is not a section of the {info.Title} template");
            }

            // A repeated code keeps its first position. For example, ["B","A","B"] becomes
            // ["B","A"].
            if (!result.Contains(s.Code))
                result.Add(s.Code);
        }

        return (result, null);
    }
}

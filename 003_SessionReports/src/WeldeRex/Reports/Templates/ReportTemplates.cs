using System.Text.Json;
using WeldeRex.Reports.Analysis;
using WeldeRex.Contracts.State;

namespace WeldeRex.Reports.Templates;

/// <summary>
/// The five report templates and the rules for choosing between them.
/// </summary>
public static class ReportTemplates
{
    public const string Practice = "P";
    public const string Qualifying = "Q";
    public const string Shootout = "S";
    public const string Race = "R";
    public const string RaceWithStops = "RP";

    // Band names of the opening and the closing sections.
    public const string OpenBand = "Open";
    public const string DetailBand = "Detail";

    internal const string SectionExplanationsResource = "WeldeRex.Reports.section-explanations.json";

    public static IReadOnlyList<ReportTemplateInfo> All => Templates;

    /// <summary>
    /// An unknown id falls back to the first template, Practice, so a stale or empty id still
    /// yields a report rather than an error.
    /// </summary>
    public static ReportTemplateInfo Get(string id) => Templates.FirstOrDefault(t => t.Id == id) ?? Templates[0];

    /// <summary>Title of a section wherever it appears — the library or another template.</summary>
    public static string TitleOf(string code) => Titles.TryGetValue(code, out var t) ? t : code;

    /// <summary>
    /// The template that fits a data set on its own: by kind, and for a race
    /// whether anyone stopped. A team race with no stops at all is not
    /// "a race with stops", it is a race without them.
    /// </summary>
    public static string For(SessionData d) => d.Kind switch
    {
        Qualifying => Qualifying,
        Shootout => Shootout,
        Race => HadStops(d) ? RaceWithStops : Race,
        _ => Practice
    };

    /// <summary>
    /// Whether the templates apply: not to a session whose timing was taken
    /// from another source. It follows the session itself, so the app and a
    /// publication sent to someone agree.
    /// </summary>
    public static bool Applies(SessionSnapshot snapshot)
        => !snapshot.Session.Meeting.TimingBy.StartsWith("Timing data from ", StringComparison.Ordinal);

    /// <summary>
    /// Whether the race had stops — from the data, not from the kind: a car
    /// shared by several drivers, or at least half the cars stopping.
    /// </summary>
    public static bool HadStops(SessionData d)
    {
        var drivers = 0;
        var withStop = 0;
        foreach (var (number, laps) in d.Laps)
        {
            // A car with no laps is not counted as a driver, so it cannot sway the half-stopped
            // test.
            if (laps.Count == 0) continue;
            drivers++;
            var last = laps[^1].Lap;
            // Only a pit flag before the last lap counts as a stop: a flag on the last lap alone
            // is the car's final entry, so such a car falls back to its stop count in the
            // classification.
            if (!laps.Any(l => l.PitIn && l.Lap < last))
            {
                // No lap before the last carries a pit flag: the stop count
                // in the classification decides.
                if (d.Final.FirstOrDefault(f => f.Number == number) is { PitStops: > 0 }) withStop++;
            }
            else
                withStop++;
            // A car shared by more than one driver has stopped.
            if (laps.Select(l => l.Driver).Distinct().Count() > 1) return true;
        }
        // Half the cars with a counted stop is enough: with 4 cars, 2 stopping gives 4 >= 4, a
        // race with stops; 1 stopping gives 2 < 4, a race without. Cars with no laps count for
        // neither side, and with no laps at all the answer is false.
        return drivers > 0 && withStop * 2 >= drivers;
    }

    private static ReportTemplateInfo T(
        string id, string title,
        string[] main, string[] detail,
        params (string Band, string[] Codes)[] middle)
    {
        var sections = new List<ReportSectionInfo>();
        // Sections come out opening first, then each middle band in the order given, then the
        // detail band; Arrange keeps this order for anything the reader has not placed.
        sections.AddRange(main.Select(c => S(id, c, OpenBand)));
        foreach (var (band, codes) in middle) sections.AddRange(codes.Select(c => S(id, c, band)));
        sections.AddRange(detail.Select(c => S(id, c, DetailBand)));
        return new ReportTemplateInfo(id, title, sections);
    }

    private static ReportSectionInfo S(string template, string code, string band) => new(
        code, ReportSectionTitles.TryGetValue((template, code), out var t) ? t : TitleOf(code),
        band, TeamOnlyCodes.Contains(code), code == "A1", ExplainOf(code, template))
    {
        HiddenByDefault = HiddenDefaults.TryGetValue(template, out var h) && h.Contains(code),
        NewPage = NewPageDefaults.TryGetValue(template, out var n) && n.Contains(code)
    };

    /// <summary>
    /// What a section is, for a reader who never saw the source.
    /// Taken from <c>section-explanations.json</c>; "A1" has none: that
    /// section is produced, not read.
    /// </summary>
    public static string ExplainOf(string code) => ExplanationCache.Explanations.TryGetValue(code, out var t) ? t : "";

    /// <summary>
    /// The explanation to show for a section in a given template.
    /// A template may say the same section differently from the others
    /// (§9.41: for A2, the introduction is "ours") — where it doesn't, the
    /// default one applies.
    /// </summary>
    public static string ExplainOf(string code, string template)
        => ExplanationCache.Explanations.TryGetValue(code + "@" + template, out var t) ? t : ExplainOf(code);

    /// <summary>
    /// The explanations are embedded in the assembly as a resource (§9.41):
    /// one source of truth for every place that shows them.
    /// </summary>
    private static Dictionary<string, string> LoadExplanations()
    {
        // "A1" is skipped: that section is produced, not read.
        // Keys with "@" carry a template suffix and may repeat a section
        // already listed on its own.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing resource gives an empty map: every explanation then reads as "" rather than
        // failing the load.
        using var stream = typeof(ReportTemplates).Assembly.GetManifestResourceStream(SectionExplanationsResource);
        if (stream is null) return map;
        using var doc = JsonDocument.Parse(stream);
        if (doc.RootElement.TryGetProperty("sections", out var sections))
            foreach (var prop in sections.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.String && prop.Name != "A1")
                    map[prop.Name] = prop.Value.GetString()!.Trim();
        return map;
    }

    /// <summary>
    /// Order and visibility as this template gives them. A section missing
    /// from the order stays where the template puts it: there is always
    /// something to show.
    /// </summary>
    public static IReadOnlyList<(ReportSectionInfo Section, bool Hidden)> Arrange(ReportTemplateInfo t, ReportTemplateLayout? layout)
    {
        // ToDictionary throws on a duplicate code, so a template must never list a section twice.
        var byCode = t.Sections.ToDictionary(s => s.Code);
        var ordered = new List<ReportSectionInfo>();
        // Fixed first (cover), then the stored order, then whatever the order
        // left out. A stored order never moves the fixed sections.
        foreach (var s in t.Sections.Where(x => x.Fixed)) ordered.Add(s);
        foreach (var code in layout?.Order ?? Array.Empty<string>())
            if (byCode.TryGetValue(code, out var s) && !s.Fixed && !ordered.Contains(s)) ordered.Add(s);
        // Every section not yet placed follows in template order, so the result always holds each
        // section exactly once.
        foreach (var s in t.Sections)
            if (!ordered.Contains(s)) ordered.Add(s);

        var hidden = new HashSet<string>(layout?.Hidden ?? Array.Empty<string>());
        var shown = new HashSet<string>(layout?.Shown ?? Array.Empty<string>());
        return [.. ordered.Select(s =>
        {
            // A template's own default hides a section until someone asks for
            // it; the reader's choice below overrides it either way.
            var off = !s.Fixed && (hidden.Contains(s.Code) || (s.HiddenByDefault && !shown.Contains(s.Code)));
            return (s, off);
        })];
    }

    // Section codes that are only about the team's own cars.
    public static readonly IReadOnlySet<string> TeamOnlyCodes = new HashSet<string>
        { "A2", "G3" };

    // The races open with the headline, our cars, the figures and the classification.
    private static readonly string[] FrontMain     = { "A1", "A2", "A4", "A3" };

    /// <summary>What a template shows by default; the reader changes it.</summary>
    private static readonly Dictionary<string, IReadOnlySet<string>> HiddenDefaults = new()
    {
        ["RP"] = new HashSet<string> { "D3", "D5", "D7", "D8", "F1", "F3", "D12" },
    };

    /// <summary>What a template starts a new page at. The reader changes it.</summary>
    private static readonly Dictionary<string, IReadOnlySet<string>> NewPageDefaults = new()
    {
        ["RP"] = new HashSet<string> { "A4", "A3", "F2", "F4", "D4", "D9", "E1", "E2", "E9", "D2", "G1", "G2" },
    };

    /// <summary>
    /// Sections titled for a template. A title can say what the section is
    /// within that template — a classification for a race with stops is "and
    /// race pace", not just the classification.
    /// </summary>
    private static readonly Dictionary<(string Template, string Code), string> ReportSectionTitles = new()
    {
        [(RaceWithStops, "A3")] = "Classification and race pace",
    };

    // Section titles, shared by every template unless it titles a section itself.
    private static readonly Dictionary<string, string> Titles = new()
    {
        ["A1"] = "Header, headline and track map",
        ["A2"] = "Our cars at a glance",
        ["A4"] = "Useful figures",
        ["A3"] = "Classification",
        ["B1"] = "Best lap ranking with timing",
        ["B2"] = "Sector scoreboard, ideal and rolling lap",
        ["B3"] = "Micro-sector scoreboard",
        ["B4"] = "Our micro-sector loss bars",
        ["B5"] = "Micro-sector track map",
        ["B7"] = "Speed traps, best and average",
        ["B8"] = "Sector loss to the best",
        ["C1"] = "Peak lap timing and traffic",
        ["C2"] = "Best-lap timeline",
        ["C3"] = "Run plan",
        ["C4"] = "Runs and long-run pace",
        ["C5"] = "Improvement per run",
        ["C6"] = "Grid this session sets",
        ["C7"] = "Shootout lap vs qualifying",
        ["C8"] = "Shootout running order",
        ["C9"] = "Race 2 grid (second-fastest lap)",
        ["D1"] = "Race pace: best, fastest 20 %, fastest 70 %, slowest 30 %",
        ["D2"] = "Race pace by micro-sector and trap",
        ["D3"] = "Lap-time spread",
        ["D4"] = "Lap-time chart",
        ["D5"] = "Raising average",
        ["D6"] = "Gap to leader",
        ["D7"] = "Position chart",
        ["D8"] = "Lap strip",
        ["D9"] = "Stint matrix: peak, drop-off and degradation",
        ["D10"] = "First lap and places gained",
        ["D11"] = "Overtakes and net position",
        ["D12"] = "Stint spread",
        ["E1"] = "Pit stops per car",
        ["E2"] = "Pit work by driver",
        ["E9"] = "Pit stop timeline",
        ["F1"] = "Driver attribution",
        ["F2"] = "Race pace by driver",
        ["F3"] = "Driving time and minimum laps",
        ["F4"] = "Main vs co-driver",
        ["G1"] = "Race control and penalties",
        ["G2"] = "Kerb hops and shortcuts",
        ["G4"] = "Laps per stint or run",
        ["G3"] = "All laps, team cars",
        ["G6"] = "Data quality",
        ["G5"] = "Definitions and data sources"
    };

    /// <summary>
    /// The five templates: the opening sections, the bands in between and the
    /// detail sections at the end.
    /// </summary>
    private static readonly IReadOnlyList<ReportTemplateInfo> Templates =
    [
        T(Practice, "Practice",
            new[] { "A1", "A4", "A2", "A3" },
            new[] { "G1", "G2", "G4", "G3", "G6", "G5" },
            ("One lap", ["B1", "B2", "B3", "B4", "B5", "B7"]),
            ("Through the session", ["C1", "C2", "C3", "C5"]),
            ("Long runs", ["C4", "D4"])),

        T(Qualifying, "Qualifying",
            new[] { "A1", "A4", "A2", "A3" },
            new[] { "G1", "G2", "G4", "G3", "G6", "G5" },
            ("One lap", ["B1", "B2", "B3", "B4", "B5", "B8", "B7"]),
            ("Through the session", ["C1", "C2", "C3", "C5", "D4"]),
            ("Result", ["C6", "C9"])),

        T(Shootout, "Shootout",
            new[] { "A1", "A4", "A2", "A3" },
            new[] { "G1", "G2", "G4", "G3", "G6", "G5" },
            ("The lap", ["C7", "B3", "B4", "B7"]),
            ("Context", ["C8", "C6"])),

        T(Race, "Race, no stops",
            FrontMain,
            new[] { "G1", "G2", "G4", "G3", "G6", "G5" },
            ("Pace", ["D1", "D9", "D2", "B4", "B5"]),
            ("Race story", ["D4", "D6", "D7", "D8", "D5", "D3"]),
            ("Start and moves", ["D10", "D11"]),
            ("One lap", ["B2", "B7"])),

        T(RaceWithStops, "Race with stops",
            FrontMain,
            new[] { "G1", "G2", "G3", "G6", "G5" },
            ("Drivers", ["F2", "F4", "F1", "F3"]),
            ("Race story", ["D4", "D6", "D7", "D8", "D5", "D3"]),
            ("Stints", ["D9", "D12"]),
            ("Pit stops", ["E1", "E2"]),
            ("Strategy", ["E9", "D11"]),
            ("Pace detail", ["D2"]))
    ];

    /// <summary>
    /// A nested class so the resource is read once, on first use of an explanation, and not while
    /// the templates themselves are being built.
    /// </summary>
    private static class ExplanationCache
    {
        public static readonly IReadOnlyDictionary<string, string> Explanations = LoadExplanations();
    }
}

/// <summary>One report template: its id, title and sections in order.</summary>
public sealed record ReportTemplateInfo(string Id, string Title, IReadOnlyList<ReportSectionInfo> Sections);

/// <summary>
/// One section of a template, with the band it is filed under and its
/// explanation.
/// </summary>
public sealed record ReportSectionInfo(string Code, string Title, string Band, bool TeamOnly, bool Fixed, string Explain)
{
    /// <summary>
    /// Hidden until the reader asks for it; the reader's own choice
    /// overrides it either way.
    /// </summary>
    public bool HiddenByDefault { get; init; }

    /// <summary>
    /// Where this template starts the section on a page of its own (§9.33.17).
    /// The reader can still change it.
    /// </summary>
    public bool NewPage { get; init; }
}

/// <summary>
/// The publisher's choices for the templates: layout per template, reference
/// cars and which sessions and cars get tables (§9.28.14).
/// </summary>
public sealed record ReportTemplateSettings
{
    /// <summary>
    /// The most reference cars the settings allow beside ours.
    /// </summary>
    public const int MaxReferenceCars = 2;

    /// <summary>What "Source" means in the rows — ours or every timed car (§9.28.23).</summary>
    public string Sessions { get; init; } = "ours";
    public IReadOnlyDictionary<string, ReportTemplateLayout> Layouts { get; init; }
        = new Dictionary<string, ReportTemplateLayout>();

    /// <summary>The cars the Race rows show alongside ours (§9.28.19).</summary>
    public IReadOnlyList<string> ReferenceCars { get; init; } = Array.Empty<string>();

    /// <summary>"ours" or "all" — which sessions of the weekend get tables at all (§9.28.6).</summary>
    public string WeekendCategories { get; init; } = "ours";
}

/*
 * Builds self-contained HTML report pages as single strings, with fonts, stylesheet, team colours,
 * JSON data and script all inlined. ReportHtml.BuildDocument renders a PageDocument as a contents
 * list plus one card per PageSpec, and TemplateReportWriter.BuildDocument renders a template
 * session. Both append to a StringBuilder in the same order: head with font faces, stylesheet,
 * team CSS variables and print page rules, then brand bar, header, contents, sections, footer,
 * JSON data blocks and finally the script. The stylesheet and script text are read once from
 * embedded resources into static properties and shared by both builders. TeamPalette turns a hex
 * colour into the team's text, ink and tint shades; its parser also backs IsColourDistinct.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using WeldeRex.Reports;
using WeldeRex.Reports.Pages;

namespace SessionReports;

/// <summary>One section-report page to render: its header, its pages and the data its script reads.</summary>
internal sealed class PageDocument
{
    public string Title { get; init; } = "";
    public IReadOnlyList<string> Header { get; init; } = [];
    public string Status { get; init; } = "";
    /// <summary>
    /// When true the status chip gets the extra "upd" class.
    /// </summary>
    public bool StatusUpdated { get; init; }
    /// <summary>
    /// List order sets the contents order and the 1-based anchors p1, p2, … that link to each card.
    /// </summary>
    public List<PageSpec> Sections { get; init; } = [];
    /// <summary>The footer's source line, already encoded.</summary>
    public string Source { get; init; } = "";
    /// <summary>
    /// Car numbers joined with commas into the body's data-team attribute and also serialised as
    /// "team" in the rv-data JSON.
    /// </summary>
    public IReadOnlyList<string> TeamCars { get; init; } = [];
    /// <summary>
    /// Serialised as-is under "classes" in the rv-data JSON block.
    /// </summary>
    public Dictionary<string, string> Classes { get; init; } = [];
    /// <summary>
    /// Serialised whole into the lc-data JSON block for the script to read.
    /// </summary>
    public IReadOnlyDictionary<string, ChartData> Charts { get; init; } = new Dictionary<string, ChartData>();
    /// <summary>
    /// Takes effect only when TeamCars is non-empty; it then sets data-print-team and adds the "Our
    /// cars" footer key.
    /// </summary>
    public bool PrintTeam { get; init; }
    /// <summary>
    /// Shown in the footer after conversion to the machine's local time.
    /// </summary>
    public DateTime BuiltUtc { get; init; }
    /// <summary>
    /// Drives the watermark, the header's Trial chip, the body's data-trial attribute and the
    /// footer trial line.
    /// </summary>
    public bool Trial { get; init; }
}

/// <summary>The team colour and the shades the pages derive from it.</summary>
internal sealed record TeamPalette(string Colour, string Text, string Ink, string Tint)
{
    /// <summary>Null unless the colour is a #rrggbb (or #rgb) hex colour.</summary>
    public static TeamPalette? FromHex(string? colour)
    {
        // The positional pattern matches only a non-null tuple, so any colour Rgb cannot parse
        // yields no palette.
        if (Rgb(colour) is not var (r, g, b)) return null;
        // Text on the colour: white on dark colours, ink on light ones (relative luminance).
        double lum = 0.2126 * r + 0.7152 * g + 0.0722 * b;
        // Worked example for #336699 (51,102,153): luminance 94.8 is under 150, so text is white.
        // Ink is 65 % of each channel, giving #214263. Tint moves each channel 88 % of the way to
        // 255, giving #e7edf3.
        return new TeamPalette(Hex(r, g, b), lum < 150 ? "#ffffff" : "#1b1828",
            Hex(r * 0.65, g * 0.65, b * 0.65), Hex(r + (255 - r) * 0.88, g + (255 - g) * 0.88, b + (255 - b) * 0.88));
    }

    /// <summary>
    /// Accepts surrounding spaces and any leading '#' characters, then requires exactly six hex
    /// digits after expansion. For example "#0f8" becomes "00ff88", which is (0,255,136); anything
    /// else returns null.
    /// </summary>
    internal static (int R, int G, int B)? Rgb(string? colour)
    {
        string h = (colour ?? "").Trim().TrimStart('#');
        // Three-digit shorthand doubles each digit, the same as CSS #rgb.
        if (h.Length == 3) h = string.Concat(h.Select(c => new string(c, 2)));
        return h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)
            ? (v >> 16 & 255, v >> 8 & 255, v & 255) : null;
    }

    /// <summary>
    /// Rounds each channel and writes two lowercase hex digits. The callers only pass values in
    /// 0–255, so each part stays two digits long.
    /// </summary>
    private static string Hex(double r, double g, double b) => $"#{(int)Math.Round(r):x2}{(int)Math.Round(g):x2}{(int)Math.Round(b):x2}";
}

/// <summary>The section report (sessions outside the templates, and the weekend across them): one page with a card per page spec.</summary>
internal static class ReportHtml
{
    /// <summary>
    /// Shown in the footer's build line.
    /// </summary>
    public const string Product = "WeldeRex reports";

    /// <summary>
    /// The default JavaScript encoder escapes HTML-sensitive characters such as &lt; and &amp;.
    /// This keeps the serialised JSON from ending the inline script element that holds it.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.Default };

    /// <summary>The report fonts as @font-face rules; a font whose file is missing is left out.</summary>
    public static void EmbedFonts(StringBuilder d, ReportAssets assets)
    {
        void Face(string family, int weight, string? base64)
        {
            // A missing font file gets no rule, so the browser uses the stylesheet's fallback
            // fonts.
            if (base64 is null) return;
            d.Append("@font-face{font-family:'").Append(family).Append("';font-weight:").Append(weight)
                .Append(";src:url(data:font/woff2;base64,").Append(base64).Append(") format('woff2')}");
        }
        // Inter is embedded at weights 400 and 600 and Exo 2 at 600, all as inline WOFF2 data.
        Face("Inter", 400, assets.InterRegularBase64);
        Face("Inter", 600, assets.InterSemiBoldBase64);
        Face("Exo 2", 600, assets.Exo2SemiBoldBase64);
    }

    public static string BuildDocument(PageDocument doc, ReportAssets assets, IReportBranding? branding)
    {
        // Starts with 256 KB of capacity because charts and tables are inlined, which cuts down on
        // regrowth.
        StringBuilder d = new(256 * 1024);
        // Null when there is no branding or its colour is not a hex colour; the team variables and
        // data-tc attribute are then left out.
        TeamPalette? tc = TeamPalette.FromHex(branding?.Colour);
        bool hl = doc.PrintTeam && doc.TeamCars.Count > 0;
        d.Append("<!doctype html><html lang='en'").Append(hl ? " data-print-team='1'" : "").Append(tc is not null ? " data-tc='1'" : "")
            .Append("><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>")
            .Append(HtmlFormat.Esc(doc.Title)).Append("</title><style>");
        EmbedFonts(d, assets);
        d.Append(TemplateReportWriter.Stylesheet);
        // Placed after the stylesheet, so at equal specificity these :root values win over any it
        // sets.
        if (tc is not null)
            d.Append(":root{--team:").Append(tc.Colour).Append(";--team-text:").Append(tc.Text).Append(";--team-ink:").Append(tc.Ink).Append(";--team-tint:").Append(tc.Tint).Append('}');
        TemplateReportWriter.WritePageRules(d, doc.Title, string.Join(" · ", doc.Header), "TIMING · SESSION REPORT", assets, doc.Trial);
        // The car list is escaped because it sits inside a quoted attribute.
        d.Append("</style></head><body data-team='").Append(HtmlFormat.Esc(string.Join(",", doc.TeamCars))).Append("'")
            .Append(doc.Trial ? " data-trial='1'" : "").Append("><div class='wrap'>");
        TemplateReportWriter.WriteBrand(d, assets, branding, string.Join(" · ", doc.Header), "Timing · session report");

        d.Append("<header class='hdr'><div class='hl'><div class='eyebrow'>").Append(HtmlFormat.Esc(string.Join(" · ", doc.Header))).Append("</div><h1>")
            .Append(HtmlFormat.Esc(doc.Title)).Append("</h1><div class='hmeta'><span class='stc").Append(doc.StatusUpdated ? " upd" : "").Append("'>")
            .Append(HtmlFormat.Esc(doc.Status)).Append("</span>");
        if (doc.Trial) d.Append("<span class='stc trial' data-trial='1'>Trial</span>");
        d.Append("</div></div></header>");

        // Contents: the pages in order, under their group where they have one.
        d.Append("<nav class='toc'>");
        // Tracks the last group seen. A group heading is written only when a non-empty group
        // differs from it, and an empty group resets it. Groups A, A, "", A therefore get headings
        // before the first and fourth entries.
        string? group = null;
        for (int i = 0; i < doc.Sections.Count; i++)
        {
            PageSpec p = doc.Sections[i];
            if (p.Group.Length > 0 && p.Group != group) d.Append("<div class='tg'><b>").Append(HtmlFormat.Esc(p.Group)).Append("</b></div>");
            group = p.Group;
            // The anchor number is i + 1, matching the id written for the same index in the card
            // loop below.
            d.Append("<div><a href='#p").Append(i + 1).Append("'>").Append(HtmlFormat.Esc(p.Title)).Append("</a></div>");
        }
        d.Append("</nav>");

        // Reset so the cards repeat the contents' grouping with band headings.
        group = null;
        for (int i = 0; i < doc.Sections.Count; i++)
        {
            PageSpec p = doc.Sections[i];
            if (p.Group.Length > 0 && p.Group != group) d.Append("<div class='band'>").Append(HtmlFormat.Esc(p.Group)).Append("</div>");
            group = p.Group;
            d.Append("<section class='card' id='p").Append(i + 1).Append("'><h2>").Append(HtmlFormat.Esc(p.Title)).Append("</h2>");
            // Sub and Body are appended as markup, unlike titles, which are escaped.
            if (p.Sub.Length > 0) d.Append("<div class='sub'>").Append(p.Sub).Append("</div>");
            d.Append("<div class='body'>").Append(p.Body).Append("</div>");
            // Each metric number becomes "#n" in a comma-separated definitions line; for example
            // [72, 73] gives "#72, #73".
            if (p.Metrics.Count > 0) d.Append("<div class='read'>Definitions: ").Append(string.Join(", ", p.Metrics.Select(m => "#" + m))).Append("</div>");
            d.Append("</section>");
        }

        // The hl flag is also passed as the footer's team flag, so the "Our cars" key appears only
        // when team highlighting is on.
        TemplateReportWriter.WriteFooter(d, assets, doc.Source, doc.BuiltUtc, hl, doc.Trial);
        d.Append("</div><div id='hh'></div><div id='tip'></div>");
        // The script reads this JSON block by its id.
        d.Append("<script type='application/json' id='rv-data'>")
            .Append(JsonSerializer.Serialize(new { team = doc.TeamCars, classes = doc.Classes }, Json)).Append("</script>");
        d.Append("<script type='application/json' id='lc-data'>").Append(JsonSerializer.Serialize(doc.Charts, Json)).Append("</script>");
        // The script comes last in the body, so the markup and data blocks above it are already
        // parsed when it runs.
        d.Append("<script>").Append(TemplateReportWriter.Interactions).Append("</script></body></html>");
        return d.ToString();
    }
}

/// <summary>The template report (one session laid out by its template) and the pieces the weekend page shares with it.</summary>
internal static class TemplateReportWriter
{
    /// <summary>The report stylesheet shipped with the program; null when the resource is missing.</summary>
    public static string? Stylesheet { get; } = Resource("SessionReports.report.css");

    /// <summary>The page script: sortable tables, picking a car, the lap charts.</summary>
    public static string Interactions { get; } = Resource("SessionReports.report.js") ?? "";

    /// <summary>
    /// Returns null when the assembly has no resource of that name; otherwise reads the whole
    /// stream as text.
    /// </summary>
    private static string? Resource(string name)
    {
        using Stream? s = typeof(TemplateReportWriter).Assembly.GetManifestResourceStream(name);
        return s is null ? null : new StreamReader(s).ReadToEnd();
    }

    public static string BuildDocument(TemplateInput input, ReportAssets assets, IReportBranding? branding, ReportOptions o, DateTime builtUtc)
    {
        // Template pages get a larger starting capacity than section pages, 512 KB.
        StringBuilder d = new(512 * 1024);
        SessionReportViewModel s = input.Session;
        TeamPalette? tc = TeamPalette.FromHex(branding?.Colour);
        // Team print highlighting follows the report option instead of a document flag, and still
        // needs at least one team car.
        bool hl = o.PdfTeamHighlight && s.Team.Count > 0;
        d.Append("<!doctype html><html lang='en' data-template='").Append(HtmlFormat.Esc(input.Template.Id)).Append('\'')
            .Append(hl ? " data-print-team='1'" : "").Append(tc is not null ? " data-tc='1'" : "")
            .Append("><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>")
            .Append(HtmlFormat.Esc(input.Title)).Append("</title><style>");
        ReportHtml.EmbedFonts(d, assets);
        // When the resource is missing the property is null, and appending a null string adds
        // nothing.
        d.Append(Stylesheet);
        if (tc is not null)
            d.Append(":root{--team:").Append(tc.Colour).Append(";--team-text:").Append(tc.Text).Append(";--team-ink:").Append(tc.Ink).Append(";--team-tint:").Append(tc.Tint).Append('}');
        WritePageRules(d, input.Title, input.Meeting + " · " + input.TemplateName, "TIMING · SESSION REPORT", assets, o.TrialWatermark);
        // Unlike the section page, the body carries no data-trial attribute; the trial tag comes
        // from RenderHeader.
        d.Append("</style></head><body data-team='").Append(HtmlFormat.Esc(string.Join(",", s.Team))).Append("'><div class='wrap'>");
        WriteBrand(d, assets, branding, input.Meeting, "Timing · session report");
        d.Append(input.RenderHeader(o.TrialWatermark));

        // Hidden sections are left out of the contents but are still rendered below with the "hid"
        // class. Links use the section code, which WriteSection also uses as the id.
        d.Append("<nav class='toc'>");
        foreach (SectionContent c in input.Sections.Where(c => !c.Hidden))
            d.Append("<div><a href='#").Append(c.Sec.Code).Append("'>").Append(c.Sec.Code).Append(" · ").Append(HtmlFormat.Esc(Title(c))).Append("</a></div>");
        d.Append("</nav>");
        // A band heading is written each time the band changes from the previous section, whether
        // or not that section is hidden.
        string? band = null;
        foreach (SectionContent c in input.Sections)
        {
            if (c.Info.Band != band)
            {
                band = c.Info.Band;
                d.Append("<div class='band'>").Append(HtmlFormat.Esc(band)).Append("</div>");
            }
            WriteSection(d, c, c.Sec.Code);
        }

        // The footer line is escaped here because WriteFooter writes its source string unescaped.
        WriteFooter(d, assets, HtmlFormat.Esc(input.Meeting + " · " + input.Title + " · Natsoft timing data · Allavel session report"), builtUtc, hl, o.TrialWatermark);
        d.Append("</div><div id='hh'></div><div id='tip'></div>");
        // Maps each car number to its display name. Ordinal sorting fixes the JSON key order, so
        // "10" comes before "9".
        var data = new { team = s.Team, cars = new SortedDictionary<string, string>(s.Cars.Keys.ToDictionary(n => n, s.DisplayName), StringComparer.Ordinal) };
        d.Append("<script type='application/json' id='rv-data'>").Append(JsonSerializer.Serialize(data, ReportHtml.Json)).Append("</script>");
        d.Append("<script>").Append(Interactions).Append("</script></body></html>");
        return d.ToString();
    }

    /// <summary>
    /// The template's own title wins; an empty one falls back to the built section's title.
    /// </summary>
    private static string Title(SectionContent c) => c.Info.Title.Length > 0 ? c.Info.Title : c.Sec.Title;

    /// <summary>One section: its code and title, sub-line, explanation where switched on, body and reading.</summary>
    public static void WriteSection(StringBuilder d, SectionContent c, string id)
    {
        // Section ids are escaped but the code inside the heading is not.
        d.Append("<section class='sec").Append(c.Info.NewPage ? " np" : "").Append(c.Hidden ? " hid" : "").Append(c.Sec.Long ? " long" : "")
            .Append("' id='").Append(HtmlFormat.Esc(id)).Append("'><h2><span class='code'>").Append(c.Sec.Code).Append("</span>")
            .Append(HtmlFormat.Esc(Title(c))).Append("</h2>");
        if (c.Sec.Sub.Length > 0) d.Append("<div class='sub'>").Append(HtmlFormat.Esc(c.Sec.Sub)).Append("</div>");
        // An explanation appears only when it is switched on for the section and its text is
        // non-empty.
        if (c.Explain && c.Info.Explain.Length > 0) d.Append("<div class='ex'>").Append(HtmlFormat.Esc(c.Info.Explain)).Append("</div>");
        d.Append("<div class='body'>").Append(c.Sec.Body).Append("</div>");
        if (c.Sec.Reading.Length > 0) d.Append("<div class='read'>").Append(c.Sec.Reading).Append("</div>");
        d.Append("</section>");
    }

    /// <summary>The print page: A4 landscape, running title and header lines, page numbers, and the trial mark.</summary>
    public static void WritePageRules(StringBuilder d, string title, string leftHeader, string rightHeader, ReportAssets assets, bool trial)
    {
        // Quotes a string for CSS content. Backslashes are doubled before quotes are escaped,
        // otherwise the backslashes added for quotes would be doubled too. For example a"b becomes
        // "a\"b".
        static string Css(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ") + "\"";
        // The margin boxes hold the left header, the right header, the title at bottom left and
        // "page / pages" at bottom right.
        d.Append("@page{size:A4 landscape;margin:14mm 10mm 12mm 10mm;@top-left{content:").Append(Css(leftHeader))
            .Append(";font-size:8px;color:#6b6880}@top-right{content:").Append(Css(rightHeader))
            .Append(";font-size:8px;color:#6b6880}@bottom-left{content:").Append(Css(title))
            .Append(";font-size:8px;color:#6b6880}@bottom-right{content:counter(page) \" / \" counter(pages);font-size:8px;color:#6b6880}}");
        // The watermark is fixed and ignores pointer events, so it repeats on every printed page
        // without blocking clicks.
        if (trial)
            d.Append("body::after{content:'TRIAL';position:fixed;top:40%;left:0;right:0;text-align:center;font-size:120px;font-weight:700;color:rgba(200,0,40,.08);transform:rotate(-20deg);pointer-events:none}");
    }

    /// <summary>The brand bar: the product's logo (else a text wordmark), the page's kind, and the team's name, line and logo.</summary>
    internal static void WriteBrand(StringBuilder d, ReportAssets assets, IReportBranding? branding, string right, string kind)
    {
        // Without the compact logo a bold text wordmark is used instead.
        d.Append("<div class='brand'>")
            .Append(assets.CompactLightPngBase64 is { } logo ? $"<img src='data:image/png;base64,{logo}' alt='Allavel'>" : "<b class='wm'>ALLAVEL</b>")
            .Append("<span>").Append(HtmlFormat.Esc(kind)).Append("</span><span class='r'>").Append(HtmlFormat.Esc(right)).Append("</span>");
        // The team name is skipped when it equals the header line, ignoring case and surrounding
        // spaces. "Red Team" and " red team " therefore print only the line.
        if (branding?.TeamName is { Length: > 0 } tn && !string.Equals(tn.Trim(), branding.HeaderLine?.Trim(), StringComparison.OrdinalIgnoreCase))
            d.Append("<div class='tn'>").Append(HtmlFormat.Esc(tn.Trim())).Append("</div>");
        if (branding?.HeaderLine is { Length: > 0 } tl) d.Append("<div class='tl'>").Append(HtmlFormat.Esc(tl)).Append("</div>");
        // Only data URIs with an image media type are embedded; other logo values are ignored.
        if (branding?.LogoDataUri is { Length: > 0 } uri && uri.StartsWith("data:image/", StringComparison.Ordinal))
            d.Append("<img class='tlogo' alt='' src='").Append(HtmlFormat.Esc(uri)).Append("'>");
        d.Append("</div>");
    }

    /// <summary>The footer: source line, build time, keys and the trial line.</summary>
    internal static void WriteFooter(StringBuilder d, ReportAssets assets, string source, DateTime builtUtc, bool team, bool trial)
    {
        // The build time is shown in the local time zone with invariant culture: weekday, day,
        // month name, year and 24-hour time.
        d.Append("<footer class='foot'>").Append(assets.CompactLightPngBase64 is { } f ? $"<img src='data:image/png;base64,{f}' alt='Allavel'>" : "")
            .Append("<span>").Append(source).Append("</span><div class='fk'><span>Built ")
            .Append(HtmlFormat.Esc(builtUtc.ToLocalTime().ToString("ddd d MMM yyyy HH:mm", CultureInfo.InvariantCulture))).Append(" · ")
            .Append(HtmlFormat.Esc(ReportHtml.Product)).Append("</span><span><i class='k sb'></i>Session best</span>");
        // Shown only when team highlighting is on, matching the data-print-team attribute.
        if (team) d.Append("<span><i class='k tm'></i>Our cars</span>");
        d.Append("<span><b>†</b> inferred, not sent by Natsoft</span><span><b>est.</b> estimated</span></div>");
        if (trial) d.Append("<div class='trial-ft' data-trial='1'>TRIAL: made with a WeldeRex trial licence.</div>");
        d.Append("</footer>");
    }

    /// <summary>Whether two colours are far enough apart to tell lines apart (RGB distance).</summary>
    public static bool IsColourDistinct(string hexA, string hexB)
    {
        // A colour that cannot be parsed counts as distinct.
        if (TeamPalette.Rgb(hexA) is not var (r1, g1, b1) || TeamPalette.Rgb(hexB) is not var (r2, g2, b2)) return true;
        // Uses Euclidean RGB distance above 80. Black against #303030 is 48·√3 ≈ 83.1 and counts
        // as distinct, while black against #2e2e2e is about 79.7 and does not.
        return Math.Sqrt((r1 - r2) * (r1 - r2) + (g1 - g2) * (g1 - g2) + (b1 - b2) * (b1 - b2)) > 80;
    }
}

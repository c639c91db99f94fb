/*
 * Builds the whole weekend HTML page as one string in a single StringBuilder, so append order is
 * document order. The head comes first: embedded fonts, the shared and weekend CSS, optional team
 * colour variables, per-car row markers and page rules. The body follows with the brand bar,
 * header, print note, a contents list grouped by category, and one section per entry with band
 * headings. It ends with a footer legend, a JSON data block and the interaction script. Per-car
 * colours are computed once and reused for the CSS markers and for filtering the spare colours
 * sent in the JSON.
 */
namespace SessionReports;

using WeldeRex.Reports;
using WeldeRex.Reports.Analysis;
using WeldeRex.Reports.Pages;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>Assembles the weekend report HTML page from a <see cref="WeekendReport"/> view model.</summary>
internal static class WeekendReportWriter
{
    /// <summary>
    /// Keeps day and month names in the built timestamp independent of the machine's culture.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// JavaScriptEncoder.Default escapes HTML-sensitive characters such as &lt; and &gt; inside
    /// JSON strings, so text like "&lt;/script&gt;" cannot end the embedded data block.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.Default,
    };

    /// <summary>
    /// Candidate extra colours; entries too close to the fixed accent or to any team colour are
    /// dropped before the rest go into the JSON as "free".
    /// </summary>
    private static readonly string[] SpareColours = new[]
    {
        "#1e6fd9",
        "#d6336c",
        "#c99a00",
        "#2b8a3e",
        "#7a4b00",
        "#0b7fa8",
        "#e8590c",
        "#5f3dc4",
        "#868e96",
        "#a61e4d",
    };

    /* Additions to the shared weekend stylesheet. */
    private const string WeekendStyles = """
        .wkc{margin-top:8px}
        .wkc .h3{font-size:13px;margin:10px 0 3px}
        ul.wkl{margin:0;padding-left:18px;font-size:12.5px}
        ul.wkl li{padding:1px 0}
        ul.wkl small{color:var(--muted)}
        .trk a,table.t a,.sub a{color:#5a2ae0;text-decoration:none}
        table.t th a{color:#4a4760;text-decoration:underline;text-decoration-color:#c9bff5}
        table.wkr td{vertical-align:top;text-align:left}
        table.wkr td small.rv{display:block;color:var(--muted);font-size:11px}
        table.wkr td:first-child{font-weight:700}
        table.wkt tr.carh td{background:var(--head)!important;font-weight:700;border-top:1px solid #cfcbe0}
        table.wkt tr:not(.carh) td:first-child{padding-left:22px!important;color:var(--muted)}
        table.wkt td small.fn{display:block;font-size:10.5px;font-weight:400;color:var(--muted);white-space:normal}
        table.wkt tr.o td{font-weight:400}table.wkt tr.carh.o td{font-weight:700}
        .band.cat{font-size:13px;margin-top:34px}
        .toc .tb{break-inside:avoid;margin-bottom:6px}
        .toc .tg a{font-weight:700;color:var(--ink)}
        h3.h3 small{font:400 11px 'Inter',sans-serif;color:var(--muted)}
        @media print{body.wk .body{overflow:visible}body.wk table.t td,body.wk table.t th{white-space:normal}body.wk table.t th small{white-space:normal}
        table.wkt tr:not(.carh) td:first-child{padding-left:12px!important}table.wkt td small.fn{font-size:7.5px}
        table.wkr td small.rv{font-size:8px}.band.cat{break-before:page;margin-top:0}.wkc .h3{font-size:11px}ul.wkl{font-size:10px}}
        """;

    /// <summary>
    /// A null generatedUtc omits the "Built" line. Team highlighting needs both the option and at
    /// least one team car.
    /// </summary>
    public static string BuildHtml(WeekendReport v, ReportAssets assets, IReportBranding? branding, ReportOptions o, DateTime? generatedUtc)
    {
        // Pre-sizes the builder to 524,288 chars to cut regrowth while fonts and styles are
        // appended.
        StringBuilder d = new(512 * 1024);
        IReadOnlyList<string> team = v.Team;
        bool hl = o.PdfTeamHighlight && team.Count > 0;
        // When this yields null, neither the data-tc flag nor the team CSS variables are written.
        TeamPalette? tc = TeamPalette.FromHex(branding?.Colour);
        d.Append("<!doctype html><html lang='en' data-template='")
            .Append("W")
            .Append('\'')
            .Append(hl ? " data-print-team='1'" : "")
            .Append(tc is not null ? " data-tc='1'" : "")
            .Append("><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'>")
            .Append("<meta name='color-scheme' content='light'>")
            .Append("<title>")
            .Append(ChartHtml.HtmlEncode(v.Title))
            .Append("</title>")
            .Append("<meta name='rv-left' content='")
            .Append(ChartHtml.HtmlEncode(v.Meeting))
            .Append("'><meta name='rv-tpl' content='").Append("Weekend report").Append("'>")
            .Append("<style>");
        // Fonts go inside the same style element, ahead of the shared stylesheet.
        ReportHtml.EmbedFonts(d, assets);
        d.Append(TemplateReportWriter.Stylesheet)
            .Append(WeekendStyles);
        if (tc is not null)
        {
            // Sets the team CSS custom properties on :root.
            d.Append(":root{--team:")
                .Append(tc.Colour)
                .Append(";--team-text:")
                .Append(tc.Text)
                .Append(";--team-ink:")
                .Append(tc.Ink)
                .Append(";--team-tint:")
                .Append(tc.Tint)
                .Append('}');
        }

        /* Deterministic per-car colours in the user's team order */
        Dictionary<string, string> colours = new(StringComparer.Ordinal);
        // Each team car takes its colour from the first session, across all categories, whose data
        // lists it as a team member. Otherwise it gets a fixed fallback colour.
        for (int i = 0; i < team.Count; i++)
        {
            string n = team[i];
            SessionReportViewModel? rep = v
                .Categories.SelectMany(static w => w.Sessions)
                .Select(v.DataFor)
                .FirstOrDefault(x => x.IsTeamMember(n));
            colours[n] = rep?.TeamColour(n) ?? "#b9b4c8";
        }

        // Row classes are 1-based, so the second team car styles tr.o2 with an inset stripe in its
        // colour. The doubled braces are literal braces in the interpolated string.
        foreach ((string n, int i) in team.Select((n, i) => (n, i)))
        {
            /* Line per car across the weekend */
            d.Append(
                $"table.t tr.o{i + 1} td:first-child{{box-shadow:inset 4px 0 0 {colours[n]};padding-left:9px}}"
            );
        }

        TemplateReportWriter.WritePageRules(
            d,
            v.Title,
            v.Meeting + " · weekend report",
            "TIMING · WEEKEND REPORT",
            assets,
            o.TrialWatermark
        );
        // The body carries the team list comma-joined and HTML-encoded.
        d.Append("</style></head><body class='wk' data-team='")
            .Append(ChartHtml.HtmlEncode(string.Join(",", team)))
            .Append("'><div class='wrap'>");

        /* Brand bar: compact PNG logo, else a text wordmark */
        d.Append("<div class='brand'>")
            .Append(
                assets.CompactLightPngBase64 is { } logo
                    ? $"<img src='data:image/png;base64,{logo}' alt='Allavel'>"
                    : "<b class='wm'>ALLAVEL</b>"
            )
            .Append("<span>Timing · weekend report</span>")
            .Append("<span class='r'>")
            .Append(ChartHtml.HtmlEncode(v.Meeting))
            .Append("</span>");
        // The team name is shown only when it differs from the header line after trimming and
        // ignoring case, so the same text is not printed twice.
        if (
            branding?.TeamName is { Length: > 0 } tn
            && !string.Equals(tn.Trim(), branding.HeaderLine?.Trim(), StringComparison.OrdinalIgnoreCase)
        )
        {
            d.Append("<div class='tn'>").Append(ChartHtml.HtmlEncode(tn.Trim())).Append("</div>");
        }

        if (branding?.HeaderLine is { Length: > 0 } tl)
        {
            d.Append("<div class='tl'>").Append(ChartHtml.HtmlEncode(tl)).Append("</div>");
        }

        // The logo is used only when it is a data:image/ URI (ordinal prefix check), and it is
        // HTML-encoded into the attribute.
        if (
            branding?.LogoDataUri is { Length: > 0 }
            && branding.LogoDataUri.StartsWith("data:image/", StringComparison.Ordinal)
        )
        {
            d.Append("<img class='tlogo' alt='' src='")
                .Append(ChartHtml.HtmlEncode(branding.LogoDataUri))
                .Append("'>");
        }

        d.Append("</div>");
        d.Append(v.BuildHeader(o.TrialWatermark));
        d.Append(
            "<div class='pdfnote'>This PDF is a printable copy. <b>Best viewed as HTML</b>: open the .html file to follow the links to each session report, click cars for head-to-head comparisons and click headings to re-sort tables.</div>"
        );

        /* TOC: categories (or sessions) */
        d.Append("<nav class='toc'>");
        // GroupBy keeps categories in first-appearance order and entries in their original order.
        // An empty category gets no heading link, but its entries are still listed. The #cat-
        // anchors match the ids written on the band headings.
        foreach (IGrouping<string, SectionEntry> g in v.Sections.GroupBy(static w => w.Category))
        {
            d.Append("<div class='tb'>");
            if (g.Key.Length > 0)
            {
                d.Append("<div class='tg'><a href='#cat-")
                    .Append(WeekendReport.Slugify(g.Key))
                    .Append("'>")
                    .Append(ChartHtml.HtmlEncode(g.Key))
                    .Append("</a></div>");
            }

            foreach (SectionEntry row in g)
            {
                d.Append("<div><a href='#")
                    .Append(ChartHtml.HtmlEncode(row.Id))
                    .Append("'>")
                    .Append(row.Placed.Sec.Code)
                    .Append(" · ")
                    .Append(ChartHtml.HtmlEncode(row.Placed.Sec.Title))
                    .Append("</a></div>");
            }

            d.Append("</div>");
        }

        d.Append("</nav>");

        /* One card per session, with a band heading whenever the band changes */
        string? lastBand = null;
        // A heading is written whenever the band differs from the previous entry's, so a band that
        // recurs later gets another heading. A null band on the first entry writes none, because
        // lastBand starts null.
        foreach (SectionEntry row in v.Sections)
        {
            if (row.Placed.Info.Band != lastBand)
            {
                lastBand = row.Placed.Info.Band;
                string kk =
                    row.Category.Length > 0
                        ? $" class='band cat' id='cat-{WeekendReport.Slugify(row.Category)}'"
                        : " class='band'";
                d.Append("<div")
                    .Append(kk)
                    .Append(">")
                    .Append(ChartHtml.HtmlEncode(lastBand ?? ""))
                    .Append("</div>");
            }

            // The copy made with `with` clears NewPage so sections run on continuously; row.Placed
            // itself is not changed.
            SectionContent s = row.Placed with { Info = row.Placed.Info with { NewPage = false } };
            TemplateReportWriter.WriteSection(d, s, row.Id);
        }

        /* Brand footer */
        d.Append("<footer class='foot'>");
        d.Append(
            assets.CompactLightPngBase64 is { } f
                ? $"<img src='data:image/png;base64,{f}' alt='Allavel'>"
                : ""
        );
        d.Append("<span>")
            .Append(ChartHtml.HtmlEncode(v.Meeting + " · " + v.Title + " · Natsoft timing data · Allavel weekend report"))
            .Append("</span>");
        d.Append("<div class='fk'>");
        // The timestamp is shown in the machine's local time using a fixed pattern: weekday, day,
        // month, year, 24-hour time.
        if (generatedUtc is { } g0)
        {
            d.Append("<span>Built ")
                .Append(ChartHtml.HtmlEncode(g0.ToLocalTime().ToString("ddd d MMM yyyy HH:mm", Invariant)))
                .Append(" · ")
                .Append(ChartHtml.HtmlEncode(ReportHtml.Product))
                .Append("</span>");
        }

        d.Append("<span><i class='k sb'></i>Session best</span>");
        // The "Our cars" key appears only when team highlighting is on.
        if (hl)
        {
            d.Append("<span><i class='k tm'></i>Our cars</span>");
        }

        d.Append(
            "<span><b>†</b> inferred, not sent by Natsoft</span><span><b>est.</b> estimated</span></div>"
        );
        // The trial notice carries data-trial so it can be picked out in the page.
        if (o.TrialWatermark)
        {
            d.Append("<div class='trial-ft' data-trial='1'>")
                .Append("TRIAL: made with a WeldeRex trial licence")
                .Append(".</div>");
        }

        d.Append("</footer></div>");

        /* Head-to-head panel, tooltip and the data read by the page script */
        d.Append("<div id='hh'></div><div id='tip'></div>");
        // Maps every car key from every session to the display name from the first session listing
        // it, since TryAdd keeps the first. Ordinal sorting keeps the JSON key order stable.
        SortedDictionary<string, string> cars = new(StringComparer.Ordinal);
        foreach (
            SessionReportViewModel r in v
                .Categories.SelectMany(static w => w.Sessions)
                .Select(v.DataFor)
        )
        {
            foreach (string n in r.Cars.Keys)
            {
                _ = cars.TryAdd(n, r.DisplayName(n));
            }
        }

        List<string> free = SpareColours.Where(c =>
                TemplateReportWriter.IsColourDistinct(c, "#6932ff")
                && colours.Values.All(x => TemplateReportWriter.IsColourDistinct(c, x))
            )
            .ToList();
        // With no naming policy set, this serializes with property names as written:
        // {"eras":[…],"cars":{…},"free":[…]}.
        var data = new
        {
            eras = team,
            cars,
            free,
        };
        // The page script is inlined after the JSON block with id rv-data.
        d.Append("<script type='application/json' id='rv-data'>")
            .Append(JsonSerializer.Serialize(data, JsonOptions))
            .Append("</script>");
        d.Append("<script>").Append(TemplateReportWriter.Interactions).Append("</script></body></html>");
        return d.ToString();
    }
}

/*
 * Builds one self-contained HTML report page from a SessionSnapshot by appending to a single
 * StringBuilder. Render fixes the order: document head, embedded font faces and stylesheet,
 * header, data-quality notes, then the session summary. The summary in turn writes the
 * classification, predicted grids, provider grid, points, laps-to-go and flags sections. After
 * that come one card per team car and the footer. Every section method appends to the same buffer,
 * and the buffer is never cleared, so one instance yields one page; calling Render a second time
 * returns the first page followed by a second. Text from the snapshot is passed through
 * Formatting.HtmlEncodeText before it is appended, while ready-made HTML fragments go to Metric as
 * they are.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using WeldeRex.Contracts.State;
using WeldeRex.Reports;

namespace SessionReports;

/// <summary>Renders the self-contained session report page as HTML. No template engine, no script, no external
/// resources: the stylesheet, the fonts (Inter for the body, Exo 2 for headings, WOFF2 in base64) and the logo are
/// embedded, and the lap-time charts are inline SVG.</summary>
internal sealed class ReportWriter
{
    /// <summary>Stylesheet of the report page.</summary>
    private const string Css = """
:root{
  --BrandPrimary:#6932FF;--BrandCharcoal:#262E33;
  --SurfaceCanvas:#11141C;--SurfaceShell:#0B0D13;--SurfacePanel:#171B26;--SurfaceRaised:#1E2330;--SurfaceHover:#242A39;
  --SurfaceSelected:rgba(46,21,80,.23);
  --BorderSubtle:#2A3040;--BorderStrong:#3B4358;
  --TextPrimary:#FFFFFF;--TextSecondary:#B0B0B0;--TextMuted:#7A7A7A;
  --StateSuccess:#3FB871;--StateWarning:#E0A030;--StateDanger:#D86B6B;--StateInformation:#4E9EE0;
  --TimingSessionBest:#E85CFF;--TimingPersonalBest:var(--StateSuccess);--TimingSafetyCar:var(--StateWarning);
  --TimingRedFlag:var(--StateDanger);--TimingOutLap:var(--TextMuted);
}
*{box-sizing:border-box}
html,body{margin:0;background:var(--SurfaceCanvas);color:var(--TextPrimary)}
body{font-family:'Inter','Segoe UI',system-ui,sans-serif;font-size:13px;line-height:1.4;font-variant-numeric:tabular-nums}
h1,h2,h3,.wordmark,.bignum{font-family:'Exo 2','Inter','Segoe UI',sans-serif;font-weight:600}
h1{font-size:22px;margin:0}
h2{font-size:16px;margin:0 0 12px}
h3{font-size:14px;margin:18px 0 8px;color:var(--TextSecondary)}
.top{display:flex;flex-wrap:wrap;gap:16px 32px;align-items:center;padding:16px 24px;background:var(--SurfaceShell);border-bottom:1px solid var(--BorderSubtle)}
.brand{display:flex;gap:14px;align-items:center}
.logo{height:44px;width:auto;margin:10px 0}
.wordmark{font-size:16px}
.sub{color:var(--TextSecondary);font-size:12px}
.title{flex:1 1 320px}
.meta{display:flex;gap:12px;align-items:center;flex-wrap:wrap}
main{padding:16px 24px;display:grid;gap:16px;max-width:1600px}
.card{background:var(--SurfacePanel);border:1px solid var(--BorderSubtle);border-radius:8px;padding:16px}
.kv{display:grid;grid-template-columns:repeat(auto-fill,minmax(150px,1fr));gap:10px 16px}
.kv label{display:block;color:var(--TextMuted);font-size:11px;text-transform:uppercase;letter-spacing:.04em}
.kv .v{font-size:16px;font-weight:600}
.note{color:var(--TextSecondary);font-size:11px}
.muted{color:var(--TextMuted)}
.scroll{overflow-x:auto}
table{border-collapse:collapse;width:100%;white-space:nowrap}
th{color:var(--TextMuted);font-weight:600;font-size:11px;text-transform:uppercase;letter-spacing:.03em;text-align:right;padding:6px 8px;border-bottom:1px solid var(--BorderStrong)}
td{text-align:right;padding:4px 8px;border-bottom:1px solid var(--BorderSubtle)}
th.l,td.l{text-align:left}
td.car,td.lapno{font-weight:600}
tr.team td{background:var(--SurfaceSelected)}
tr.team td.car{box-shadow:inset 3px 0 0 var(--BrandPrimary)}
.sb{color:var(--TimingSessionBest);font-weight:800}
.pb{color:var(--TimingPersonalBest);font-weight:800}
.out{color:var(--TimingOutLap)}
.up{color:var(--StateSuccess)}
.down{color:var(--StateDanger)}
tr.scrow td{background:rgba(224,160,48,0.13)}
tr.redrow td{background:rgba(216,107,107,0.15)}
tr.inv td.time,tr.inv td.sec,tr.inv td.micro{color:var(--TimingOutLap);font-weight:400;text-decoration:line-through}
tr.runhead td{background:var(--SurfaceRaised);text-align:left;color:var(--TextSecondary);padding:6px 8px}
td.micro,th.micro{font-size:11px}
.tag{color:var(--TextMuted);font-size:11px}
.chip{display:inline-block;border:1px solid var(--BorderStrong);border-radius:10px;padding:0 7px;margin:0 3px 1px 0;font-size:11px;color:var(--TextSecondary);background:var(--SurfaceRaised)}
.chip.sc{border-color:var(--StateWarning);color:var(--StateWarning)}
.chip.red{border-color:var(--StateDanger);color:var(--StateDanger)}
.chip.green{border-color:var(--StateSuccess);color:var(--StateSuccess)}
.chip.pit,.chip.info,.chip.gap{border-color:var(--StateInformation);color:var(--StateInformation)}
.chip.pb{border-color:var(--StateSuccess);color:var(--StateSuccess)}
.chip.sb{border-color:var(--TimingSessionBest);color:var(--TimingSessionBest)}
.chip.warn,.chip.rc{border-color:var(--StateWarning);color:var(--StateWarning)}
.chip.pos{color:var(--TextPrimary)}
.legend{display:flex;flex-wrap:wrap;gap:14px;color:var(--TextSecondary);font-size:11px;margin-bottom:6px}
.legend b{font-weight:800;margin-right:4px}
.legend .lg-k{color:var(--TextPrimary);font-weight:600}
.legend .inv-s{color:var(--TimingOutLap);font-weight:400;text-decoration:line-through}
.legend .lg-sc{background:rgba(224,160,48,0.13);padding:0 6px;border-radius:3px}
.legend .lg-red{background:rgba(216,107,107,0.15);padding:0 6px;border-radius:3px}
table.togo td small{color:var(--TextMuted);font-size:10px}
table.togo td.err{color:var(--StateWarning);font-weight:600}
.carhead{display:flex;gap:20px;align-items:flex-start;flex-wrap:wrap}
.carhead .kv{flex:1 1 600px}
.bignum{font-size:40px;line-height:1;min-width:90px;padding:8px 14px;border-radius:8px;background:var(--SurfaceRaised);border:1px solid var(--BorderStrong);text-align:center}
.bignum small{display:block;font-size:11px;color:var(--TextMuted);font-family:'Inter',sans-serif;font-weight:400}
.timeline{list-style:none;margin:0;padding:0;columns:2 420px;column-gap:24px}
.timeline li{break-inside:avoid;padding:3px 0 3px 8px;border-left:3px solid var(--BorderStrong);margin-bottom:3px}
.timeline li.sc{border-left-color:var(--StateWarning)}
.timeline li.red{border-left-color:var(--StateDanger)}
.timeline li.green{border-left-color:var(--StateSuccess)}
.timeline .t{display:inline-block;min-width:64px;margin-right:6px;color:var(--TextMuted);font-variant-numeric:tabular-nums}
.timeline .t small{font-size:.8em;opacity:.8}
svg.chart{width:100%;height:auto;max-height:340px;background:var(--SurfaceShell);border-radius:6px}
svg.chart text{fill:var(--TextMuted);font-size:11px;font-family:'Inter',sans-serif}
svg.chart .grid{stroke:var(--BorderSubtle);stroke-width:1}
svg.chart .axis{stroke:var(--BorderStrong);stroke-width:1}
svg.chart .median{stroke:var(--TextMuted);stroke-dasharray:4 4;stroke-width:1}
svg.chart .line{fill:none;stroke:var(--TextSecondary);stroke-width:1.5}
svg.chart .pt{fill:var(--TextPrimary)}
svg.chart .pt.sb{fill:var(--TimingSessionBest)}
svg.chart .pt.pb{fill:var(--TimingPersonalBest)}
svg.chart .pt.out{fill:var(--TimingOutLap)}
svg.chart .pt.inv{fill:none;stroke:var(--StateDanger)}
svg.chart .shade-sc{fill:rgba(224,160,48,.16)}
svg.chart .shade-red{fill:rgba(216,107,107,.20)}
footer{padding:16px 24px 32px;color:var(--TextMuted);font-size:11px}
tfoot td{border-top:1px solid var(--BorderStrong);border-bottom:none;font-weight:600;color:var(--TextSecondary)}
.grids{display:grid;grid-template-columns:repeat(auto-fit,minmax(420px,1fr));gap:16px}
.grids h3{margin-top:0}
td.warnnote{color:var(--StateWarning)}
""";

    /// <summary>
    /// The single source of every figure on the page; the writer only reads it.
    /// </summary>
    private readonly SessionSnapshot snapshot;
    /// <summary>
    /// Base64 payloads for the logo and font faces; any of them may be null, and the page is then
    /// written without that asset.
    /// </summary>
    private readonly ReportAssets assets;
    /// <summary>
    /// The time printed in the footer; it is formatted as given with " UTC" appended, and no
    /// time-zone conversion happens here.
    /// </summary>
    private readonly DateTime generatedUtc;
    /// <summary>
    /// Free-text notes, one paragraph each, shown in the first card of the page; never null after
    /// construction.
    /// </summary>
    private readonly IReadOnlyList<string> dataQuality;
    /// <summary>
    /// Reserves room for 256 × 1024 = 262,144 characters, so the builder regrows less often while
    /// the page and its embedded base64 assets are appended.
    /// </summary>
    private readonly StringBuilder html = new(256 * 1024);

    /// <summary>
    /// The notes list is optional; a null becomes an empty list, so DataQualityCard can test Count
    /// without a null check.
    /// </summary>
    public ReportWriter(SessionSnapshot snapshot, ReportAssets assets, DateTime generatedUtc, IReadOnlyList<string>? dataQuality = null)
    {
        this.dataQuality = dataQuality ?? [];
        this.snapshot = snapshot;
        this.assets = assets;
        this.generatedUtc = generatedUtc;
    }

    /// <summary>
    /// Shorthand for the session block, which most sections read from.
    /// </summary>
    private SessionInfo Ses => snapshot.Session;

    /// <summary>The part of the Description after the hyphen: the race/session name.</summary>
    private string SessionShort
    {
        get
        {
            // Splits on the first " - " (space, hyphen, space) only. "Club Series - Race 2" gives
            // "Race 2", and "A - B - C" gives "B - C". A description without that separator falls
            // back to Type when Type is non-empty, otherwise to the whole description.
            string d = Ses.Description ?? "";
            int i = d.IndexOf(" - ", StringComparison.Ordinal);
            return i < 0 ? Ses.Type.Length > 0 ? Ses.Type : d : d[(i + 3)..];
        }
    }

    /// <summary>The part of the Description before the hyphen: the series name.</summary>
    private string SeriesName
    {
        get
        {
            // Uses the same first-separator split as SessionShort: "Club Series - Race 2" gives
            // "Club Series". Without the separator it uses SeriesShort, so a hyphen without
            // surrounding spaces ("A-B") is not split.
            string d = Ses.Description ?? "";
            int i = d.IndexOf(" - ", StringComparison.Ordinal);
            return i < 0 ? Ses.SeriesShort : d[..i];
        }
    }

    /// <summary>
    /// Races call a pit-to-pit spell a stint and other sessions call it a run; the word feeds the
    /// lap-table headers and the runs table heading.
    /// </summary>
    private string RunWord => Ses.IsRace ? "Stint" : "Run";

    public string Render()
    {
        // TrimEnd removes trailing spaces and '—' characters repeatedly. An empty session
        // description turns "… — M — " into "… — M", and when the meeting description is empty
        // too, both separators go. A description that itself ends in '—' also loses it.
        string title = ("WeldeRex — " + Ses.Meeting.Description + " — " + Ses.Description).TrimEnd(' ', '—');
        this.html.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
            .Append("<meta name=\"generator\" content=\"WeldeRex\">\n")
            .Append("<title>").Append(Formatting.HtmlEncodeText(title)).Append("</title>\n<style>\n");
        // The @font-face rules are written into the same style element, ahead of the stylesheet
        // whose font-family stacks name those faces.
        this.WriteFonts();
        this.html.Append(Css);
        this.html.Append("</style>\n</head>\n<body>\n");
        // The header is outside main; every card that follows sits inside main's grid.
        this.Header();
        this.html.Append("<main>\n");
        // Data quality comes before the summary, so it is the first card shown when there are
        // notes.
        this.DataQualityCard();
        this.SummaryCard();
        // One card per team car, in the team list's order; a car missing from the session still
        // gets a short placeholder card from CarCard.
        foreach (string car in snapshot.Team.Cars)
        {
            this.CarCard(car);
        }
        // With no team cars configured, this single card replaces the per-car workbooks.
        if (snapshot.Team.Cars.Count == 0)
        {
            this.html.Append("<section class=\"card\"><h2>Team cars</h2><p class=\"muted\">No team cars were set when this report was written. ")
                .Append("Set them under Settings so the next report includes each car's workbook.</p></section>\n");
        }
        // The contract version and the timestamp are encoded like any other snapshot text; the
        // timestamp uses the invariant culture, so digits and separators do not follow the
        // machine's locale.
        this.html.Append("</main>\n<footer>WeldeRex · Allavel — Motorsport Operations Software · contract ").Append(Formatting.HtmlEncodeText(snapshot.ContractVersion)).Append(" · generated ")
            .Append(Formatting.HtmlEncodeText(this.generatedUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))).Append(" UTC")
            .Append(". Unknown values are shown as —.</footer>\n</body>\n</html>\n");
        // The whole document is built in memory and returned as one string.
        return this.html.ToString();
    }

    /// <summary>Notes on the data behind the report, placed where the reader looks first. Absent when there are
    /// none.</summary>
    private void DataQualityCard()
    {
        // With no notes the card is left out entirely rather than shown empty.
        if (this.dataQuality.Count == 0)
        {
            return;
        }
        this.html.Append("<section class=\"card\"><h2>Data quality</h2>");
        foreach (string line in this.dataQuality)
        {
            // Each note becomes its own paragraph, encoded, so markup in a note is shown as text.
            this.html.Append("<p>").Append(Formatting.HtmlEncodeText(line)).Append("</p>");
        }
        this.html.Append("</section>\n");
    }

    /// <summary>Embeds the fonts the page can use: Inter (body) and Exo 2 (headings), each falling back to the
    /// platform UI font where its data is missing, so reports do not depend on the machine's fonts.</summary>
    private void WriteFonts()
    {
        // Three faces: regular and semibold for the body family and semibold for headings.
        // WriteFont skips any face whose data is null, and the stylesheet's font-family stacks
        // then fall through to the system fonts.
        this.WriteFont("Inter", 400, this.assets.InterRegularBase64);
        this.WriteFont("Inter", 600, this.assets.InterSemiBoldBase64);
        this.WriteFont("Exo 2", 600, this.assets.Exo2SemiBoldBase64);
    }

    private void Header()
    {
        // The header has three flex blocks: brand (logo and wordmark), title (heading and
        // subtitle) and meta (status chip, date, timing credit).
        this.html.Append("<header class=\"top\">\n<div class=\"brand\">");
        // The logo is written only when its base64 data exists; the data is placed into the data
        // URI as given, without encoding.
        if (this.assets.LogoPngBase64 is { } logo)
        {
            this.html.Append("<img class=\"logo\" alt=\"Allavel — Motorsport Operations Software\" src=\"data:image/png;base64,").Append(logo).Append("\">");
        }
        this.html.Append("<div><div class=\"wordmark\">WeldeRex</div><div class=\"sub\">Session report</div></div></div>\n");
        // The heading pairs the two halves of the session description. "Club Series - Race 2"
        // reads "Club Series · Race 2".
        this.html.Append("<div class=\"title\"><h1>").Append(Formatting.HtmlEncodeText(this.SeriesName)).Append(" · ").Append(Formatting.HtmlEncodeText(this.SessionShort)).Append("</h1>");
        // The subtitle joins only the non-empty parts with " · ", so a missing track name does not
        // leave a doubled separator.
        List<string> sub = [];
        if (Ses.Meeting.Description.Length > 0)
        {
            sub.Add(Ses.Meeting.Description);
        }
        if (Ses.Track.Name.Length > 0)
        {
            sub.Add(Ses.Track.Name);
        }
        // The full description is repeated here even though the heading already shows its two
        // halves.
        if (Ses.Description.Length > 0)
        {
            sub.Add(Ses.Description);
        }
        this.html.Append("<div class=\"sub\">").Append(Formatting.HtmlEncodeText(string.Join(" · ", sub))).Append("</div></div>\n");
        this.html.Append("<div class=\"meta\">");
        // The chip's colour class and text come from the same status pair: Yellow with sub-status
        // SafetyCar gives class "sc" and label "Safety car", and Checkered gives no class and
        // "Chequered".
        this.html.Append("<span class=\"chip ").Append(StateClass(Ses.Status, Ses.SubStatus)).Append("\">").Append(Formatting.HtmlEncodeText(StateLabel(Ses.Status, Ses.SubStatus))).Append("</span>");
        // The meeting date is preferred; the scheduled date of the session is used only when the
        // meeting date is empty, and no date element is written when both are empty.
        string date = Ses.Meeting.Date.Length > 0 ? Ses.Meeting.Date : Ses.ScheduledDate;
        if (date.Length > 0)
        {
            this.html.Append("<span>").Append(Formatting.HtmlEncodeText(date)).Append("</span>");
        }
        // The timing credit is shown muted and only when present.
        if (Ses.Meeting.TimingBy.Length > 0)
        {
            this.html.Append("<span class=\"muted\">").Append(Formatting.HtmlEncodeText(Ses.Meeting.TimingBy)).Append("</span>");
        }
        this.html.Append("</div>\n</header>\n");
    }

    /// <summary>The "Session summary" card: the facts of the session (this session's fastest lap, this session's
    /// sector and ideal records, safety-car and red-flag spells, the record the track went in with) then its
    /// classification, followed by the grid, points, laps-to-go and flag sections.</summary>
    private void SummaryCard()
    {
        // The field-wide records drive the summary's first row and the session-best highlighting
        // further down.
        FastestView fastest = Ses.Fastest;
        // Team membership is by ordinal string match on car number, so "07" and "7" count as
        // different cars.
        HashSet<string> team = new(snapshot.Team.Cars, StringComparer.Ordinal);

        this.html.Append("<section class=\"card\"><h2>Session summary</h2><div class=\"kv\">");
        // Metric writes its value and note as raw HTML, so the car and driver are encoded here.
        // The " · L" suffix appears only when the fastest lap number is positive. With no fastest
        // car, the note is empty and Metric writes no note element.
        this.Metric("Fastest lap", "<span class=\"sb\">" + Formatting.Lap(fastest.Time) + "</span>",
            fastest.Car.Length > 0 ? "#" + Formatting.HtmlEncodeText(fastest.Car) + " " + Formatting.HtmlEncodeText(fastest.Driver) + (fastest.Lap > 0 ? " · L" + Formatting.Num(fastest.Lap) : "") : "");
        // Always three sector tiles. An index beyond the lists' length falls back to 0 and an
        // empty car, so a short sector list still renders three tiles.
        for (int s = 0; s < 3; s++)
        {
            double sectorBest = s < fastest.Sectors.Count ? fastest.Sectors[s] : 0;
            string sectorCar = s < fastest.SectorCars.Count ? fastest.SectorCars[s] : "";
            this.Metric($"Best S{s + 1}", "<span class=\"sb\">" + Formatting.Sec(sectorBest) + "</span>",
                sectorCar.Length > 0 ? "#" + Formatting.HtmlEncodeText(sectorCar) : "");
        }
        this.Metric("Ideal lap (field)", Formatting.Lap(fastest.IdealField), "best sectors");
        // The micro-sector ideal is shown only when the track is split into more than one segment.
        if (Ses.Track.Nseg > 1)
        {
            this.Metric("Ideal micro (field)", Formatting.Lap(fastest.IdealMicroField), "best micro-sectors");
        }
        // The track record is shown only when its time is positive; the record holder's name is
        // encoded because notes are raw HTML.
        if (Ses.Track.LapRecord.Time > 0)
        {
            this.Metric("Lap record", Formatting.Lap(Ses.Track.LapRecord.Time), Formatting.HtmlEncodeText(Ses.Track.LapRecord.Driver));
        }
        // Spells renders each period as start–end elapsed clock, or "none" when there are no
        // periods.
        this.Metric("Safety car", Spells(snapshot.ScPeriods));
        this.Metric("Red flag", Spells(snapshot.RedPeriods));
        // The lap length is shown to three decimals and only when positive; otherwise the Cars
        // tile has no note.
        this.Metric("Cars", Formatting.Num(snapshot.Field.Count), Ses.Track.LengthKm > 0 ? Formatting.Num(Ses.Track.LengthKm, "0.000") + " km lap" : "");
        this.html.Append("</div></section>\n");

        // The heading tells the reader the order may still change until the session is finalized.
        this.html.Append("<section class=\"card\"><h2>").Append(Ses.Finalized ? "Classification" : "Classification (not final)").Append("</h2>");
        if (snapshot.Field.Count == 0)
        {
            this.html.Append("<p class=\"muted\">No cars were classified in this session.</p>");
        }
        else
        {
            // The column set is 11 fixed columns, plus Grid and ± in a race, plus the two trap
            // columns. FieldMeansFoot's colspan depends on this exact count, so adding a column
            // here means changing the span there.
            this.html.Append("<div class=\"scroll\"><table class=\"results\"><thead><tr>")
                .Append("<th>Pos</th><th class=\"l\">Car</th><th class=\"l\">Driver</th><th class=\"l\">Class</th><th>Laps</th>")
                .Append("<th>Best</th><th>Lap</th><th>Gap</th><th>Int</th><th>Last</th><th>Pits</th>");
            if (Ses.IsRace)
            {
                this.html.Append("<th>Grid</th><th>±</th>");
            }
            this.html.Append("<th title=\"Mean speed-trap reading over the car's laps with one; in, out and caution laps excluded\">Avg trap</th>")
                .Append("<th title=\"Best speed-trap reading\">Best trap</th>");
            this.html.Append("</tr></thead><tbody>\n");
            foreach (CarView view in snapshot.Field)
            {
                // The leader's Gap and Int cells show "—" rather than a zero gap.
                bool leader = view.Pos == 1;
                // Team cars get the "team" row class, which tints the row and adds a
                // brand-coloured bar on the car cell. The Best cell is marked "sb" only for the
                // car named as fastest, and only when that time is positive.
                this.html.Append("<tr").Append(team.Contains(view.Number) ? " class=\"team\"" : "").Append('>')
                    .Append("<td>").Append(view.Pos > 0 ? Formatting.Num(view.Pos) : "—").Append("</td>")
                    .Append("<td class=\"l car\">").Append(Formatting.HtmlEncodeText(view.Number)).Append("</td>")
                    .Append("<td class=\"l\">").Append(Formatting.HtmlEncodeText(view.Driver)).Append("</td>")
                    .Append("<td class=\"l\">").Append(Formatting.HtmlEncodeText(view.ClassName.Length > 0 ? view.ClassName : view.Class)).Append(view.ClassPos > 0 ? " <span class=\"muted\">" + Formatting.Num(view.ClassPos) + "</span>" : "").Append("</td>")
                    .Append("<td>").Append(Formatting.Num(view.LapsDone)).Append("</td>")
                    .Append("<td class=\"").Append(fastest.Car == view.Number && fastest.Time > 0 ? "sb" : "").Append("\">").Append(Formatting.Lap(view.Best.Time)).Append("</td>")
                    .Append("<td class=\"muted\">").Append(view.Best.Lap > 0 ? Formatting.Num(view.Best.Lap) : "—").Append("</td>")
                    .Append("<td>").Append(leader ? "—" : Formatting.Gap(view.GapLead, view.GapLeadLaps)).Append("</td>")
                    .Append("<td>").Append(leader ? "—" : Formatting.Gap(view.GapNext, view.GapNextLaps)).Append("</td>")
                    .Append("<td>").Append(Formatting.Lap(view.LastTime)).Append("</td>")
                    .Append("<td>").Append(Formatting.Num(view.PitStops)).Append("</td>");
                // Race-only cells, matching the race-only headers. A null PosChange shows "—",
                // while a PosChange of 0 is passed to Formatting.Delta with no up/down class.
                if (Ses.IsRace)
                {
                    this.html.Append("<td>").Append(view.Grid > 0 ? Formatting.Num(view.Grid) : "—").Append("</td>")
                        .Append("<td class=\"").Append(view.PosChange > 0 ? "up" : view.PosChange < 0 ? "down" : "").Append("\">")
                        .Append(view.PosChange is null ? "—" : Formatting.Delta(view.PosChange)).Append("</td>");
                }
                // The title text is built only from a count and fixed words, so it is appended
                // without encoding.
                this.html.Append("<td title=\"").Append(TrapTitle(view)).Append("\">").Append(TrapNum(view.TrapAvgKmh)).Append("</td>")
                    .Append("<td>").Append(TrapNum(view.TrapBestKmh)).Append("</td>")
                    .Append("</tr>\n");
            }
            // The body is closed before the footer row is added, and the tfoot follows the tbody
            // in the same table.
            this.html.Append("</tbody>");
            this.FieldMeansFoot();
            this.html.Append("</table></div>");
        }
        this.html.Append("</section>\n");

        // These sections follow the classification in this fixed order. Each method returns
        // without output when its data is absent, except Flags, which always writes a card.
        this.Grids();
        this.Natsoft();
        this.Points();
        this.Metrics();
        this.Flags();
    }

    /// <summary>
    /// Null, zero and negative readings all show "—". Anything above zero is formatted with the
    /// pattern "0.0".
    /// </summary>
    private static string TrapNum(double? v) => (v is > 0) ? Formatting.Num(v.Value, "0.0") : "—";

    /// <summary>The caption the field table puts on a driver's average trap reading: it is a mean over the
    /// laps that carried a reading, with in, out and caution laps excluded.</summary>
    private static string TrapTitle(CarView view) =>
        view.TrapAvgLaps > 0
            ? $"{view.TrapAvgLaps} lap{(view.TrapAvgLaps == 1 ? "" : "s")} with a reading; in, out and caution laps excluded"
            : "no lap counts (in, out and caution laps excluded)";

    /// <summary>The field's means as a result-sheet footer: the average speed-trap reading over the cars that
    /// recorded one, and the fastest single reading with the car that recorded it.</summary>
    private void FieldMeansFoot()
    {
        // Only cars with a positive average count. The field figure is the plain mean of per-car
        // means, not weighted by laps: 250 over 10 laps and 240 over 2 laps give 245.
        List<double> avgs = snapshot.Field.Where(r => r.TrapAvgKmh is > 0).Select(r => r.TrapAvgKmh!.Value).ToList();
        // The highest positive best reading wins. OrderByDescending is stable, so on a tie the car
        // listed first in Field is shown.
        CarView? fastest = snapshot.Field.Where(r => r.TrapBestKmh is > 0).OrderByDescending(r => r.TrapBestKmh).FirstOrDefault();
        // The labelled cell spans the columns left of the two mean columns: Pos, Car, Driver, Class, Laps, Best,
        // Lap, Gap, Int, Last, Pits, plus Grid and ± in a race.
        int labelSpan = 11 + (Ses.IsRace ? 2 : 0);
        // The label cell spans every column left of the two trap columns, so the field average
        // lands under "Avg trap" and the fastest reading under "Best trap". The car-count note
        // appears only when at least one car had an average.
        this.html.Append("<tfoot><tr class=\"foot\"><td class=\"l\" colspan=\"").Append(Formatting.Num(labelSpan)).Append("\">Field")
            .Append(avgs.Count > 0 ? " <span class=\"muted\">average of " + Formatting.Num(avgs.Count) + " cars · best</span>" : "")
            .Append("</td>")
            .Append("<td>").Append(avgs.Count > 0 ? Formatting.Num(avgs.Average(), "0.0") : "—").Append("</td>")
            .Append("<td>").Append(fastest is null ? "—" : TrapNum(fastest.TrapBestKmh) + " <span class=\"muted\">#" + Formatting.HtmlEncodeText(fastest.Number) + "</span>").Append("</td>")
            .Append("</tr></tfoot>");
    }

    /// <summary>Grid predictions for the races that follow this session, made from this session's laps under the
    /// category rule. Each is a prediction and the section says so.</summary>
    private void Grids()
    {
        // Predicted grids computed from this session's laps; null or empty means there is nothing
        // to predict.
        IReadOnlyList<GridView>? grids = Ses.Grids;
        // The whole card is left out when there are no grids.
        if (grids is null || grids.Count == 0)
        {
            return;
        }
        // Both lookups are keyed by car number with ordinal comparison. The driver map is built
        // with ToDictionary, which throws if Field lists the same car number twice.
        HashSet<string> team = new(snapshot.Team.Cars, StringComparer.Ordinal);
        // Each grid row carries the car but not its driver; the Field knows this session's driver.
        Dictionary<string, string> drivers = snapshot.Field.ToDictionary(static c => c.Number, static c => c.Driver, StringComparer.Ordinal);
        this.html.Append("<section class=\"card\"><h2>Grids from this session</h2><p class=\"muted\">");
        // The category rule's name, file and series are named only when the session carries a
        // category.
        if (Ses.Category is { } category)
        {
            this.html.Append("Category rule <b>").Append(Formatting.HtmlEncodeText(category.Name)).Append("</b> (")
                .Append(Formatting.HtmlEncodeText(category.File)).Append(", series ").Append(Formatting.HtmlEncodeText(category.Series)).Append("): ");
        }
        // Any rule string other than "second-fastest" is worded as fastest. Two grids read, for
        // example: "Race 1 on each car's fastest valid lap; Race 2 on each car's second-fastest
        // valid lap".
        this.html.Append(Formatting.HtmlEncodeText(string.Join("; ", grids.Select(static g => g.Race + " on each car's " + (g.Rule == "second-fastest" ? "second-fastest" : "fastest") + " valid lap"))))
            .Append(". Invalidated and deleted laps do not count; penalties applied by the stewards after the session are not included.</p>")
            .Append("<div class=\"grids\">");
        // Each grid gets its own table inside the "grids" container, which lays the tables side by
        // side when the page is wide enough.
        foreach (GridView grid in grids)
        {
            this.html.Append("<div class=\"scroll\"><h3>").Append(Formatting.HtmlEncodeText(grid.Race)).Append(" grid · ")
                .Append(grid.Rule == "second-fastest" ? "second-fastest lap" : "fastest lap").Append("</h3>")
                .Append("<table class=\"grid\"><thead><tr><th>Pos</th><th class=\"l\">Car</th><th class=\"l\">Driver</th>")
                .Append("<th>Time</th><th>Lap</th><th>Gap</th><th>Int</th><th class=\"l\">Note</th></tr></thead><tbody>\n");
            // Pole shows "—" for Gap, while Interval is passed to Formatting.Gap as given. A
            // non-empty note takes the warning colour. Drivers come from the Field map and default
            // to empty for cars not in this session.
            foreach (GridRowView row in grid.Rows)
            {
                this.html.Append("<tr").Append(team.Contains(row.Car) ? " class=\"team\"" : "").Append('>')
                    .Append("<td>").Append(Formatting.Num(row.Pos)).Append("</td>")
                    .Append("<td class=\"l car\">").Append(Formatting.HtmlEncodeText(row.Car)).Append("</td>")
                    .Append("<td class=\"l\">").Append(Formatting.HtmlEncodeText(drivers.GetValueOrDefault(row.Car, ""))).Append("</td>")
                    .Append("<td>").Append(Formatting.Lap(row.Time)).Append("</td>")
                    .Append("<td class=\"muted\">").Append(row.Lap is { } l ? Formatting.Num(l) : "—").Append("</td>")
                    .Append("<td>").Append(row.Pos == 1 ? "—" : Formatting.Gap(row.Gap, null)).Append("</td>")
                    .Append("<td>").Append(Formatting.Gap(row.Interval, null)).Append("</td>")
                    .Append("<td class=\"l").Append(row.Note.Length > 0 ? " warnnote" : "").Append("\">")
                    .Append(Formatting.HtmlEncodeText(row.Note)).Append("</td></tr>\n");
            }
            this.html.Append("</tbody></table></div>");
        }
        this.html.Append("</div></section>\n");
    }

    /// <summary>Natsoft's own grid for the race that follows, where the feed carried it: the pole side, each slot
    /// with its qualifying time and gap, and the slot the category rule predicts beside it, flagging where the two
    /// disagree.</summary>
    private void Natsoft()
    {
        // The grid as published by the timing feed, as opposed to the predicted grids above.
        SessionGridView? grid = Ses.Grid;
        // Only a grid whose Source equals the one provider value checked here is shown; any other
        // source, or no grid, leaves the card out.
        if (grid is null || grid.Source != "natsoft")
        {
            return;
        }
        HashSet<string> team = new(snapshot.Team.Cars, StringComparer.Ordinal);
        // The pole side is read from "L" or "R"; any other value, including empty, is worded as
        // not given.
        this.html.Append("<section class=\"card\"><h2>Grid · ").Append(Formatting.HtmlEncodeText(grid.Race)).Append("</h2>")
            .Append("<p class=\"muted\">Natsoft's grid. Pole on the ")
            .Append(grid.PoleSide switch { "L" => "left", "R" => "right", _ => "side not given" }).Append(". ");
        // With a known qualifying session, its description is shown, falling back to its key when
        // the description is empty. The partial flag adds a warning that the predicted grid lacks
        // laps from before the connection.
        if (grid.Qualifying is { } q)
        {
            this.html.Append("Qualifying times from ").Append(Formatting.HtmlEncodeText(q.Description.Length > 0 ? q.Description : q.Key))
                .Append(" (").Append(q.Rule == "second-fastest" ? "second-fastest lap" : "fastest lap")
                .Append("); predicted slot from the category rule").Append(q.Partial ? "; that grid is partial (laps before the connection not captured)" : "").Append('.');
        }
        else
        {
            this.html.Append("No qualifying session of this meeting is known for this grid, so no qualifying times are shown.");
        }
        this.html.Append("</p>")
            .Append("<div class=\"scroll\"><table class=\"grid\"><thead><tr><th>Slot</th><th class=\"l\">Car</th><th class=\"l\">Driver</th>")
            .Append("<th>Qual</th><th>Gap</th><th>Predicted</th><th class=\"l\">Note</th></tr></thead><tbody>\n");
        // Cars on the grid come first, in slot order as given, followed by those not on the grid,
        // whose slot is usually null and shows "—".
        foreach (GridSlotView row in grid.Slots.Concat(grid.NotOnGrid))
        {
            // The "moved against the predicted order" wording is added only for a slotted car
            // whose Differs is true. Note "penalty" with Differs true and Slot 5 becomes "penalty;
            // moved against the predicted order". The warning colour follows Differs alone.
            string note = row.Differs == true && row.Slot is not null
                ? (row.Note.Length > 0 ? row.Note + "; " : "") + "moved against the predicted order"
                : row.Note;
            this.html.Append("<tr").Append(team.Contains(row.Car) ? " class=\"team\"" : "").Append('>')
                .Append("<td>").Append(row.Slot is { } s ? Formatting.Num(s) : "—").Append("</td>")
                .Append("<td class=\"l car\">").Append(Formatting.HtmlEncodeText(row.Car)).Append("</td>")
                .Append("<td class=\"l\">").Append(Formatting.HtmlEncodeText(row.Driver)).Append("</td>")
                .Append("<td>").Append(Formatting.Lap(row.QualTime)).Append("</td>")
                .Append("<td>").Append(row.QualGap is { } qualGap && qualGap != 0 ? Formatting.Gap(row.QualGap, null) : "—").Append("</td>")
                .Append("<td>").Append(row.PredictedSlot is { } ps ? Formatting.Num(ps) : "—").Append("</td>")
                .Append("<td class=\"l").Append(row.Differs == true ? " warnnote" : "").Append("\">").Append(Formatting.HtmlEncodeText(note)).Append("</td></tr>\n");
        }
        this.html.Append("</tbody></table></div></section>\n");
    }

    /// <summary>The points standings for drivers and, where present, teams: either Natsoft's figures or our own,
    /// which add this race's points and show the change in position. Absent when there are no drivers.</summary>
    private void Points()
    {
        // Standings for the series; the card needs at least one driver to appear.
        PointsView? points = Ses.Points;
        // Teams alone are not enough: without a driver list the card is skipped, even if
        // Points.Teams has entries.
        if (points is null || points.Drivers is null || points.Drivers.Count == 0)
        {
            return;
        }
        HashSet<string> team = new(snapshot.Team.Cars, StringComparer.Ordinal);
        // Every state other than "standings" counts as the writer's own computed figures. These
        // add the ± and "This race" columns and the provisional warning.
        bool ours = points.State != "standings";
        // An unknown state reads as "standings" in the heading, even though ours is true for it.
        string heading = points.State switch
        {
            "provisional" => "provisional",
            "live" => "live when this report was written",
            _ => "standings",
        };
        // The series name is preferred over its code; with no series the paragraph starts with the
        // explanatory sentence alone.
        string series = points.Series is { } ser ? ser.Name.Length > 0 ? ser.Name : ser.Code : "";
        // Source "ended" takes precedence over the state when choosing the explanatory sentence.
        // The provisional warning depends only on ours.
        this.html.Append("<section class=\"card\"><h2>Points · ").Append(Formatting.HtmlEncodeText(heading)).Append("</h2>")
            .Append("<p class=\"muted\">").Append(Formatting.HtmlEncodeText(series))
            .Append(points.Source == "ended"
                ? ". Natsoft's figures sent when the session ended."
                : ours
                    ? ". Our figures from Natsoft's meeting points per car (other rounds − penalty + meeting)."
                    : ". The standings this session opened with.")
            .Append(ours ? " Results are provisional until the stewards declare them final, which the timing feed does not carry." : "")
            .Append("</p>")
            .Append("<div class=\"scroll\"><table class=\"results\"><thead><tr><th>Pos</th>").Append(ours ? "<th>±</th>" : "")
            .Append("<th class=\"l\">Driver</th><th class=\"l\">Class</th><th class=\"l\">Car</th><th>Other rounds</th><th>Penalty</th><th>Meeting</th>")
            .Append(ours ? "<th>This race</th>" : "")
            .Append("<th>Total</th></tr></thead><tbody>\n");
        // Rows are written in the order Drivers holds them; the code does not sort them.
        foreach (PointsDriverView d in points.Drivers)
        {
            // For the writer's own figures before the session has ended, the live total is
            // preferred and Total is the fallback. LiveTotal null with Total 42 shows 42; both
            // null shows "—".
            int? total = points.Source != "ended" && ours ? d.LiveTotal ?? d.Total : d.Total;
            // A driver row is highlighted when any one of the cars listed for that driver is a
            // team car.
            this.html.Append("<tr").Append(d.Cars.Any(team.Contains) ? " class=\"team\"" : "").Append('>')
                .Append("<td>").Append(Formatting.Num(d.Pos)).Append("</td>");
            // This cell exists only when the header has the ± column, keeping columns aligned.
            if (ours)
            {
                this.html.Append("<td class=\"").Append(d.DeltaPos > 0 ? "up" : d.DeltaPos < 0 ? "down" : "").Append("\">").Append(d.DeltaPos is { } dp ? Formatting.Delta(dp) : "—").Append("</td>");
            }
            this.html.Append("<td class=\"l\">").Append(Formatting.HtmlEncodeText(d.Driver)).Append("</td>")
                .Append("<td class=\"l\">").Append(Formatting.HtmlEncodeText(d.Class)).Append(" <span class=\"muted\">").Append(Formatting.Num(d.ClassPos)).Append("</span></td>")
                .Append("<td class=\"l car\">").Append(Formatting.HtmlEncodeText(string.Join(" / ", d.Cars))).Append("</td>")
                .Append("<td>").Append(d.OtherRounds is { } other ? Formatting.Num(other) : "—").Append("</td>")
                .Append("<td>").Append(d.Penalty is { } pen ? Formatting.Num(pen) : "—").Append("</td>")
                .Append("<td>").Append(d.Meeting is { } mtg ? Formatting.Num(mtg) : "—").Append("</td>");
            // Again conditional on ours, so it lines up with the "This race" header.
            if (ours)
            {
                this.html.Append("<td>").Append(d.ThisRace is { } tr ? Formatting.Num(tr) : "—").Append("</td>");
            }
            this.html.Append("<td>").Append(total is { } t ? Formatting.Num(t) : "—").Append("</td></tr>\n");
        }
        this.html.Append("</tbody></table></div>");
        // The teams table is written only when teams are present, and it uses the same ours and
        // total rules as the driver table.
        if (points.Teams.Count > 0)
        {
            this.html.Append("<h3>Teams</h3><div class=\"scroll\"><table class=\"results\"><thead><tr><th>Pos</th>")
                .Append(ours ? "<th>±</th>" : "").Append("<th class=\"l\">Team</th><th class=\"l\">Cars</th><th>Other rounds</th><th>Penalty</th><th>Meeting</th><th>Total</th></tr></thead><tbody>\n");
            foreach (PointsTeamView t in points.Teams)
            {
                // Same choice as for drivers: live total first, Total as fallback, except for
                // "ended" figures or published standings.
                int? total = points.Source != "ended" && ours ? t.LiveTotal ?? t.Total : t.Total;
                this.html.Append("<tr").Append(t.Cars.Any(team.Contains) ? " class=\"team\"" : "").Append('>')
                    .Append("<td>").Append(Formatting.Num(t.Pos)).Append("</td>");
                if (ours)
                {
                    this.html.Append("<td class=\"").Append(t.DeltaPos > 0 ? "up" : t.DeltaPos < 0 ? "down" : "").Append("\">").Append(t.DeltaPos is { } dt ? Formatting.Delta(dt) : "—").Append("</td>");
                }
                this.html.Append("<td class=\"l\">").Append(Formatting.HtmlEncodeText(t.Name)).Append("</td>")
                    .Append("<td class=\"l car\">").Append(Formatting.HtmlEncodeText(string.Join(" / ", t.Cars))).Append("</td>")
                    .Append("<td>").Append(t.OtherRounds is { } other ? Formatting.Num(other) : "—").Append("</td>")
                    .Append("<td>").Append(t.Penalty is { } pen ? Formatting.Num(pen) : "—").Append("</td>")
                    .Append("<td>").Append(t.Meeting is { } mtg ? Formatting.Num(mtg) : "—").Append("</td>")
                    .Append("<td>").Append(total is { } sum ? Formatting.Num(sum) : "—").Append("</td></tr>\n");
            }
            this.html.Append("</tbody></table></div>");
        }
        this.html.Append("</section>\n");
    }

    /// <summary>
    /// Writes the flags and race-control card, which appears even when there are no entries.
    /// </summary>
    private void Flags()
    {
        // Status changes and race-control messages on one timeline; an empty message adds nothing and is skipped.
        List<(double Elapsed, double Tod, string Kind, string Text)> items = [];
        // Every status change becomes an entry, and its class (sc, red, green or none) colours the
        // timeline marker.
        foreach (FlagEntry f in snapshot.Flags)
        {
            items.Add((f.Elapsed, f.Tod, StateClass(f.Status, f.Sub), StateLabel(f.Status, f.Sub)));
        }
        // Race-control messages follow; their kind "msg" has no matching timeline rule in the
        // stylesheet, so they keep the default marker colour.
        foreach (MessageEntry m in snapshot.Messages)
        {
            if (m.Text.Length == 0)
            {
                continue;
            }
            // Cars named by a message are appended after two spaces. "Track limits" for cars 12
            // and 7 becomes "Track limits  [car 12, 7]".
            string text = m.Cars.Count > 0 ? m.Text + "  [car " + string.Join(", ", m.Cars) + "]" : m.Text;
            items.Add((m.Elapsed, m.Tod, "msg", text));
        }

        this.html.Append("<section class=\"card\"><h2>Flags and race control</h2>");
        // With nothing to list, the card states so and closes early.
        if (items.Count == 0)
        {
            this.html.Append("<p class=\"muted\">No flags or messages.</p></section>\n");
            return;
        }
        this.html.Append("<ul class=\"timeline\">");
        // Entries are ordered by elapsed session time, not by time of day. OrderBy is stable, so
        // at equal elapsed times flags stay ahead of messages.
        foreach ((double seconds, double tod, string kind, string text) in items.OrderBy(static i => i.Elapsed))
        {
            // The local time of day leads when it can be formatted, with the elapsed clock in
            // smaller type; otherwise only the elapsed clock is shown.
            string when = Formatting.LocalTime(tod);
            this.html.Append("<li class=\"").Append(kind).Append("\"><span class=\"t\">");
            if (when.Length > 0)
            {
                this.html.Append(when).Append(" <small>").Append(Formatting.Clock(seconds)).Append("</small>");
            }
            else
            {
                this.html.Append(Formatting.Clock(seconds));
            }
            this.html.Append("</span><span>").Append(Formatting.HtmlEncodeText(text)).Append("</span></li>");
        }
        this.html.Append("</ul></section>\n");
    }

    /// <summary>
    /// Writes the workbook card for one team car: a headline tile strip, the lap table, the runs
    /// table, pit visits and the lap-time chart.
    /// </summary>
    private void CarCard(string number)
    {
        // A car number absent from the dictionary leaves view null, and it is handled the same as
        // a car that was not in the session.
        snapshot.Cars.TryGetValue(number, out CarView? view);
        // The card id is "car-" plus the encoded number, so a link can target one car's card.
        this.html.Append("<section class=\"card car\" id=\"car-").Append(Formatting.HtmlEncodeText(number)).Append("\">");
        // Such a car still gets a card stating it was not in this session, so every team car
        // appears in the report.
        if (view is null || !view.InSession)
        {
            this.html.Append("<h2>Car ").Append(Formatting.HtmlEncodeText(number)).Append("</h2><p class=\"muted\">Car ").Append(Formatting.HtmlEncodeText(number)).Append(" was not in this session.</p></section>\n");
            return;
        }
        FastestView fastest = Ses.Fastest;
        // Missing lap or run lists become empty lists, so the table code below never deals with
        // null.
        IReadOnlyList<LapView> laps = view.Laps ?? [];
        IReadOnlyList<RunView> runs = view.Runs ?? [];

        this.html.Append("<div class=\"carhead\"><div class=\"bignum\"><small>Car</small>").Append(Formatting.HtmlEncodeText(number)).Append("</div><div class=\"kv\">");
        // Several people can drive one car in a session: list every named driver rather than only the last one.
        string driverNames = view.Driver;
        // With two or more drivers the non-empty names are joined with " / "; otherwise the single
        // Driver field is used.
        if (view.Drivers.Count > 1)
        {
            driverNames = string.Join(" / ", view.Drivers.Select(static d => d.Name).Where(static n => n.Length > 0));
        }
        this.Metric("Driver", Formatting.HtmlEncodeText(driverNames));
        // The class name is preferred, with the class code as fallback; the class position note
        // appears only when positive.
        this.Metric("Class", Formatting.HtmlEncodeText(view.ClassName.Length > 0 ? view.ClassName : view.Class), view.ClassPos > 0 ? "class P" + Formatting.Num(view.ClassPos) : "");
        // The position change note needs a race, a known change and a positive grid slot. Grid 8
        // with a change of 3 gives Formatting.Delta(3) followed by " from P8".
        string posDelta = Ses.IsRace && view.PosChange is { } pc && view.Grid > 0 ? Formatting.Delta(pc) + " from P" + Formatting.Num(view.Grid) : "";
        // The up/down colour applies only when that note was produced; a zero change gets no
        // colour class.
        this.Metric("Position", Formatting.Pos(view.Pos), posDelta, posDelta.Length > 0 ? view.PosChange > 0 ? "up" : view.PosChange < 0 ? "down" : "" : "");
        // The session-best colour needs this car to be the fastest car and its best time to be
        // within 0.0005 of the field's fastest, which allows for floating-point noise.
        string bestClass = fastest.Car == number && fastest.Time > 0 && Math.Abs(view.Best.Time - fastest.Time) < 0.0005 ? "sb" : "";
        this.Metric("Best lap", $"<span class=\"{bestClass}\">{Formatting.Lap(view.Best.Time)}</span>", view.Best.Lap > 0 ? "L" + Formatting.Num(view.Best.Lap) : "");
        // The leader's tile reads "leader" instead of a gap.
        this.Metric("Gap to P1", view.Pos == 1 ? "leader" : Formatting.Gap(view.GapLead, view.GapLeadLaps));
        this.Metric("Ideal (sectors)", Formatting.Lap(view.Ideal));
        // As in the summary, the micro ideal appears only when the track has more than one
        // segment.
        if (Ses.Track.Nseg > 1)
        {
            this.Metric("Ideal (micro)", Formatting.Lap(view.IdealMicro));
        }
        this.Metric("Laps · pits", Formatting.Num(view.LapsDone) + " · " + Formatting.Num(view.PitStops));
        // The average note appears only for a positive average and states how many laps it covers.
        this.Metric("Speed trap", view.TrapBestKmh is > 0 ? TrapNum(view.TrapBestKmh) + " km/h" : "—",
            view.TrapAvgKmh is > 0 ? $"avg {TrapNum(view.TrapAvgKmh)} over {Formatting.Num(view.TrapAvgLaps)} laps" : "");
        // The second-best lap tile appears only when the car has one.
        if (view.SecondBest is { } second)
        {
            this.Metric("2nd best lap", Formatting.Lap(second.Time), "L" + Formatting.Num(second.Lap));
        }
        // The entry tile joins whichever of team and vehicle are non-empty, team first.
        if (view.Vehicle.Length > 0 || view.Team.Length > 0)
        {
            this.Metric("Entry", Formatting.HtmlEncodeText(string.Join(" · ", new[] { view.Team, view.Vehicle }.Where(static s => s.Length > 0))));
        }
        this.html.Append("</div></div>\n");

        // The number of micro segments on this track; it sizes both the micro columns and the lap
        // table's colspan.
        int segCount = Ses.Track.Nseg;
        // Micro columns appear only when the track has more than one segment and at least one lap
        // carries micro times.
        bool hasMicro = segCount > 1 && laps.Any(static l => l.Micro is { Count: > 0 });
        // Lap, Time and S1–S3 make 5 columns, then one per micro segment, then Pos, ±, Gap and
        // Notes make 4. With 4 segments this is 13, the colspan used by full-width rows.
        int laneFields = 5 + (hasMicro ? segCount : 0) + 4;
        this.html.Append("<h3>Laps</h3>");
        // The legend sits above the table and explains its colours with sample times.
        this.LapLegend();
        this.html.Append("<div class=\"scroll\"><table class=\"laps\"><thead><tr>")
            .Append("<th class=\"l\">Lap</th><th>Time</th><th>S1</th><th>S2</th><th>S3</th>");
        if (hasMicro)
        {
            for (int seg = 0; seg < segCount; seg++)
            {
                // Each micro header carries a tooltip such as "S/F → A" from MicroRange and is
                // labelled m1, m2 and so on.
                this.html.Append("<th class=\"micro\" title=\"").Append(Formatting.HtmlEncodeText(this.MicroRange(seg))).Append("\">m").Append(seg + 1).Append("</th>");
            }
        }
        this.html.Append("<th>Pos</th><th>±</th><th>Gap</th><th class=\"l\">Notes</th></tr></thead><tbody>\n");
        // An empty lap list gets one full-width row. The body loop below then writes nothing.
        if (laps.Count == 0)
        {
            this.html.Append("<tr><td colspan=\"").Append(laneFields).Append("\" class=\"muted\">No laps.</td></tr>");
        }
        // Starts at -1, so the first lap's run number differs and opens a header, provided run
        // numbers are never -1. A header is written whenever the run number changes, so laps from
        // interleaved runs would repeat headers.
        int runIndex = -1;
        foreach (LapView lap in laps)
        {
            if (lap.Run != runIndex)
            {
                runIndex = lap.Run;
                // The run is matched by its number; a lap whose run has no RunView gets no header
                // row.
                RunView? run = runs.FirstOrDefault(x => x.N == runIndex);
                if (run is not null)
                {
                    // The header shows run number, lap and flying counts, best lap, and then
                    // optional parts: average, trend, pit-lane time, safety-car laps and an
                    // on-track chip.
                    this.html.Append("<tr class=\"runhead\"><td colspan=\"").Append(laneFields).Append("\"><b>").Append(this.RunWord.ToUpperInvariant()).Append(' ').Append(Formatting.Num(run.N)).Append("</b> · ")
                        .Append(Formatting.Num(run.LapCount)).Append(run.LapCount == 1 ? " lap" : " laps").Append(" · ").Append(Formatting.Num(run.Flying)).Append(" flying · best <b>").Append(Formatting.Lap(run.Best)).Append("</b>");
                    if (run.Avg > 0)
                    {
                        this.html.Append(" · avg ").Append(Formatting.Lap(run.Avg));
                    }
                    // The trend needs at least two flying laps and a non-zero value; a positive
                    // trend is prefixed with "+".
                    if (run.Deg != 0 && run.Flying >= 2)
                    {
                        this.html.Append(" · trend ").Append(run.Deg > 0 ? "+" : "").Append(Formatting.Num(run.Deg, "0.000")).Append(" s/lap");
                    }
                    if (run.PitLaneBefore is { } before)
                    {
                        this.html.Append(" <span class=\"chip pit\">pit lane ").Append(Formatting.Num(before, "0.0")).Append(" s</span>");
                    }
                    if (run.ScLaps > 0)
                    {
                        this.html.Append(" <span class=\"chip sc\">").Append(Formatting.Num(run.ScLaps)).Append(run.ScLaps == 1 ? " SC lap" : " SC laps").Append("</span>");
                    }
                    // "on track" appears only for an open run while the session is not finalized.
                    if (run.Open && !Ses.Finalized)
                    {
                        this.html.Append(" <span class=\"chip\">on track</span>");
                    }
                    this.html.Append("</td></tr>\n");
                }
            }
            // The row classes are combined from the flags that are set: a safety-car lap that is
            // also invalid gets "scrow inv", and a lap with no flags gets no class attribute.
            string rowClass = string.Join(' ', new[] { lap.Sc ? "scrow" : "", lap.Red ? "redrow" : "", lap.Invalid ? "inv" : "" }.Where(static s => s.Length > 0));
            // Colour priority is session best, then personal best, then out or in lap, so a
            // personal best set on an out lap still shows as a personal best.
            string timeClass = lap.Sb ? "sb" : lap.Pb ? "pb" : (lap.OutLap || lap.InLap) ? "out" : "";
            // A lap that is both out and in lap is tagged "In/Out".
            string tag = lap.OutLap && lap.InLap ? "In/Out" : lap.OutLap ? "Out" : lap.InLap ? "In" : "";
            this.html.Append("<tr").Append(rowClass.Length > 0 ? " class=\"" + rowClass + "\"" : "").Append("><td class=\"l lapno\">")
                .Append(Formatting.Num(lap.Lap)).Append("</td>")
                .Append("<td class=\"time ").Append(timeClass).Append("\">");
            if (tag.Length > 0)
            {
                this.html.Append("<span class=\"tag\">").Append(tag).Append("</span> ");
            }
            this.html.Append(Formatting.Lap(lap.Time)).Append("</td>");
            // Sectors are passed with zero-based indexes, which HistoricSector uses for the
            // out-lap and in-lap rules and for the best-time lookups.
            this.HistoricSector(lap, 0, lap.S1, view);
            this.HistoricSector(lap, 1, lap.S2, view);
            this.HistoricSector(lap, 2, lap.S3, view);
            if (hasMicro)
            {
                for (int seg = 0; seg < segCount; seg++)
                {
                    // A missing micro list, or one shorter than the segment count, gives null for
                    // that cell.
                    double? mic = lap.Micro is { } mics && seg < mics.Count ? mics[seg] : null;
                    this.html.Append("<td class=\"micro ").Append(this.MicroClass(lap, seg, mic, view)).Append("\">").Append(Formatting.Sec(mic)).Append("</td>");
                }
            }
            // A position change of zero shows "·" in muted colour. The gap is blank when the car
            // led at that lap.
            this.html.Append("<td>").Append(Formatting.Pos(lap.Pos)).Append("</td>")
                .Append("<td class=\"").Append(lap.PosDelta > 0 ? "up" : lap.PosDelta < 0 ? "down" : "muted").Append("\">")
                .Append(lap.PosDelta == 0 ? "·" : Formatting.Delta(lap.PosDelta)).Append("</td>")
                .Append("<td class=\"muted\">").Append(lap.Pos == 1 ? "" : Formatting.Gap(lap.GapLead, lap.GapLeadLaps)).Append("</td>")
                .Append("<td class=\"l notes\">");
            // A per-lap driver chip appears only for cars with more than one driver, where it
            // tells who drove that lap.
            if (lap.Driver.Length > 0 && view.Drivers.Count > 1)
            {
                // The driver of the car on this lap; a dagger marks a driver that was inferred.
                this.html.Append("<span class=\"chip drv\">").Append(Formatting.HtmlEncodeText(lap.Driver)).Append(lap.DriverInferred ? " †" : "").Append("</span>");
            }
            // The note kind is encoded and used as a chip class, so kinds such as pit, sc, red,
            // gap or pos pick up their colours from the stylesheet.
            foreach (LapNote note in lap.Notes)
            {
                this.html.Append("<span class=\"chip ").Append(Formatting.HtmlEncodeText(note.Kind)).Append("\">").Append(Formatting.HtmlEncodeText(note.Text)).Append("</span>");
            }
            // A lap the timing system corrected gets a warning chip; only a positive count
            // triggers it.
            if (lap.Corrections > 0)
            {
                this.html.Append("<span class=\"chip warn\">corrected by timing</span>");
            }
            this.html.Append("</td></tr>\n");
        }
        this.html.Append("</tbody></table></div>\n");

        // The runs table appears only when the car has runs; the heading changes with RunWord.
        if (runs.Count > 0)
        {
            this.html.Append("<h3>").Append(Ses.IsRace ? "Stints (start / pit out → pit in)" : "Runs (pit out → pit in)").Append("</h3>")
                .Append("<div class=\"scroll\"><table class=\"runs\"><thead><tr><th class=\"l\">").Append(this.RunWord).Append("</th><th>Laps</th><th>Count</th><th>Flying</th><th>Best</th><th>Lap</th><th>Average</th><th>Spread σ</th><th>Trend</th>")
                .Append("<th>Pos</th><th>Pit lane before</th><th>SC laps</th><th class=\"l\">Tyre</th></tr></thead><tbody>\n");
            foreach (RunView run in runs)
            {
                // The "open" chip follows the same rule as the header's "on track" chip. Spread
                // and trend need at least two flying laps. The position cell needs a positive
                // start position.
                this.html.Append("<tr><td class=\"l\"><b>").Append(Formatting.Num(run.N)).Append("</b>")
                    .Append(run.Open && !Ses.Finalized ? " <span class=\"chip\">open</span>" : "").Append("</td>")
                    .Append("<td>").Append(Formatting.Num(run.StartLap)).Append('–').Append(Formatting.Num(run.EndLap)).Append("</td>")
                    .Append("<td>").Append(Formatting.Num(run.LapCount)).Append("</td>")
                    .Append("<td>").Append(Formatting.Num(run.Flying)).Append("</td>")
                    .Append("<td>").Append(Formatting.Lap(run.Best)).Append("</td>")
                    .Append("<td class=\"muted\">").Append(run.BestLap > 0 ? Formatting.Num(run.BestLap) : "—").Append("</td>")
                    .Append("<td>").Append(Formatting.Lap(run.Avg)).Append("</td>")
                    .Append("<td>").Append(run.Flying >= 2 && run.Stdev > 0 ? Formatting.Num(run.Stdev, "0.000") : "—").Append("</td>")
                    .Append("<td>").Append(run.Flying >= 2 && run.Deg != 0 ? (run.Deg > 0 ? "+" : "") + Formatting.Num(run.Deg, "0.000") + " s/lap" : "—").Append("</td>")
                    .Append("<td>").Append(run.PosStart > 0 ? "P" + Formatting.Num(run.PosStart) + " → P" + Formatting.Num(run.PosEnd) : "—").Append("</td>")
                    .Append("<td>").Append(run.PitLaneBefore is { } before ? Formatting.Num(before, "0.0") + " s" : "—").Append("</td>")
                    .Append("<td>").Append(Formatting.Num(run.ScLaps)).Append("</td>")
                    .Append("<td class=\"l\">").Append(run.Tyre.Length > 0 ? Formatting.HtmlEncodeText(run.Tyre) : "—").Append("</td></tr>\n");
            }
            this.html.Append("</tbody></table></div>\n");
        }

        // A missing pit list is treated as empty, and no heading is written then.
        IReadOnlyList<PitEventView> pitEvents = view.PitEvents ?? [];
        if (pitEvents.Count > 0)
        {
            this.html.Append("<h3>Pit visits</h3><ul class=\"timeline\">");
            foreach (PitEventView pe in pitEvents)
            {
                // Each visit shows its elapsed clock, lap and pit-lane time; an unknown lane time
                // shows "—".
                this.html.Append("<li><span class=\"t\">").Append(Formatting.Clock(pe.Elapsed)).Append("</span>")
                    .Append("<span>Lap ").Append(Formatting.Num(pe.Lap)).Append(" · pit lane ")
                    .Append(pe.LaneTime is { } t ? Formatting.Num(t, "0.0") + " s" : "—").Append("</span></li>");
            }
            this.html.Append("</ul>\n");
        }

        // The chart always gets its heading, even when Chart writes only a short notice.
        this.html.Append("<h3>Lap times</h3>");
        this.Chart(laps);
        this.html.Append("</section>\n");
    }

    /// <summary>
    /// Writes one S1, S2 or S3 cell, coloured by comparison with the field's and the car's best for
    /// that sector.
    /// </summary>
    private void HistoricSector(LapView lap, int segment, double? value, CarView view)
    {
        FastestView fastest = Ses.Fastest;
        // A missing or non-positive value, S1 of an out lap, or S3 of an in lap is greyed: those
        // sectors include pit-lane running.
        if (value is not > 0 || (segment == 0 && lap.OutLap) || (segment == 2 && lap.InLap))
        {
            this.html.Append("<td class=\"sec out\">").Append(Formatting.Sec(value)).Append("</td>");
            return;
        }
        // Session best is checked before personal best, each within 0.0005. If the field's best S2
        // is 31.204, a value of 31.2043 is marked "sb".
        string cls = segment < fastest.Sectors.Count && fastest.Sectors[segment] > 0 && Math.Abs(value.Value - fastest.Sectors[segment]) < 0.0005
            ? "sb"
            : segment < view.SectorBest.Count && view.SectorBest[segment] > 0 && Math.Abs(value.Value - view.SectorBest[segment]) < 0.0005 ? "pb" : "";
        this.html.Append("<td class=\"sec ").Append(cls).Append("\">").Append(Formatting.Sec(value)).Append("</td>");
    }

    /// <summary>
    /// The same comparison as HistoricSector, for one micro segment.
    /// </summary>
    private string MicroClass(LapView lap, int segment, double? value, CarView view)
    {
        // Only the first micro segment of an out lap is greyed here; unlike the main sectors, an
        // in lap's last segment is not.
        if (value is not > 0 || (lap.OutLap && segment == 0))
        {
            return "out";
        }
        // The field's best per micro segment; a segment beyond its length, or a zero entry, cannot
        // match.
        IReadOnlyList<double> best = Ses.Fastest.Micro;
        if (segment < best.Count && best[segment] > 0 && Math.Abs(value.Value - best[segment]) < 0.0005)
        {
            return "sb";
        }
        if (segment < view.MicroBest.Count && view.MicroBest[segment] > 0 && Math.Abs(value.Value - view.MicroBest[segment]) < 0.0005)
        {
            return "pb";
        }
        return "";
    }

    /// <summary>
    /// Builds a tooltip naming where micro segment seg starts and ends.
    /// </summary>
    private string MicroRange(int seg)
    {
        // Only live loops count as internal boundaries, in the order the track lists them.
        List<LoopView> internals = Ses.Track.Loops.Where(static l => l.Live).ToList();
        int n = Ses.Track.Nseg;
        // Segment 0 starts at the line and the last segment ends there. Between them the live loop
        // types are used. With 3 segments and loops ["A", "B"], the tooltips read "S/F → A", "A →
        // B" and "B → S/F". A missing loop is shown as "L" plus its index, so ["A"] alone gives "A
        // → L2" for the middle segment.
        string start = seg == 0 ? "S/F" : seg - 1 < internals.Count ? internals[seg - 1].Type : "L" + seg;
        string end = seg == n - 1 ? "S/F" : seg < internals.Count ? internals[seg].Type : "L" + (seg + 1);
        return start + " → " + end;
    }

    /// <summary>An inline SVG of lap time against lap number: SC/red laps shade the background, personal/session
    /// bests are coloured, each run is a line through its flying laps, and the median clean lap is a dashed
    /// reference line.</summary>
    private void Chart(IReadOnlyList<LapView> laps)
    {
        // Only laps with a positive time can be plotted.
        List<LapView> timed = laps.Where(static l => l.Time is > 0).ToList();
        // A single point makes no chart, so fewer than two timed laps give a notice instead.
        if (timed.Count < 2)
        {
            this.html.Append("<p class=\"muted\">The chart needs at least two timed laps.</p>");
            return;
        }
        // Flying laps exclude out, in, safety-car, red-flag and invalid laps, and in a race also
        // lap 1, which starts from the grid.
        List<LapView> flying = timed.Where(l => !l.OutLap && !l.InLap && !l.Sc && !l.Red && !l.Invalid && !(Ses.IsRace && l.Lap == 1)).ToList();
        // The scale is set from flying laps; if there are none, all timed laps are used instead.
        List<double> sorted = (flying.Count > 0 ? flying : timed).Select(static l => l.Time!.Value).OrderBy(static t => t).ToList();
        // For an even count this takes the upper middle value: with 4 times it is the one at index
        // 2.
        double median = sorted[sorted.Count / 2];
        // The top of the scale is capped at median plus 6 so slow laps do not squash the rest,
        // then 0.5 is added as padding. For [90.1, 90.5, 91.0, 120.0] the median is 91.0, ymax is
        // min(120, 97) + 0.5 = 97.5, and ymin is 90.1 − 0.5 = 89.6.
        double ymax = Math.Min(sorted[^1], median + 6) + 0.5;
        double ymin = sorted[0] - 0.5;
        // The vertical range is at least one second, so Y never divides by zero when all times are
        // equal.
        if (ymax - ymin < 1)
        {
            ymax = ymin + 1;
        }
        // The axis runs from the first to the last timed lap as listed, which assumes laps arrive
        // in ascending lap order.
        int first = timed[0].Lap, last = timed[^1].Lap;
        // Sizes are in viewBox units; the stylesheet scales the SVG to the card width.
        const double W = 900, H = 280, left = 56, right = 12, top = 12, bottom = 28;
        // Maps a lap linearly across the plot; Math.Max keeps the divisor at least 1 when first
        // equals last. For laps 1 to 21, lap 11 sits at 56 + 10/20 × 832 = 472.
        double X(int lap) => left + (double)(lap - first) / Math.Max(1, last - first) * (W - left - right);
        // Maps a time to a height with faster laps lower. Times above ymax are pinned to the top
        // edge. The plot is 280 − 12 − 28 = 240 high, so ymax maps to 12 and ymin to 252.
        double Y(double t) => top + (1 - (Math.Min(t, ymax) - ymin) / (ymax - ymin)) * (H - top - bottom);

        this.html.Append("<svg class=\"chart\" viewBox=\"0 0 ").Append(Formatting.FormatCompact(W)).Append(' ').Append(Formatting.FormatCompact(H)).Append("\" role=\"img\" aria-label=\"Lap times\">");
        // Each safety-car or red-flag lap shades a band reaching halfway to its neighbours; the
        // first and last laps extend 4 units outward, and the width never drops below 1.
        for (int i = 0; i < timed.Count; i++)
        {
            LapView lap = timed[i];
            if (!lap.Sc && !lap.Red)
            {
                continue;
            }
            double a = i > 0 ? (X(timed[i - 1].Lap) + X(lap.Lap)) / 2 : X(lap.Lap) - 4;
            double b = i < timed.Count - 1 ? (X(lap.Lap) + X(timed[i + 1].Lap)) / 2 : X(lap.Lap) + 4;
            this.html.Append("<rect class=\"").Append(lap.Red ? "shade-red" : "shade-sc").Append("\" x=\"").Append(Formatting.FormatCompact(a)).Append("\" y=\"").Append(Formatting.FormatCompact(top)).Append("\" width=\"").Append(Formatting.FormatCompact(Math.Max(1, b - a))).Append("\" height=\"").Append(Formatting.FormatCompact(H - top - bottom)).Append("\"/>");
        }
        // Five grid lines at quarter steps from ymin to ymax, each labelled as a lap time.
        for (int i = 0; i <= 4; i++)
        {
            double t = ymin + (ymax - ymin) * i / 4;
            double y = Y(t);
            this.html.Append("<line class=\"grid\" x1=\"").Append(Formatting.FormatCompact(left)).Append("\" x2=\"").Append(Formatting.FormatCompact(W - right)).Append("\" y1=\"").Append(Formatting.FormatCompact(y)).Append("\" y2=\"").Append(Formatting.FormatCompact(y)).Append("\"/>")
                .Append("<text x=\"").Append(Formatting.FormatCompact(left - 6)).Append("\" y=\"").Append(Formatting.FormatCompact(y + 4)).Append("\" text-anchor=\"end\">").Append(Formatting.Lap(t)).Append("</text>");
        }
        this.html.Append("<line class=\"axis\" x1=\"").Append(Formatting.FormatCompact(left)).Append("\" x2=\"").Append(Formatting.FormatCompact(left)).Append("\" y1=\"").Append(Formatting.FormatCompact(top)).Append("\" y2=\"").Append(Formatting.FormatCompact(H - bottom)).Append("\"/>");
        // Lap labels are thinned as the lap count grows: every lap up to 12 laps, every 2nd above
        // 12, every 5th above 30, every 10th above 60. The first lap is always labelled.
        int step = timed.Count > 60 ? 10 : timed.Count > 30 ? 5 : timed.Count > 12 ? 2 : 1;
        foreach (LapView lap in timed)
        {
            if (lap.Lap % step == 0 || lap.Lap == first)
            {
                this.html.Append("<text x=\"").Append(Formatting.FormatCompact(X(lap.Lap))).Append("\" y=\"").Append(Formatting.FormatCompact(H - bottom + 20)).Append("\" text-anchor=\"middle\">").Append(Formatting.Num(lap.Lap)).Append("</text>");
            }
        }
        // The median line is drawn only when there were flying laps, because otherwise the median
        // was taken over all timed laps.
        if (flying.Count > 0)
        {
            this.html.Append("<line class=\"median\" x1=\"").Append(Formatting.FormatCompact(left)).Append("\" x2=\"").Append(Formatting.FormatCompact(W - right)).Append("\" y1=\"").Append(Formatting.FormatCompact(Y(median))).Append("\" y2=\"").Append(Formatting.FormatCompact(Y(median))).Append("\"><title>median flying lap ").Append(Formatting.Lap(median)).Append("</title></line>");
        }
        // One line per run through that run's laps apart from out and in laps; safety-car and
        // invalid laps stay on the line. A run with fewer than two such points gets no line.
        foreach (IGrouping<int, LapView> run in timed.GroupBy(static l => l.Run))
        {
            List<string> points = run.Where(static l => !l.OutLap && !l.InLap).Select(l => Formatting.FormatCompact(X(l.Lap)) + "," + Formatting.FormatCompact(Y(l.Time!.Value))).ToList();
            if (points.Count > 1)
            {
                this.html.Append("<polyline class=\"line\" points=\"").Append(string.Join(' ', points)).Append("\"/>");
            }
        }
        foreach (LapView lap in timed)
        {
            // Point colour priority is session best, personal best, out or in lap, then invalid,
            // which draws a hollow red ring.
            string cls = lap.Sb ? "pt sb" : lap.Pb ? "pt pb" : (lap.OutLap || lap.InLap) ? "pt out" : lap.Invalid ? "pt inv" : "pt";
            // Points beyond the top of the scale are drawn smaller and their tooltip says they are
            // off scale, since Y pinned them to the top edge.
            bool off = lap.Time!.Value > ymax;
            this.html.Append("<circle class=\"").Append(cls).Append("\" cx=\"").Append(Formatting.FormatCompact(X(lap.Lap))).Append("\" cy=\"").Append(Formatting.FormatCompact(Y(lap.Time.Value))).Append("\" r=\"").Append(off ? "2.5" : "3.5").Append("\"><title>Lap ").Append(Formatting.Num(lap.Lap)).Append(": ").Append(Formatting.Lap(lap.Time)).Append(off ? " (off scale)" : "").Append("</title></circle>");
        }
        this.html.Append("</svg>");
    }

    /// <summary>
    /// A fixed legend; the sample times only show the colours and match no lap.
    /// </summary>
    private void LapLegend() => this.html.Append("<div class=\"legend\"><span class=\"lg-k\">text = historic</span>")
        .Append("<span><b class=\"sb\">1:25.4</b> session best</span>")
        .Append("<span><b class=\"pb\">1:25.9</b> personal best</span>")
        .Append("<span><b class=\"out\">2:04.1</b> out / in lap</span>")
        .Append("<span><b class=\"inv-s\">1:26.3</b> invalid</span>")
        .Append("<span class=\"lg-sc\">safety car lap</span>")
        .Append("<span class=\"lg-red\">red flag lap</span></div>");

    /// <summary>The laps-to-go section: how the estimate was made, each car's estimate in the last laps with the
    /// error it turned out to carry, and the values assumed at the flag against the realised ones.</summary>
    private void Metrics()
    {
        // Writes the laps-to-go card; the whole card is absent when the snapshot has no estimate
        // data.
        ToGoSessionView? togo = snapshot.ToGo;
        if (togo is null)
        {
            return;
        }
        HashSet<string> team = new(snapshot.Team.Cars, StringComparer.Ordinal);
        // Known modes get a plain-language description; any other mode string is shown as it is.
        string mode = togo.Mode switch
        {
            "timed" => "timed session (flying laps before the clock runs out)",
            "time_certain" => "time-certain race (the leader completes the lap in progress at expiry and one more)",
            "laps" => "lap-count race (race laps − the leader's laps; −1 if lapped)",
            _ => togo.Mode,
        };
        this.html.Append("<section class=\"card\"><h2>Laps to go · data quality</h2><p class=\"muted\">Estimated as a ").Append(Formatting.HtmlEncodeText(mode)).Append(". ");
        // Once the flag time is known, the local clock is added when it can be formatted; before
        // the flag, the card says there are no assumptions or errors yet.
        if (togo.FlagTod is { } flag)
        {
            string flagClock = Formatting.LocalTime(flag);
            this.html.Append("Assumptions taken at the flag").Append(flagClock.Length > 0 ? " (" + flagClock + ")" : "").Append(". ");
        }
        else
        {
            this.html.Append("The flag has not fallen: no assumptions or errors yet. ");
        }
        // Rows may still change while the session is not final, and the card says so.
        this.html.Append(togo.Final ? "Final." : "Not final: laps may still be completed.").Append("</p>");

        if (togo.Quality.Count > 0)
        {
            // Only counted rows enter the score. A row with no error value from 3 laps out does
            // not equal 0, so it is not counted as exact.
            List<ToGoQualityRow> counted = togo.Quality.Where(static q => q.Counted).ToList();
            int countedExact = counted.Count(static q => q.MaxAbsErrorFrom3 == 0);
            this.html.Append("<h3>Estimate against the laps completed</h3><p class=\"muted\">Each cell is the estimate made at the start of the lap that many laps from the end ")
                .Append("(a range when in doubt) and its error against the laps the car actually completed from there (0 inside the range). From 3 laps out the estimate must be exact: ")
                .Append("<b>").Append(Formatting.Num(countedExact)).Append(" of ").Append(Formatting.Num(counted.Count)).Append("</b> cars counted were.</p>")
                .Append("<div class=\"scroll\"><table class=\"togo\"><thead><tr><th class=\"l\">Car</th><th>Laps</th>")
                .Append("<th>5 out</th><th>4 out</th><th>3 out</th><th>2 out</th><th>1 out</th><th>Max error from 3 out</th><th class=\"l\">Note</th></tr></thead><tbody>\n");
            foreach (ToGoQualityRow row in togo.Quality)
            {
                this.html.Append("<tr").Append(team.Contains(row.Car) ? " class=\"team\"" : "").Append("><td class=\"l car\">").Append(Formatting.HtmlEncodeText(row.Car)).Append("</td>")
                    .Append("<td>").Append(Formatting.Num(row.LapsCompleted)).Append("</td>");
                // Columns run from 5 laps out down to 1 lap out; a missing estimate for a column
                // shows "—".
                for (int n = 5; n >= 1; n--)
                {
                    ToGoEstimatePoint? point = row.Points.FirstOrDefault(x => x.LapsOut == n);
                    if (point is null)
                    {
                        this.html.Append("<td class=\"muted\">").Append("—").Append("</td>");
                        continue;
                    }
                    // A doubtful estimate whose low bound differs is shown as a range: low 3,
                    // estimate 4 gives "3–4".
                    string range = point.InDoubt && point.EstimateLow != point.Estimate ? Formatting.Num(point.EstimateLow) + "–" + Formatting.Num(point.Estimate) : Formatting.Num(point.Estimate);
                    // A non-zero error is coloured as an error from 3 laps out and only muted at 4
                    // or 5 laps out, matching the exactness rule stated above the table. The
                    // tooltip adds the lap, the last crossing margin and the doubt flag.
                    this.html.Append("<td class=\"").Append(point.Error == 0 ? "" : n <= 3 ? "err" : "muted").Append("\" title=\"lap ").Append(Formatting.Num(point.Lap))
                        .Append(point.MarginS is { } margin ? ", last crossing " + Formatting.Num(margin, "0.0") + " s before the flag" : "")
                        .Append(point.InDoubt ? ", in doubt" : "").Append("\">")
                        .Append(range).Append(" <small>(").Append(point.Error > 0 ? "+" : "").Append(Formatting.Num(point.Error)).Append(")</small></td>");
                }
                // The max-error cell is an error only for counted rows with a positive value; an
                // uncounted row is muted and its note is prefixed with "not counted:".
                this.html.Append("<td class=\"").Append(row.Counted ? row.MaxAbsErrorFrom3 is > 0 ? "err" : "" : "muted").Append("\">")
                    .Append(row.MaxAbsErrorFrom3 is { } e ? Formatting.Num(e) : "—").Append("</td>")
                    .Append("<td class=\"l").Append(row.Counted ? "" : " muted").Append("\">").Append(row.Counted ? Formatting.HtmlEncodeText(row.Note) : "not counted: " + Formatting.HtmlEncodeText(row.Note)).Append("</td></tr>\n");
            }
            this.html.Append("</tbody></table></div>");
        }

        // The assumptions table is written only when there are rows; each pair of columns sets an
        // assumed value beside what was realised.
        if (togo.Assumptions.Count > 0)
        {
            this.html.Append("<h3>Assumptions at the flag and realised values</h3><div class=\"scroll\"><table class=\"togo\"><thead><tr>")
                .Append("<th class=\"l\">Car</th><th>Expected lap L</th><th>Realised L</th><th class=\"l\">L from</th>")
                .Append("<th>Out lap</th><th>Realised out lap</th><th class=\"l\">Out lap from</th>")
                .Append("<th>Pit lane</th><th>Realised pit lane</th><th class=\"l\">Pit lane from</th>")
                .Append("<th>σ</th><th>Realised σ</th><th>Estimate at flag</th><th>Completed after</th><th class=\"l\">Overrides</th></tr></thead><tbody>\n");
            foreach (ToGoAssumptionRow row in togo.Assumptions)
            {
                this.html.Append("<tr").Append(team.Contains(row.Car) ? " class=\"team\"" : "").Append("><td class=\"l car\">").Append(Formatting.HtmlEncodeText(row.Car)).Append("</td>")
                    .Append("<td>").Append(Formatting.Lap(row.LapS)).Append("</td><td>").Append(Formatting.Lap(row.RealisedLapS)).Append("</td>")
                    .Append("<td class=\"l muted\">").Append(Formatting.HtmlEncodeText(LapFromLabel(row.LapSource))).Append("</td>")
                    .Append("<td>").Append(Formatting.Lap(row.OutLapS)).Append("</td><td>").Append(Formatting.Lap(row.RealisedOutLapS)).Append("</td>")
                    .Append("<td class=\"l muted\">").Append(Formatting.HtmlEncodeText(LapFromLabel(row.OutLapSource))).Append("</td>")
                    .Append("<td>").Append(Secs(row.PitLaneS)).Append("</td><td>").Append(Secs(row.RealisedPitLaneS)).Append("</td>")
                    .Append("<td class=\"l muted\">").Append(Formatting.HtmlEncodeText(LapFromLabel(row.PitLaneSource))).Append("</td>")
                    .Append("<td>").Append(Secs(row.SigmaS)).Append("</td><td>").Append(Secs(row.RealisedSigmaS)).Append("</td>")
                    .Append("<td>").Append(row.EstimateAtFlag is { } at ? Formatting.Num(at) : "—").Append("</td>")
                    .Append("<td>").Append(Formatting.Num(row.CompletedAfterFlag)).Append("</td>")
                    .Append("<td class=\"l\">").Append(Formatting.HtmlEncodeText(Overrides(row.Overrides))).Append("</td></tr>\n");
            }
            this.html.Append("</tbody></table></div>");
        }
        this.html.Append("</section>\n");
    }

    /// <summary>
    /// Null shows "—"; otherwise the value uses the pattern "0.0" followed by " s".
    /// </summary>
    private static string Secs(double? v) => v is { } x ? Formatting.Num(x, "0.0") + " s" : "—";

    /// <summary>A readable line for an assumption's declared source; unknown sources are shown with their
    /// underscores turned into spaces.</summary>
    internal static string LapFromLabel(string source) => source switch
    {
        "median3" => "median of last 3 flying laps",
        "median_trimmed" => "median of last 3 flying laps within 107% of its best",
        "field_recent_pit_exit" => "field's recent out laps, slow ones left out, pit exit → line",
        "best" => "the car's best lap",
        "field_median" => "field median flying lap",
        "sc_pace" => "current safety-car lap pace",
        "override" => "set on the timing laptop",
        "car_median_out_lap" => "the car's median out lap",
        "session_median_out_lap" => "session median out lap",
        "field_median_out_lap" => "field median out lap",
        "pit_formula" => "pit length ÷ pit speed + 60 s",
        "car_median_pit_lane" => "the car's median pit-lane time",
        "field_median_pit_lane" => "field median pit-lane time",
        "field_median_pit_exit" => "field median out lap, pit exit → line",
        "l_from_pit_exit" => "expected lap from the pit exit (estimated)",
        "pit_transit" => "pit length ÷ pit speed",
        "none" => "none",
        "sigma5" => "σ of last 5 flying laps (min 3 s)",
        "floor" => "the 3 s floor",
        "" => "not known",
        _ => source.Replace('_', ' '),
    };

    /// <summary>The overrides set for a car as one line; a zero pace margin is left out.</summary>
    private static string Overrides(ToGoOverridesView overrides)
    {
        // Builds one readable line from the overrides that are set, in a fixed order: lap, out
        // lap, pit lane, σ, pace.
        List<string> parts = [];
        if (overrides.LapS is { } lap)
        {
            parts.Add("L " + Formatting.Lap(lap));
        }
        if (overrides.OutLapS is { } outLap)
        {
            parts.Add("out lap " + Formatting.Lap(outLap));
        }
        if (overrides.PitLaneS is { } pitLane)
        {
            parts.Add("pit lane " + Formatting.Num(pitLane, "0.0") + " s");
        }
        if (overrides.SigmaS is { } sigma)
        {
            parts.Add("σ " + Formatting.Num(sigma, "0.0") + " s");
        }
        // A zero pace margin is left out. A negative margin is written with the "−" sign character
        // and its absolute value, so −0.4 becomes "pace −0.4 s".
        if (overrides.PaceMarginS is { } margin && margin != 0)
        {
            parts.Add("pace " + (margin > 0 ? "+" : "−") + Formatting.Num(Math.Abs(margin), "0.0") + " s");
        }
        // With no override set, the cell reads "—".
        return parts.Count > 0 ? string.Join(", ", parts) : "—";
    }

    /// <summary>
    /// Writes one label/value tile for the "kv" grids. Only the label is encoded; valueHtml and
    /// note are written raw, so callers must encode any text in them. valueClass is added beside
    /// "v", for example "up" or "down".
    /// </summary>
    private void Metric(string label, string valueHtml, string note = "", string valueClass = "")
    {
        this.html.Append("<div><label>").Append(Formatting.HtmlEncodeText(label)).Append("</label><span class=\"v ").Append(valueClass).Append("\">").Append(valueHtml).Append("</span>");
        if (note.Length > 0)
        {
            this.html.Append("<div class=\"note\">").Append(note).Append("</div>");
        }
        this.html.Append("</div>");
    }

    /// <summary>
    /// Each period becomes start–end on the elapsed clock; a period still open ends with "…". Two
    /// periods might read "12:04–15:30, 40:10–…".
    /// </summary>
    private static string Spells(IReadOnlyList<FlagPeriod> periods) =>
        periods.Count == 0 ? "none" : string.Join(", ", periods.Select(static p => Formatting.Clock(p.StartElapsed) + "–" + (p.EndElapsed is null ? "…" : Formatting.Clock(p.EndElapsed.Value))));

    /// <summary>
    /// Turns a feed status into display text; a status not listed is shown as received, and an
    /// empty one reads "No status".
    /// </summary>
    private static string StateLabel(string status, string sub) => status switch
    {
        "Yellow" when sub == "SafetyCar" => "Safety car",
        "Yellow" => "Yellow",
        "Checkered" => "Chequered",
        "WaitStart" => "Waiting",
        "Green" => "Green",
        "Red" => "Red flag",
        "Ended" => "Ended",
        "" => "No status",
        _ => status,
    };

    /// <summary>
    /// Maps a status to the class shared by chips and timeline markers. Yellow, with or without a
    /// safety car, maps to "sc"; any other status gets no class.
    /// </summary>
    private static string StateClass(string status, string sub) => status switch
    {
        "Yellow" => "sc",
        "Red" => "red",
        "Green" => "green",
        _ => "",
    };

    /// <summary>Embeds a WOFF2 font face as a base64 data URI; nothing is written when its data is missing.</summary>
    private void WriteFont(string family, int weight, string? base64)
    {
        // A missing face writes nothing, leaving the stylesheet's fallback fonts in charge.
        if (base64 is null)
        {
            return;
        }
        // The family name goes into the CSS unencoded; the only callers pass fixed names.
        this.html.Append("@font-face{font-family:'").Append(family).Append("';font-weight:").Append(weight).Append(";font-style:normal;src:url(data:")
            .Append("font/woff2").Append(";base64,").Append(base64).Append(") format('").Append("woff2").Append("');}\n");
    }
}

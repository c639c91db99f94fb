/*
 * Turns one session snapshot into the data a session report is built from. Build resolves the
 * category, derives a display label, collects data-quality notes and hands the session to the
 * analysis that matches its kind, so only one of the five analysis slots is filled. DayTime and
 * SortKey read the schedule from the same snapshot.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using WeldeRex.Contracts.State;
using WeldeRex.Tracks;

namespace WeldeRex.Reports.Analysis;

public sealed partial class SessionReportModel
{
    public required SessionData Data { get; init; }
    public required CategoryInfo Category { get; init; }
    public required string Kind { get; init; }                         // P / Q / S / R
    public required string Code { get; init; }
    public required string Label { get; init; }
    public PracticeSession? Practice { get; init; }
    public QualiSession? Quali { get; init; }
    public ShootoutSession? Shootout { get; init; }
    public SupportRace? Race { get; init; }
    public ScRace? ScRace { get; init; }
    public PitLossSession? PitLoss { get; init; }
    public IReadOnlyList<string> DataQuality { get; init; } = Array.Empty<string>();

    public SessionInfo Session => Data.Snapshot.Session;

    public string DayTime
    {
        get
        {
            // An unparseable date gives an empty string, and an unparseable start time counts as
            // 0; a start of "930" prints as "0930" after the invariant weekday abbreviation.
            if (!DateOnly.TryParseExact(Session.ScheduledDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return "";
            var start = int.TryParse(Session.ScheduledStart, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minute) ? minute : 0;
            return $"{date.ToString("ddd", CultureInfo.InvariantCulture)} {start:0000}";
        }
    }

    /// <summary>
    /// Dates in yyyy-MM-dd form sort correctly as text, and the start is compared as a number, so
    /// "930" comes before "1000"; the code breaks ties.
    /// </summary>
    public (string Date, int Start, string Code) SortKey => (Session.ScheduledDate, int.TryParse(Session.ScheduledStart, NumberStyles.Integer, CultureInfo.InvariantCulture, out var start) ? start : 0, Code);

    [GeneratedRegex(@"Top\s+Ten\s+Shoot\s*Out", RegexOptions.IgnoreCase)]
    private static partial Regex ShootoutTitle();

    // The text after the first " - " in the description, else after a trailing dash, else the
    // session type, else the run-code.
    public static string LabelOf(SessionInfo s)
    {
        var desc = s.Description ?? "";
        var start = desc.IndexOf(" - ", StringComparison.Ordinal);
        // "Race 1 - Feature" yields "Feature"; "Race 1 -Feature" has no " - " but matches the dash
        // pattern and also yields "Feature".
        var label = start >= 0 ? desc[(start + 3)..] : Regex.Match(desc, @"\s-\s*(\S.*)$") is { Success: true } dash ? dash.Groups[1].Value : (s.Type.Length > 0 ? s.Type : s.Code);
        // The match ignores case and spacing, so "top ten shoot out" becomes "Top 10 Shootout".
        label = ShootoutTitle().Replace(label.Trim(), "Top 10 Shootout");
        // A label that is empty after trimming falls back to the run-code.
        return label.Length > 0 ? label : s.Code;
    }

    public static SessionReportModel? Build(SessionSnapshot snapshot, CategoryCatalog catalog, IReadOnlyList<string>? notes = null)
    {
        var data = SessionData.From(snapshot);
        var cat = catalog.Resolve(snapshot.Session);
        var label = LabelOf(snapshot.Session);
        var code = snapshot.Session.Code;

        var dq = new List<string>();
        // Blank or whitespace-only notes are dropped; the remaining notes are listed first.
        if (notes is not null) dq.AddRange(notes.Where(n => !string.IsNullOrWhiteSpace(n)));
        // One gap reads "1 break" and three read "3 breaks".
        if (snapshot.Counters.FeedGaps > 0) dq.Add($"Recording gaps: {snapshot.Counters.FeedGaps} break{(snapshot.Counters.FeedGaps == 1 ? "" : "s")} in the feed's sequence numbers; laps inside a gap may be missing.");

        // A null or zero count is skipped, and each entry reads like "#7 (3)".
        var notCaptured = snapshot.Field.Where(c => c.LapsNotCaptured is > 0).Select(c => $"#{c.Number} ({c.LapsNotCaptured})").ToList();
        if (notCaptured.Count > 0) dq.Add("Laps not captured (joined mid-session): " + string.Join(", ", notCaptured) + "; their figures use the laps the timing feed carried.");

        PracticeSession? p = null; QualiSession? q = null; ShootoutSession? so = null; SupportRace? race = null; ScRace? sc = null;
        // Any kind other than Q, S or R is analysed as practice.
        switch (data.Kind)
        {
            case "Q": q = QualifyingAnalysis.Analyse(data, code, label); break;
            case "S": so = QualifyingAnalysis.Shootout(data, code, label); break;
            case "R":
                // Supercars races get the category format. Other races add the analysis note to
                // the data-quality list when pace figures are unavailable.
                if (cat.Supercars) sc = SupercarsRaceAnalysis.Analyse(data, code, label, cat.Format);
                else
                {
                    race = SupportRaceAnalysis.Analyse(data, code, label);
                    if (!race.PaceAvailable) dq.Add(race.Note);
                }
                break;
            default: p = PracticeAnalysis.Analyse(data, code, label); break;
        }
        // Meeting points: everywhere the timing feed exposes them; absent upstream => say so once.
        if (data.Kind == "R" && !data.Final.Any(r => r.PointsMeeting is > 0)) dq.Add("No meeting points in the feed for this race: race points are not shown.");

        // Pit-loss figures are computed only for races; other kinds leave PitLoss null.
        return new SessionReportModel
        {
            Data = data, Category = cat, Kind = data.Kind, Code = code, Label = label,
            Practice = p, Quali = q, Shootout = so, Race = race, ScRace = sc,
            PitLoss = data.Kind == "R" ? PitLossAnalysis.Analyse(data) : null,
            DataQuality = dq,
        };
    }
}

using System.Globalization;
using System.Net;
using WeldeRex.Reports.Templates;

namespace WeldeRex.Reports;

/// <summary>The publisher's report choices, read fresh for every build.</summary>
public sealed class ReportOptions
{
    public bool TeamCarPages { get; init; } = true;
    public bool PracticeInWeekend { get; init; }
    public bool PdfTeamHighlight { get; init; }
    public bool TrialWatermark { get; init; }
    public ReportTemplateSettings Templates { get; init; } = new();
    public IReadOnlyDictionary<string, string> TeamCarCategories { get; init; } = new Dictionary<string, string>();
}

/// <summary>The team's branding on the report pages.</summary>
public interface IReportBranding
{
    string? Colour { get; }
    string? TeamName { get; }
    string? HeaderLine { get; }
    /// <summary>A data:image/… URI; anything else is dropped.</summary>
    string? LogoDataUri { get; }
}

/// <summary>The fonts and logos embedded in every report page, as base64; null where the file is missing.</summary>
public sealed class ReportAssets
{
    /// <summary>The folder under the program folder that holds the report fonts and logos.</summary>
    public const string Folder = "report-assets";

    public static ReportAssets None { get; } = new();

    public string? InterRegularBase64 { get; init; }
    public string? InterSemiBoldBase64 { get; init; }
    public string? Exo2SemiBoldBase64 { get; init; }
    public string? LogoPngBase64 { get; init; }
    public string? CompactLightPngBase64 { get; init; }

    public static ReportAssets Load(string baseDir)
    {
        string dir = Path.Combine(baseDir, Folder);
        string? Read(string name)
        {
            string path = Path.Combine(dir, name);
            try
            {
                return File.Exists(path) && new FileInfo(path).Length > 0 ? Convert.ToBase64String(File.ReadAllBytes(path)) : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }
        return new ReportAssets
        {
            InterRegularBase64 = Read("Inter-Regular.woff2"),
            InterSemiBoldBase64 = Read("Inter-SemiBold.woff2"),
            Exo2SemiBoldBase64 = Read("Exo2-SemiBold.woff2"),
            LogoPngBase64 = Read("logo.png"),
            CompactLightPngBase64 = Read("logo-compact-light.png"),
        };
    }
}

/// <summary>A session report on disk: its JSON, HTML and PDF and what its state file says.</summary>
public sealed record StoredReport
{
    public string Meeting { get; init; } = "";
    public string Key { get; init; } = "";
    public string MeetingDir { get; init; } = "";
    public string Json { get; init; } = "";
    public string? Html { get; init; }
    public string? Pdf { get; init; }
    public ReportInfo? Info { get; init; }
    public string? Category { get; init; }
    public bool Legacy { get; init; }
}

/// <summary>What a report's state file says about its session.</summary>
public sealed record ReportInfo(string? Category, string? Kind, string? Label, string? Date, int? Start, string? Code, string? Updated, string? PdfError);

/// <summary>What one build wrote, printed and removed, and its log lines.</summary>
public sealed record ReportBuildResult
{
    public string? Category { get; init; }
    public string? SessionHtml { get; init; }
    public string? SessionPdf { get; init; }
    public string? WeekendHtml { get; init; }
    public string? WeekendPdf { get; init; }
    public string? SessionPdfError { get; init; }
    public string? WeekendPdfError { get; init; }
    public IReadOnlyList<string> Written { get; init; } = [];
    public IReadOnlyList<string> Log { get; init; } = [];
    public IReadOnlyList<string> Removed { get; init; } = [];
}

/// <summary>Where a session's JSON went, or why it was left as it was.</summary>
public sealed record SessionJsonResult
{
    public string MeetingDir { get; init; } = "";
    public string Key { get; init; } = "";
    public string Json { get; init; } = "";
    public string? Skipped { get; init; }
}

/// <summary>Number, time and text formatting shared by the report pages and exports (invariant culture).</summary>
public static class Formatting
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Num(int value) => value.ToString(Inv);

    public static string Num(double value, string format = "0.###") => value.ToString(format, Inv);

    /// <summary>A lap time, "1:23.456" (or "59.876" under a minute); "—" when there is none.</summary>
    public static string Lap(double? seconds)
    {
        if (seconds is not { } s || double.IsNaN(s) || s <= 0) return "—";
        int minutes = (int)(s / 60);
        double rest = s - minutes * 60;
        return minutes > 0 ? minutes.ToString(Inv) + ":" + rest.ToString("00.000", Inv) : rest.ToString("0.000", Inv);
    }

    /// <summary>Seconds to three places; "—" when there are none.</summary>
    public static string Sec(double? seconds) => seconds is { } s && !double.IsNaN(s) && s > 0 ? s.ToString("0.000", Inv) : "—";

    /// <summary>A gap, "+1.234" or "+2 laps"; "—" when there is none.</summary>
    public static string Gap(double? gap, int? laps)
    {
        if (laps is > 0) return "+" + laps.Value.ToString(Inv) + (laps == 1 ? " lap" : " laps");
        return gap is { } g && !double.IsNaN(g) ? "+" + g.ToString("0.000", Inv) : "—";
    }

    public static string Pos(int pos) => pos > 0 ? "P" + pos.ToString(Inv) : "—";

    /// <summary>Places gained (+2) or lost (−1).</summary>
    public static string Delta(int? delta) => delta is not { } d ? "—" : d > 0 ? "+" + d.ToString(Inv) : d < 0 ? "−" + (-d).ToString(Inv) : "0";

    /// <summary>A duration, "1:02:03" or "2:03".</summary>
    public static string Clock(double seconds)
    {
        TimeSpan t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        return t.TotalHours >= 1 ? ((int)t.TotalHours).ToString(Inv) + t.ToString("\\:mm\\:ss", Inv) : ((int)t.TotalMinutes).ToString(Inv) + t.ToString("\\:ss", Inv);
    }

    /// <summary>A time of day in seconds after local midnight, "14:32:07"; null when not known.</summary>
    public static string? LocalTime(double tod)
    {
        if (double.IsNaN(tod) || tod <= 0) return null;
        TimeSpan t = TimeSpan.FromSeconds(Math.Floor(tod) % 86400);
        return t.ToString("hh\\:mm\\:ss", Inv);
    }

    /// <summary>A coordinate with at most two decimals and no trailing zeros.</summary>
    public static string FormatCompact(double value) => Math.Round(value, 2).ToString("0.##", Inv);

    public static string HtmlEncodeText(string? text) => WebUtility.HtmlEncode(text ?? "");
}

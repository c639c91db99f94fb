using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WeldeRex.Contracts;

namespace WeldeRex.Server.Branding;

/// <summary>The stored branding: a colour, a header line and a logo. All are optional.</summary>
public sealed record BrandingFile
{
    /// <summary>A #rrggbb colour, or null for the built-in accent.</summary>
    public string? Colour { get; init; }

    /// <summary>The report letterhead line, or empty for the built-in one.</summary>
    public string HeaderLine { get; init; } = "";

    /// <summary>The logo's extension (with the dot), or null for none.</summary>
    public string? LogoExt { get; init; }

    /// <summary>The logo's version, renewed whenever the logo changes.</summary>
    public string LogoVersion { get; init; } = "";
}

/// <summary>The sanctioning body's identity: a team colour, a report letterhead and a logo.</summary>
public sealed class BrandingStore
{
    public const int MaxHeaderLine = 120;
    public const long MaxLogoBytes = 1L << 20;

    /// <summary>
    /// The logo types that are accepted, with the extension each is stored under.
    /// The bytes must match the type (<see cref="Sniff"/>).
    /// </summary>
    public static readonly IReadOnlyList<(string Type, string Ext)> LogoTypes =
    [
        ("image/png", ".png"), ("image/jpeg", ".jpg"), ("image/svg+xml", ".svg"),
    ];

    private static readonly Regex ColourPattern = new("^#[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant);
    private readonly string dir;
    private readonly string filePath;
    private readonly object gate = new();
    private BrandingFile current;

    public BrandingStore(string settingsDir)
    {
        dir = settingsDir;
        filePath = Path.Combine(settingsDir, "branding.json");
        current = Load(filePath);
        // a saved logo must still be on disk, or the pages would ask for one that isn't there
        var ext = current.LogoExt;
        if (ext is not null && !File.Exists(LogoPath(ext)))
            current = current with { LogoExt = null, LogoVersion = "" };
    }

    public BrandingFile Current { get { lock (gate) return current; } }

    private string LogoPath(string ext) => Path.Combine(dir, "branding-logo" + ext);

    /// <summary>The logo's file and type, or null when there is none.</summary>
    public (string Path, string Type)? Logo()
    {
        var file = Current; var ext = file.LogoExt;
        if (ext is null) return null;
        var path = LogoPath(ext);
        var type = LogoTypes.FirstOrDefault(t => t.Ext == ext).Type;
        return File.Exists(path) && type is not null ? (path, type) : null;
    }

    /// <summary>Why a colour is not usable, or null.</summary>
    public static string? ColourProblem(string? colour)
        => string.IsNullOrWhiteSpace(colour!) || ColourPattern.IsMatch(colour.Trim())
            ? null : "the team colour is #rrggbb, e.g. #6932ff";

    /// <summary>Why a header line is not usable, or null.</summary>
    public static string? HeaderProblem(string? line)
        => line is null || line.Trim().Length <= MaxHeaderLine
            ? null : $"the report header line is {MaxHeaderLine} characters at most";

    /// <summary>
    /// Sets the colour and the header line; an empty line or colour means "use the default".
    /// </summary>
    public string? Update(string? colour, bool setColour, string? headerLine)
    {
        // validate the fields that were actually sent
        if (setColour) { var problem = ColourProblem(colour); if (problem is not null) return problem; }
        var headerProblem = HeaderProblem(headerLine); if (headerProblem is not null) return headerProblem;
        lock (gate)
        {
            var next = current;
            if (setColour)
                next = next with { Colour = string.IsNullOrWhiteSpace(colour!) ? null : colour!.Trim().ToLowerInvariant() };
            if (headerLine is not null)
                next = next with { HeaderLine = headerLine.Trim() };
            Save(next);
        }
        return null;
    }

    /// <summary>
    /// Stores the logo from a request, and announces it with a new version.
    /// </summary>
    public async Task<string?> SaveLogoAsync(string? contentType, Stream body, CancellationToken ct)
    {
        var type = (contentType ?? "").Split(';')[0].Trim().ToLowerInvariant();
        using var received = new MemoryStream();
        var chunk = new byte[80 * 1024];
        int read;
        while ((read = await body.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            if (received.Length + read > MaxLogoBytes) return $"the logo must be 1 MB or smaller";
            received.Write(chunk, 0, read);
        }
        var data = received.ToArray();
        if (data.Length == 0) return "the logo is empty";
        var ext = Sniff(data);
        if (ext is null) return "the logo must be a PNG, JPEG or SVG picture";
        if (type.Length > 0 && type != "application/octet-stream")
        {
            // a file that is not the picture its header claims would render as a broken image
            var claimed = LogoTypes.FirstOrDefault(t => t.Type == type).Ext;
            if (claimed is not null && claimed != ext) return "that file is not the picture its type says (PNG, JPEG or SVG)";
        }
        if (type.Length > 0 && type != "application/octet-stream" && LogoTypes.All(t => t.Type != type))
            return "the logo must be a PNG, JPEG or SVG picture";
        Directory.CreateDirectory(dir);
        var path = LogoPath(ext);
        var tmp = path + ".new";
        await File.WriteAllBytesAsync(tmp, data, ct).ConfigureAwait(false);
        lock (gate)
        {
            // the other extensions would otherwise linger as orphaned files
            foreach (var other in LogoTypes)
                if (other.Ext != ext && File.Exists(LogoPath(other.Ext))) File.Delete(LogoPath(other.Ext));
            File.Move(tmp, path, true);
            Save(current with { LogoExt = ext, LogoVersion = NewVersion() });
        }
        return null;
    }

    /// <summary>Removes the logo, and announces it with a new version.</summary>
    public void RemoveLogo()
    {
        lock (gate)
        {
            foreach (var t in LogoTypes)
                if (File.Exists(LogoPath(t.Ext))) File.Delete(LogoPath(t.Ext));
            Save(current with { LogoExt = null, LogoVersion = "" });
        }
    }

    /// <summary>The image type a file's bytes say it is, or null.</summary>
    public static string? Sniff(byte[] b)
        => b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A ? ".png"
         : b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF ? ".jpg"
         : SvgHead(b) ? ".svg" : null;

    private static string NewVersion() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        .ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static BrandingFile Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var file = JsonSerializer.Deserialize<BrandingFile>(File.ReadAllText(path), ContractInfo.Json)
                    ?? new BrandingFile();
                return file with
                {
                    // a hand-edited file might not hold a usable colour or line
                    Colour = ColourProblem(file.Colour) is null && !string.IsNullOrWhiteSpace(file.Colour)
                        ? file.Colour!.Trim().ToLowerInvariant() : null,
                    HeaderLine = (file.HeaderLine ?? "").Trim().Length > MaxHeaderLine
                        ? (file.HeaderLine ?? "").Trim()[..MaxHeaderLine] : (file.HeaderLine ?? "").Trim(),
                    LogoExt = LogoTypes.Any(t => t.Ext == file.LogoExt) ? file.LogoExt : null,
                    LogoVersion = file.LogoVersion ?? "",
                };
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        return new BrandingFile();
    }

    private void Save(BrandingFile next)
    {
        current = next;
        try
        {
            Directory.CreateDirectory(dir);
            var tmp = filePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(next, ContractInfo.JsonIndented));
            File.Move(tmp, filePath, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static bool SvgHead(byte[] b)
    {
        // skipping the prolog and comments finds the root element
        string text;
        try { text = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(b, 0, Math.Min(b.Length, 4096)).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { text = System.Text.Encoding.UTF8.GetString(b, 0, Math.Min(b.Length, 4096)).TrimStart('\uFEFF'); }
        var head = text.TrimStart();
        while (head.StartsWith("<?", StringComparison.Ordinal) || head.StartsWith("<!--", StringComparison.Ordinal)
            || head.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase))
        {
            // a prolog that never closes inside the 4 KB sniffed is not taken as an SVG
            var end = head.StartsWith("<!--", StringComparison.Ordinal) ? head.IndexOf("-->", StringComparison.Ordinal) : head.IndexOf('>');
            if (end < 0) return false;
            head = head[(end + (head.StartsWith("<!--", StringComparison.Ordinal) ? 3 : 1))..].TrimStart();
        }
        return head.StartsWith("<svg", StringComparison.Ordinal) && head.Length > 4
            && (char.IsWhiteSpace(head[4]) || head[4] == '>' || head[4] == '/');
    }
}

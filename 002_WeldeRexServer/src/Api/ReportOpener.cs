namespace WeldeRex.Server.Api;

// Seam for opening a report with the OS default viewer.
public interface IReportLauncher
{
    bool Open(string fullPath);
}

public sealed class ShellReportLauncher : IReportLauncher
{
    public static readonly ShellReportLauncher Instance = new();

    public bool Open(string fullPath)
    {
        // Off Windows this returns false without trying to launch anything.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(fullPath)
            {
                UseShellExecute = true,
            };
            // The started process handle is released at once; the viewer keeps running on its own.
            System.Diagnostics.Process.Start(info)?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException
            or System.IO.FileNotFoundException)
        {
            // No registered viewer or the file is gone: report failure
            // rather than crashing the request.
            return false;
        }
    }
}

// Resolves a requested report entry to a path strictly inside the
// report root. The catalogue catches traversal when entries are built;
// this re-resolves the requested value too, so an attacker cannot
// smuggle a '..' path past the catalogue through the launch endpoint.
public static class ReportOpener
{
    static readonly HashSet<string> AllowedExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".html", ".pdf", ".xlsx" };

    // Server-side re-validation against the catalogue: the path must be
    // plain, allow-listed, and name a file the catalogue resolves.
    public static string? Resolve(
        WeldeRex.Server.Timing.ReportService reports, string path)
    {
        if (!Plain(path))
        {
            return null;
        }
        var full = reports.ResolveFile(path);
        return full is not null && AllowedExtensions.Contains(
            System.IO.Path.GetExtension(full))
                ? full
                : null;
    }

    // Lexical validation of a report path value. Rejects absolute roots,
    // padded separators, and backreferences even when no file exists to
    // compare canonical paths against.
    static bool Plain(string path)
    {
        // The 1024-character cap rejects an oversized value before any string work or file-system
        // call.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 1024)
        {
            return false;
        }
        // Backslashes become forward slashes first, so every later check sees one separator
        // whatever the client sent.
        var normalized = path.Replace('\\', '/');
        // Any colon is refused, which shuts out drive letters and colon-suffixed stream names in
        // one test.
        if (normalized.Contains(':'))
        {
            return false;
        }
        if (normalized.StartsWith('/'))
        {
            return false;
        }
        if (normalized.Any(c => char.IsControl(c) || c is '"' or '*' or '<' or '>' or '?' or '|'))
        {
            return false;
        }
        // Splitting "a//b.pdf" gives an empty segment, and "a/./b.pdf" gives ".", so both are
        // rejected along with "..".
        if (normalized.Split('/').Any(seg => seg is ".." or "." or ""))
        {
            return false;
        }
        // The extension is checked here on the raw value and again in Resolve on the resolved
        // file.
        return AllowedExtensions.Contains(System.IO.Path.GetExtension(normalized));
    }

    // Raw-path resolution for callers that hold only the report root:
    // the same checks as the service overload, ending on whether the
    // file exists right now rather than on the catalogue's scan.
    public static string? Resolve(string root, string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 1024)
        {
            return null;
        }
        var normalized = path.Replace('\\', '/');
        if (normalized.Contains(':') || normalized.StartsWith('/')
            || normalized.Any(c => char.IsControl(c)
                || c is '"' or '*' or '<' or '>' or '?' or '|'))
        {
            return null;
        }
        // No '.', '..' or empty segment: the shape the report tree
        // itself produces.
        if (normalized.Split('/').Any(seg => seg is ".." or "." or ""))
        {
            return null;
        }
        if (!AllowedExtensions.Contains(System.IO.Path.GetExtension(normalized)))
        {
            return null;
        }
        string candidate;
        try
        {
            // GetFullPath can throw on a malformed path; those cases fall through to null instead
            // of failing the request.
            candidate = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, normalized));
        }
        catch (Exception ex) when (ex is ArgumentException
            or NotSupportedException
            or System.IO.PathTooLongException)
        {
            return null;
        }
        var relative = System.IO.Path.GetRelativePath(root, candidate)
            .Replace('\\', '/');
        // Besides the containment check, the relative path must contain a '/', so a report file
        // sitting directly in the root is never returned.
        if (!Hosting.ServerPaths.IsInside(root, candidate)
            || !relative.Contains('/')
            || relative.StartsWith("../", StringComparison.Ordinal)
            || !AllowedExtensions.Contains(System.IO.Path.GetExtension(candidate))
            || !System.IO.File.Exists(candidate))
        {
            return null;
        }
        return candidate;
    }
}

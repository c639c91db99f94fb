using WeldeRex.Server.Hosting;
using WeldeRex.Server.Settings;

namespace WeldeRex.Server.Outputs;

public sealed class OutputRootsOptions
{
    /// <summary>Volume-locality test. When not set, <see cref="OutputRoots.IsLocalDisk"/> is used:
    /// UNC paths are remote, non-Windows trusts local, and on Windows only fixed and RAM
    /// drives count as local.</summary>
    public Func<string, bool>? IsLocalDisk { get; init; }
}

/// <summary>One write decision. Staged ⇒ nothing lands in Target directly; files are written
/// under WriteRoot (dataRoot) instead. Equal Target and WriteRoot is the plain local case.</summary>
public sealed record OutputPlacement(string Target, string WriteRoot, bool Staged);

public sealed record ReportRoot(string Path, bool Remote);

public sealed record OutputsInfo
{
    public OutputFolderState Recordings { get; init; } = new();
    public OutputFolderState Reports { get; init; } = new();
}

public sealed record OutputFolderState
{
    public string Dir { get; init; } = "";
    public string Resolved { get; init; } = "";
    public bool Ok { get; init; } = true;
    public int Pending { get; init; }
    public string? LastError { get; init; }
    public string? LastPath { get; init; }
    public DateTime? LastCopiedUtc { get; init; }
}

public sealed class OutputRoots
{
    private readonly ServerPaths _paths;
    private readonly SettingsStore _settings;
    private readonly Func<string, bool> _isLocalDisk;

    public OutputRoots(ServerPaths paths, SettingsStore settings, OutputRootsOptions? options = null)
    {
        _paths = paths;
        _settings = settings;
        // Tests can swap in their own predicate; it still runs only on fully qualified paths and
        // inside SafeIsLocal's catch.
        _isLocalDisk = options?.IsLocalDisk ?? IsLocalDisk;
    }

    public string DataRoot => _paths.DataRoot;

    /// <summary>Configured targets. Empty ⇒ dataRoot default.</summary>
    public string RecordingsTarget => _settings?.Current.RecordingsDir ?? "";
    /// <summary>
    /// An empty ReportsDir falls back to RecordingsDir, so reports follow recordings unless set on
    /// their own.
    /// </summary>
    public string ReportsTarget => _settings?.Current is not { } current ? ""
        : current.ReportsDir.Length > 0 ? current.ReportsDir : current.RecordingsDir;

    public OutputPlacement Recordings => Place(RecordingsTarget);
    public OutputPlacement Reports => Place(ReportsTarget);

    /// <summary>True when a configured directory is not known to be local, so the route
    /// into it may go offline. Uses the same locality predicate as <see cref="Place"/>.</summary>
    public bool MayGoOffline(string dir) => dir.Length > 0 && !SafeIsLocal(dir);

    /// <summary>Report-read order: the current write root first, then the committed Target
    /// when staged, then dataRoot. Order matters: the first root to yield a report wins.
    /// Duplicate roots are dropped.</summary>
    public IReadOnlyList<ReportRoot> ReportReadRoots
    {
        get
        {
            var p = Reports;
            var list = new List<ReportRoot>
            {
                new(Full(p.WriteRoot), false),       // CURRENT truth — always
            };
            // The Target entry is marked remote because it only appears when staging, when the
            // target was judged not local or unusable.
            if (p.Staged) list.Add(new(Full(p.Target), true));    // committed prior
            list.Add(new(DataRoot, false));          // always-current local fallback
            // Paths are compared without trailing separators and ignoring case, so "C:\data\" and
            // "c:\data" keep only the first entry, which preserves the read order.
            return [.. list
                .DistinctBy(r => r.Path.TrimEnd('\\', '/'), StringComparer.OrdinalIgnoreCase)];
        }
    }

    /// <summary>THE single write decision. Unreachable / not local / unanswerable
    /// (relative, bad drive letter, device path) ⇒ staged into dataRoot.</summary>
    private OutputPlacement Place(string target)
    {
        // Empty means unset: WriteRoot is dataRoot but Staged stays false, because there is no
        // Target to commit to later.
        if (target.Length == 0)                        // not configured ⇒ default
            return new(target, DataRoot, false);
        // Locality is tested before CanUse, so CreateDirectory is only attempted on a local
        // volume; a local but unusable target still stages.
        if (SafeIsLocal(target) && CanUse(target))     // try/catch INSIDE: never throws
            return new(target, Full(target), false);   // local-disk path: written directly
        return new(target, DataRoot, true);            // explicit target + dataRoot
    }

    /// <remarks>Never throws on a persisted value: unanswerable ≡ not local, so
    /// <see cref="Place"/> stages.</remarks>
    private bool SafeIsLocal(string dir)
    {
        try
        {
            // Absolute-or-stop: a relative path is never treated as local.
            return Path.IsPathFullyQualified(dir) && _isLocalDisk(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException) { return false; }
    }

    private static bool CanUse(string dir)
    {
        try { Directory.CreateDirectory(dir); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException) { return false; }
    }

    private static string Full(string dir)
    {
        // On failure the raw string is returned so a bad persisted path cannot throw out of Place
        // or ReportReadRoots.
        try { return Path.GetFullPath(dir); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
            or PathTooLongException) { return dir; }  // keep verbatim — never throw
    }

    /// <summary>Cross-platform local-volume test: UNC paths are remote, non-Windows
    /// trusts local, and on Windows fixed and RAM drives are local.</summary>
    public static bool IsLocalDisk(string dir)
    {
        // A relative path is rejected before GetFullPath, so it never resolves against the working
        // directory; both UNC slash forms count as remote.
        if (!Path.IsPathFullyQualified(dir) || dir.StartsWith(@"\\", StringComparison.Ordinal)
            || dir.StartsWith("//", StringComparison.Ordinal)) return false;     // UNC share = remote
        string full = Path.GetFullPath(dir);
        string? root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root)) return false;
        // Off Windows there is no drive type to ask, so any fully qualified path with a root is
        // taken as local.
        if (!OperatingSystem.IsWindows()) return true;  // non-Windows trusts local
        DriveType t = new DriveInfo(root).DriveType;
        return t is DriveType.Fixed or DriveType.Ram;   // Network / Removable / Unknown = remote
    }
}

using WeldeRex.Server.Settings;

namespace WeldeRex.Server.Api;

/// <summary>
/// Options for listing replay folders: how long a folder listing may take,
/// and replacements for listing a folder and checking that it exists.
/// </summary>
/// <remarks>
/// A folder on a network share can stall for many seconds without the
/// I/O ever throwing, so a listing is bounded by <see cref="ListTimeout"/>.
/// </remarks>
public sealed class FilesCatalogOptions
{
    /// <summary>
    /// Defaults to the remote timeout so a stalled share cannot hold a listing indefinitely.
    /// </summary>
    public TimeSpan ListTimeout { get; init; } = FilesCatalog.RemoteListTimeout;

    /// <summary>
    /// When set, replaces the normal folder listing; a null leaves the default in place.
    /// </summary>
    public Func<string, List<string>>? ListFolder { get; init; }

    /// <summary>
    /// When set, replaces the existence check, so listings can be driven without touching the disk.
    /// </summary>
    public Func<string, bool>? FolderExists { get; init; }
}

/// <summary>
/// One replay folder, where it came from, and whether it is there.
/// </summary>
public sealed record ReplayFolder
{
    /// <summary>The folder on this machine.</summary>
    public string Path { get; init; } = "";

    /// <summary>Where the folder came from.</summary>
    public string Source { get; init; } = "";

    /// <summary>Whether the folder is there right now.</summary>
    public bool Exists { get; init; }
}

/// <summary>
/// One file in a replay folder; Path, Name and Folder default to empty strings rather than null.
/// </summary>
public sealed record FileEntry
{
    public string Path { get; init; } = "";

    public string Name { get; init; } = "";

    public string Folder { get; init; } = "";

    public long Size { get; init; }

    /// <summary>
    /// Kept in UTC so times compare the same regardless of the machine's time zone.
    /// </summary>
    public DateTime ModifiedUtc { get; init; }
}

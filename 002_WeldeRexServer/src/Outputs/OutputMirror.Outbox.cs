using System.Text.Json;
using Microsoft.Extensions.Logging;
using WeldeRex.Contracts;

namespace WeldeRex.Server.Outputs;

public sealed class OutputMirrorOptions
{
    /// <summary>How often the open live recording is appended to its copy.</summary>
    public TimeSpan LiveInterval { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>How often a missing folder is looked for again.</summary>
    public TimeSpan ProbeInterval { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>How soon a failed copy is tried again, and how often a good folder is re-checked.</summary>
    public TimeSpan RetryInterval { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>A disk action with no progress for this long counts as hung.</summary>
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>The longest a worker sleeps between steps when nothing wakes it.</summary>
    public TimeSpan Tick { get; init; } = TimeSpan.FromSeconds(1);
}

/// <summary>One copy still owed: a file under <c>data/</c> (with '/' separators) for one folder.</summary>
public sealed record OutboxItem
{
    public string Kind { get; init; } = OutputMirror.Recordings;
    public string Source { get; init; } = "";
    /// <summary><see cref="OutputMirror.Append"/> or <see cref="OutputMirror.Full"/>.</summary>
    public string Mode { get; init; } = OutputMirror.Full;
    /// <summary>Delete the local file once its copy is verified.</summary>
    public bool Move { get; init; }
    public DateTime QueuedUtc { get; init; }
}

/// <summary>The shape of <c>outbox.json</c>.</summary>
public sealed class OutboxFile
{
    public List<OutboxItem> Items { get; init; } = new();
    /// <summary>Folders once made or found, so a folder gone missing is not made again in the wrong place.</summary>
    public List<string> KnownDirs { get; init; } = new();
}

/// <summary>The destination side of the mirror's disk actions (the source side is always local).</summary>
public interface IMirrorFileSystem
{
    bool DirectoryExists(string path);
    void CreateDirectory(string path);
    Stream Create(string path);
    void Delete(string path);
    void Move(string from, string to);
    Stream OpenRead(string path);
    Stream OpenReadWrite(string path);
    /// <summary>Length and last write time (UTC) of a file; null when it does not exist.</summary>
    (long, DateTime)? Stat(string path);
}

public sealed class MirrorFileSystem : IMirrorFileSystem
{
    public static readonly MirrorFileSystem Instance = new();

    public bool DirectoryExists(string path) => Directory.Exists(path);
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    public Stream Create(string path) => new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
    public void Delete(string path) => File.Delete(path);
    public void Move(string from, string to) => File.Move(from, to, true);
    public Stream OpenRead(string path) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    public Stream OpenReadWrite(string path) => new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);

    public (long, DateTime)? Stat(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? (info.Length, info.LastWriteTimeUtc) : null;
    }
}

public sealed partial class OutputMirror
{
    /// <summary>Reads the copies still owed from <see cref="OutboxPath"/>; a missing or unreadable file is an empty list.</summary>
    private void LoadOutbox()
    {
        try
        {
            if (!File.Exists(OutboxPath)) return;
            var file = JsonSerializer.Deserialize<OutboxFile>(File.ReadAllText(OutboxPath), ContractInfo.Json);
            if (file is null) return;
            outbox.AddRange(file.Items.Where(x => x.Source.Length > 0));
            foreach (var dir in file.KnownDirs) knownDirs.Add(dir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            log.LogWarning("Could not read {Outbox} ({Message}); starting with no copies owed", OutboxPath, e.Message);
        }
    }
}

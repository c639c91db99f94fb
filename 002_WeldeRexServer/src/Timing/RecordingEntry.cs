using System.Text.Json;
using Microsoft.Extensions.Logging;
using WeldeRex.Contracts;

namespace WeldeRex.Server.Timing;

/// <summary>One recording as the recordings list shows it.</summary>
public sealed record RecordingEntry
{
    public string Path { get; init; } = "";
    public string File { get; init; } = "";
    public long Size { get; init; }
    public DateTime ModifiedUtc { get; init; }

    /// <summary>A session in the file could be named.</summary>
    public bool Named { get; init; }
    /// <summary>The file was read all the way through.</summary>
    public bool Deep { get; set; }
    /// <summary>"meeting/round", the report folder the session belongs to; empty when not named.</summary>
    public string Folder { get; init; } = "";
    public string Meeting { get; init; } = "";
    public string Event { get; init; } = "";
    public string Track { get; init; } = "";
    public string Date { get; init; } = "";
    public string Start { get; init; } = "";
    public string Category { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Label { get; init; } = "";
    public string Code { get; init; } = "";
    /// <summary>The most laps any car did; null until the file is read through.</summary>
    public int? Laps { get; init; }
    /// <summary>The recording's length in seconds; null when unknown.</summary>
    public double? LengthS { get; init; }
}

/// <summary>The recordings as far as they are known, and how many listed files are still to be read.</summary>
public sealed record RecordingsView
{
    public IReadOnlyList<RecordingEntry> Recordings { get; init; } = [];
    public int Scanning { get; init; }
}

public sealed partial class RecordingCatalog
{
    /// <summary>
    /// Writes the index when something changed; with <paramref name="onlyEvery"/> above 1 only every
    /// that many calls. Called under the save lock.
    /// </summary>
    private void SaveCore(int onlyEvery)
    {
        IndexShape index;
        lock (_lock)
        {
            if (!_changed) return;
            if (onlyEvery > 1 && ++_skippedSaves < onlyEvery) return;
            _skippedSaves = 0;
            _changed = false;
            index = new IndexShape { Version = IndexVersion, Files = [.. _known.Values] };
        }
        string file = System.IO.Path.Combine(_paths.DataRoot, IndexFile);
        try
        {
            Directory.CreateDirectory(_paths.DataRoot);
            string tmp = file + ".tmp";
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(index, ContractInfo.Json));
            System.IO.File.Move(tmp, file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            lock (_lock) _changed = true;
            _log.LogInformation("The recordings index was not saved: {Why}", ex.Message);
        }
    }
}

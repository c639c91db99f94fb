using System.Globalization;
using System.IO;
using System.Text.Json;
using WeldeRex.Connectors.Natsoft.CatchUp;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Natsoft.Recording;

/// <summary>
/// Records the Display port's raw byte stream, exactly as received, into <c>.nrs</c> files under
/// the write root. A file starts under the connection's name and is named after its session by
/// the first session header; a new session moves the recording on to a new file that starts
/// with that header's block.
/// </summary>
public sealed class NatsoftRecorder : IDisposable
{
    public const string Extension = ".nrs";

    private readonly string root;
    private readonly string kind;
    private readonly string host;
    private readonly int port;
    private readonly Func<DateTime> utcNow;
    private readonly object gate = new();

    private FileStream? file;
    private string? path;
    private bool named;
    private bool failed;
    private bool disposed;
    private string? error;

    /// <param name="writeRoot">The folder the recordings are written in.</param>
    /// <param name="kind">What is recorded, for the name of a file no header has named yet.</param>
    /// <param name="host">The Display's host, for the same name.</param>
    /// <param name="port">The Display's port, for the same name.</param>
    /// <param name="utcNow">The clock the file names take; the system UTC clock without one.</param>
    public NatsoftRecorder(string writeRoot, string kind, string host, int port, Func<DateTime>? utcNow = null)
    {
        root = Path.GetFullPath(writeRoot);
        this.kind = kind;
        this.host = host;
        this.port = port;
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>The short category name a session's file is named with, from its series and description.</summary>
    public Func<string, string?, string>? CategoryOf { get; set; }

    /// <summary>A write failed; recording stops until the next session header.</summary>
    public Action<string, Exception?>? OnError { get; set; }

    /// <summary>A file was named after its session, with a line saying which.</summary>
    public Action<string>? OnFileNamed { get; set; }

    /// <summary>A file was finished, with its full path.</summary>
    public Action<string>? OnFileClosed { get; set; }

    /// <summary>The file being written, or null before the first bytes.</summary>
    public string? CurrentPath { get { lock (gate) return path; } }

    /// <summary>The file being written relative to the write root, or null.</summary>
    public string? CurrentRelativePath => CurrentPath is { } current ? DataPaths.Relative(root, current) : null;

    /// <summary>The last write failure, or null.</summary>
    public string? Error { get { lock (gate) return error; } }

    /// <summary>True while the file being written has not been named by a session header.</summary>
    public bool WantsHeader { get { lock (gate) return !named; } }

    /// <summary>Appends the bytes exactly as received.</summary>
    public void Append(ReadOnlySpan<byte> chunk)
    {
        (string, Exception)? problem = null;
        lock (gate)
        {
            if (disposed || failed)
                return;
            try
            {
                file ??= Create(Path.Combine(root, Safe($"{kind}_{host}-{port}_{Stamp()}") + Extension));
                file.Write(chunk);
                file.Flush();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problem = Fail("recording to " + (path ?? root) + " failed: " + ex.Message, ex);
            }
        }
        if (problem is { } p)
            Raise(OnError, p.Item1, p.Item2);
    }

    /// <summary>
    /// A session header arrived. <paramref name="headerBlockPlusPending"/> is its block and the
    /// bytes received after it; they are the tail of what was appended, so they are taken off the
    /// file being written and start the session's own file.
    /// </summary>
    public void OnSessionHeader(SessionHeader h, string sessionKey, byte[] headerBlockPlusPending)
    {
        string? closed = null;
        string? facts = null;
        (string, Exception)? problem = null;
        lock (gate)
        {
            if (disposed)
                return;
            try
            {
                // After a failed write the tail never reached the file, so nothing is taken off.
                closed = CloseWithout(failed ? 0 : headerBlockPlusPending.Length);
                EventInfo? evt = h.Event;
                string series = evt?.Series ?? "";
                string category = CategoryOf?.Invoke(series, evt?.Description1) ?? series;
                DateTime now = utcNow();
                // The meeting's own date when it has one, else today's.
                string date = h.Meeting?.Date is { Length: > 0 } meetingDate
                    ? meetingDate.Replace("-", "")
                    : now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                string name = Safe(string.Join("_", new[] { date + "-" + now.ToString("HHmmss", CultureInfo.InvariantCulture), category, evt?.Code ?? "" }
                    .Where(part => part.Length > 0)));
                failed = false;
                error = null;
                file = Create(Path.Combine(root, name + Extension));
                file.Write(headerBlockPlusPending);
                file.Flush();
                named = true;
                facts = $"{DataPaths.Relative(root, path!)}: {h.Meeting?.Description} {series} {evt?.Code} {evt?.Description1} ({sessionKey})";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problem = Fail("starting the recording of " + sessionKey + " failed: " + ex.Message, ex);
            }
        }
        if (closed != null)
            Raise(OnFileClosed, closed);
        if (facts != null)
            Raise(OnFileNamed, facts);
        if (problem is { } p)
            Raise(OnError, p.Item1, p.Item2);
    }

    /// <summary>A sink for the catch-up's copy of the Display's recording, kept beside the recording being written.</summary>
    public ICatchUpSink? NewCatchUpSink() => new CatchUpSink(this);

    public void Dispose()
    {
        string? closed;
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            try { closed = CloseWithout(0); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                closed = null;
                error = ex.Message;
            }
        }
        if (closed != null)
            Raise(OnFileClosed, closed);
    }

    /// <summary>
    /// Closes the file being written less its last <paramref name="tail"/> bytes; the file's path
    /// when anything is left in it, else null (an empty file is removed).
    /// </summary>
    private string? CloseWithout(int tail)
    {
        FileStream? current = file;
        string? at = path;
        file = null;
        path = null;
        named = false;
        if (current == null || at == null)
            return null;
        long keep = Math.Max(0, current.Length - tail);
        current.SetLength(keep);
        current.Dispose();
        if (keep > 0)
            return at;
        File.Delete(at);
        return null;
    }

    /// <summary>Opens a new file, never over an existing one.</summary>
    private FileStream Create(string wanted)
    {
        Directory.CreateDirectory(root);
        string candidate = wanted;
        for (int n = 2; File.Exists(candidate); n++)
            candidate = wanted[..^Extension.Length] + "_" + n.ToString(CultureInfo.InvariantCulture) + Extension;
        // Readers (the catch-up, the output mirror) may read the file while it grows.
        FileStream created = new(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete);
        path = candidate;
        return created;
    }

    private (string, Exception) Fail(string message, Exception ex)
    {
        failed = true;
        error = message;
        return (message, ex);
    }

    private string Stamp() => utcNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

    private static string Safe(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) || c == ':' ? '-' : c).ToArray()).Trim();
    }

    private void Raise(Action<string, Exception?>? handler, string message, Exception? ex)
    {
        try { handler?.Invoke(message, ex); } catch { }
    }

    private void Raise(Action<string>? handler, string value)
    {
        try { handler?.Invoke(value); } catch { }
    }

    /// <summary>
    /// The catch-up copy goes to a working file first; on completion it becomes the sidecar of
    /// the recording being written, with its note in the state folder.
    /// </summary>
    private sealed class CatchUpSink(NatsoftRecorder owner) : ICatchUpSink
    {
        private FileStream? temp;
        private string? tempPath;
        private bool broken;

        public void Write(ReadOnlySpan<byte> bytes)
        {
            if (broken)
                return;
            try
            {
                if (temp == null)
                {
                    Directory.CreateDirectory(owner.root);
                    tempPath = Path.Combine(owner.root, $".catchup-{Guid.NewGuid():N}.tmp");
                    temp = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete);
                }
                temp.Write(bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The copy is lost, the catch-up itself is not.
                broken = true;
                Discard();
                owner.Raise(owner.OnError, "the catch-up copy could not be written: " + ex.Message, ex);
            }
        }

        public void Complete(CatchUpCopy copy)
        {
            temp?.Dispose();
            temp = null;
            string? recording = owner.CurrentPath;
            if (tempPath == null || recording == null || broken)
            {
                Discard();
                return;
            }
            File.Move(tempPath, CatchUpFiles.SidecarOf(recording), true);
            tempPath = null;
            string note = CatchUpFiles.NoteOf(recording);
            DataPaths.EnsureStateDir(note);
            File.WriteAllText(note, JsonSerializer.Serialize(
                copy with { Recording = Path.GetFileName(recording), WrittenUtc = owner.utcNow() },
                new JsonSerializerOptions { WriteIndented = true }));
        }

        public void Discard()
        {
            temp?.Dispose();
            temp = null;
            if (tempPath != null && File.Exists(tempPath))
                File.Delete(tempPath);
            tempPath = null;
        }
    }
}

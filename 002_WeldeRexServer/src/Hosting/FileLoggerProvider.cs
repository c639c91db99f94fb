using Microsoft.Extensions.Logging;

namespace WeldeRex.Server.Hosting;

/// <summary>
/// The server's own log, <c>welderex-YYYYMMDD.log</c> in the given folder, one per day,
/// pruned to the last <see cref="KeepDays"/>. It records the same events that scroll past in a
/// plain console shell — just kept, so a support case can be answered after the shell is gone.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    public const int KeepDays = 14;

    /// <summary>
    /// How long to stand down after the file stops accepting writes. A locked day file — a
    /// scanner with the log open — must not become a retry on every line.
    /// </summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    private const string FilePrefix = "welderex-";

    private readonly string _dir;
    private readonly Func<DateTime> _now;
    private readonly object _lock = new();
    private StreamWriter? _out;
    private string _day = "";
    private DateTime _retryAt = DateTime.MinValue;

    public FileLoggerProvider(string dir, Func<DateTime>? now = null)
    {
        _dir = dir;
        _now = now ?? (static () => DateTime.Now);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    internal void Write(string line)
    {
        lock (_lock)
        {
            DateTime now = _now();
            // While the stand-down lasts, lines are dropped, not queued, so nothing written in
            // that window reaches the file.
            if (now < _retryAt) return;
            try
            {
                // Invariant culture keeps the day key in ASCII digits so it compares and sorts the
                // same on any locale.
                string day = now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                if (_out == null || day != _day)
                {
                    _out?.Dispose();
                    Directory.CreateDirectory(_dir);
                    // Append reopens today's file after a restart or a retry instead of truncating
                    // it; ReadWrite sharing lets others read the live log.
                    var fs = new FileStream(Path.Combine(_dir, FilePrefix + day + ".log"),
                                            FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    _out = new StreamWriter(fs, new System.Text.UTF8Encoding(false))
                    {
                        AutoFlush = true,
                    };
                    _day = day;
                    // Pruning runs only when a file is opened, so once per day or reopen, never
                    // per line.
                    Prune();
                }
                _out.WriteLine(line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Logging is diagnostics, not data — a full disk or a locked day file must never
                // be what downs a server already taking laps.
                try { _out?.Dispose(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                _out = null;
                // The failed writer is dropped so the next attempt after the stand-down reopens
                // the day file from scratch.
                _retryAt = now + RetryAfter;
            }
        }
    }

    private void Prune()
    {
        // Zero-padded names sort oldest→newest; everything past the newest KeepDays goes.
        foreach (string old in Directory.EnumerateFiles(_dir, FilePrefix + "*.log")
                                        .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal)
                                        .Skip(KeepDays))
        {
            try { File.Delete(old); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // a locked old file goes next day
        }
    }

    public void Dispose()
    {
        lock (_lock) { _out?.Dispose(); _out = null; }
    }

    private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not recorded, so nothing in a scope's state reaches the file.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
                                Exception? exception,
                                Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            string sev = logLevel switch
            {
                LogLevel.Trace => "trce",
                LogLevel.Debug => "dbug",
                LogLevel.Information => "info",
                LogLevel.Warning => "warn",
                LogLevel.Error => "fail",
                _ => "crit",
            };
            // The timestamp is taken here and again inside Write, so a line near midnight can
            // carry one day's time yet land in the next day's file.
            string line = $"{owner._now():yyyy-MM-dd HH:mm:ss.fff} {sev}: {category}: "
                          + formatter(state, exception);
            // The exception's full text, stack included, follows on new lines within the same
            // write.
            if (exception != null) line += Environment.NewLine + exception;
            owner.Write(line);
        }
    }
}

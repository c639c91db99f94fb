// What .NET Framework 4.8 lacks of the newer .NET the launcher's sources were written against, in one place,
// so those sources build for net48 unchanged: the attributes the source generators read, the partial bodies
// they would have generated, and the newer library members as extension members. Records, init, Index and
// Range come from the PolySharp package.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>Marks a regex the generator would build; here the partial body below builds it.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class GeneratedRegexAttribute(string pattern) : Attribute
    {
    }
}

namespace System.Runtime.InteropServices
{
    /// <summary>Marks a P/Invoke the generator would build; here the partial body below calls a DllImport.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class LibraryImportAttribute(string libraryName) : Attribute
    {
    }
}

namespace Launcher
{
    internal sealed partial class ServerProcess
    {
        /// <summary>
        /// Each pattern is compiled once per type, and the partial methods below hand back that
        /// same instance on every call.
        /// </summary>
        private static readonly Regex banner = new(BannerPattern, RegexOptions.Compiled);
        private static readonly Regex otherServer = new(OtherServerPattern, RegexOptions.Compiled);
        private static readonly Regex portFailure = new(PortFailurePattern, RegexOptions.Compiled);

        private static partial Regex BannerLine() => banner;

        private static partial Regex OtherServerLine() => otherServer;

        private static partial Regex PortFailureLine() => portFailure;
    }

    internal static partial class TcpPortQuery
    {
        /// <summary>
        /// Forwards unchanged to the DllImport, so callers keep the partial method's signature.
        /// </summary>
        private static partial uint GetExtendedTcpTable(nint table, ref int size, bool order, int addressFamily, int tableClass, uint reserved)
            => GetExtendedTcpTableImport(table, ref size, order, addressFamily, tableClass, reserved);

        /// <summary>
        /// The bool is marshalled as a four-byte Win32 BOOL.
        /// </summary>
        [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable")]
        private static extern uint GetExtendedTcpTableImport(nint table, ref int size,
            [MarshalAs(UnmanagedType.Bool)] bool order, int addressFamily, int tableClass, uint reserved);
    }
}

namespace System
{
    /// <summary>
    /// The extension blocks add static members to Math, double, Path, Volatile and string, and an
    /// instance property to ProcessStartInfo, so calls written for the newer library compile
    /// against these types as they stand; the plain extension methods further down fill in missing
    /// overloads.
    /// </summary>
    internal static class Net48
    {
        extension(Math)
        {
            // Clamp(15, 0, 10) gives 10, Clamp(-3, 0, 10) gives 0, and a value already in range
            // comes back as it is.
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

            // NaN fails both comparisons, so it is returned unchanged.
            public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        }

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(Path)
        {
            // Fully qualified means a UNC prefix of two backslashes, a drive letter followed by a
            // colon and a separator, or a leading '/' where that is the directory separator.
            // "C:\x" qualifies, but the drive-relative "C:x" and the rooted "\x" do not.
            public static bool IsPathFullyQualified(string path) =>
                path.StartsWith("\\\\", StringComparison.Ordinal)
                || path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/')
                || Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);

            // Drops exactly one trailing '/' or '\' and leaves a one-character path such as "/"
            // alone. So "a/b/" becomes "a/b", but "a/b//" becomes "a/b/".
            public static string TrimEndingDirectorySeparator(string path) =>
                path.Length > 1 && (path.EndsWith("/", StringComparison.Ordinal) || path.EndsWith("\\", StringComparison.Ordinal))
                    ? path.Substring(0, path.Length - 1) : path;
        }

        extension(Volatile)
        {
            public static int Read(in int location)
            {
                int value = location;
                // The full barrier after the read keeps later memory accesses from moving before
                // it, which is the acquire ordering Volatile.Read promises.
                Thread.MemoryBarrier();
                return value;
            }
        }

        extension(string)
        {
            public static string Join(char separator, IEnumerable<string> values) => string.Join(separator.ToString(), values);
        }

        /// <summary>
        /// Every read of ArgumentList builds a new appender, so Arguments itself is the only place
        /// where the added arguments accumulate.
        /// </summary>
        extension(ProcessStartInfo info)
        {
            /// <summary>Each added argument is quoted as needed and appended to Arguments.</summary>
            public Collection<string> ArgumentList => new ArgumentAppender(info);
        }

        private sealed class ArgumentAppender(ProcessStartInfo info) : Collection<string>
        {
            protected override void InsertItem(int index, string item)
            {
                base.InsertItem(index, item);
                // An empty argument, or one with a space, tab or quote, is wrapped in quotes with
                // its inner quotes escaped by a backslash: say hi becomes "say hi" and a"b becomes
                // "a\"b". Any other argument goes in bare.
                string quoted = item.Length > 0 && item.IndexOfAny([' ', '\t', '"']) < 0 ? item : "\"" + item.Replace("\"", "\\\"") + "\"";
                // Arguments already set stay in front, with a single space before each new
                // argument.
                info.Arguments = info.Arguments.Length == 0 ? quoted : info.Arguments + " " + quoted;
            }
        }

        /// <summary>
        /// Only ordinal comparison is supported, mapped to the plain Replace; any other comparison
        /// throws NotSupportedException.
        /// </summary>
        public static string Replace(this string s, string oldValue, string newValue, StringComparison comparison) =>
            comparison == StringComparison.Ordinal ? s.Replace(oldValue, newValue) : throw new NotSupportedException(comparison.ToString());

        public static int IndexOf(this string s, char value, StringComparison comparison) => s.IndexOf(value.ToString(), comparison);

        public static string[] Split(this string s, char separator, StringSplitOptions options) => s.Split([separator], options);

        /// <summary>
        /// The provider formats the interpolated holes; for example, the invariant culture writes
        /// 1.5 where some cultures write 1,5.
        /// </summary>
        public static StringBuilder Append(this StringBuilder builder, IFormatProvider provider, FormattableString text) =>
            builder.Append(text.ToString(provider));

        public static void Write(this BinaryWriter writer, ReadOnlySpan<byte> bytes) => writer.Write(bytes.ToArray());

        /// <summary>
        /// Orders the elements by themselves, using the default comparer when none is given.
        /// </summary>
        public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> source, IComparer<T>? comparer = null) =>
            source.OrderBy(x => x, comparer ?? Comparer<T>.Default);

        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) =>
            dictionary.TryGetValue(key, out TValue value) ? value : default!;

        /// <summary>
        /// Returns false, with value set to the default, when the key is absent.
        /// </summary>
        public static bool Remove<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, out TValue value) =>
            dictionary.TryGetValue(key, out value) && dictionary.Remove(key);

        /// <summary>
        /// A non-success status throws HttpRequestException. The token covers sending and receiving
        /// the headers, since the body read takes no token.
        /// </summary>
        public static async Task<string> GetStringAsync(this HttpClient client, string requestUri, CancellationToken token)
        {
            using HttpResponseMessage response = await client.GetAsync(requestUri, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The timeout becomes whole milliseconds held between 0 and int.MaxValue. A negative span
        /// therefore returns at once, and a span of 1.9 ms waits 1 ms.
        /// </summary>
        public static bool WaitForExit(this Process process, TimeSpan timeout) =>
            process.WaitForExit((int)Math.Min(int.MaxValue, Math.Max(0, timeout.TotalMilliseconds)));

        public static Task WaitForExitAsync(this Process process)
        {
            TaskCompletionSource<bool> exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before HasExited is checked, so an exit in between still
            // completes the task. TrySetResult makes a second completion harmless, and
            // asynchronous continuations keep awaiting code off the thread that raises Exited.
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => exited.TrySetResult(true);
            if (process.HasExited)
                exited.TrySetResult(true);
            return exited.Task;
        }

        public static async Task WaitAsync(this Task task, TimeSpan timeout)
        {
            // On timeout only the wait ends and the task keeps running. When the task wins
            // instead, awaiting it rethrows its own exception or cancellation.
            if (await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false) != task)
                throw new TimeoutException();
            await task.ConfigureAwait(false);
        }

        /// <summary>Kills the process and, when asked, every process it started (read from /proc where there is one).</summary>
        public static void Kill(this Process process, bool entireProcessTree)
        {
            // Children are killed depth-first before the parent, each through this same method.
            // Without /proc the list is empty, so only the process itself is killed.
            if (entireProcessTree)
            {
                foreach (int child in Children(process.Id))
                {
                    try
                    {
                        using Process p = Process.GetProcessById(child);
                        p.Kill(entireProcessTree: true);
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
                    {
                        // Gone already.
                    }
                }
            }
            process.Kill();
        }

        private static IEnumerable<int> Children(int parent)
        {
            if (!Directory.Exists("/proc"))
                return [];
            List<int> children = [];
            // Directories that are not a process, such as sys, have no stat file, and the
            // IOException that follows is caught and the entry skipped. A non-numeric name that
            // fails int.Parse is skipped the same way.
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // /proc/<pid>/stat: "pid (name) state ppid ..."; the name may hold spaces, so read after the last ')'.
                    string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    // Skipping ") " after the last ')' leaves the state, then the ppid: "123 (my
                    // app) S 45 …" gives ["S", "45", …], so the ppid is 45.
                    string[] rest = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    if (int.TryParse(rest[1], out int ppid) && ppid == parent)
                        children.Add(int.Parse(Path.GetFileName(dir)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
                {
                }
            }
            return children;
        }
    }
}

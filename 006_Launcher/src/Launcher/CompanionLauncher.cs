using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using RaceCommentary;

namespace Launcher;

// Programs that follow the Ask feature. Launch-on-activation would chase every poll,
// so it is edge-triggered: one launch per rising edge of Enabled, then quiet until it
// falls and rises again.
//
// Entries are full local paths to an .exe; anything else is skipped, and a program that is
// already running under that file name is not started again. A launch that throws is
// ignored for that edge.
internal sealed class CompanionLauncher
{
   private readonly Func<string, bool> isRunning;
   private readonly Func<AutoStartEntry, bool> start;
   private bool wasEnabled;
   private IReadOnlyList<string> lastStarted = [];

   public CompanionLauncher(Func<string, bool>? isRunning = null, Func<AutoStartEntry, bool>? start = null)
   {
      this.isRunning = isRunning ?? IsProcessRunning;
      this.start = start ?? StartProcess;
   }

   public IReadOnlyList<string> LastStarted { get => lastStarted; private set => lastStarted = value; }

   public void Update(bool enabled, IReadOnlyList<AutoStartEntry> programs)
   {
      // Only a false-to-true change launches; a steady true does nothing, and each call updates
      // the stored state either way.
      bool risingEdge = enabled && !wasEnabled;
      wasEnabled = enabled;
      if (!risingEdge)
         return;
      var started = new List<string>();
      foreach (AutoStartEntry program in programs)
      {
         if (!program.Enabled || !IsLaunchablePath(program.Path) || isRunning(program.Path))
            continue;
         try
         {
            if (start(program))
               started.Add(program.Path);
         }
         catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException) { }
      }

      // LastStarted is replaced only on a rising edge and holds just the paths whose start
      // reported success.
      LastStarted = started;
   }

   internal static bool IsLaunchablePath(string path)
   {
      int length = path.Length;
      // Accepts only fully qualified .exe paths of 1 to 260 characters that do not begin with two
      // backslashes, so relative and UNC paths are skipped.
      return length > 0 && length <= 260 && Path.IsPathFullyQualified(path) && !path.StartsWith("\\\\", StringComparison.Ordinal) && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
   }

   private static bool IsProcessRunning(string path)
   {
      // The match is by file name alone, so any running process with that name counts, whatever
      // folder it started from.
      Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
      try
      {
         return processes.Length > 0;
      }
      finally
      {
         foreach (Process process in processes)
            process.Dispose();
      }
   }

   private static bool StartProcess(AutoStartEntry program)
   {
      if (!File.Exists(program.Path))
         return false;
      ProcessStartInfo info = new ProcessStartInfo(program.Path, program.Args) { UseShellExecute = false };
      // The program starts in its own folder, so relative paths it uses resolve next to the
      // executable.
      info.WorkingDirectory = Path.GetDirectoryName(program.Path) ?? "";
      using Process? process = Process.Start(info);
      return process != null;
   }
}

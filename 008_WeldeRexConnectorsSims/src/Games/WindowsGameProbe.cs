using System.Diagnostics;
using System.Runtime.Versioning;

namespace WeldeRex.Connectors.Sims.Games;

/// <summary>
/// Finds a running sim by its process name, and the folder it is installed in.
/// The process scan is Windows-only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsGameProbe : IGameProbe
{
    /// <summary>
    /// Cast to nullable so FirstOrDefault yields null, not IRacing (the enum's zero value), when
    /// nothing is running.
    /// </summary>
    public SimId? Running() => SimInfo.All.Cast<SimId?>().FirstOrDefault(s => IsRunning(s!.Value));

    public bool IsRunning(SimId sim)
    {
        // A local variable, not an inlined expression: the analyzer treats every
        // GetProcessesByName result as owned, so the loop below would look discarded.
        var procs = Process.GetProcessesByName(SimInfo.Process(sim));
        // Each Process holds a handle; only the count is needed, so all are disposed before the
        // length is read.
        foreach (var p in procs)
            p.Dispose();
        // Length stays readable after disposal because it belongs to the array, not the processes.
        return procs.Length > 0;
    }

    /// <summary>
    /// The sim's install folder. For a running process it is walked up from the running
    /// binary; otherwise it is looked up under the Steam libraries, and is null when neither
    /// finds it.
    /// </summary>
    public string GameFolder(SimId sim)
    {
        // Every matching process is tried in turn; one that throws or yields no folder moves on to
        // the next one.
        foreach (var p in Process.GetProcessesByName(SimInfo.Process(sim)))
            using (p)
            {
                try
                {
                    // MainModule can throw for an elevated or exited process, which is why the two
                    // catches sit below.
                    var dir = Path.GetDirectoryName(p.MainModule?.FileName);
                    // With Up = 3 for ACC, a binary three levels below the game root climbs back
                    // to that root; stopping on null keeps a drive root from ending the walk with
                    // an exception.
                    for (var i = 0; i < SimInfo.Up(sim) && dir is not null; i++)
                        dir = Path.GetDirectoryName(dir);
                    if (dir is not null && Directory.Exists(dir)) return dir;
                }
                catch (System.ComponentModel.Win32Exception) { continue; }  // elevated process: the fallback is the Steam path
                catch (InvalidOperationException) { continue; }             // exited since MainModule was read: same
            }
        // Reached when nothing matched or every process failed, so the return is null when Steam
        // has no copy either, despite the non-nullable return type.
        return SteamLibrary.Find(sim);
    }
}

using System.Diagnostics;

namespace WeldeRex.Reports;

/// <summary>
/// Prints report pages to PDF through a headless Microsoft Edge (or, where Edge is not installed, Chromium, which
/// takes the same command line). The page's own CSS @page rules give the margins and running headers.
/// </summary>
public class EdgePdf
{
    private TimeSpan _limit;

    public EdgePdf() : this(TimeSpan.FromSeconds(60)) { }

    private EdgePdf(TimeSpan limit) => _limit = limit;

    /// <summary>The same printer with a longer time limit, for bulk builds on a busy machine.</summary>
    public EdgePdf Patient()
    {
        var patient = (EdgePdf)MemberwiseClone();
        patient._limit = TimeSpan.FromTicks(_limit.Ticks * 3);
        return patient;
    }

    /// <summary>Chromium will not start its sandbox as root (a container or a service account).</summary>
    internal static bool NoSandbox => !OperatingSystem.IsWindows() && Environment.UserName == "root";

    /// <summary>The browser's executable: Edge where installed, else Chromium; null when neither is found.</summary>
    public static string? Find()
    {
        List<string> candidates = [];
        foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.LocalApplicationData })
        {
            string root = Environment.GetFolderPath(f);
            if (root.Length > 0) candidates.Add(Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe"));
        }
        candidates.AddRange(["/usr/bin/microsoft-edge", "/usr/bin/microsoft-edge-stable", "/opt/microsoft/msedge/msedge",
            "/Applications/Microsoft Edge.app/Contents/MacOS/Microsoft Edge", "/usr/bin/chromium", "/usr/bin/chromium-browser"]);
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Prints <paramref name="htmlPath"/> to <paramref name="pdfPath"/>; null when done, else why not. Never throws.</summary>
    public virtual string? Print(string htmlPath, string pdfPath)
    {
        Process? process = null;
        string profile = Path.Combine(Path.GetTempPath(), "WeldeRexPdf", Guid.NewGuid().ToString("N"));
        string temp = pdfPath + ".tmp";
        try
        {
            string? browser = Find();
            if (browser is null) return "no Edge or Chromium browser found to print the PDF";
            Directory.CreateDirectory(profile);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pdfPath))!);
            if (File.Exists(temp)) File.Delete(temp);
            var info = new ProcessStartInfo(browser) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            List<string> args = ["--headless", "--disable-gpu", "--no-first-run", "--no-default-browser-check",
                "--disable-extensions", "--disable-background-networking", "--disable-component-update", "--disable-sync",
                "--hide-scrollbars", "--user-data-dir=" + profile, "--no-pdf-header-footer", "--print-to-pdf-no-header",
                "--print-to-pdf=" + temp];
            if (NoSandbox) args.Add("--no-sandbox");
            args.Add(new Uri(Path.GetFullPath(htmlPath)).AbsoluteUri);
            foreach (string a in args) info.ArgumentList.Add(a);
            DateTime deadline = DateTime.UtcNow + _limit;
            process = Process.Start(info)!;
            _ = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            TimeSpan wait = deadline - DateTime.UtcNow;
            if (!process.WaitForExit(wait > TimeSpan.Zero ? wait : TimeSpan.Zero))
                return $"the browser did not finish printing within {_limit.TotalSeconds:0} s";
            if (!File.Exists(temp) || new FileInfo(temp).Length == 0)
                return $"the browser printed no PDF (exit code {process.ExitCode})";
            File.Move(temp, pdfPath, true);
            return null;
        }
        catch (Exception ex)
        {
            return "PDF printing failed: " + ex.Message;
        }
        finally
        {
            if (process is not null)
            {
                try { if (!process.HasExited) { process.Kill(entireProcessTree: true); process.WaitForExit(2000); } }
                catch (Exception) { }
                process.Dispose();
            }
            try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
            try { Directory.Delete(profile, true); } catch (Exception) { }
        }
    }
}

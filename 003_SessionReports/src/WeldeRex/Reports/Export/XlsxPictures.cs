/*
 * Turns chart SVGs into PNG bytes for a workbook by having headless Edge screenshot each one.
 * Render makes a temp folder for the call and runs RenderOne for up to three pictures at once. For
 * each picture, RenderOne writes an HTML page from BuildHtmlDocument, starts Edge with its own
 * profile, polls until the screenshot file stops growing or the limit passes, and then checks the
 * bytes. Results match the input by index, and a failed or skipped picture leaves a null entry.
 * NormalizeSvg builds a standalone sized SVG, and CreateBlankPng builds a minimal PNG with the
 * chunk writer and CRC helper.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WeldeRex.Reports.Export;

/// <summary>
/// Renders chart SVGs to embeddable workbook PNG anchors with bounded concurrency.
/// </summary>
public static partial class XlsxPictures
{
    /// <summary>
    /// Caps how many Edge processes run at the same time in Render. Each one has its own profile
    /// folder, so this is the number of browser instances alive together.
    /// </summary>
    private const int MaximumPictureRenderingConcurrency = 3;

    public static IReadOnlyList<byte[]> Render(IReadOnlyList<SvgPicture> pictures, string css,
        string? edgePath = null, TimeSpan? limit = null)
    {
        // With no limit passed, each picture gets the 45-second RenderWallClockLimit on its own.
        TimeSpan timeLimit = limit ?? RenderWallClockLimit;
        // Each slot matches its input index and stays null when that render fails or rendering is
        // skipped.
        byte[][] result = new byte[pictures.Count][];
        string? edge = edgePath ?? EdgePdf.Find();
        // With no pictures, no Edge path from the argument or EdgePdf.Find, or a path that does
        // not exist, the all-null array comes back and no process is started.
        if (pictures.Count == 0 || edge is null || !File.Exists(edge)) return result;
        // A fresh GUID folder per call keeps concurrent exports from sharing HTML, PNG or profile
        // files.
        string dir = Path.Combine(Path.GetTempPath(), "WeldeRexXlsx", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // Parallel.For blocks until every picture is done, and each iteration writes only its
            // own slot, so no locking is needed.
            Parallel.For(0, pictures.Count, new ParallelOptions { MaxDegreeOfParallelism = MaximumPictureRenderingConcurrency },
                i => result[i] = RenderOne(edge!, dir, i, pictures[i], css, timeLimit)!);
        }
        finally
        {
            // Failures while deleting the folder are swallowed, so the PNG bytes already read into
            // memory are still returned.
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        return result;
    }

    /// <summary>
    /// Renders one picture through an isolated Microsoft Edge profile. Every awaited step
    /// carries a deadline so a hung, locked, or corrupted renderer cannot stall the export.
    /// </summary>
    private static byte[]? RenderOne(string edge, string dir, int i, SvgPicture picture, string css, TimeSpan limit)
    {
        Process? process = null;
        string html = Path.Combine(dir, $"p{i}.html");
        string png = Path.Combine(dir, $"p{i}.png");
        // A separate user-data folder per picture keeps parallel Edge instances from sharing a
        // profile.
        string profileDirectory = Path.Combine(dir, $"profile{i}");
        try
        {
            Directory.CreateDirectory(profileDirectory);
            // Writes UTF-8 without a byte-order mark, so the file starts directly with the
            // doctype.
            File.WriteAllText(html, BuildHtmlDocument(picture, css), new UTF8Encoding(false));
            var info = new ProcessStartInfo(edge) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (string a in new[]{"--headless","--disable-gpu","--no-first-run","--no-default-browser-check",
                "--disable-extensions","--disable-background-networking","--disable-component-update","--disable-sync",
                "--hide-scrollbars","--user-data-dir="+profileDirectory,"--force-device-scale-factor=2",
                "--window-size="+picture.Width.ToString(CultureInfo.InvariantCulture)+","+picture.Height.ToString(CultureInfo.InvariantCulture),
                "--screenshot="+png,new Uri(html).AbsoluteUri}) info.ArgumentList.Add(a);
            // Inserted at the front, so the page URI stays the last argument.
            if (EdgePdf.NoSandbox) info.ArgumentList.Insert(0, "--no-sandbox");
            // The deadline is set before launch, so Edge startup time counts against the limit.
            DateTime deadline = DateTime.UtcNow + limit;
            process = Process.Start(info)!;
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            // Drain both pipes so Edge's verbose logging can never fill a pipe buffer and stall the master process.
            _ = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            // The screenshot counts as finished once its size is over 100 bytes and unchanged
            // across polls 150 ms apart. For sizes -1, 5000, 5000, 5000, stable goes 0, 0, 1, 2,
            // so the loop ends on the fourth poll.
            long lastSize = -1; int stable = 0;
            while (DateTime.UtcNow < deadline)
            {
                long size = File.Exists(png) ? new FileInfo(png).Length : -1;
                stable = size > 100 && size == lastSize ? stable + 1 : 0;
                if (stable >= 2) break;
                lastSize = size;
                Thread.Sleep(150);
            }
            // Gives Edge up to two more seconds to exit by itself before the file is read. The
            // finally block kills anything still running.
            if (!process.HasExited) process.WaitForExit(2000);
            if (!File.Exists(png)) return null;
            byte[] bytes = File.ReadAllBytes(png);
            // A file of 100 bytes or less, or one without the PNG signature, counts as a failure
            // and yields null.
            return bytes.Length > 100 && IsPng(bytes) ? bytes : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return null;
        }
        finally
        {
            if (process is not null)
            {
                // Kills the whole process tree so any child processes Edge started end too, then
                // waits up to two seconds for the exit.
                try { if (!process.HasExited) { process.Kill(entireProcessTree: true); process.WaitForExit(2000); } }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception
                    or NotSupportedException or AggregateException) { }
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Checks only the length and the first four bytes of the eight-byte PNG signature.
    /// </summary>
    private static bool IsPng(byte[] b) =>
        b.Length > 8 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71;

    /// <summary>
    /// The caller's css comes first, so the !important rules after it win: no margins, a white
    /// background, no overflow, and a top-level svg forced to exactly Width by Height pixels. That
    /// size matches the --window-size given to Edge, so the screenshot frames just the chart.
    /// </summary>
    internal static string BuildHtmlDocument(SvgPicture picture, string css) =>
        "<!doctype html><html><head><meta charset='utf-8'><style>" + css +
        "html,body{margin:0!important;padding:0!important;background:#fff!important;overflow:hidden}" +
        "body>svg{display:block;width:" + picture.Width.ToString(CultureInfo.InvariantCulture) +
        "px!important;height:" + picture.Height.ToString(CultureInfo.InvariantCulture) + "px!important;max-width:none!important}" +
        "</style></head><body>" + picture.Svg + "</body></html>";

    /// <summary>
    /// Returns the trimmed markup unchanged when it does not start with an svg tag. Otherwise it
    /// strips quoted width and height attributes from the opening tag and appends the picture's
    /// size. It adds the SVG namespace if no xmlns= is present, then puts an XML declaration and
    /// the style block in front of the original content. Example: &lt;svg viewBox='0 0 4 3'
    /// width="8"&gt; at 400 by 300 becomes &lt;svg viewBox='0 0 4 3' xmlns='…' width='400'
    /// height='300'&gt;&lt;style&gt;….
    /// </summary>
    internal static string NormalizeSvg(SvgPicture picture)
    {
        string svg = picture.Svg.Trim();
        Match head = SvgHead().Match(svg);
        if (!head.Success) return svg;
        string open = head.Groups[1].Value;
        open = TrailingSize().Replace(open, "");
        if (!open.Contains("xmlns=", StringComparison.Ordinal)) open += " xmlns='http://www.w3.org/2000/svg'";
        open += " width='" + picture.Width.ToString(CultureInfo.InvariantCulture) +
            "' height='" + picture.Height.ToString(CultureInfo.InvariantCulture) + "'";
        const string embeddedStyle =
            "<style>text{font-family:Calibri,'Segoe UI',sans-serif}.ax{fill:#5d5873;font-size:10.5px}" +
            ".lb{fill:#1b1828;font-size:10px;font-weight:700}.ml{fill:#1b1828;font-size:10.5px;font-weight:600}" +
            ".wt{fill:#fff;font-size:9px;font-weight:700}.axl{stroke:#9993ad}.grid{stroke:#eceaf2}</style>";
        // The slice keeps everything after the matched opening tag, including the original content
        // and closing tag.
        return "<?xml version='1.0' encoding='UTF-8'?><svg" + open + ">" + embeddedStyle + svg[(head.Index + head.Length)..];
    }

    [GeneratedRegex(@"^<svg\b([^>]*)>", RegexOptions.IgnoreCase)] private static partial Regex SvgHead();
    /// <summary>
    /// Whitespace must come directly before the name, so attributes such as stroke-width are not
    /// matched. Only single- or double-quoted values are removed.
    /// </summary>
    [GeneratedRegex(@"\s(width|height)\s*=\s*('[^']*'|""[^""]*"")", RegexOptions.IgnoreCase)] private static partial Regex TrailingSize();

    /// <summary>1×1 opaque white PNG.</summary>
    internal static byte[] CreateBlankPng()
    {
        using var ms = new MemoryStream();
        ms.Write(new byte[]{137,80,78,71,13,10,26,10});
        Write(ms, "IHDR", new byte[]{0,0,0,1,0,0,0,1,8,2,0,0,0});
        using var data = new MemoryStream();
        // leaveOpen keeps data usable after this using block, and disposing the zlib stream
        // flushes the compressed bytes before ToArray reads them.
        using (var z = new System.IO.Compression.ZLibStream(data, System.IO.Compression.CompressionLevel.Optimal, true)) z.Write(new byte[]{0,255,255,255});
        Write(ms, "IDAT", data.ToArray());
        Write(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    /// <summary>
    /// Writes one PNG chunk: the data length as four big-endian bytes, the ASCII type, the data,
    /// and then the CRC over the type and the data.
    /// </summary>
    private static void Write(Stream s, string tag, byte[] data)
    {
        int n = data.Length; s.Write([(byte)(n >> 24),(byte)(n >> 16),(byte)(n >> 8),(byte)n]);
        byte[] tagBytes = Encoding.ASCII.GetBytes(tag);
        s.Write(tagBytes); s.Write(data);
        uint c = Crc32(tagBytes, data); s.Write([(byte)(c >> 24),(byte)(c >> 16),(byte)(c >> 8),(byte)c]);
    }

    /// <summary>
    /// Bitwise CRC-32 as PNG uses it. It starts from all ones, processes one bit at a time with the
    /// reflected polynomial, and inverts the result at the end.
    /// </summary>
    private static uint Crc32(byte[] a, byte[] b)
    {
        uint c = 0xffffffff;
        foreach (byte v in a.Concat(b))
        {
            c ^= v;
            for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
        }

        return c ^ 0xffffffff;
    }

    /// <summary>
    /// Used per picture when Render gets no limit. It bounds the polling loop but not the
    /// two-second exit waits that follow.
    /// </summary>
    private static readonly TimeSpan RenderWallClockLimit = TimeSpan.FromSeconds(45);
}

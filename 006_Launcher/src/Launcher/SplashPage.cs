namespace Launcher;

/// <summary>
/// Presentation for the shell's own pages: the pre-load splash and the
/// diagnostic page shown when the server fails to start. A resource that
/// cannot be read fails loudly.
/// </summary>
internal static class SplashPage
{
    private const string PageStyle =
        "<style>\r\n"
        + "  html,body{margin:0;height:100%;background:#11141C;color:#FFFFFF;font-family:\"Segoe UI\",Inter,sans-serif}\r\n"
        + "  main{max-width:760px;margin:0 auto;padding:12vh 24px}\r\n"
        + "  h1{font-size:26px;font-weight:600;margin:0 0 8px}\r\n"
        + "  p{color:#B0B0B0;font-size:15px;line-height:1.5}\r\n"
        + "  .bar{height:4px;background:#1E2330;border-radius:2px;overflow:hidden;margin:24px 0}\r\n"
        + "  .bar i{display:block;height:100%;width:30%;background:#6932FF;animation:go 1.2s ease-in-out infinite}\r\n"
        + "  @keyframes go{0%{margin-left:-30%}100%{margin-left:100%}}\r\n"
        + "  pre{background:#171B26;border:1px solid #2A3040;border-radius:6px;padding:12px;color:#B0B0B0;font-size:12px;\r\n"
        + "      white-space:pre-wrap;overflow-wrap:anywhere;max-height:45vh;overflow:auto}\r\n"
        + "  .warn{color:#E0A030}\r\n"
        + "</style>";

    /// <summary>
    /// The splash page template, read once from the embedded resource.
    /// </summary>
    private static readonly Lazy<string> Splash = new(() =>
    {
        using Stream stream = typeof(SplashPage).Assembly.GetManifestResourceStream("splash.html")
            ?? throw new InvalidOperationException(
                "The splash page is missing from the shell (splash.html).");
        using StreamReader reader = new(stream);
        // Read only once; later renders reuse the cached text.
        return reader.ReadToEnd();
    });

    /// <summary>
    /// The sim emblem's drawing, cut out of the embedded icon between its
    /// description and the end of the document.
    /// </summary>
    private static readonly Lazy<string> SimShield = new(() =>
    {
        using Stream stream = typeof(SplashPage).Assembly.GetManifestResourceStream("allavel-sim-icon.svg")
            ?? throw new InvalidOperationException(
                "The sim icon is missing from the shell (allavel-sim-icon.svg).");
        using StreamReader reader = new(stream);
        string icon = reader.ReadToEnd();

        // Not an XML parse: this is one fixed file of known shape.
        const string descBreak = "</desc>";
        const string svgEnd = "</svg>";
        int desc = icon.IndexOf(descBreak, StringComparison.Ordinal);
        int end = icon.LastIndexOf(svgEnd, StringComparison.Ordinal);
        // Fails when there is no description, or when the last closing svg tag comes before it.
        if (desc < 0 || end < desc)
        {
            throw new InvalidOperationException(
                "The sim icon has no drawing after its description.");
        }

        int from = desc + descBreak.Length;
        return icon[from..end];
    });

    /// <summary>
    /// The splash screen shown before the server's port is known.
    /// </summary>
    /// <param name="pageTitle">The version label the splash page shows.</param>
    /// <param name="sim">Whether the page wears the sim emblem and title.</param>
    public static string RenderSplashPage(string pageTitle, bool sim = false)
    {
        // Only the version is HTML-encoded; the other replacements insert fixed markup.
        return Splash.Value
            .Replace("{{VERSION}}",
                System.Net.WebUtility.HtmlEncode(pageTitle),
                StringComparison.Ordinal)
            .Replace("{{SIMCLASS}}", sim ? " sim" : "", StringComparison.Ordinal)
            .Replace("{{SIMSHIELD}}",
                sim
                    ? """<g class="simshield" transform="translate(786 0) scale(2)">"""
                        + SimShield.Value
                        + "</g>"
                    : "",
                StringComparison.Ordinal)
            .Replace("<title>WeldeRex</title>",
                sim ? "<title>Allavel Sim</title>" : "<title>WeldeRex</title>",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// The icon file the window wears for the given edition.
    /// </summary>
    public static string IconFileName(bool sim) => sim
        ? "allavel-sim.ico"
        : "welderex.ico";

    /// <summary>
    /// The version label without anything from its first '+' on.
    /// </summary>
    public static string StripVersionSuffix(string pageTitle)
    {
        // "1.4.2+abc" becomes "1.4.2"; with no '+' the label is returned unchanged.
        int rider = pageTitle.IndexOf('+', StringComparison.Ordinal);
        return rider < 0 ? pageTitle : pageTitle[..rider];
    }

    /// <summary>
    /// The diagnostic page shown in place of the site when the server has
    /// failed during startup. The heading, message and output lines are
    /// HTML-encoded.
    /// </summary>
    public static string RenderErrorPage(
        string heading, string message, IReadOnlyList<string> recentOutput)
    {
        System.Text.StringBuilder output = new();
        foreach (string line in recentOutput)
        {
            // Each line is encoded separately and joined with '\n', which the pre block's pre-wrap
            // style keeps.
            output.Append(System.Net.WebUtility.HtmlEncode(line)).Append('\n');
        }

        // With no output at all, the "last messages" block is left out entirely.
        string diagnostic = recentOutput.Count > 0
            ? $"<p>The server's last messages:</p><pre>{output}</pre>"
            : "";

        // Double-dollar raw string: single braces in the markup stay literal, and only double
        // braces interpolate.
        return $$"""
            <!doctype html><html lang="en"><head><meta charset="utf-8"><title>WeldeRex</title>{{PageStyle}}</head>
            <body><main><h1 class="warn">{{System.Net.WebUtility.HtmlEncode(heading)}}</h1><p>{{System.Net.WebUtility.HtmlEncode(message)}}</p>{{diagnostic}}</main></body></html>
            """;
    }
}

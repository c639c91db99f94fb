using System.Diagnostics;
using System.Text.Json.Nodes;
using WeldeRex.Server.Api;

namespace WeldeRex.Server.Licensing;

/// <summary>
/// Opens a page on the timing laptop's own browser.
///
/// Open the *exact* URL. A customer's browser already receives a
/// ?token=... / ?code=... join link, so the links on this laptop carry none, and a bare host
/// would land on whatever changed after signing in instead of what was clicked.
/// </summary>
public interface ILinkOpener
{
    /// <summary>
    /// Returns false when the page could not be handed to the browser, so the caller can report it
    /// instead of the click seeming to do nothing.
    /// </summary>
    bool Open(string url);
}

public sealed class ShellLinkOpener : ILinkOpener
{
    /// <summary>One for the whole process. Opening a page has no state.</summary>
    public static ShellLinkOpener Instance { get; } = new();

    public bool Open(string url)
    {
        // Only web addresses are handed to the shell; anything else could start a program.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return false;

        try
        {
            // ShellExecute hands the URL to the OS, which starts the default browser. It
            // does not wait for the browser to start.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            // True means only that the shell accepted the address, not that a browser window
            // appeared.
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException
                                   or PlatformNotSupportedException)
        {
            return false;   // the caller says so, rather than the click appearing to do nothing
        }
    }
}

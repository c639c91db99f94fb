// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core / .WinForms): its browser engine and
// WebView2Loader exist only on Windows. This control draws no web page: it shows the address it was sent to and
// the page's title (fetched over HTTP), or the text of a page given as a string, and raises the navigation
// events as a browser would. Only the members the launcher calls.
using System.Drawing;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private static readonly HttpClient http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(5) };
        private readonly Label text = new() { Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font(FontFamily.GenericSansSerif, 12f), Padding = new Padding(24) };

        public WebView2()
        {
            Controls.Add(text);
        }

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = text.BackColor = value; }

        public double ZoomFactor { get; set; } = 1.0;

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            // Completes at once and never fails; the real control starts its browser process
            // asynchronously and can fail with WebView2RuntimeNotFoundException when no runtime is
            // installed.
            CoreWebView2 ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.CompletedTask;
        }

        internal void ShowText(string value)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
                BeginInvoke(new Action(() => ShowText(value)));
            else
                text.Text = value;
        }

        internal async Task<(bool Ok, string Title)> FetchTitleAsync(string url)
        {
            try
            {
                // As a browser does, a name under .localhost (the layouts' tpl<id>.localhost) is this machine.
                UriBuilder target = new(url);
                using HttpRequestMessage request = new(HttpMethod.Get, url);
                if (target.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
                {
                    request.Headers.Host = target.Host + ":" + target.Port;
                    target.Host = "127.0.0.1";
                    request.RequestUri = target.Uri;
                }
                using HttpResponseMessage response = await http.SendAsync(request);
                string page = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
                Match title = Regex.Match(page, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return (true, title.Success ? System.Net.WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : "");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return (false, ex.Message);
            }
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public enum CoreWebView2PermissionKind { Microphone, Camera, Autoplay }

    public enum CoreWebView2PermissionState { Allow, Deny }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2EnvironmentOptions(string? additionalBrowserArguments, string? language, string? targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount, object? customSchemeRegistrations)
    {
        public bool IsCustomCrashReportingEnabled { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// All arguments are ignored here, including the browser and user data folders the real
        /// environment would use, and the task never fails.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder, CoreWebView2EnvironmentOptions? options) =>
            Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) => new();
    }

    public class CoreWebView2WebResourceResponse
    {
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; } = "";
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public CoreWebView2PermissionKind PermissionKind { get; set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; set; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; set; } = "";
        public string WebMessageAsJson { get; set; } = "";
    }

    public class CoreWebView2
    {
        private readonly WebView2 owner;
        private string? address;

        internal CoreWebView2(WebView2 owner, CoreWebView2Environment environment)
        {
            this.owner = owner;
            Environment = environment;
        }

        public CoreWebView2Settings Settings { get; } = new();

        public CoreWebView2Environment Environment { get; }

        public bool ContainsFullScreenElement => false;

        /// <summary>
        /// Only NavigationStarting and NavigationCompleted are ever raised here; the others, which
        /// the real control raises for frames, new windows, downloads, permissions, resource
        /// requests, crashes and page messages, never fire.
        /// </summary>
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs>? LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<object>? ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new() { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
                return;
            }
            address = uri;
            owner.ShowText(uri);
            _ = LoadAsync(uri);
        }

        private async Task LoadAsync(string uri)
        {
            (bool ok, string title) = await owner.FetchTitleAsync(uri);
            if (uri != address)
                return;
            owner.ShowText(ok ? $"{title}\n\n{uri}" : $"{uri}\n\n{title}");
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok, WebErrorStatus = ok ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.CannotConnect });
        }

        /// <summary>Shows the page's text without its markup.</summary>
        public void NavigateToString(string html)
        {
            // No navigation event is raised for a string here, unlike the real control, and the
            // cleared address leaves a later Reload doing nothing.
            address = null;
            string body = Regex.Replace(html, "<(style|script|title)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            body = Regex.Replace(body, "<[^>]+>", " ");
            body = Regex.Replace(System.Net.WebUtility.HtmlDecode(body), "[ \\t\\r]+", " ");
            owner.ShowText(Regex.Replace(body, "\\n\\s*", "\n").Trim());
        }

        public void Reload()
        {
            if (address is not null)
                Navigate(address);
        }

        /// <summary>No page runs here to hear it.</summary>
        public void PostWebMessageAsJson(string json)
        {
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
        }
    }
}

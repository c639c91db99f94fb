/*
 * Hosts one WebView2 control for a single page id. Show, SetBounds, Hide and Reload mostly record
 * the desired url, zoom, rect and visibility. Apply pushes that state into the control once it is
 * ready. CreateAsync builds the control lazily on first use and then replays the stored state.
 * Configure installs handlers that keep the page to allowed urls, refuse requests to the local
 * server, deny downloads and most permissions, and report state through the post callback.
 * DestroyBrowser drops the control but keeps the desired state, so a later Show or Reload creates
 * it again.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Launcher;
using static Launcher.WebViewHelpers;

namespace Speech;

// One embedded page (WebView2), owned by WebViewPool. Everything that touches
// the control or the page happens on the UI thread; work raised by WebView2
// callbacks is posted back through the parent control's BeginInvoke.
internal sealed class WebViewHost : BridgeHandler, IDisposable
{
    private readonly string _id;
    private readonly Control _parent;     // owns the control
    private readonly Control _host;       // area the page is drawn over, focus fallback
    /// <summary>
    /// Called at each check instead of cached, so handlers compare against whatever port is
    /// current.
    /// </summary>
    private readonly Func<int> _port;     // the timing app's own port, read live
    private readonly Action<string> _post; // native -> bridge message
    private readonly Action? _fullScreen; // F11 handler, may be null

    private WebView2? _browser;
    private bool _creating;
    private bool _ready;
    private bool _disposed;

    // Desired placement, replayed whenever the control is (re)created.
    private Uri? _url;
    /// <summary>
    /// Cleared whenever the control is created or destroyed, so the next Apply navigates again.
    /// </summary>
    private Uri? _displayed;      // skip no-op Navigate calls
    private Rectangle _rect;
    private bool _shown;
    /// <summary>
    /// Follows the page's own full-screen element; while true, the control covers the parent's
    /// whole client area instead of the clipped rect.
    /// </summary>
    private bool _inFullScreen;
    private double _zoom = 1.0;

    public WebViewHost(string id, Control parent, Control host,
                       Func<int> port, Action<string> post, Action? fullScreenKey)
    {
        _id = id;
        _parent = parent;
        _host = host;
        _port = port;
        _post = post;
        _fullScreen = fullScreenKey;
    }

    // Show a page at a position, creating the control on first use.
    public void Show(Uri url, double zoom, Rectangle rect)
    {
        _url = url;
        _zoom = zoom;
        _rect = rect;
        _shown = true;

        // Before the control is ready, the state is only stored. A second Show during creation
        // just updates the fields, because CreateAsync returns early while _creating is set, and
        // the finished creation applies the latest values.
        if (_ready) Apply();
        else _ = CreateAsync();
    }

    // The host area moved or resized: only the rectangle changes.
    public void SetBounds(Rectangle rect)
    {
        // Before the control is ready, Apply does nothing; the new rect takes effect when creation
        // finishes.
        _rect = rect;
        Apply();
    }

    public void Hide()
    {
        _shown = false;
        Apply();
    }

    // Re-fetch the current page. Before the control is ready it is created.
    public void Reload()
    {
        // After a browser-process crash DestroyBrowser clears _ready, so Reload rebuilds the
        // control with the last url, if any.
        if (!_ready)
        {
            _ = CreateAsync();
            return;
        }
        try
        {
            // If nothing has been navigated yet, Apply starts the first navigation; otherwise the
            // current page reloads in place.
            if (_displayed is null) Apply();
            else _browser?.CoreWebView2?.Reload();
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            // the control went away underneath us
        }
    }

    private async Task CreateAsync()
    {
        // Guards against a second creation while one is awaiting; without a url there is nothing
        // to show, so Reload before any Show does nothing.
        if (_creating || _ready || _disposed || _url is null) return;
        _creating = true;
        // Kept hidden until Apply gives it bounds.
        var browser = new WebView2
        {
            Visible = false,
            DefaultBackgroundColor = Color.White,
            TabStop = true,
        };
        try
        {
            _browser = browser;
            _parent.Controls.Add(browser);
            browser.BringToFront();
            // Reading Handle creates the control's window handle now, before the core is
            // initialised.
            _ = browser.Handle;

            var environment = await WebViewEnvironment.GetEnvironment();
            // The host can be disposed during either await; these checks stop a disposed host from
            // configuring or showing the control.
            if (_disposed) return;
            await browser.EnsureCoreWebView2Async(environment);
            if (_disposed || browser.CoreWebView2 is not { } core) return;

            Configure(browser, core);
            // Set before Apply, which returns early while _ready is false.
            _ready = true;
            _displayed = null;
            Apply();
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or
                                   InvalidOperationException or ArgumentException or
                                   IOException or UnauthorizedAccessException)
        {
            // A failure after Dispose is not reported. Otherwise the half-built control is removed
            // and the page is reported unavailable with the exception text. Because _ready stays
            // false and _creating is reset, a later Show or Reload tries again.
            if (!_disposed)
            {
                DestroyBrowser();
                _post(SerializeStateMessage(_id, "unavailable", ex.Message));
            }
        }
        finally
        {
            _creating = false;
        }
    }

    private void Configure(WebView2 browser, CoreWebView2 core)
    {
        var settings = core.Settings;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = true;
        settings.AreDefaultContextMenusEnabled = true;
        // Captured once for the request filters below; the handlers call _port() again, so their
        // checks use the current port.
        int port = _port();

        core.NavigationStarting += (_, e) =>
        {
            // Applies to every top-level navigation, including those started by Apply's Navigate;
            // a cancelled navigation sends no loading message.
            if (!IsAllowedUrl(e.Uri, _port()))
            {
                e.Cancel = true;
                return;
            }
            _post(SerializeStateMessage(_id, "loading"));
        };

        core.FrameNavigationStarting += (_, e) =>
        {
            if (!IsAllowedUrl(e.Uri, _port())) e.Cancel = true;
        };

        core.NavigationCompleted += (_, e) =>
        {
            if (e.IsSuccess)
            {
                _post(SerializeStateMessage(_id, "loaded"));
                return;
            }
            // A cancelled navigation is not reported as a failure.
            if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                _post(SerializeStateMessage(_id, "failed", DescribeLoadError(e.WebErrorStatus.ToString())));
        };

        // A target="_blank" link opens in this same control, if allowed.
        core.NewWindowRequested += (_, e) =>
        {
            // Handled is set whatever the url, so no separate window ever opens; a refused url
            // leaves the current page as it is.
            e.Handled = true;
            var uri = ToNavigableUri(e.Uri, _port());
            if (uri is not null) core.Navigate(uri.AbsoluteUri);
        };

        core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;

        core.DownloadStarting += (_, e) =>
        {
            // The file is never saved; the bridge only learns that a download was attempted.
            e.Cancel = true;
            e.Handled = true;
            _post(SerializeStateMessage(_id, "download"));
        };

        // Autoplay is allowed; every other permission is denied.
        core.PermissionRequested += (_, e) =>
        {
            e.State = e.PermissionKind == CoreWebView2PermissionKind.Autoplay
                ? CoreWebView2PermissionState.Allow
                : CoreWebView2PermissionState.Deny;
            e.Handled = true;
        };

        // Requests from the page to the timing app's own server are refused.
        foreach (string pattern in GetAllowedUrlPatterns(port))
            core.AddWebResourceRequestedFilter(pattern, CoreWebView2WebResourceContext.All);
        // Only requests matching the filters reach this handler. A loopback request on the current
        // port gets an empty 403 response instead of reaching the server.
        core.WebResourceRequested += (_, e) =>
        {
            if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) &&
                IsLoopbackOnPort(uri, _port()))
                e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
        };

        core.ContainsFullScreenElementChanged += (_, _) =>
        {
            // Apply then switches between the parent's full client area and the clipped rect.
            _inFullScreen = core.ContainsFullScreenElement;
            Apply();
        };

        core.ProcessFailed += (_, e) =>
        {
            if (_disposed) return;
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                // The shared environment is reset so the next CreateAsync obtains a fresh one; the
                // control itself is torn down on the UI thread.
                WebViewEnvironment.Reset();
                RunOnUi(() =>
                {
                    DestroyBrowser();
                    _post(SerializeStateMessage(_id, "failed", "the page's browser stopped: Reload starts it again"));
                });
                return;
            }
            // A crashed or hung renderer is reloaded on the UI thread; the browser process is
            // still alive, so the control is kept.
            if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited or
                CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                RunOnUi(() => Reload());
        };

        browser.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                _post(SerializeKeyMessage(_id, "Escape"));
                return;
            }
            if (e.KeyCode == Keys.F11)
            {
                // Copied to a local before the null check and the call.
                var fullScreen = _fullScreen;
                if (fullScreen is not null)
                {
                    fullScreen();
                    e.Handled = true;
                }
            }
        };
    }

    // Bring the control in line with the desired url, zoom and placement.
    private void Apply()
    {
        if (!_ready || _disposed || _browser is not { } browser ||
            browser.CoreWebView2 is not { } core) return;
        try
        {
            // Uri comparison is by value, so a Show that repeats the displayed url does not
            // navigate again.
            if (_url is not null && _url != _displayed)
            {
                _displayed = _url;
                core.Navigate(_url.AbsoluteUri);
            }

            // The 0.001 tolerance avoids re-setting a zoom that differs only by rounding.
            if (Math.Abs(browser.ZoomFactor - _zoom) > 0.001)
                browser.ZoomFactor = _zoom;

            // _rect is relative to the host area. For example, rect (350,0,100,100) over host
            // bounds (100,50,400,300) moves to (450,50,100,100). Clipping at the host's right
            // edge, 500, leaves (450,50,50,100). Hidden or fully clipped gives null.
            Rectangle? bounds = _inFullScreen
                ? _parent.ClientRectangle
                : _shown ? IntersectBounds(_rect, _host.Bounds) : null;

            if (bounds is { } target)
            {
                if (browser.Bounds != target) browser.Bounds = target;
                if (!browser.Visible) browser.Visible = true;
                if (_inFullScreen) browser.BringToFront();
            }
            else if (browser.Visible)
            {
                // Focus is moved to the host before hiding, so the keyboard does not stay in an
                // invisible control.
                if (browser.ContainsFocus) _host.Focus();
                browser.Visible = false;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException or ArgumentException)
        {
        }
    }

    private void RunOnUi(Action action)
    {
        // BeginInvoke needs a live parent handle; without one, the action is dropped.
        if (_parent.IsHandleCreated && !_parent.IsDisposed)
        {
            try
            {
                _parent.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private void DestroyBrowser()
    {
        // Clears readiness and navigation state but keeps _url, _zoom, _rect and _shown, so a
        // later CreateAsync replays them.
        _ready = false;
        _displayed = null;
        _inFullScreen = false;
        var browser = _browser;
        if (browser is null) return;
        _browser = null;
        try
        {
            _parent.Controls.Remove(browser);
            browser.Dispose();
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        var browser = _browser;
        // Focus leaves the control before it is removed, landing on the host.
        if (browser is not null && browser.ContainsFocus) _host.Focus();
        DestroyBrowser();
    }
}

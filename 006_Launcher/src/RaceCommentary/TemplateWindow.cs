namespace RaceCommentary;

using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// One template shown in a borderless window that hosts a WebView2 page served by the local
/// server; this class owns the host commands and the close action.
/// </summary>
internal sealed class TemplateWindow : Form {
    private readonly CoreWebView2Environment environment;
    private readonly int port;
    private readonly Action<string> closeRequested;
    private WebView2? view;
    private global::Launcher.WebViewPool? pool;
    private bool closing;
    private readonly string templateId;

    /// <summary>A window on the template's initial monitor.</summary>
    /// <param name="t">The template entry.</param>
    /// <param name="env">The shared WebView2 environment.</param>
    /// <param name="port">Local server port (its own origin).</param>
    /// <param name="screen">The chosen monitor's bounds.</param>
    /// <param name="closeRequested">Called with the template id when the window asks to close.</param>
    public TemplateWindow(TemplateState t, CoreWebView2Environment env, int port, Rectangle screen, Action<string> closeRequested) {
        templateId = t.Id;
        environment = env;
        this.port = port;
        this.closeRequested = closeRequested;
        Text = "WeldeRex · " + t.Name;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = true;
        // Manual placement makes the form open on the chosen monitor's bounds rather than where
        // the system would put it.
        StartPosition = FormStartPosition.Manual;
        Bounds = screen;
        // The webview takes this color as its default background, so the window matches before the
        // page paints.
        BackColor = Color.FromArgb(0x11, 0x14, 0x1C);
    }

    /// <summary>The template id.</summary>
    public string Id {
        get {
            return templateId;
        }
    }

    /// <summary>
    /// Hands the link to the shell. If the launch fails, it is ignored, and the returned process
    /// handle is released straight away.
    /// </summary>
    internal static void OpenExternal(Uri address) {
        try {
            ProcessStartInfo info = new(address.AbsoluteUri) {
                UseShellExecute = true,
            };
            Process.Start(info)?.Dispose();
        } catch (global::System.ComponentModel.Win32Exception) {
        } catch (global::System.InvalidOperationException) {
        }
    }

    /// <summary>Creates the webview and navigates it to the template.</summary>
    /// <param name="e">Standard args.</param>
    protected override async void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        WebView2 control = new() {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = BackColor
        };
        view = control;
        Controls.Add(view);
        try {
            await view.EnsureCoreWebView2Async(environment);
            // This is async void, so the form may have been closed or disposed during the await;
            // stop here if so.
            if (IsDisposed || Disposing || view == null) {
                return;
            }
            CoreWebView2 core = view.CoreWebView2;
            CoreWebView2Settings settings = core.Settings;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            // This is hooked before the first Navigate, so the initial navigation is checked too.
            core.NavigationStarting += OnNavigationStarting;
            pool = new global::Launcher.WebViewPool(id => new global::Speech.WebViewHost(id, this, control, GetHostPort, PostJson, null), GetPoolPort, PostJson);
            // Marking the request handled without supplying a window stops every popup.
            core.NewWindowRequested += static (_, args) => args.Handled = true;
            core.PermissionRequested += OnPermissionRequested;
            core.WebMessageReceived += OnWebMessageReceived;
            core.ProcessFailed += (_, args) => {
                // A crashed or hung renderer is reloaded. BeginInvoke moves the reload onto the UI
                // thread.
                if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                    args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) {
                    BeginInvoke(new Action(core.Reload));
                }
            };
            core.Navigate(TemplatePlan.BuildUri(port, Id).ToString());

            // Posting after the webview has gone is ignored rather than thrown.
            void PostJson(string json) {
                try {
                    control.CoreWebView2?.PostWebMessageAsJson(json);
                } catch (global::System.InvalidOperationException) {
                } catch (global::System.Runtime.InteropServices.COMException) {
                }
            }
        } catch (global::System.Runtime.InteropServices.COMException) {
        } catch (global::System.InvalidOperationException) {
        } catch (global::System.ArgumentException) {
        }
    }

    /// <summary>Moves the window to the given bounds.</summary>
    /// <param name="bounds">The new bounds.</param>
    public void SetBounds(Rectangle bounds) {
        // Assigning only on change avoids redundant move and resize work.
        if (Bounds != bounds) {
            Bounds = bounds;
        }
    }

    /// <summary>Updates the title suffix.</summary>
    /// <param name="title">The text after the product name.</param>
    public void SetTitle(string title) {
        string text = $"WeldeRex · {title}";
        if (Text != text) {
            Text = text;
        }
    }

    /// <summary>Refuses a user close, handing it to the close action; a real close goes through <see cref="CloseWindow"/>.</summary>
    /// <param name="e">Standard args.</param>
    protected override void OnFormClosing(FormClosingEventArgs e) {
        // User closes, such as the title bar or Alt+F4, are cancelled and handed to
        // closeRequested. Closes through CloseWindow and closes for other reasons go through.
        if (e.CloseReason == CloseReason.UserClosing && !closing) {
            e.Cancel = true;
            closeRequested(Id);
            return;
        }
        base.OnFormClosing(e);
    }

    /// <summary>Closes the window without handing it to the close action.</summary>
    public void CloseWindow() {
        // The flag must be set before Close, or OnFormClosing would cancel this close.
        closing = true;
        Close();
    }

    /// <summary>Disposes the pool and the webview.</summary>
    /// <param name="disposing">Standard pattern.</param>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            // The pool is disposed before the view, because its hosts were built on this control.
            pool?.Dispose();
            pool = null;
            view?.Dispose();
            view = null;
        }
        base.Dispose(disposing);
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e) {
        // Only local navigations are allowed. Each allowed navigation closes everything in the
        // pool so nothing outlives the previous page.
        if (!global::Launcher.OriginPolicy.IsLocal(e.Uri, port)) {
            e.Cancel = true;
            return;
        }
        pool?.CloseAll();
    }

    private int GetHostPort() {
        return port;
    }

    private int GetPoolPort() {
        return port;
    }

    /// <summary>Microphone and camera requests are decided by the origin policy; others keep their default.</summary>
    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e) {
        bool allow;
        // Only microphone and camera requests are flagged. A null decision leaves the request's
        // state untouched.
        bool? decision = global::Launcher.OriginPolicy.Decide(e.Uri, port, e.PermissionKind == CoreWebView2PermissionKind.Microphone || e.PermissionKind == CoreWebView2PermissionKind.Camera);
        if (decision.HasValue) {
            allow = decision.GetValueOrDefault();
            e.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        }
    }

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
        if (global::Launcher.OriginPolicy.IsLocal(e.Source, port)) {
            // Pool commands come first, and only from a local source. A handled command ends
            // processing.
            if (pool?.HandleCommand(e.WebMessageAsJson) ?? false) {
                return;
            }
        }
        // External links are honored only from a local source.
        if (global::Launcher.OriginPolicy.IsLocal(e.Source, port) && global::Launcher.OriginPolicy.ReadExternalLink(e.WebMessageAsJson) is Uri link) {
            OpenExternal(link);
            return;
        }
        try {
            // Anything not handled above is checked for a close action, and the id is passed to
            // closeRequested.
            if (TemplatePlan.ReadAction(e.WebMessageAsJson) == "close") {
                closeRequested(Id);
            }
        } catch (global::System.ArgumentException) {
        } catch (global::System.InvalidOperationException) {
        }
    }
}

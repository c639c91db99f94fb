using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using Launcher;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace SpotterCore;

/// <summary>
/// Polls the server, creates/updates/destroys a timer window per visible<br/>
/// template on its monitor, and writes user actions back to the server.
/// </summary>
internal sealed partial class DashboardHost : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    private readonly CoreWebView2Environment environment;
    private readonly int port;
    private readonly HttpClient http;
    private readonly Dictionary<string, TemplateWindow> windows = new Dictionary<string, TemplateWindow>(StringComparer.Ordinal);
    private readonly System.Windows.Forms.Timer pollTimer = new System.Windows.Forms.Timer();
    private readonly CloseRequestListener closeListener = new CloseRequestListener();
    private string lastFingerprint = "";
    private bool monitorsDirty = true;
    private bool pollInFlight;
    private bool disposed;
    private long? lastMutationSequence;
    private TemplatePlan? plan;

    public DashboardHost(CoreWebView2Environment env, int port)
    {
        this.environment = env;
        this.port = port;
        var handler = new HttpClientHandler();
        // Requests go straight to the local server, so a system proxy setting cannot reroute them.
        handler.UseProxy = false;
        // A server that hangs past 3 seconds surfaces as TaskCanceledException, which PutJsonAsync
        // turns into false.
        this.http = new HttpClient(handler) { BaseAddress = new Uri("http://localhost:" + port + "/"), Timeout = TimeSpan.FromSeconds(3) };
        this.pollTimer.Interval = (int)PollInterval.TotalMilliseconds;
        this.pollTimer.Tick += this.OnPoll;
        SystemEvents.DisplaySettingsChanged += this.OnDisplaySettingsChanged;
        this.closeListener.Listen(this.OnCloseRequested);
    }

    /// <summary>The latest plan received from the server, if any.</summary>
    public TemplatePlan? Plan
    {
        get { return this.plan; }
        private set { this.plan = value; }
    }

    /// <summary>Starts polling the server for plan changes.</summary>
    public void Start()
    {
        this.pollTimer.Start();
    }

    /// <summary>Marks monitor placement as stale so the window is re-placed on the next apply.</summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        this.monitorsDirty = true;
        this.lastFingerprint = "";
    }

    /// <summary>Re-reads the connected monitors.</summary>
    private static List<ScreenPlace> CaptureMonitors()
    {
        return Screen.AllScreens.Select(s => new ScreenPlace(s.DeviceName, s.Bounds, s.Primary)).ToList();
    }

    /// <summary>Asks the server to close every open template, then polls again.</summary>
    public async Task CloseAllTemplatesAsync()
    {
        // PUTs run one at a time, and a failed one does not stop the rest. With no plan yet,
        // nothing is sent but a poll still runs.
        foreach (var template in this.Plan?.Templates.Where(t => t.Open) ?? Array.Empty<TemplateState>())
        {
            await this.PutJsonAsync("api/templates/" + Uri.EscapeDataString(template.Id), "{\"open\":false}");
        }
        await this.PollAsync();
    }

    /// <summary>True when <paramref name="sequence"/> is newer than a known <paramref name="last"/> value.</summary>
    internal static bool IsAfter(long? last, long sequence)
    {
        // An unknown last value never counts as older: IsAfter(null, 7) and IsAfter(7, 7) are
        // false, while IsAfter(6, 7) is true.
        return last.HasValue && sequence > last.GetValueOrDefault();
    }

    /// <summary>
    /// Tick needs a void handler, so this is async void and the poll is not awaited by the timer.
    /// </summary>
    private async void OnPoll(object? sender, EventArgs e)
    {
        await this.PollAsync();
    }

    private async void OnCloseRequested()
    {
        await this.CloseAllTemplatesAsync();
    }

    /// <summary>Reconciles open timer windows with the plan’s visible templates.</summary>
    private void Apply(TemplatePlan plan)
    {
        List<ScreenPlace> monitors = DashboardHost.CaptureMonitors();
        foreach (TemplateState template in plan.Templates)
        {
            windows.TryGetValue(template.Id, out TemplateWindow? window);
            // A screen is only looked up for open templates. An open template whose monitor cannot
            // be resolved is handled the same as a closed one.
            var resolvedMonitor = template.Open ? TemplatePlan.PickScreen(template.Monitor, monitors) : null;
            if (!template.Open || resolvedMonitor is null)
            {
                if (window is null)
                {
                    continue;
                }
                else
                {
                    this.CloseWindow(template.Id);
                    continue;
                }
            }

            if (window is null)
            {
                // The close callback starts the PUT and re-poll without waiting for them.
                window = new TemplateWindow(template, this.environment, this.port, resolvedMonitor.Bounds, id => _ = this.RequestCloseAsync(id));
                this.windows[template.Id] = window;
                window.Show();
            }
            else
            {
                window.SetBounds(resolvedMonitor.Bounds);
                window.SetTitle(template.Name);
            }
        }
        // The keys are copied first because CloseWindow removes entries, and changing a dictionary
        // while enumerating it throws.
        foreach (var staleId in this.windows.Keys.Where(id => plan.Templates.All(t => t.Id != id)).ToList())
        {
            this.CloseWindow(staleId);
        }
    }

    /// <summary>Asks the server to close one template, then polls again.</summary>
    private async Task RequestCloseAsync(string templateId)
    {
        await this.PutJsonAsync("api/templates/" + Uri.EscapeDataString(templateId), "{\"open\":false}");
        await this.PollAsync();
    }

    private async Task<bool> PutJsonAsync(string path, string json)
    {
        try
        {
            using StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await http.PutAsync(path, content);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>Closes a window and forgets it so it can be recreated on a future plan apply.</summary>
    private void CloseWindow(string templateId)
    {
        // Remove with out makes a second close of the same id a no-op.
        if (this.windows.Remove(templateId, out TemplateWindow? w))
        {
            w.CloseWindow();
            w.Dispose();
        }
    }

    /// <summary>Disposes the HTTP client, poll timer, and every open timer window.</summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        // Set before cleanup so a repeated call returns at once.
        disposed = true;
        // SystemEvents is static and keeps a reference to this handler until it is removed.
        SystemEvents.DisplaySettingsChanged -= this.OnDisplaySettingsChanged;
        pollTimer.Stop();
        pollTimer.Dispose();
        closeListener.Dispose();
        foreach (var id in this.windows.Keys.ToList())
        {
            this.CloseWindow(id);
        }
        http.Dispose();
    }
}

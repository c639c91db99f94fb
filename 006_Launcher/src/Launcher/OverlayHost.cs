using System.Drawing;
using System.Windows.Forms;

namespace Launcher;

/// <summary>
/// The Sim overlays: follows the server's overlay plan (GET /api/overlays), keeps one window per shown overlay
/// at its saved place or its default one, and starts the companion programs when the sim goes live.
/// </summary>
internal sealed class OverlayHost : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly int port;
    private readonly HttpClient http;
    private readonly Func<OverlayState, IOverlayWindow> create;
    private readonly Dictionary<string, IOverlayWindow> windows = new(StringComparer.Ordinal);
    private readonly CompanionLauncher companions = new();
    private readonly System.Windows.Forms.Timer pollTimer = new();
    private bool pollInFlight;

    public OverlayHost(int port, Func<OverlayState, IOverlayWindow> create)
    {
        this.port = port;
        this.create = create;
        http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri($"http://localhost:{port}/"), Timeout = TimeSpan.FromSeconds(3) };
        pollTimer.Interval = (int)PollInterval.TotalMilliseconds;
        pollTimer.Tick += OnPoll;
    }

    public void Start() => pollTimer.Start();

    private async void OnPoll(object? sender, EventArgs e)
    {
        if (pollInFlight)
            return;
        pollInFlight = true;
        try
        {
            await PollAsync(Screen.PrimaryScreen.Bounds);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
        }
        finally
        {
            pollInFlight = false;
        }
    }

    /// <summary>Fetches the plan and applies it to the given screen.</summary>
    public async Task PollAsync(Rectangle screen)
    {
        if (OverlayPlan.FromJson(await http.GetStringAsync("api/overlays")) is { } plan)
            Apply(plan, screen);
    }

    private void Apply(OverlayPlan plan, Rectangle screen)
    {
        companions.Update(plan.Shell.Live, plan.Shell.AutoStart);
        double zoom = Math.Clamp(screen.Height / 1040.0, 0.75, 2.5);
        foreach (OverlayState overlay in plan.Overlays)
        {
            windows.TryGetValue(overlay.Id, out IOverlayWindow? window);
            if (!plan.IsVisible(overlay))
            {
                window?.Hide();
                continue;
            }
            if (window is null)
                windows[overlay.Id] = window = create(overlay);
            window.Show(new Uri($"http://localhost:{port}/overlay/{Uri.EscapeDataString(overlay.Id)}"), zoom, overlay.Bounds ?? OverlayPlan.PlaceOverlay(overlay.Id, screen));
        }
        foreach (string gone in windows.Keys.Where(id => plan.Overlays.All(o => o.Id != id)).ToList())
        {
            windows.Remove(gone, out IOverlayWindow? window);
            window.Dispose();
        }
    }

    public void Dispose()
    {
        pollTimer.Stop();
        pollTimer.Dispose();
        foreach (IOverlayWindow window in windows.Values)
            window.Dispose();
        windows.Clear();
        http.Dispose();
    }
}

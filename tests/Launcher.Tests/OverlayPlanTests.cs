/*
 * Runs OverlayHost.PollAsync twice against a FakeServer serving an overlay plan. The window
 * factory records each window it makes in a dictionary by overlay id, so the test can check which
 * overlays got windows, their bounds and address, and which were hidden after the plan changed.
 */
using System.Drawing;
using global::Launcher;

namespace WeldeRex.Tests.Launcher;

public class OverlayPlanTests
{
    /// <summary>
    /// Records the last address, bounds and hidden state the host gave it, in place of a real
    /// overlay window.
    /// </summary>
    private sealed class FakeWindow : IOverlayWindow
    {
        public Rectangle? Bounds;
        public Uri? Address;
        public bool Hidden;

        public void Show(Uri address, double zoom, Rectangle bounds) { Address = address; Bounds = bounds; Hidden = false; }
        public void SetBounds(Rectangle bounds) => Bounds = bounds;
        public void Hide() => Hidden = true;
        public void Reload() { }
        public void Dispose() { }
    }

    /// <summary>
    /// Five overlays, of which the test expects windows only for relative and fuel; relative gives
    /// no position, while fuel gives x, y, w and h.
    /// </summary>
    private const string Plan = """
        {"version":3,"show":"always","source":{"on_track":true},
         "overlays":[{"id":"relative","title":"Relative","enabled":true},
                     {"id":"fuel","title":"Fuel","enabled":true,"x":10,"y":20,"w":300,"h":200},
                     {"id":"radar","enabled":false},
                     {"id":"flags","enabled":true,"show_when":"in_garage"},
                     {"id":"nonsense","enabled":true}]}
        """;

    [Fact]
    public async Task Places_the_shown_overlays_from_the_servers_plan_and_hides_those_turned_off()
    {
        using FakeServer server = new("/api/overlays", Plan);
        Dictionary<string, FakeWindow> windows = [];
        using OverlayHost host = new(server.Port, overlay => windows[overlay.Id] = new FakeWindow());
        Rectangle screen = new(0, 0, 1920, 1080);

        await host.PollAsync(screen);

        Assert.Equal(["fuel", "relative"], windows.Keys.OrderBy(k => k));
        // Relative has no x, y, w or h in the plan, so these bounds come from the host's own
        // placement on the 1920 by 1080 screen; fuel's below are the plan's numbers unchanged.
        Assert.Equal(new Rectangle(1313, 384, 582, 312), windows["relative"].Bounds);
        Assert.Equal(new Rectangle(10, 20, 300, 200), windows["fuel"].Bounds);
        // The overlay page is addressed by localhost at the server's port, so FakeServer must
        // answer under that name too.
        Assert.Equal($"http://localhost:{server.Port}/overlay/relative", windows["relative"].Address!.AbsoluteUri);

        // Turning relative off in the next plan must hide its existing window rather than make a
        // new one, while fuel stays shown.
        server.Bodies["/api/overlays"] = Plan.Replace("""{"id":"relative","title":"Relative","enabled":true}""", """{"id":"relative","enabled":false}""");
        await host.PollAsync(screen);

        Assert.True(windows["relative"].Hidden);
        Assert.False(windows["fuel"].Hidden);
    }
}

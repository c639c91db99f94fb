/*
 * Puts a small borderless always-on-top window, centred on each given monitor, showing its number
 * counted from 1 in list order, its name and a primary mark. Each window gets its own timer that
 * closes it after three seconds.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SpotterCore;

/// <summary>
/// Answers the layouts' "identify screens" (a new <see cref="RaceCommentary.TemplatePlan.Identify"/> value): every
/// monitor shows its number and name, as the layouts' monitor picker lists them, for a few seconds.
/// </summary>
internal static class ScreenIdentify
{
    private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(3);

    public static void Show(IReadOnlyList<ScreenPlace> screens)
    {
        for (int i = 0; i < screens.Count; i++)
        {
            Rectangle bounds = screens[i].Bounds;
            // The 480 by 240 box is centred in the monitor: for bounds at X 1920 with width 2560,
            // the left edge is 1920 + (2560 - 480) / 2 = 2960.
            Form form = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                TopMost = true,
                StartPosition = FormStartPosition.Manual,
                Bounds = new Rectangle(bounds.X + (bounds.Width - 480) / 2, bounds.Y + (bounds.Height - 240) / 2, 480, 240),
                BackColor = Color.FromArgb(0x11, 0x14, 0x1C),
            };
            form.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new Font(FontFamily.GenericSansSerif, 28f, FontStyle.Bold),
                Text = (i + 1) + Environment.NewLine + screens[i].Name + (screens[i].Primary ? " (primary)" : ""),
            });
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = (int)ShowFor.TotalMilliseconds };
            // The timer is disposed on its first tick, so it fires only once, and the form is then
            // closed and freed.
            timer.Tick += (_, _) =>
            {
                timer.Dispose();
                form.Close();
                form.Dispose();
            };
            form.Show();
            timer.Start();
        }
    }
}

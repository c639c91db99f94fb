/*
 * Reads how many reports a local service on loopback still has in progress, and shows a modal,
 * topmost dialog while a supplied stop action runs on a worker thread. ParseWritingCount turns the
 * probe's JSON into a count, and CountFinishingReportsAsync fetches that JSON. ShowFinishingDialog
 * builds the form and starts the stop task. The form closes when that task ends, either through
 * the task's continuation or through the Shown handler if the task ended before the form appeared.
 * A private state object carries the form, button, task and close-now action between these
 * handlers, and Current exposes the form while ShowDialog runs.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Launcher;

// Tells the user that the session's reports are still being written, so an exit
// that waits for them does not look like a hang.
static class FinishingGuard
{
    static readonly TimeSpan probeTimeout = TimeSpan.FromSeconds(2);

    // The finishing dialog while it is open, else null.
    public static Form Current { get; private set; }

    // The number of reports still being written; anything unreadable counts as none.
    public static int ParseWritingCount(string json)
    {
        if (string.IsNullOrEmpty(json))
            return 0;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return 0;
            if (!doc.RootElement.TryGetProperty("in_progress", out JsonElement w)
                || w.ValueKind != JsonValueKind.Number)
                return 0;
            // TryGetInt32 fails for fractions and for values beyond int range, so 3.5 or
            // 5000000000 give 0, as do zero and negatives; 4 gives 4.
            return w.TryGetInt32(out int n) && n > 0 ? n : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns 0 on no answer, a timeout or an error status, since GetStringAsync throws for these,
    /// so an unreachable service looks like one with nothing to finish.
    /// </summary>
    public static async Task<int> CountFinishingReportsAsync(int port,
        TimeSpan? timeout = null)
    {
        try
        {
            // The proxy is turned off so the loopback request goes straight to the local port.
            using var handler = new HttpClientHandler { UseProxy = false };
            using HttpClient http = new(handler)
            {
                Timeout = timeout ?? probeTimeout,
            };
            string body = await http.GetStringAsync(
                $"http://127.0.0.1:{port}/api/reports/finishing").ConfigureAwait(false);
            return ParseWritingCount(body);
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException or InvalidOperationException or System.IO.IOException)
        {
            return 0;
        }
    }

    public static (string, string) FinishingPromptText(string appName) =>
        ("Finishing the session's reports",
         appName + " closes by itself as soon as they are written (a minute at most). "
         + "If you close it now, they are finished the next time it starts.");

    // Runs `stop` on a worker and holds this dialog open until it returns.
    // "Close now" runs `stopNow` on a worker instead of waiting.
    public static void ShowFinishingDialog(string appName, Icon icon, Action stop, Action stopNow)
    {
        FinishingDialogState state = new() { stopNow = stopNow };
        (string heading, string text) = FinishingPromptText(appName);
        state.form = new Form
        {
            Text = appName,
            Icon = icon,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = true,
            StartPosition = FormStartPosition.CenterScreen,
            TopMost = true,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(20),
            ControlBox = false,
        };
        try
        {
            TableLayoutPanel panel = new() { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            panel.Controls.Add(new Label
            {
                Text = heading,
                AutoSize = true,
                Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 8),
            });
            panel.Controls.Add(new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Font = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont,
                Margin = new Padding(0, 0, 0, 14),
            });
            state.closeNow = new Button { Text = "Close now", AutoSize = true, Anchor = AnchorStyles.Right };
            panel.Controls.Add(state.closeNow);
            state.form.Controls.Add(panel);

            // The stop starts before the dialog is shown, so it may end first; OnStopped only
            // closes a form whose handle exists, and OnShown covers the rest.
            state.stopped = Task.Run(stop);
            state.closeNow.Click += state.OnCloseNowClick;
            // The continuation runs on a thread-pool thread, so OnStopped has to marshal Close
            // onto the UI thread.
            state.stopped.ContinueWith(state.OnStopped, TaskScheduler.Default);
            state.form.Shown += state.OnShown;

            Current = state.form;
            try
            {
                state.form.ShowDialog();
            }
            finally
            {
                Current = null;
            }
            // Once the dialog has closed, waits up to ten more seconds for the stop task before
            // the form is disposed.
            state.stopped.Wait(TimeSpan.FromSeconds(10));
        }
        finally
        {
            state.form?.Dispose();
        }
    }

    private sealed class FinishingDialogState
    {
        public Button closeNow;
        public Action stopNow;
        public Form form;
        public Task stopped;

        internal void OnCloseNowClick(object sender, EventArgs e)
        {
            // Disabling the button keeps repeated clicks from starting stopNow more than once.
            closeNow.Enabled = false;
            Task.Run(stopNow);
        }

        internal void OnStopped(Task task)
        {
            try
            {
                // The checks skip a form not yet shown or already gone; the catch covers the
                // handle being destroyed between the check and BeginInvoke.
                if (form.IsHandleCreated && !form.IsDisposed)
                    form.BeginInvoke(new Action(form.Close));
            }
            catch (InvalidOperationException)
            {
            }
        }

        // The stop may already be over before the dialog shows.
        internal void OnShown(object sender, EventArgs e)
        {
            if (stopped.IsCompleted)
                form.Close();
        }
    }
}

/*
 * Decides whether closing the window needs a warning. It reads the connection state from a local
 * service over loopback and asks the user to confirm when the feed is live and connected.
 * IsTimingLiveAsync fetches the JSON and IsLiveConnected reads connection.mode and
 * connection.state from it, so that any failure counts as not live. ConfirmQuit shows a task
 * dialog with Cancel as its default, and falls back to a message box.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinTaskDialog = System.Windows.Forms.TaskDialog;

namespace Launcher;

// Close-time safety gate: if the timing feed is live, warn before letting the
// user quit. Reads /api/state over loopback.
static class QuitGuard
{
    // The probe gives up after this, so a process that stopped answering cannot
    // hold Quit back.
    static readonly TimeSpan probeTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// True only for a user close that is not yet confirmed or exiting and has a port above 0; any
    /// other close reason, such as a Windows shutdown, gives false.
    /// </summary>
    public static bool CanQuitSilently(CloseReason reason, bool confirmed, bool exiting, int port) =>
        reason == CloseReason.UserClosing && !confirmed && !exiting && port > 0;

    public static bool IsLiveConnected(string json)
    {
        if (string.IsNullOrEmpty(json))
            return false;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            if (!doc.RootElement.TryGetProperty("connection", out JsonElement conn)
                || conn.ValueKind != JsonValueKind.Object)
                return false;
            // Both fields must be strings with exactly these values; a missing or non-string field
            // makes Str return null, and mode live with state connecting gives false.
            return Str(conn, "mode") == "live" && Str(conn, "state") == "connected";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    static string Str(JsonElement obj, string key) =>
        obj.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    // No answer, or no JSON back, counts as not live.
    public static async Task<bool> IsTimingLiveAsync(int port, TimeSpan? timeout = null)
    {
        try
        {
            using var handler = new HttpClientHandler { UseProxy = false };
            using HttpClient http = new(handler)
            {
                Timeout = timeout ?? probeTimeout,
            };
            string body = await http.GetStringAsync(
                $"http://127.0.0.1:{port}/api/state").ConfigureAwait(false);
            return IsLiveConnected(body);
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException or InvalidOperationException or System.IO.IOException)
        {
            return false;
        }
    }

    public static (string, string) QuitPromptText(bool simulator) =>
        simulator
            ? ("Sim telemetry is live, quit anyway?", "Quitting stops timing and recording.")
            : ("Timing feed is live, quit anyway?", "Quitting stops timing and recording.");

    // True when the user chose Quit. Where the task dialog cannot be shown, a
    // plain message box asks the same question.
    public static bool ConfirmQuit(IWin32Window owner, string caption, bool simulator)
    {
        (string heading, string text) = QuitPromptText(simulator);
        // Kept as a local so the dialog's result can be compared with this exact button instance.
        TaskDialogButton quit = new("Quit", true, true);
        TaskDialogPage page = new()
        {
            Caption = caption,
            Heading = heading,
            Text = text,
            Icon = TaskDialogIcon.Warning,
        };
        page.Buttons.Add(quit);
        page.Buttons.Add(TaskDialogButton.Cancel);
        // Cancel is the default, so pressing Enter does not quit.
        page.DefaultButton = TaskDialogButton.Cancel;
        try
        {
            return WinTaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterOwner) == quit;
        }
        catch (Exception ex) when (ex is COMException
            or InvalidOperationException or Win32Exception)
        {
            // The fallback maps OK to Quit and makes the second button, Cancel, the default, as
            // the task dialog does.
            return MessageBox.Show(owner, heading + "\n\n" + text, caption,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) == DialogResult.OK;
        }
    }
}

/*
 * Watches key-down messages pumped through the application's message loop and runs one callback
 * when F12 goes down with exactly Ctrl and Shift held. Listen installs the filter only on its
 * first call and replaces the callback on later ones, and Dispose removes it.
 */
using System.Windows.Forms;

namespace SpotterCore;

/// <summary>
/// The close-all trigger: the chord <see cref="RaceCommentary.TemplatePlan.DefaultHotkey"/> (Ctrl+Shift+F12)
/// pressed in any of the launcher's windows.
/// </summary>
internal sealed class CloseRequestListener : IMessageFilter, IDisposable
{
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;

    private Action? requested;

    public void Listen(Action onRequest)
    {
        if (requested is null)
            Application.AddMessageFilter(this);
        requested = onRequest;
    }

    public bool PreFilterMessage(ref Message m)
    {
        if ((m.Msg != WmKeyDown && m.Msg != WmSysKeyDown) || requested is null)
            return false;
        Keys key = (Keys)(int)m.WParam & Keys.KeyCode;
        // The modifiers must match exactly, so Ctrl+Shift+Alt+F12 does not fire.
        if (key != Keys.F12 || Control.ModifierKeys != (Keys.Control | Keys.Shift))
            return false;
        requested();
        // Returning true consumes the keystroke.
        return true;
    }

    public void Dispose()
    {
        if (requested is null)
            return;
        requested = null;
        Application.RemoveMessageFilter(this);
    }
}

/*
 * Routes web-view messages from the bridge to one page host per id. HandleCommand first checks
 * only the message type, so every web-view message is consumed even when it is malformed. It then
 * parses the message against the live port, looks up the host and dispatches on the operation.
 * Show creates a host on demand, up to the per-window limit, and reports loading; a refused url
 * removes any host already under that id and reports it as blocked. After Dispose, messages are
 * still consumed but change nothing.
 */
using System.Windows.Forms;
using static Launcher.WebViewHelpers;

namespace Launcher;

// Owns every embedded page, keyed by its id, and applies the bridge's
// web-view commands to them. The factory makes the host for each new page.
internal sealed class WebViewPool : IDisposable
{
    private readonly Func<string, BridgeHandler> _create;
    /// <summary>
    /// Called on every command rather than stored, so url checks always use the current port.
    /// </summary>
    private readonly Func<int> _port;
    private readonly Action<string> _post;
    private bool _disposed;
    /// <summary>
    /// Ordinal keys make "a" and "A" two separate pages; ids reaching here have passed IsValidId.
    /// </summary>
    private readonly Dictionary<string,
        BridgeHandler> _instances = new(StringComparer.Ordinal);

    // create(id) -> the host for a new page.
    public WebViewPool(Func<string, BridgeHandler> create, Func<int> port,
                       Action<string> post)
    {
        _create = create;
        _port = port;
        _post = post;
    }

    public int Count => _instances.Count;

    public bool ContainsView(string id) => _instances.ContainsKey(id);

    // A web-view message is consumed even when it is refused, so it never
    // reaches anything else.
    public bool HandleCommand(string message)
    {
        if (!IsWebViewCommand(message)) return false;
        // A disposed pool swallows the message without creating or touching any host.
        if (_disposed) return true;

        WebPageCommand? command = ParseCommand(message, _port());
        if (command is null) return true;

        // For an unknown id, instance stays null, so Move, Hide and Reload do nothing.
        _instances.TryGetValue(command.Id, out var instance);
        switch (command.Op)
        {
            case CommandOp.Show:
                if (command.Url is null)
                {
                    // A refused url also tears down any page already shown under that id, so the
                    // old page does not stay on screen.
                    Remove(command.Id);
                    _post(SerializeStateMessage(command.Id, "blocked", "only web pages (http or https) other than the timing app can be shown"));
                    break;
                }
                if (instance is null)
                {
                    // Only a new id counts against the limit. With 12 live pages, a Show for a
                    // 13th id is refused, but a Show for one of the 12 still updates it.
                    if (_instances.Count >= MaxWindowCount)
                    {
                        _post(SerializeStateMessage(command.Id, "unavailable", $"at most {MaxWindowCount} web pages in one window"));
                        break;
                    }
                    instance = _create(command.Id);
                    _instances[command.Id] = instance;
                    _post(SerializeStateMessage(command.Id, "loading"));
                }

                // Rect is non-null here because ParseCommand returns null for a show without a
                // valid rect.
                instance.Show(command.Url, command.Zoom, command.Rect!.Value);
                break;
            case CommandOp.Move:
                instance?.SetBounds(command.Rect!.Value);
                break;
            case CommandOp.Hide:
                instance?.Hide();
                break;
            case CommandOp.Reload:
                instance?.Reload();
                break;
            case CommandOp.Remove:
                Remove(command.Id);
                break;
        }
        return true;
    }

    private void Remove(string id)
    {
        if (_instances.Remove(id, out var instance)) instance.Dispose();
    }

    // Remove every instance; the count returns to zero.
    public void CloseAll()
    {
        // Snapshot and clear first, so the dictionary is already empty while each host is being
        // disposed.
        var instances = _instances.Values.ToList();
        _instances.Clear();
        foreach (var instance in instances)
            instance.Dispose();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CloseAll();
    }
}

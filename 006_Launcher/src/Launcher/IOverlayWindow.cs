/*
 * A priority enum and a disposable overlay contract to show, move, hide and reload pages.
 */
namespace Launcher;

using System.Drawing;

internal enum Priority {
    None,
    First,
    Second,
}

internal interface IOverlayWindow : IDisposable {
    void Show(Uri address, double zoom, Rectangle bounds);

    void SetBounds(Rectangle bounds);

    void Hide();

    void Reload();
}

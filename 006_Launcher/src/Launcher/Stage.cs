/*
 * Five stages with None as the zero default, then Init through Close.
 */
namespace Launcher;

internal enum Stage {
    None,
    Init,
    Load,
    Show,
    Close,
}

/*
 * Four named levels, None first, numbered zero to three in order.
 */
namespace Launcher;

internal enum Level {
    None,
    Low,
    Normal,
    High,
}

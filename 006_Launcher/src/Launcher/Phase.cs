/*
 * Three phases: None as the zero default, then Start and Stop.
 */
namespace Launcher;

internal enum Phase {
    None,
    Start,
    Stop,
}

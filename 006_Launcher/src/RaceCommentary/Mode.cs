/*
 * Four modes; None is the zero default, then Sync, Async, Deferred.
 */
namespace RaceCommentary;

internal enum Mode {
    None,
    Sync,
    Async,
    Deferred,
}
